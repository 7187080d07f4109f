/*
 * Shows the archived credentials of one managed account in a grid and lets the user type or copy a
 * chosen old credential. ShowHistory sets the account, and RefreshAccountInfo loads its archive
 * through LoadPasswords, binds it and sorts it newest first. If the load throws, LoadPasswords
 * returns an empty list and flags the data as cached. Selecting a row enables each button and menu
 * item according to which fields are non-empty. Send handlers use the button's own text to decide
 * between starting and cancelling a keystroke send. Copy handlers use the clipboard and a status
 * message that a one-shot timer clears, and both sends and copies post a usage record for the
 * account.
 */
using Telreria.TechClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TechClient
{
	public partial class ManagedPasswordHistoryControl : PasswordControlInterface
	{
		/// <summary>
		/// Prefix for this tab's options; the load and save hooks below do nothing here, so the
		/// history tab keeps no options of its own.
		/// </summary>
		protected override string OptionPrefix => "ManagedHistoryTab";

		/// <summary>
		/// At most one pending clear exists, and ClearMessage compares against this field so that a
		/// replaced timer's late tick does nothing.
		/// </summary>
		Timer MessageClear;
		/// <summary>
		/// F5 gesture, bound in the constructor to the same handler as the refresh button.
		/// </summary>
		public static RoutedCommand Refresh = new RoutedCommand("Refresh", typeof(ManagedPasswordsControl), new InputGestureCollection()
		{
			new KeyGesture(Key.F5)
		});

		public ManagedPasswordHistoryControl() : base()
		{
			InitializeComponent();
			CommandBindings.Add(new CommandBinding(Refresh, ButtonRefresh_Click));
		}

		/// <summary>
		/// Dependency property holding the shown account; while it is null, RefreshAccountInfo
		/// loads nothing and switches to the managed passwords tab.
		/// </summary>
		public static readonly DependencyProperty ManagedAccountProperty = DependencyProperty.Register(
			"ManagedAccount",
			typeof(Unencrypted.UnencryptedManagedAccount),
			typeof(ManagedPasswordHistoryControl)
		);
		public Unencrypted.UnencryptedManagedAccount ManagedAccount
		{
			get { return (Unencrypted.UnencryptedManagedAccount)GetValue(ManagedAccountProperty); }
			set { SetValue(ManagedAccountProperty, value); }
		}
		/// <summary>
		/// Rows bound to the grid; each load assigns a new list rather than changing the old one.
		/// </summary>
		List<Unencrypted.UnencryptedArchiveAccountInfo> UnfilteredAccountInfo = new List<Unencrypted.UnencryptedArchiveAccountInfo>();

		/// <summary>
		/// The account has to be set before refreshing, because the refresh reads its DomainId.
		/// </summary>
		public void ShowHistory(Unencrypted.UnencryptedManagedAccount value)
		{
			ManagedAccount = value;
			RefreshAccountInfo();
		}

		public void ClearHistory()
		{
			// The grid is pointed at a new empty list, so it rebinds and no stale rows from the
			// previous account remain.
			ManagedAccount = null;
			UnfilteredAccountInfo = new List<Unencrypted.UnencryptedArchiveAccountInfo>();
			DataGridUsernamesPasswords.ItemsSource = UnfilteredAccountInfo;
		}


		public override void SaveSpecialOptions()
		{
			// Nothing is saved for the history tab
		}

		public override void SaveBeforeExit()
		{
			// nothing to do here
		}

		protected override void LoadColumnIndexOption(DataGridColumn column, string name)
		{
			// nothing to do here
		}

		protected override void LoadSortColumn()
		{
			// nothing to do here
		}

		protected override void LoadSpecialOptions()
		{
		}

		protected override void LoadOptionsFromPreviousExit()
		{
		}

		/// <summary>
		/// Runs on a timer thread with the timer as its state; the work is dispatched to the UI
		/// thread, where only the timer of the message still shown clears it.
		/// </summary>
		private void ClearMessage(object newContents)
		{
			PasswordControlInterface.CallDispatched(Dispatcher, delegate
			{
				// A mismatch means SetMessageWithClear has already replaced or dropped that timer,
				// so this tick is stale and must not erase a newer message.
				if (MessageClear != newContents) return;
				MessageClear?.Dispose();
				MessageClear = null;
				SetMessage("");
			});
		}

		private void SetMessageWithClear(string message)
		{
			// Stops and disposes any pending clear first. Example: copying a user name and then a
			// password within the timeout drops the first timer, so the password message stays for
			// a full timeout.
			if (MessageClear != null)
			{
				MessageClear?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
				MessageClear?.Dispose();
				MessageClear = null;
			}
			SetMessage(message);
			if (message != String.Empty) // don't bother clearing empty messages, that wipes the timer out if password and username are copied to clipboard
			{
				MessageClear = new Timer(ClearMessage);
				// Infinite period makes it fire once, after MessageClearTimeout.
				MessageClear.Change(Telreria.Consts.MessageClearTimeout, System.Threading.Timeout.Infinite);
			}
		}

		public override void SetMessage(string message = "")
		{
			// Dispatched because timer callbacks call this from another thread; the default empty
			// string blanks the label.
			PasswordControlInterface.CallDispatched(Dispatcher, delegate { LabelRemainingSeconds.Text = message; });
		}


		/// <summary>
		/// Must run on the UI thread, and ResetAllButtonTexts dispatches it. It restores labels
		/// that SendCredential swapped to cancel texts and clears the input mapping warning.
		/// </summary>
		private void ResetAllButtonLabels()
		{
			TextBlockSendBoth.Text = Telreria.Consts.ButtonText.SendBoth;
			TextBlockSendUsername.Text = Telreria.Consts.ButtonText.SendUserName;
			TextBlockSendPassword.Text = Telreria.Consts.ButtonText.SendPassword;
			TextBlockSendOTP.Text = Telreria.Consts.ButtonText.SendOTP;

			LabelSpecialWarning.Text = "";
		}

		public override void ResetAllButtonTexts()
		{
			PasswordControlInterface.CallDispatched(Dispatcher, delegate { ResetAllButtonLabels(); });
		}

		/// <summary>
		/// The label text doubles as state: if it contains cancelText, a send is running and this
		/// click cancels it. Otherwise, with a row selected, all labels and the pending send are
		/// reset, the clicked label becomes cancelText, usage is posted, and the credential goes to
		/// keySender. With no row selected, nothing happens.
		/// </summary>
		private void SendCredential(TextBlock tb, string cancelText, Telreria.Consts.GetWhat getWhat, string sendWhat)
		{
			// is text to be cancelling?
			if (tb.Text.ToString().Contains(cancelText))
			{
				keySender.CancelSend();
				ResetAllButtonTexts();
				return;
			}

			// has a row been selected?
			Unencrypted.UnencryptedArchiveAccountInfo account = DataGridUsernamesPasswords.SelectedItem as Unencrypted.UnencryptedArchiveAccountInfo;
			if (account != null)
			{
				ResetAllButtonTexts();
				keySender.ResetSend();

				if (MainWindow.CheckInputMapping())
				{
					// Shown when CheckInputMapping returns true; the next ResetAllButtonLabels
					// clears it.
					LabelSpecialWarning.Text = Telreria.Consts.NonDefaultLanguageWithoutMappingUsedWarning;
				}

				tb.Text = cancelText;
				// if sending credentials, update the last sent field
				MainWindow.CentralHost.tech.PostAccountUsageSigned(ManagedAccount.DomainId, sendWhat + "history", MainWindow.Keys.RSAWrapper);

				// The usage posted just above is tagged with the usage type followed by "history".
				keySender.SetSendKeys(account.GetCredential(getWhat));
				if (MainWindow.MinimizeOnSend) { MainWindow.Minimize(); }
			}
		}

		/// <summary>
		/// Unlike sending, copying first cancels any keystroke send in progress and resets the
		/// labels. Any exception, including from the usage post, ends in a message box rather than
		/// escaping the click handler.
		/// </summary>
		private void CopyCredential(Telreria.Consts.GetWhat getWhat, string sendWhat, string msg)
		{
			try
			{
				Unencrypted.UnencryptedArchiveAccountInfo account = DataGridUsernamesPasswords.SelectedItem as Unencrypted.UnencryptedArchiveAccountInfo;
				if (account != null)
				{
					keySender.CancelSend();
					ResetAllButtonTexts();
					// if sending credentials, update the last sent field
					MainWindow.CentralHost.tech.PostAccountUsageSigned(ManagedAccount.DomainId, sendWhat + "history", MainWindow.Keys.RSAWrapper);

					// String.Join flattens what GetCredential returns into one string; the clear
					// delay is ClipboardClearSeconds for passwords and 0 for every other kind.
					clearingClipboard.SetClipboardWithAutoclear(String.Join("", account.GetCredential(getWhat)), getWhat == Telreria.Consts.GetWhat.Password ? Telreria.Consts.ClipboardClearSeconds : 0);
					// Example: with OTPRemainingSeconds at 17, the message reads "OTP Copied",
					// then "(Valid for 17s)" on a second line.
					if (getWhat == Telreria.Consts.GetWhat.OTP) msg += String.Format("\n(Valid for {0}s)", account.OTPRemainingSeconds);
					SetMessageWithClear(msg);
				}
			}
			catch (Exception e)
			{
				MessageBox.Show("Error trying to copy: " + e.Message);
			}
		}

		/// <summary>
		/// IsOnline and InfoIsCached are set from whether the server call threw; on failure the
		/// caller gets the empty list created beforehand.
		/// </summary>
		private List<RESTData.ArchiveAccountInfo> LoadPasswords(int passwordId)
		{
			MainWindow.LogMessage($"Run: ManagedPasswordHistoryControl.LoadPasswords {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
			List<RESTData.ArchiveAccountInfo> result = new List<RESTData.ArchiveAccountInfo>();
			try
			{
				MainWindow.LogMessage($"Refreshing Managed Password History for {passwordId} at {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
				Telreria.RESTClient.connected = true;
				result = this.MainWindow.CentralHost.tech.GetArchiveManagedPasswordInfoList(passwordId, MainWindow.Keys.RSAWrapper);
				IsOnline = true;
				InfoIsCached = false;
			}
			catch (Exception ex)
			{
				MainWindow.LogMessage($"Failed loading Managed Password History for {passwordId}: {ex.Message}.", BasicLogger.LogLevels.Info);
				IsOnline = false;
				InfoIsCached = true;
			}
			return result;
		}

		public override void RefreshAccountInfo(bool alwaysRefresh = false)
		{
			// pointless parameter to match parent
			RefreshAccountInfo();
		}

		/// <summary>
		/// Requires ManagedAccount; without one it switches tabs and returns. The sort just below
		/// works in place on the list already bound, and it swaps x and y in the comparison, so the
		/// newest DateCreated comes first.
		/// </summary>
		private void RefreshAccountInfo()
		{
			MainWindow.LogMessage($"Run: ManagedPasswordHistoryControl.RefreshAccountInfo {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
			if (ManagedAccount == null)
			{
				MainWindow.LogMessage($"ManagedAccount is null! {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
				MainWindow.SwapToManagedPasswordsTab();
				return;
			}
			try
			{
				UnfilteredAccountInfo = Unencrypted.UnencryptedArchiveAccountInfo.FromRestData(LoadPasswords(ManagedAccount.DomainId)).ToList();
				DataGridUsernamesPasswords.ItemsSource = UnfilteredAccountInfo;
				// InfoIsCached was just set by LoadPasswords, so the label reflects this load's
				// outcome.
				if (InfoIsCached)
				{
					LabelRemainingSeconds.Text = "cached account" + Environment.NewLine + "data shown";
				}
				else
				{
					LabelRemainingSeconds.Text = "";
				}

				// sort in date created order
				UnfilteredAccountInfo.Sort((x, y) => y.DateCreated.CompareTo(x.DateCreated));

				// Runs after rebinding, so buttons match whatever row is selected in the new data.
				UpdateSelectedRowDependents();
			}
			catch (Exception e)
			{
				// Shows the message and stack trace instead of letting the exception reach the
				// caller.
				MessageBox.Show("Error in ManagedPasswordHistoryControl.RefreshAccountInfo: " + e.Message + " " + e.StackTrace);
			}
		}

		/// <summary>
		/// Update UserNameItemsEnabled and PasswordItemsEnabled
		/// </summary>
		private void UpdateSelectedRowDependents()
		{
			// Everything starts disabled, so with no selected row every send and copy control
			// stays off. Send both depends on the password only.
			PasswordItemsEnabled = false;
			UserNameItemsEnabled = false;
			HasSecondFactor = false;

			Unencrypted.UnencryptedArchiveAccountInfo account = DataGridUsernamesPasswords.SelectedItem as Unencrypted.UnencryptedArchiveAccountInfo;
			if (account != null)
			{
				PasswordItemsEnabled = !String.IsNullOrEmpty(account.Password);
				UserNameItemsEnabled = !String.IsNullOrEmpty(account.UserName);
				HasSecondFactor = !String.IsNullOrEmpty(account.SecondFactor);
			}

			// Each flag drives the button and the menu item of the same action, so the two stay in
			// step.
			ButtonSendBoth.IsEnabled = PasswordItemsEnabled;
			ButtonSendUsername.IsEnabled = UserNameItemsEnabled;
			ButtonSendPassword.IsEnabled = PasswordItemsEnabled;
			ButtonCopyUsername.IsEnabled = UserNameItemsEnabled;
			ButtonCopyPassword.IsEnabled = PasswordItemsEnabled;
			ButtonSendOTP.IsEnabled = HasSecondFactor;
			ButtonCopyOTP.IsEnabled = HasSecondFactor;

			MenuItemSendBoth.IsEnabled = PasswordItemsEnabled;
			MenuItemSendUsername.IsEnabled = UserNameItemsEnabled;
			MenuItemSendPassword.IsEnabled = PasswordItemsEnabled;
			MenuItemCopyUsername.IsEnabled = UserNameItemsEnabled;
			MenuItemCopyPassword.IsEnabled = PasswordItemsEnabled;
			MenuItemSendOTP.IsEnabled = HasSecondFactor;
			MenuItemCopyOTP.IsEnabled = HasSecondFactor;
		}


		private void TelreriaSoftware_MouseDoubleClick(object sender, System.Windows.Input.MouseEventArgs e)
		{
			MainWindow.ToggleDarkMode();
		}

		private void ButtonRefresh_Click(object sender, RoutedEventArgs re)
		{
			RefreshAccountInfo();
		}

		/// <summary>
		/// The send-both variants differ only in the GetWhat format; they share one label and
		/// cancel text, so any of them cancels a send started by another.
		/// </summary>
		private void ButtonSendBothSAM_Click(object sender, RoutedEventArgs e)
		{
			SendCredential(TextBlockSendBoth, Telreria.Consts.ButtonText.CancelBoth, Telreria.Consts.GetWhat.BothSAM, Telreria.Consts.UsageType.SendBoth);
		}
		private void ButtonSendBothUPN_Click(object sender, RoutedEventArgs e)
		{
			SendCredential(TextBlockSendBoth, Telreria.Consts.ButtonText.CancelBoth, Telreria.Consts.GetWhat.BothUPN, Telreria.Consts.UsageType.SendBoth);
		}
		private void ButtonSendBothNoDomain_Click(object sender, RoutedEventArgs e)
		{
			SendCredential(TextBlockSendBoth, Telreria.Consts.ButtonText.CancelBoth, Telreria.Consts.GetWhat.BothNoDomain, Telreria.Consts.UsageType.SendBoth);
		}
		private void ButtonSendBoth_Click(object sender, RoutedEventArgs e)
		{
			SendCredential(TextBlockSendBoth, Telreria.Consts.ButtonText.CancelBoth, Telreria.Consts.GetWhat.Both, Telreria.Consts.UsageType.SendBoth);
		}

		/// <summary>
		/// As with send both, these user name variants share TextBlockSendUsername, so any of them
		/// cancels the others' send.
		/// </summary>
		private void ButtonSendUsernameSAM_Click(object sender, RoutedEventArgs e)
		{
			SendCredential(TextBlockSendUsername, Telreria.Consts.ButtonText.CancelUserName, Telreria.Consts.GetWhat.UserNameSAM, Telreria.Consts.UsageType.SendUser);
		}
		private void ButtonSendUsernameUPN_Click(object sender, RoutedEventArgs e)
		{
			SendCredential(TextBlockSendUsername, Telreria.Consts.ButtonText.CancelUserName, Telreria.Consts.GetWhat.UserNameUPN, Telreria.Consts.UsageType.SendUser);
		}
		private void ButtonSendUsernameNoDomain_Click(object sender, RoutedEventArgs e)
		{
			SendCredential(TextBlockSendUsername, Telreria.Consts.ButtonText.CancelUserName, Telreria.Consts.GetWhat.UserNameNoDomain, Telreria.Consts.UsageType.SendUser);
		}
		private void ButtonSendUsername_Click(object sender, RoutedEventArgs e)
		{
			SendCredential(TextBlockSendUsername, Telreria.Consts.ButtonText.CancelUserName, Telreria.Consts.GetWhat.UserName, Telreria.Consts.UsageType.SendUser);
		}

		private void ButtonSendPassword_Click(object sender, RoutedEventArgs e)
		{
			SendCredential(TextBlockSendPassword, Telreria.Consts.ButtonText.CancelPassword, Telreria.Consts.GetWhat.Password, Telreria.Consts.UsageType.SendPass);
		}
		private void ButtonSendOTP_Click(object sender, RoutedEventArgs e)
		{
			SendCredential(TextBlockSendOTP, Telreria.Consts.ButtonText.CancelOTP, Telreria.Consts.GetWhat.OTP, Telreria.Consts.UsageType.SendOTP);
		}

		/// <summary>
		/// These copy variants share the message and usage type and differ only in the format asked
		/// of GetCredential.
		/// </summary>
		private void ButtonCopyUsername_Click(object sender, RoutedEventArgs e)
		{
			CopyCredential(Telreria.Consts.GetWhat.UserName, Telreria.Consts.UsageType.CopyUser, "User Name\nCopied");
		}
		private void ButtonCopyUsernameNoDomain_Click(object sender, RoutedEventArgs e)
		{
			CopyCredential(Telreria.Consts.GetWhat.UserNameNoDomain, Telreria.Consts.UsageType.CopyUser, "User Name\nCopied");
		}
		private void ButtonCopyUsernameSAM_Click(object sender, RoutedEventArgs e)
		{
			CopyCredential(Telreria.Consts.GetWhat.UserNameSAM, Telreria.Consts.UsageType.CopyUser, "User Name\nCopied");
		}
		private void ButtonCopyUsernameUPN_Click(object sender, RoutedEventArgs e)
		{
			CopyCredential(Telreria.Consts.GetWhat.UserNameUPN, Telreria.Consts.UsageType.CopyUser, "User Name\nCopied");
		}

		private void ButtonCopyPassword_Click(object sender, RoutedEventArgs e)
		{
			// The message quotes the same ClipboardClearSeconds that CopyCredential uses as the
			// password clear delay.
			CopyCredential(Telreria.Consts.GetWhat.Password, Telreria.Consts.UsageType.CopyPass, String.Format("Password Copied\n(Cleared in {0}s)", Telreria.Consts.ClipboardClearSeconds));
		}
		private void ButtonCopyOTP_Click(object sender, RoutedEventArgs e)
		{
			CopyCredential(Telreria.Consts.GetWhat.OTP, Telreria.Consts.UsageType.CopyOTP, "OTP Copied");
		}

		private void DataGridUsernamesPasswords_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Re-evaluates which actions the newly selected row supports.
			UpdateSelectedRowDependents();
		}

	}
}
