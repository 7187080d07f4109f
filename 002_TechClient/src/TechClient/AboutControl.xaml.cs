/*
 * Backs an about panel: a nested view model captures the current year and a version constant once,
 * when the control is built. Its button handlers open a web page, start an email, or copy the
 * application log to the clipboard.
 */
using Telreria.TechClient;
using System;
using Telreria;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;

namespace TechClient
{
	/// <summary>
	/// Interaction logic for AboutControl.xaml
	/// </summary>
	public partial class AboutControl : UserControl
	{
		public class AboutControlViewModel : ViewModelBase
		{
			private string year;
			public string Year
			{
				get { return year; }
				set { SetProperty(ref year, value); }
			}
			private string version;
			public string Version
			{
				get { return version; }
				set { SetProperty(ref version, value); }
			}

			public AboutControlViewModel()
			{
				Year = DateTime.Now.Year.ToString();
				Version = Telreria.Consts.Version;
			}
		}

		public AboutControlViewModel ACVM { get; private set; }

		public AboutControl()
		{
			// Created before InitializeComponent, so ACVM is already set when the markup loads.
			ACVM = new AboutControlViewModel();
			InitializeComponent();
		}

		private void Website_Button_Click(object sender, RoutedEventArgs e)
		{
			Process.Start("https://www.vendor-site.example");
		}

		private void Email_Button_Click(object sender, RoutedEventArgs e)
		{
			Process.Start("mailto:support@vendor-site.example");
		}

		private void CopyLog_Button_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Clipboard.SetText(MainWindow.basicLogger.GetLogContents());
			}
			catch (Exception f)
			{
				// If reading the log throws, the clipboard gets the error text instead, so a paste
				// still shows why no log came through.
				Clipboard.SetText("Exception when copying: " + f.Message + ".");
			}
		}


	}
}
