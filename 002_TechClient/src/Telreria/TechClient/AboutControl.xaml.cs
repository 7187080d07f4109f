/*
 * Shows an about panel whose view model holds the current year and the client version. Its buttons
 * open the product website, start a support email through the shell, or copy the application log.
 * Each handler catches any exception and writes the exception message to the clipboard in place of
 * the failed action.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Telreria.TechClient
{
	public partial class AboutControl : UserControl
	{
		#region prm interface
		public class AboutControlViewModel : ViewModelBase
		{
			#region Properties

			public string Year { get { return year; } set { SetProperty(ref year, value); } }
			public string Version { get { return version; } set { SetProperty(ref version, value); } }


			#endregion

			#region local fields
			/// <summary>
			/// Year is read from the clock once, when the view model is built, so it stays fixed
			/// while this instance lives.
			/// </summary>
			private string year = DateTime.Now.ToString("yyyy");
			private string version = Consts.Version;
			#endregion
		}

		public AboutControlViewModel ACVM { get; private set; }
		#endregion

		#region prm Constructors
		public AboutControl()
		{
			// ACVM is created before InitializeComponent so XAML bindings to it find an instance,
			// since ACVM raises no change notification of its own.
			ACVM = new AboutControlViewModel();
			InitializeComponent();
		}
		#endregion

		private void Website_Button_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.vendor-site.example") { UseShellExecute = true });
			}
			catch (Exception x)
			{
				Clipboard.SetText("Exception when opening techidmanager website: " + x.Message + ".");
			}
		}

		private void Email_Button_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:support@vendor-site.example") { UseShellExecute = true });
			}
			catch (Exception x)
			{
				Clipboard.SetText("Exception when sending email: " + x.Message + ".");
			}
		}


		private void CopyLog_Button_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// If reading the log throws, the clipboard gets the error text instead of the log
				// contents.
				Clipboard.SetText(MainWindow.basicLogger.GetLogContents());
			}
			catch (Exception x)
			{
				Clipboard.SetText("Exception when copying: " + x.Message + ".");
			}
		}


	}
}
