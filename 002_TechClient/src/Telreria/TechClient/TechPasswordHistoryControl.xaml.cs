/*
 * Shows the archived passwords of one tech account in a grid, newest first, and lets the user send
 * or copy the selected row's user name, password or OTP through the base-class SendCredential and
 * CopyCredential helpers. ShowHistory stores the account and calls RefreshAccountInfo, which
 * fetches the archive through LoadPasswords, wraps it with
 * UnencryptedArchiveTechPassword.FromRestData, binds and sorts it, and then recomputes the VM
 * flags for the selected row. LoadPasswords records in VM whether the server answered, and
 * RefreshAccountInfo uses that to show a "could not be loaded" message. ClearHistory drops the
 * account and empties the grid; the refresh button and the F5 command both reload.
 */
using Telreria.Unencrypted;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telreria.TechClient
{
	public partial class TechPasswordHistoryControl : PasswordControlInterface
	{
		/// <summary>
		/// F5 gesture for reloading; the constructor binds this command to ButtonRefresh_Click.
		/// </summary>
		public static RoutedCommand Refresh = new("Refresh", typeof(ManagedPasswordsControl), [new KeyGesture(Key.F5)]);
		/// <summary>
		/// Backs TechAccount, the account whose history is shown; null means none, and a reload
		/// with null switches back to the tech passwords tab.
		/// </summary>
		public static readonly DependencyProperty TechAccountProperty = DependencyProperty.Register("TechAccount", typeof(UnencryptedTechAccount), typeof(TechPasswordHistoryControl));
		public TechPasswordHistoryViewModel VM { get; set; }
		protected override string OptionPrefix => "TechPasswordHistoryTab";
		public UnencryptedTechAccount TechAccount
		{
			get { return (UnencryptedTechAccount)GetValue(TechAccountProperty); }
			set { SetValue(TechAccountProperty, value); }
		}

		/// <summary>
		/// Rows bound to the grid. RefreshAccountInfo replaces this with a new list on each load,
		/// while ClearHistory empties the current instance in place.
		/// </summary>
		private List<UnencryptedArchiveTechPassword> UnfilteredAccountInfo = new List<UnencryptedArchiveTechPassword>();

		public TechPasswordHistoryControl()
		{
			VM = new TechPasswordHistoryViewModel();
			InitializeComponent();
			CommandBindings.Add(new CommandBinding(Refresh, ButtonRefresh_Click));
		}

		/// <summary>
		/// The reload runs on the calling thread, including the server request made by
		/// LoadPasswords.
		/// </summary>
		public void ShowHistory(UnencryptedTechAccount techAccount)
		{
			TechAccount = techAccount;
			RefreshAccountInfo();
		}

		/// <summary>
		/// Empties the existing list and rebinds it; the list gives no change notice, so the grid
		/// is refreshed to show no rows.
		/// </summary>
		public void ClearHistory()
		{
			TechAccount = null;
			UnfilteredAccountInfo.Clear();
			DataGridUsernamesPasswords.ItemsSource = UnfilteredAccountInfo;
			DataGridUsernamesPasswords.Items.Refresh();
		}

		public override void SaveSpecialOptions()
		{
		}

		public override void SaveBeforeExit()
		{
		}

		protected override void LoadColumnIndexOption(DataGridColumn column, string name)
		{
		}

		protected override void LoadSortColumn()
		{
		}

		protected override void LoadSpecialOptions()
		{
		}

		protected override void LoadOptionsFromPreviousExit()
		{
		}

		public override void SetMessage(string message = "")
		{
			CallDispatched(this.Dispatcher, () =>
			{
				LabelRemainingSeconds.Text = message;
			});
		}

		/// <summary>
		/// Puts the four send labels back to their default texts and blanks the special warning.
		/// </summary>
		protected override void ResetAllButtonLabels()
		{
			TextBlockSendBoth.Text = Consts.ButtonText.SendBoth;
			TextBlockSendUsername.Text = Consts.ButtonText.SendUserName;
			TextBlockSendPassword.Text = Consts.ButtonText.SendPassword;
			TextBlockSendOTP.Text = Consts.ButtonText.SendOTP;
			LabelSpecialWarning.Text = "";
		}

		/// <summary>
		/// Starts from an empty list, so when the connection check or the fetch throws, the caller
		/// gets no entries instead of an exception.
		/// </summary>
		private List<RESTData.TechPasswordArchive> LoadPasswords(int TechPasswordId)
		{
			MainWindow.LogMessage($"Run: TechPasswordHistoryControl.LoadPasswords {DateTime.Now.ToLocalTime()}");
			var result = new List<RESTData.TechPasswordArchive>();
			try
			{
				MainWindow.LogMessage($"Refreshing Tech Password History for {TechPasswordId} at {DateTime.Now.ToLocalTime()}");
				// Both this check and the fetch below sit in the try, so a failure in either lands
				// in the catch.
				this.MainWindow.CentralHost.CheckConnection();
				result = this.MainWindow.CentralHost.tech.GetArchiveTechPasswordInfoList(TechPasswordId, this.MainWindow.Keys.RSAWrapper);
				// The flags are set only after the fetch returns; a throw leaves them at offline
				// and cached instead.
				VM.IsOnline = true;
				VM.InfoIsCached = false;
			}
			catch (Exception ex)
			{
				MainWindow.LogMessage($"Failed loading Tech Password History for {TechPasswordId}: {ex.Message}.", logLevel: BasicLogger.LogLevels.Info);
				VM.IsOnline = false;
				VM.InfoIsCached = true;
			}
			return result;
		}

		/// <summary>
		/// Routes the base-class refresh to the private reload below.
		/// </summary>
		public override void RefreshAccountInfo(bool alwaysRefresh = false)
		{
			RefreshAccountInfo();
		}

		private void RefreshAccountInfo()
		{
			// With no account there is nothing to load, so the user is sent back to the tech
			// passwords tab.
			if (this.TechAccount == null)
			{
				MainWindow.LogMessage($"TechAccount is null! {DateTime.Now.ToLocalTime()}");
				this.MainWindow.SwapToTechPasswordsTab();
				return;
			}
			// Order: load and wrap the archive, bind it, set the message, sort, then update the
			// button flags. On a failed load the wrapped list is built from an empty list, so the
			// grid shows no rows.
			try
			{
				// First, Load from online/cached
				UnfilteredAccountInfo = UnencryptedArchiveTechPassword.FromRestData(TechAccount, LoadPasswords(TechAccount.TechPasswordId)).ToList();

				// Then copy over to the display
				DataGridUsernamesPasswords.ItemsSource = UnfilteredAccountInfo;

				// Setup the message label
				if (VM.InfoIsCached)
				{
					// InfoIsCached was set to true by LoadPasswords when the server could not be
					// reached.
					LabelRemainingSeconds.Text = "history could not" + System.Environment.NewLine + "be loaded";
				}
				else
				{
					LabelRemainingSeconds.Text = "";
				}

				// Finally sort
				UnfilteredAccountInfo.Sort((x, y) => y.DateCreated.CompareTo(x.DateCreated));

				// Update Selected Dependents
				UpdateSelectedRowDependents();
			}
			catch (Exception ex)
			{
				// Any exception while wrapping, binding or sorting is shown in a message box with
				// its stack trace instead of being passed on.
				MessageBox.Show("Error in TechPasswordHistoryControl.RefreshAccountInfo: " + ex.Message + " " + ex.StackTrace);
			}
		}

		private void UpdateSelectedRowDependents()
		{
			// All three flags start false so that, with no row selected, the password, user name
			// and OTP actions stay disabled.
			this.VM.PasswordItemsEnabled = false;
			this.VM.UserNameItemsEnabled = false;
			this.VM.HasSecondFactor = false;

			// The as cast gives null when nothing is selected.
			var selectedPassword = DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveTechPassword;
			if (selectedPassword != null)
			{
				// Each flag is true only for a non-empty field; a row with a password but an empty
				// user name enables only the password items.
				this.VM.PasswordItemsEnabled = !String.IsNullOrEmpty(selectedPassword.Password);
				this.VM.UserNameItemsEnabled = !String.IsNullOrEmpty(selectedPassword.UserName);
				// HasSecondFactor is reset above as well, so with the selection null it keeps no
				// stale value.
				this.VM.HasSecondFactor = !String.IsNullOrEmpty(selectedPassword.SecondFactor);
			}
		}

		protected override void ClearSearch(bool andApplyFilters)
		{
		}

		protected override void ApplySearchFilters(bool clearWindowTitles = true)
		{
		}

		/// <summary>
		/// Double-clicking this element switches the main window's dark mode on or off.
		/// </summary>
		private void TelreriaSoftware_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			this.MainWindow.ToggleDarkMode();
		}

		private void ButtonRefresh_Click(object sender, RoutedEventArgs re)
		{
			RefreshAccountInfo();
		}

		/// <summary>
		/// Each send handler reads the grid selection at click time and passes the label to update,
		/// the cancel text, what to get and the usage type to SendCredential.
		/// </summary>
		private void ButtonSendBoth_Click(object sender, RoutedEventArgs e)
		{
			SendCredential(
						credential: DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveTechPassword,
						buttonLabel: TextBlockSendBoth,
						specialMessage: LabelSpecialWarning,
						buttonMessage: Consts.ButtonText.CancelBoth,
						getWhat: Consts.GetWhat.Both,
						usageType: Consts.UsageType.SendBoth);
		}

		private void ButtonSendUsername_Click(object sender, RoutedEventArgs e)
		{
			SendCredential(
						credential: DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveTechPassword,
						buttonLabel: TextBlockSendUsername,
						specialMessage: LabelSpecialWarning,
						buttonMessage: Consts.ButtonText.CancelUserName,
						getWhat: Consts.GetWhat.UserName,
						usageType: Consts.UsageType.SendUser);
		}

		private void ButtonSendPassword_Click(object sender, RoutedEventArgs e)
		{
			SendCredential(
						credential: DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveTechPassword,
						buttonLabel: TextBlockSendPassword,
						specialMessage: LabelSpecialWarning,
						buttonMessage: Consts.ButtonText.CancelPassword,
						getWhat: Consts.GetWhat.Password,
						usageType: Consts.UsageType.SendPass);
		}

		private void ButtonSendOTP_Click(object sender, RoutedEventArgs e)
		{
			SendCredential(
						credential: DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveTechPassword,
						buttonLabel: TextBlockSendOTP,
						specialMessage: LabelSpecialWarning,
						buttonMessage: Consts.ButtonText.CancelOTP,
						getWhat: Consts.GetWhat.OTP,
						usageType: Consts.UsageType.SendOTP);
		}

		/// <summary>
		/// Copy handlers pass what to copy, the usage type and the message to show; the password
		/// message includes Consts.ClipboardClearSeconds.
		/// </summary>
		private void ButtonCopyUsername_Click(object sender, RoutedEventArgs e)
		{
			CopyCredential(
						credential: DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveTechPassword,
						getWhat: Consts.GetWhat.UserName,
						usageType: Consts.UsageType.CopyUser,
						message: "User Name\nCopied");
		}

		private void ButtonCopyUsernameNoDomain_Click(object sender, RoutedEventArgs e)
		{
			CopyCredential(
						credential: DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveTechPassword,
						getWhat: Consts.GetWhat.UserNameNoDomain,
						usageType: Consts.UsageType.CopyUser,
						message: "User Name\nCopied");
		}

		private void ButtonCopyPassword_Click(object sender, RoutedEventArgs e)
		{
			CopyCredential(
						credential: DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveTechPassword,
						getWhat: Consts.GetWhat.Password,
						usageType: Consts.UsageType.CopyPass,
						message: $"Password Copied\n(Cleared in {Consts.ClipboardClearSeconds}s)");
		}

		private void ButtonCopyOTP_Click(object sender, RoutedEventArgs e)
		{
			CopyCredential(
						credential: DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveTechPassword,
						getWhat: Consts.GetWhat.OTP,
						usageType: Consts.UsageType.CopyOTP,
						message: "OTP Copied");
		}

		/// <summary>
		/// A new selection recomputes which actions are enabled.
		/// </summary>
		private void DataGridUsernamesPasswords_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdateSelectedRowDependents();
		}
	}
}
