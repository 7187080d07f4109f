/*
 * Shows the archived versions of one vault credential in a grid, and lets the user send or copy
 * the username, password or one-time code of the selected row. ShowHistory sets VaultAccount and
 * then loads. RefreshAccountInfo fetches archive entries from the central host through
 * LoadPasswords, wraps them with the current account, sorts them newest first and binds them to
 * the grid. The selected row drives which buttons the view model enables, and the send and copy
 * handlers pass that row to SendCredential and CopyCredential. The option-saving, option-loading
 * and search overrides are empty here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RESTData;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Telreria.Unencrypted;

namespace Telreria.TechClient
{
    public partial class VaultCredentialHistoryControl : PasswordControlInterface
    {
        /// <summary>
        /// F5 reaches ButtonRefresh_Click through the command binding added in the constructor, so
        /// the key reloads history the same way as the toolbar button.
        /// </summary>
        public static RoutedCommand Refresh = new RoutedCommand("Refresh", typeof(ManagedPasswordsControl), new InputGestureCollection(new[] { new KeyGesture(Key.F5) }));
        protected override string OptionPrefix { get { return "VaultHistoryTab"; } }
        /// <summary>
        /// Registered without a change callback, so setting VaultAccount alone does not reload the
        /// grid; ShowHistory pairs the assignment with a refresh.
        /// </summary>
        public static readonly DependencyProperty VaultAccountProperty =
          DependencyProperty.Register("VaultAccount", typeof(UnencryptedVaultPassword), typeof(VaultCredentialHistoryControl));

        public UnencryptedVaultPassword VaultAccount
        {
            get { return (UnencryptedVaultPassword)GetValue(VaultAccountProperty); }
            set { SetValue(VaultAccountProperty, value); }
        }

        /// <summary>
        /// Holds the online and cached flags and the button enable flags that the XAML binds to.
        /// </summary>
        public VaultPasswordHistoryViewModel VM { get; set; }

        /// <summary>
        /// Rows currently bound to the grid: RefreshAccountInfo replaces this with a new list on
        /// every load, while ClearHistory empties the existing list in place.
        /// </summary>
        private List<UnencryptedArchiveVaultPassword> UnfilteredAccountInfo = new List<UnencryptedArchiveVaultPassword>();

        #region prm constructors
        public VaultCredentialHistoryControl() : base()
        { 
            // VM is assigned before InitializeComponent because the property raises no change
            // notification, so XAML bindings to it must find an instance when the markup loads.
            VM = new VaultPasswordHistoryViewModel();
            InitializeComponent();
            this.CommandBindings.Add(new CommandBinding(Refresh, ButtonRefresh_Click));

        }
        #endregion

        #region prm public void methods
        /// <summary>
        /// Sets the account and reloads at once; passing null leads RefreshAccountInfo to switch to
        /// the vault passwords tab instead of loading anything.
        /// </summary>
        public void ShowHistory(UnencryptedVaultPassword vaultAccount)
        {
            VaultAccount = vaultAccount;
            RefreshAccountInfo();
        }

        public void ClearHistory()
        {
            // With the account nulled, a later F5 refresh takes the null branch of
            // RefreshAccountInfo instead of reloading the old account.
            VaultAccount = null;
            UnfilteredAccountInfo.Clear();
            // Reassigning the same cleared list does not refresh the grid, because List<T> raises
            // no change notifications, so the grid is refreshed.
            DataGridUsernamesPasswords.ItemsSource = UnfilteredAccountInfo;
            DataGridUsernamesPasswords.Items.Refresh();
        }

        #endregion

        #region prm override void methods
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
            // CallDispatched is given this control's Dispatcher so the label is written on the UI
            // thread whichever thread calls; the default empty message clears the label.
            CallDispatched(Dispatcher, () =>
            {
                LabelRemainingSeconds.Text = message;
            });
        }
        protected override void ResetAllButtonLabels()
        {
            // Puts each send group's text block back to its default text and empties the warning
            // label; the send handlers hand these same blocks and this label to SendCredential.
            TextBlockSendBoth.Text = Consts.ButtonText.SendBoth;
            TextBlockSendUsername.Text = Consts.ButtonText.SendUserName;
            TextBlockSendPassword.Text = Consts.ButtonText.SendPassword;
            TextBlockSendOTP.Text = Consts.ButtonText.SendOTP;
            LabelSpecialWarning.Text = "";
        }

        /// <summary>
        /// Fetches the archive list for one vault password id and returns an empty list if anything
        /// throws. It records the outcome in VM: online and not cached on success, offline and
        /// cached on failure.
        /// </summary>
        private List<VaultPasswordArchive> LoadPasswords(int VaultPasswordId)
        {
            MainWindow.LogMessage($"Run: VaultCredentialHistoryControl.LoadPasswords {DateTime.Now.ToLocalTime()}");
            List<VaultPasswordArchive> ret = new List<VaultPasswordArchive>();
            try
                {
                    MainWindow.LogMessage($"Refreshing Vault Password History for {VaultPasswordId} at {DateTime.Now.ToLocalTime()}");
                    // The connection check runs first; if it throws, control jumps to the catch
                    // and the fetch is never attempted.
                    MainWindow.CentralHost.CheckConnection(true);

                    // Passes the user's RSAWrapper along with the id; the result replaces the
                    // empty list only when the call returns normally.
                    ret = MainWindow.CentralHost.tech.GetArchiveVaultPasswordInfoList(VaultPasswordId, MainWindow.Keys.RSAWrapper);

                // These assignments run only after the fetch returns, so a throw anywhere above
                // skips them and leaves the failure values from the catch.
                VM.IsOnline = true;
                VM.InfoIsCached = false;
                }
            catch (Exception x)
                {
                    // Logged at Info level and swallowed, so the caller receives the empty list
                    // and no dialog appears for a failed fetch.
                    MainWindow.LogMessage($"Failed loading Vault Password History for {VaultPasswordId}: {x.Message}.", BasicLogger.LogLevels.Info);
                    VM.IsOnline = false;
                    VM.InfoIsCached = true;
                }

            return ret;
        }
        /// <summary>
        /// Forwards to the parameterless private overload; alwaysRefresh is not read, so every call
        /// reloads from the host.
        /// </summary>
        public override void RefreshAccountInfo(bool alwaysRefresh = false)
        {
            RefreshAccountInfo();
        }
        private void RefreshAccountInfo()
        {
            // Without an account there is no id to query, so it logs, switches to the vault
            // passwords tab and leaves the grid and the label unchanged.
            if (VaultAccount == null)
            {
                MainWindow.LogMessage($"VaultAccount is null! {DateTime.Now.ToLocalTime()}");
              
                MainWindow.SwapToVaultPasswordsTab();
                return;
            }

            try
            {
                // On a failed fetch LoadPasswords returns an empty list, so FromRestData receives
                // no entries and the grid ends up empty rather than this method throwing.
                UnfilteredAccountInfo = UnencryptedArchiveVaultPassword.FromRestData(VaultAccount, LoadPasswords(VaultAccount.VaultPasswordId)).ToList(); 
                DataGridUsernamesPasswords.ItemsSource = UnfilteredAccountInfo;

                // InfoIsCached was just set by the LoadPasswords call on the line above, so the
                // label reflects this load and not an earlier one.
                if (VM.InfoIsCached)
                {
                    // Cached mode and SetMessage both write to LabelRemainingSeconds, so a later
                    // SetMessage call replaces this notice. No history is cached, so it says none
                    // could be loaded.
                    LabelRemainingSeconds.Text = "history could not" + Environment.NewLine + "be loaded";
                }
                else
                {
                    LabelRemainingSeconds.Text = "";
                }

                // Sorts newest first by comparing y to x, which reverses the usual order: for an
                // older entry x and a newer entry y, y.DateCreated.CompareTo(x.DateCreated) is
                // positive, so x is placed after y.
                UnfilteredAccountInfo.Sort(delegate (UnencryptedArchiveVaultPassword x, UnencryptedArchiveVaultPassword y)
                {
                    return y.DateCreated.CompareTo(x.DateCreated);
                });

                // The grid just received a new source, so the enable flags are recomputed from
                // whatever row is now selected.
                UpdateSelectedRowDependents();

            }
            catch (Exception x)
            {
                // Catches failures in wrapping, binding or sorting and shows the message with its
                // stack trace; fetch failures never reach here because LoadPasswords handles them.
                MessageBox.Show("Error in VaultCredentialHistoryControl.RefreshAccountInfo: " + x.Message + " " + x.StackTrace);
            }
        }

        private void UpdateSelectedRowDependents()
        {
            // The flags are cleared first so an empty selection disables every send and copy
            // button and the OTP group.
            VM.PasswordItemsEnabled = false;
            VM.UserNameItemsEnabled = false;
            VM.HasSecondFactor = false;

            UnencryptedArchiveVaultPassword currentItem = DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveVaultPassword;
            if (currentItem != null)
            {
                // Each flag depends only on its own field: a row with a username but an empty
                // password enables the username buttons and leaves the password buttons off.
                VM.PasswordItemsEnabled = !string.IsNullOrEmpty(currentItem.Password);
                VM.UserNameItemsEnabled = !string.IsNullOrEmpty(currentItem.UserName);
                VM.HasSecondFactor = !string.IsNullOrEmpty(currentItem.SecondFactor);

            }
        }

        protected override void ClearSearch(bool andApplyFilters)
        {
           
        }
        protected override void ApplySearchFilters(bool clearWindowTitles = true)
        {
            
        }

        #endregion

        #region prm event handlers
        /// <summary>
        /// A double-click on this element toggles dark mode through MainWindow and does not touch
        /// the history.
        /// </summary>
        private void MeldaBex_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            MainWindow.ToggleDarkMode();
        }

        #region toolstrip event handlers
      

        /// <summary>
        /// Shared by the toolbar button and the F5 command binding; both reload the current
        /// VaultAccount.
        /// </summary>
        private void ButtonRefresh_Click(object sender, RoutedEventArgs re)
        {
            RefreshAccountInfo(); 
        }

        #endregion

        #region command event handlers
        /// <summary>
        /// Every send handler passes the selected row (null when nothing is selected), the text
        /// block of its button group, the warning label, that group's cancel text, which part of
        /// the credential to send and the usage type.
        /// </summary>
        private void ButtonSendBothSAM_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(
                DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveVaultPassword,
                TextBlockSendBoth,
                LabelSpecialWarning,
                Consts.ButtonText.CancelBoth,
                Consts.GetWhat.BothSAM,
                Consts.UsageType.SendBoth);
        }

        /// <summary>
        /// The SAM, UPN and NoDomain variants differ from the plain send only in the GetWhat value;
        /// the text block, cancel text and usage type stay the same.
        /// </summary>
        private void ButtonSendBothUPN_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(
                DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveVaultPassword,
                TextBlockSendBoth,
                LabelSpecialWarning,
                Consts.ButtonText.CancelBoth,
                Consts.GetWhat.BothUPN,
                Consts.UsageType.SendBoth);
        }

        private void ButtonSendBothNoDomain_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(
                DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveVaultPassword,
                TextBlockSendBoth,
                LabelSpecialWarning,
                Consts.ButtonText.CancelBoth,
                Consts.GetWhat.BothNoDomain,
                Consts.UsageType.SendBoth);
        }

        private void ButtonSendBoth_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(
                DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveVaultPassword,
                TextBlockSendBoth,
                LabelSpecialWarning,
                Consts.ButtonText.CancelBoth,
                Consts.GetWhat.Both,
                Consts.UsageType.SendBoth);
        }

        private void ButtonSendUsernameSAM_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(
                DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveVaultPassword,
                TextBlockSendUsername,
                LabelSpecialWarning,
                Consts.ButtonText.CancelUserName,
                Consts.GetWhat.UserNameSAM,
                Consts.UsageType.SendUser);
        }

        private void ButtonSendUsernameUPN_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(
                DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveVaultPassword,
                TextBlockSendUsername,
                LabelSpecialWarning,
                Consts.ButtonText.CancelUserName,
                Consts.GetWhat.UserNameUPN,
                Consts.UsageType.SendUser);
        }

        private void ButtonSendUsernameNoDomain_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(
                DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveVaultPassword,
                TextBlockSendUsername,
                LabelSpecialWarning,
                Consts.ButtonText.CancelUserName,
                Consts.GetWhat.UserNameNoDomain,
                Consts.UsageType.SendUser);
        }

        private void ButtonSendUsername_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(
                DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveVaultPassword,
                TextBlockSendUsername,
                LabelSpecialWarning,
                Consts.ButtonText.CancelUserName,
                Consts.GetWhat.UserName,
                Consts.UsageType.SendUser);
        }

        /// <summary>
        /// The password has a single send variant, with its own text block, cancel text and
        /// SendPass usage type.
        /// </summary>
        private void ButtonSendPassword_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(
                DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveVaultPassword,
                TextBlockSendPassword,
                LabelSpecialWarning,
                Consts.ButtonText.CancelPassword,
                Consts.GetWhat.Password,
                Consts.UsageType.SendPass);
        }

        /// <summary>
        /// OTP sending follows the same pattern with its own text block and usage type; the OTP
        /// buttons are enabled only when the row has a second factor.
        /// </summary>
        private void ButtonSendOTP_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(
              DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveVaultPassword,
                TextBlockSendOTP,
                LabelSpecialWarning,
                Consts.ButtonText.CancelOTP,
                Consts.GetWhat.OTP,
                Consts.UsageType.SendOTP);
        }

        /// <summary>
        /// Every copy handler passes the selected row, the part to copy, the usage type and the
        /// confirmation text; all username variants share CopyUser and the same text.
        /// </summary>
        private void ButtonCopyUsername_Click(object sender, RoutedEventArgs e)
        {
                CopyCredential(
                DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveVaultPassword,
                    Consts.GetWhat.UserName,
                    Consts.UsageType.CopyUser,
                    "User Name\nCopied");
        }

        private void ButtonCopyUsernameNoDomain_Click(object sender, RoutedEventArgs e)
        {
                CopyCredential(
                DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveVaultPassword,
                   Consts.GetWhat.UserNameNoDomain,
                    Consts.UsageType.CopyUser,
                    "User Name\nCopied");
        }

        private void ButtonCopyUsernameSAM_Click(object sender, RoutedEventArgs e)
        {
                CopyCredential(
                DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveVaultPassword,
                    Consts.GetWhat.UserNameSAM,
                    Consts.UsageType.CopyUser,
               "User Name\nCopied");
        }

        private void ButtonCopyUsernameUPN_Click(object sender, RoutedEventArgs e)
        {
                CopyCredential(
                DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveVaultPassword,
                    Consts.GetWhat.UserNameUPN,
                    Consts.UsageType.CopyUser,
                    "User Name\nCopied");
        }

        /// <summary>
        /// The confirmation embeds Consts.ClipboardClearSeconds, so the delay shown always matches
        /// that constant.
        /// </summary>
        private void ButtonCopyPassword_Click(object sender, RoutedEventArgs e)
        {
                CopyCredential(
                  DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveVaultPassword,
                    Consts.GetWhat.Password,
                    Consts.UsageType.CopyPass,
                    $"Password Copied\n(Cleared in {Consts.ClipboardClearSeconds}s)");
        }

        private void ButtonCopyOTP_Click(object sender, RoutedEventArgs e)
        {
                CopyCredential(
              DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveVaultPassword,
                    Consts.GetWhat.OTP,
                    Consts.UsageType.CopyOTP,
                    "OTP Copied");
        }

     
        /// <summary>
        /// Runs on every selection change, keeping the button enable flags in step with the row
        /// that is currently selected.
        /// </summary>
        private void DataGridUsernamesPasswords_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectedRowDependents();
        }


        #endregion

      
        #endregion
    }
}
