#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static BasicLogger;
using Telreria.Unencrypted;
using RESTData;

#endregion Using Directives

namespace Telreria.TechClient
{
    /// <summary>
    /// Interaction logic for ManagedPasswordHistoryControl.xaml
    /// </summary>
    public partial class ManagedPasswordHistoryControl : PasswordControlInterface
    {
        #region --- Constructors ---
        
        public ManagedPasswordHistoryControl() : base()
        {
            // VM is assigned before InitializeComponent because the XAML binds the side panel's
            // DataContext to VM, and the binding reads the property once when the control is
            // built, without change notification.
            this.VM = new ManagedPasswordHistoryViewModel();
            InitializeComponent();

            // F5 or the Refresh command reloads the history through the same path as the Refresh
            // button.
            CommandBindings.Add(new CommandBinding(Refresh, ButtonRefresh_Click));
        }

        #endregion Constructors

        #region --- Properties ---

        /// <summary>
        /// This prefix keys this tab's saved options, kept apart from the other password tabs.
        /// </summary>
        protected override string OptionPrefix => "ManagedHistoryTab";

        public static readonly DependencyProperty HistoryPasswordProperty =
            DependencyProperty.Register("HistoryPassword", typeof(UnencryptedManagedAccount), typeof(ManagedPasswordHistoryControl));

        public UnencryptedManagedAccount HistoryPassword
        {
            get { return (UnencryptedManagedAccount)GetValue(HistoryPasswordProperty); }
            set { SetValue(HistoryPasswordProperty, value); }
        }

        public ManagedPasswordHistoryViewModel VM { get; set; }

        #endregion

        #region --- Fields ---

        /// <summary>
        /// The command is static, so all instances share it, and each instance binds it to its own
        /// handler in the constructor.
        /// </summary>
        public static RoutedCommand Refresh = new RoutedCommand("Refresh", typeof(ManagedPasswordsControl), new InputGestureCollection(new InputGesture[] { new KeyGesture(Key.F5) }));

        /// <summary>
        /// This holds the rows as loaded, sorted newest first, and is the grid's ItemsSource.
        /// Reloading replaces the list, while ClearHistory empties it in place.
        /// </summary>
        private List<UnencryptedArchiveAccountInfo> UnfilteredAccountInfo = new List<UnencryptedArchiveAccountInfo>();

        #endregion Fields

        #region --- Public Methods ---
        /// <summary>
        /// Shows the password history for the given managed password.
        /// </summary>
        public void ShowHistory(UnencryptedManagedAccount value)
        {
            // The account must be set before the reload, because RefreshAccountInfo reads
            // HistoryPassword and leaves this tab when it is null.
            HistoryPassword = value;
            RefreshAccountInfo();
        }

        /// <summary>
        /// Clears the password history control when you navigate away
        /// </summary>
        public void ClearHistory()
        {
            HistoryPassword = null;
            // The list is emptied in place and reassigned as ItemsSource; it gives no change
            // notice, so the grid is refreshed to drop the rows it showed.
            UnfilteredAccountInfo.Clear();
            DataGridUsernamesPasswords.ItemsSource = UnfilteredAccountInfo;
            DataGridUsernamesPasswords.Items.Refresh();
        }

        /// <summary>
        /// Saves the special options for the managed password history control.
        /// <para/>Not actually used.
        /// </summary>
        public override void SaveSpecialOptions()
        {
        }
        /// <summary>
        /// Save before exit. Not actually used.
        /// </summary>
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
            // Dispatched because callers may run off the UI thread, and the TextBlock may only be
            // touched on its own thread.
            CallDispatched(Dispatcher, () =>
            {
                LabelRemainingSeconds.Text = message;
            });
        }

        protected override void ResetAllButtonLabels()
        {
            this.TextBlockSendBoth.Text     = Consts.ButtonText.SendBoth;
            this.TextBlockSendUsername.Text = Consts.ButtonText.SendUserName;
            this.TextBlockSendPassword.Text = Consts.ButtonText.SendPassword;
            this.TextBlockSendOTP.Text      = Consts.ButtonText.SendOTP;
            // Clears any warning that SendCredential left in LabelSpecialWarning.
            this.LabelSpecialWarning.Text   = "";
        }

        #endregion --- Public Methods ---

        #region --- Non-Public Methods ---

        /// <summary>
        /// Asks the server for the archived account data of the managed password.
        /// If there is no connection, an empty list is returned and the data is marked as cached.
        /// </summary>
        private List<ArchiveAccountInfo> LoadPasswords(int passwordId)
        {
            // Reaches the log through the MainWindow type, not the instance property used
            // elsewhere in this class.
            TechClient.MainWindow.LogMessage($"Run: ManagedPasswordHistoryControl.LoadPasswords {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
            // Starting from an empty list means a failed call returns no rows instead of null, so
            // the grid comes up empty.
            var output = new List<ArchiveAccountInfo>();
            try
            {
                TechClient.MainWindow.LogMessage($"Refreshing Managed Password History for {passwordId} at {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);

                //Say that we want to try to refresh the data
                MainWindow.CentralHost.CheckConnection(true);

                //retrieve the data
                output = MainWindow.CentralHost.tech.GetArchiveManagedPasswordInfoList(passwordId, MainWindow.Keys.RSAWrapper);

                // Both flags are set only after the fetch returns, so a throw anywhere in the try
                // leaves the view in its offline, cached state.
                VM.IsOnline = true;
                VM.InfoIsCached = false;
            }
            catch (Exception ex)
            {
                TechClient.MainWindow.LogMessage($"Failed loading Managed Password History for {passwordId}: {ex.Message}.", LogLevels.Info);

                VM.IsOnline = false;
                VM.InfoIsCached = true;
            }
            return output;
        }

        /// <summary>
        /// Reloads the passwords from the server and refreshes the display
        /// </summary>
        public override void RefreshAccountInfo(bool alwaysRefresh = false) { RefreshAccountInfo(); }
        /// <summary>
        /// Any reload ends by re-evaluating the button states. When no account is set, it leaves
        /// this tab before loading anything.
        /// </summary>
        private void RefreshAccountInfo()
        {
            // Without an account there is nothing to fetch. The user is sent back to the managed
            // passwords list.
            if (this.HistoryPassword == null)
            {
                TechClient.MainWindow.LogMessage($"Managed Password is null! {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
                this.MainWindow.SwapToManagedPasswordsTab();
                return;
            }

            try
            {
                // Load the account info
                UnfilteredAccountInfo = UnencryptedArchiveAccountInfo.FromRestData(this.HistoryPassword, LoadPasswords(HistoryPassword.DomainId)).ToList();

                // set the data source for the password grid
                DataGridUsernamesPasswords.ItemsSource = UnfilteredAccountInfo;

                // InfoIsCached is only set by LoadPasswords, so this reflects the fetch that just
                // ran.
                if (VM.InfoIsCached)
                {
                    LabelRemainingSeconds.Text = "history could not" + Environment.NewLine + "be loaded";
                }
                else
                {
                    LabelRemainingSeconds.Text = "";
                }

                // Sort it by date created, so we can see the most recent ones first
                UnfilteredAccountInfo.Sort(delegate (UnencryptedArchiveAccountInfo x, UnencryptedArchiveAccountInfo y)
                {
                    // y is compared to x, so the order is descending. For example, a row created
                    // on the 5th sorts before one created on the 3rd.
                    return y.DateCreated.CompareTo(x.DateCreated);
                });

                // Replacing ItemsSource can drop or change the selection, so the enabled flags are
                // reset to match.
                UpdateSelectedRowDependents();
            }
            catch (Exception ex)
            {
                // Any failure while building or showing the rows is reported to the user here and
                // goes no further.
                MessageBox.Show($"Error in ManagedPasswordHistoryControl.RefreshAccountInfo: {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Evaluates certain ui element "IsEnabled" properties based on the selected item in the password grid.
        /// </summary>
        private void UpdateSelectedRowDependents()
        {
            // The flags start false so that, with no row selected, the send, copy and OTP buttons
            // are disabled.
            VM.PasswordItemsEnabled = false;
            VM.UserNameItemsEnabled = false;
            VM.HasSecondFactor      = false;

            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedArchiveAccountInfo selected)
            {
                VM.PasswordItemsEnabled = !string.IsNullOrEmpty(selected.Password);
                VM.UserNameItemsEnabled = !string.IsNullOrEmpty(selected.UserName);
                // HasSecondFactor is only set when a row is selected. With no selection it stays
                // false from above, so the OTP group is disabled.
                VM.HasSecondFactor      = !string.IsNullOrEmpty(selected.SecondFactor);
            }
        }

        protected override void ClearSearch(bool andApplyFilters)
        {
        }

        protected override void ApplySearchFilters(bool clearWindowTitles = true)
        {
        }
        #endregion Non-Public Methods

        #region Events and Event Handlers
        private void MeldaBex_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Double-clicking the "Tech Client" label toggles dark mode for the whole window.
            this.MainWindow.ToggleDarkMode();
        }
        #region OnClick Handlers

        private void ButtonRefresh_Click(object sender, RoutedEventArgs re)
        {
            RefreshAccountInfo();
        }

        /// <summary>
        /// All send handlers read the current grid selection when clicked. SendCredential receives
        /// null when no row is selected.
        /// </summary>
        private void ButtonSendBothSAM_Click(object sender, RoutedEventArgs e)
        {
            // Use the selected index because the reload might have re-enableded the buttons...
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveAccountInfo, 
                TextBlockSendBoth, LabelSpecialWarning,
                Consts.ButtonText.CancelBoth,
                Consts.GetWhat.BothSAM, Consts.UsageType.SendBoth);
        }

        private void ButtonSendBothUPN_Click(object sender, RoutedEventArgs e)
        {
            // Use the selected index because the reload might have re-enableded the buttons...
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveAccountInfo,
                TextBlockSendBoth, LabelSpecialWarning,
                Consts.ButtonText.CancelBoth,
                Consts.GetWhat.BothUPN, Consts.UsageType.SendBoth);
        }

        private void ButtonSendBothNoDomain_Click(object sender, RoutedEventArgs e)
        {
            // Use the selected index because the reload might have re-enableded the buttons...
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveAccountInfo,
                TextBlockSendBoth, LabelSpecialWarning,
                Consts.ButtonText.CancelBoth,
                Consts.GetWhat.BothNoDomain, Consts.UsageType.SendBoth);
        }

        private void ButtonSendBoth_Click(object sender, RoutedEventArgs e)
        {
            // Use the selected index because the reload might have re-enableded the buttons...
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveAccountInfo,
                TextBlockSendBoth, LabelSpecialWarning,
                Consts.ButtonText.CancelBoth,
                Consts.GetWhat.Both, Consts.UsageType.SendBoth);
        }

        private void ButtonSendUsernameSAM_Click(object sender, RoutedEventArgs e)
        {
            // Use the selected index because the reload might have re-enableded the buttons...
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveAccountInfo,
            TextBlockSendUsername, LabelSpecialWarning,
             Consts.ButtonText.CancelUserName,
             Consts.GetWhat.UserNameSAM, Consts.UsageType.SendUser);
        }

        private void ButtonSendUsernameUPN_Click(object sender, RoutedEventArgs e)
        {
            // Use the selected index because the reload might have re-enableded the buttons...
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveAccountInfo,
            TextBlockSendUsername, LabelSpecialWarning,
             Consts.ButtonText.CancelUserName,
             Consts.GetWhat.UserNameUPN, Consts.UsageType.SendUser);
        }

        private void ButtonSendUsernameNoDomain_Click(object sender, RoutedEventArgs e)
        {
            // Use the selected index because the reload might have re-enableded the buttons...
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveAccountInfo,
            TextBlockSendUsername, LabelSpecialWarning,
             Consts.ButtonText.CancelUserName,
             Consts.GetWhat.UserNameNoDomain, Consts.UsageType.SendUser);
        }

        private void ButtonSendUsername_Click(object sender, RoutedEventArgs e)
        {
            // Use the selected index because the reload might have re-enableded the buttons...
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveAccountInfo,
                TextBlockSendUsername, LabelSpecialWarning,
                 Consts.ButtonText.CancelUserName,
                 Consts.GetWhat.UserName, Consts.UsageType.SendUser);
        }

        private void ButtonSendPassword_Click(object sender, RoutedEventArgs e)
        {
            // Use the selected index because the reload might have re-enableded the buttons...
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveAccountInfo,
                TextBlockSendPassword, LabelSpecialWarning,
                 Consts.ButtonText.CancelPassword,
                 Consts.GetWhat.Password, Consts.UsageType.SendPass);
        }
        private void ButtonSendOTP_Click(object sender, RoutedEventArgs e)
        {
            // Use the selected index because the reload might have re-enableded the buttons...
            SendCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveAccountInfo,
                TextBlockSendOTP, LabelSpecialWarning,
                 Consts.ButtonText.CancelOTP,
                 Consts.GetWhat.OTP, Consts.UsageType.SendOTP);
        }
        /// <summary>
        /// The copy handlers pass the text shown after copying. The password copy names the
        /// clipboard clear delay from Consts.
        /// </summary>
        private void ButtonCopyUsername_Click(object sender, RoutedEventArgs e)
        {
            CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveAccountInfo,
                Consts.GetWhat.UserName, Consts.UsageType.CopyUser, "User Name\nCopied");
        }

        private void ButtonCopyUsernameNoDomain_Click(object sender, RoutedEventArgs e)
        {
            CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveAccountInfo,
                Consts.GetWhat.UserNameNoDomain, Consts.UsageType.CopyUser, "User Name\nCopied");
        }

        private void ButtonCopyUsernameSAM_Click(object sender, RoutedEventArgs e)
        {
            CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveAccountInfo,
                Consts.GetWhat.UserNameSAM, Consts.UsageType.CopyUser, "User Name\nCopied");
        }
        private void ButtonCopyUsernameUPN_Click(object sender, RoutedEventArgs e)
        {
            CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveAccountInfo,
                Consts.GetWhat.UserNameUPN, Consts.UsageType.CopyUser, "User Name\nCopied");
        }

        private void ButtonCopyPassword_Click(object sender, RoutedEventArgs e)
        {
            CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveAccountInfo,
                Consts.GetWhat.Password, Consts.UsageType.CopyPass, $"Password Copied\n(Cleared in {Consts.ClipboardClearSeconds}s)");
        }
        private void ButtonCopyOTP_Click(object sender, RoutedEventArgs e)
        {
            CopyCredential(DataGridUsernamesPasswords.SelectedItem as UnencryptedArchiveAccountInfo,
                Consts.GetWhat.OTP, Consts.UsageType.CopyOTP, "OTP Copied");
        }

        #endregion OnClick Handlers

        #region Other Control Events

        /// <summary>
        /// Selection changes from mouse, keyboard or a reload all go through here to update the
        /// button states.
        /// </summary>
        private void DataGridUsernamesPasswords_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectedRowDependents();
        }

        #endregion Other Control Events
        #endregion Events and Event Handlers

    }
}
