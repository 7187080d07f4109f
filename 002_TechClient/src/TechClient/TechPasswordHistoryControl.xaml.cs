/*
 * Shows the archived credentials of one tech account in a grid and lets the user either type them
 * into another window or copy them to the clipboard. ShowHistory sets TechAccount and reloads.
 * LoadPasswords fetches the archive entries from the central host, and RefreshAccountInfo binds
 * them newest first and enables only the actions the selected row supports. Each send or copy
 * first posts a signed usage record whose type ends in "history". Status messages share one timer
 * field, so a newer message cancels the pending clear of an older one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TechClient.Unencrypted;
using Telreria;
using RESTData;
using Telreria.TechClient;

namespace TechClient {
    /// Interaction logic for TechPasswordHistoryControl.xaml
    public partial class TechPasswordHistoryControl : PasswordControlInterface {

        /// <summary>
        /// One-shot timer that blanks the current status message. At most one is held at a time,
        /// and ClearMessage compares a firing timer against it so stale callbacks are ignored.
        /// </summary>
        private Timer MessageClear;
        protected override string OptionPrefix { get => "TechPasswordHistoryTab"; }

        /// <summary>
        /// F5 runs the refresh through the command binding added in the constructor.
        /// </summary>
        public static RoutedCommand Refresh = new RoutedCommand("Refresh", typeof(ManagedPasswordsControl), new InputGestureCollection() { new KeyGesture(Key.F5) });
        /// <summary>
        /// Registered as a dependency property so the XAML can bind to the account. Null means no
        /// account is chosen, and RefreshAccountInfo then switches to the passwords tab instead of
        /// loading.
        /// </summary>
        public static readonly DependencyProperty TechAccountProperty =
            DependencyProperty.Register("TechAccount", typeof(UnencryptedTechAccount), typeof(TechPasswordHistoryControl));
        public UnencryptedTechAccount TechAccount
        {
            get { return (UnencryptedTechAccount)GetValue(TechAccountProperty); }
            set { SetValue(TechAccountProperty, value); }
        }

        /// <summary>
        /// Rows from the last load, used as the grid's ItemsSource. The list is sorted in place
        /// after it is bound.
        /// </summary>
        List<UnencryptedArchiveTechPassword> UnfilteredAccountInfo = new List<UnencryptedArchiveTechPassword>();
        public TechPasswordHistoryControl() {
            InitializeComponent();
            this.CommandBindings.Add(new CommandBinding(Refresh, ButtonRefresh_Click));
        }

        /// <summary>
        /// The account must be set before the refresh, because RefreshAccountInfo reads TechAccount
        /// and returns early when it is null.
        /// </summary>
        public void ShowHistory(UnencryptedTechAccount techAccount) {
            this.TechAccount = techAccount;
            RefreshAccountInfo();
        }

        /// <summary>
        /// Binds a new empty list, so the grid rebinds and no old credentials stay visible.
        /// </summary>
        public void ClearHistory() {
            // With TechAccount null, a later refresh swaps to the passwords tab rather than
            // reloading old data.
            this.TechAccount = null;
            UnfilteredAccountInfo = new List<UnencryptedArchiveTechPassword>();
            DataGridUsernamesPasswords.ItemsSource = UnfilteredAccountInfo;
        }

        /// <summary>
        /// The option hooks from the base class are empty, so this tab saves and restores no
        /// column, sort or other options.
        /// </summary>
        public override void SaveSpecialOptions() {
        }

        public override void SaveBeforeExit() {
        }

        protected override void LoadColumnIndexOption(DataGridColumn column, string name) {
        }

        protected override void LoadSortColumn() {
        }

        protected override void LoadSpecialOptions() {
        }

        protected override void LoadOptionsFromPreviousExit() {
        }

        /// <summary>
        /// Runs on a timer thread with the timer as its state; the work is dispatched to the UI
        /// thread, where only the timer of the message still shown clears it.
        /// </summary>
        private void ClearMessage(Object newContents) {
            CallDispatched(Dispatcher, () => {
                // A newer message replaces MessageClear, so an older timer that fires late sees a
                // mismatch and leaves the newer text in place.
                if (MessageClear != newContents) return;
                MessageClear?.Dispose();
                MessageClear = null;
                SetMessage("");
            });
        }

        private void SetMessageWithClear(String message) {
            // The previous timer is stopped and disposed first so its pending callback cannot
            // blank the message about to be shown.
            if (MessageClear != null) {
                MessageClear?.Change(Timeout.Infinite, Timeout.Infinite);
                MessageClear?.Dispose();
                MessageClear = null;
            }
            SetMessage(message);
            // An empty message only clears the label. Any other text gets a fresh timer, created
            // without a due time and then armed to fire once after Consts.MessageClearTimeout,
            // since the period is Infinite.
            if (message != string.Empty) {
                MessageClear = new Timer(ClearMessage);
                MessageClear.Change(Consts.MessageClearTimeout, Timeout.Infinite);
            }
        }

        public override void SetMessage(String message = "") {
            // Marshalled through the dispatcher, so it is safe to call from any thread.
            CallDispatched(Dispatcher, () => { LabelRemainingSeconds.Text = message; });
        }

        /// <summary>
        /// Restoring the default captions also removes the cancel captions that SendCredential uses
        /// as its pending-send state.
        /// </summary>
        private void ResetAllButtonLabels() {
            TextBlockSendBoth.Text = Consts.ButtonText.SendBoth;
            TextBlockSendUsername.Text = Consts.ButtonText.SendUserName;
            TextBlockSendPassword.Text = Consts.ButtonText.SendPassword;
            TextBlockSendOTP.Text = Consts.ButtonText.SendOTP;
            LabelSpecialWarning.Text = "";
        }

        public override void ResetAllButtonTexts() {
            CallDispatched(Dispatcher, () => { ResetAllButtonLabels(); });
        }

        /// <summary>
        /// The button caption doubles as state. If it contains cancelText, a send is pending and
        /// this click cancels it. Otherwise, with a selected row, every caption is reset so only
        /// this button shows cancel, usage is logged, and the credential is handed to keySender.
        /// With no row selected nothing happens.
        /// </summary>
        void SendCredential(TextBlock tb, String cancelText, String getWhat, String sendWhat) {
            if (tb.Text.ToString().Contains(cancelText)) {
                keySender.CancelSend();
                ResetAllButtonTexts();
                return;
            }
            UnencryptedArchiveTechPassword archivePassword = DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveTechPassword;
            if (archivePassword != null) {
                ResetAllButtonTexts();
                keySender.ResetSend();
                if (MainWindow.CheckInputMapping()) {
                    LabelSpecialWarning.Text = Consts.NonDefaultLanguageWithoutMappingUsedWarning;
                }
                tb.Text = cancelText;
                // Usage is recorded before the credential is taken. For example, the password
                // button posts Consts.UsageType.SendPass followed by "history".
                MainWindow.CentralHost.tech.PostTechPasswordUsageSigned(TechAccount.TechPasswordId, sendWhat+"history", MainWindow.Keys.RSAWrapper);
                keySender.SetSendKeys(archivePassword.GetCredential(getWhat));
                if (MainWindow.MinimizeOnSend) { MainWindow.Minimize(); }
            }
        }

        /// <summary>
        /// Any pending typed send is cancelled before copying. Only "Password" gets an auto-clear
        /// delay of Consts.ClipboardClearSeconds; every other kind passes 0. GetCredential's result
        /// is joined with no separator. Any exception, including a failed usage post, is shown in a
        /// message box.
        /// </summary>
        void CopyCredential(String getWhat, String sendWhat, String msg) {
            try {
                UnencryptedArchiveTechPassword archivePassword = DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveTechPassword;
                if (archivePassword != null) {
                    keySender.CancelSend();
                    ResetAllButtonTexts();
                    MainWindow.CentralHost.tech.PostTechPasswordUsageSigned(TechAccount.TechPasswordId, sendWhat+"history", MainWindow.Keys.RSAWrapper);
                    clearingClipboard.SetClipboardWithAutoclear(string.Join("", archivePassword.GetCredential(getWhat)), getWhat == "Password" ? Consts.ClipboardClearSeconds : 0);
                    // For OTP, the message gains the code's remaining validity in seconds, taken
                    // at copy time.
                    if (getWhat == "OTP") { msg += string.Format("\n(Valid for {0}s)", archivePassword.OTPRemainingSeconds); }
                    SetMessageWithClear(msg);
                }
            } catch (Exception e) {
                MessageBox.Show("Error trying to copy: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the archive entries for the given id. On any exception it returns the empty list
        /// created here and flips IsOnline to false and InfoIsCached to true.
        /// </summary>
        List<TechPasswordArchive> LoadPasswords(int TechPasswordId) {
            MainWindow.LogMessage(string.Format("Run: TechPasswordHistoryControl.LoadPasswords {0}", DateTime.Now.ToLocalTime()), BasicLogger.LogLevels.Unspecified);
            List<TechPasswordArchive> infoList = new List<TechPasswordArchive>();
            try {
                MainWindow.LogMessage(string.Format("Refreshing Tech Password History for {0} at {1}", TechPasswordId, DateTime.Now.ToLocalTime()), BasicLogger.LogLevels.Unspecified);
                RESTClient.connected = true;
                infoList = MainWindow.CentralHost.tech.GetArchiveTechPasswordInfoList(TechPasswordId, MainWindow.Keys.RSAWrapper);
                IsOnline = true; // if no exception there
                InfoIsCached = false;
            } catch (Exception e) {
                MainWindow.LogMessage(string.Format("Failed loading Tech Password History for {0}: {1}.", TechPasswordId, e.Message), BasicLogger.LogLevels.Info);
                IsOnline = false;
                InfoIsCached = true;
            }
            return infoList;
        }

        /// <summary>
        /// The alwaysRefresh argument is ignored; every call reloads from the host.
        /// </summary>
        public override void RefreshAccountInfo(bool alwaysRefresh = false) {
            RefreshAccountInfo();
        }

        void RefreshAccountInfo() {
            MainWindow.LogMessage(string.Format("Run: TechPasswordHistoryControl.RefreshAccountInfo {0}", DateTime.Now.ToLocalTime()), BasicLogger.LogLevels.Unspecified);
            if (TechAccount == null) {
                MainWindow.LogMessage(string.Format("TechAccount is null! {0}", DateTime.Now.ToLocalTime()), BasicLogger.LogLevels.Unspecified);
                MainWindow.SwapToTechPasswordsTab();
                return;
            }

            try {
                // FromRestData converts the REST entries, and the query only materialises them
                // into a new list.
                UnfilteredAccountInfo = (from item in UnencryptedArchiveTechPassword.FromRestData(LoadPasswords(TechAccount.TechPasswordId)) select item).ToList();
                DataGridUsernamesPasswords.ItemsSource = UnfilteredAccountInfo;

                // InfoIsCached is set by the LoadPasswords call just above, so the label reflects
                // this load.
                if (InfoIsCached) {
                    LabelRemainingSeconds.Text = "cached account" + Environment.NewLine + "data shown";
                } else {
                    LabelRemainingSeconds.Text = "";
                }

                // Comparing y to x sorts descending. Entries created on day 1 and day 3 end up
                // with day 3 first.
                UnfilteredAccountInfo.Sort(delegate(UnencryptedArchiveTechPassword x, UnencryptedArchiveTechPassword y) {
                   return y.DateCreated.CompareTo(x.DateCreated);
                    });
                // Rebinding can change or drop the selection, so the enabled state of the buttons
                // and menu items is recomputed.
                UpdateSelectedRowDependents();
            } catch (Exception e) {
                MessageBox.Show("Error in TechPasswordHistoryControl.RefreshAccountInfo: " + e.Message + " "+e.StackTrace);
            }
        }

        void UpdateSelectedRowDependents() {
            // All flags start false, so with no selected row the name, password and OTP actions
            // are disabled.
            PasswordItemsEnabled = false;
            UserNameItemsEnabled = false;
            HasSecondFactor = false;
            UnencryptedArchiveTechPassword credential = DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveTechPassword;
            if (credential != null) {
                PasswordItemsEnabled = !string.IsNullOrEmpty(credential.Password);
                UserNameItemsEnabled = !string.IsNullOrEmpty(credential.UserName);
                HasSecondFactor = !string.IsNullOrEmpty(credential.SecondFactor);
            }
            // "Send both" follows the password flag alone, so a row with a password but no user
            // name still enables it.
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

        /// <summary>
        /// Double-clicking this element toggles the main window's dark mode.
        /// </summary>
        private void TelreriaSoftware_MouseDoubleClick(object sender, MouseEventArgs e) {
            MainWindow.ToggleDarkMode();
        }

        private void ButtonRefresh_Click(object sender, RoutedEventArgs re) {
            RefreshAccountInfo();
        }

        private void ButtonSendBoth_Click(object sender, RoutedEventArgs e) {
            SendCredential(TextBlockSendBoth, Consts.ButtonText.CancelBoth, "Both", Consts.UsageType.SendBoth);
        }

        private void ButtonSendUsername_Click(object sender, RoutedEventArgs e) {
            SendCredential(TextBlockSendUsername, Consts.ButtonText.CancelUserName, "UserName", Consts.UsageType.SendUser);
        }

        private void ButtonSendPassword_Click(object sender, RoutedEventArgs e) {
            SendCredential(TextBlockSendPassword, Consts.ButtonText.CancelPassword, "Password", Consts.UsageType.SendPass);
        }

        private void ButtonSendOTP_Click(object sender, RoutedEventArgs e) {
            SendCredential(TextBlockSendOTP, Consts.ButtonText.CancelOTP, "OTP", Consts.UsageType.SendOTP);
        }

        private void ButtonCopyUsername_Click(object sender, RoutedEventArgs e) {
            CopyCredential("UserName", Consts.UsageType.CopyUser, "User Name\nCopied");
        }

        /// <summary>
        /// Both user-name copies log the same CopyUser usage type and differ only in the credential
        /// kind requested.
        /// </summary>
        private void ButtonCopyUsernameNoDomain_Click(object sender, RoutedEventArgs e) {
            CopyCredential("UserNameNoDomain", Consts.UsageType.CopyUser, "User Name\nCopied");
        }

        private void ButtonCopyPassword_Click(object sender, RoutedEventArgs e) {
            // The message quotes the same Consts.ClipboardClearSeconds that CopyCredential uses as
            // the clipboard delay for "Password".
            CopyCredential("Password", Consts.UsageType.CopyPass, string.Format("Password Copied\n(Cleared in {0}s)", Consts.ClipboardClearSeconds));
        }

        private void ButtonCopyOTP_Click(object sender, RoutedEventArgs e) {
            CopyCredential("OTP", Consts.UsageType.CopyOTP, "OTP Copied");
        }

        /// <summary>
        /// Every selection change re-derives which actions the new row supports.
        /// </summary>
        private void DataGridUsernamesPasswords_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            UpdateSelectedRowDependents();
        }
    }
}
