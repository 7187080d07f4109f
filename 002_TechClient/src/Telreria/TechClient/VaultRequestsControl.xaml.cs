/*
 * Shows pending vault share requests in a WPF tab and lets the user approve or deny the selected
 * one. A refresh from the button or F5 fetches the requests from the central host, turns them into
 * VaultShareMessageRow rows and binds them to the grid. It then tells the main window whether to
 * show the tab. Changing the selection toggles ButtonsEnabled on the view model. Approving sends
 * the locally held vault key to the requesting tech and denying sends a denial, and either one
 * refreshes the list on success. The sort column and direction are saved to the main window's
 * options under the "VaultRequestsTab" prefix.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Telreria.Unencrypted;
using RESTData;
using System.ComponentModel;

namespace Telreria.TechClient
{
    /// <summary>
    /// View model for the tab, holding only whether the row-action buttons are enabled; the value
    /// is stored through ViewModelBase.SetProperty.
    /// </summary>
    public class VaultRequestsControlViewModel : ViewModelBase
    {
        private bool buttonsEnabled;
        public bool ButtonsEnabled
        {
            get
            { return buttonsEnabled; }
            set
            {
                SetProperty(ref buttonsEnabled, value);
            }
        }


        public VaultRequestsControlViewModel() : base()
        {
        }
    }

    /// <summary>
    /// Interaction logic for VaultRequestsControl.xaml
    /// </summary>
    public partial class VaultRequestsControl : PasswordControlInterface
    {
        /// <summary>
        /// F5 gesture for refreshing; the constructor binds this command to ButtonRefresh_Click.
        /// </summary>
        public static RoutedCommand Refresh = new RoutedCommand("Refresh", typeof(VaultRequestsControl), new InputGestureCollection() { new KeyGesture(Key.F5) });

        /// <summary>
        /// Prefix for this tab's option keys, e.g. "VaultRequestsTab_SortColumn".
        /// </summary>
        protected override string OptionPrefix => "VaultRequestsTab";

        public VaultRequestsControlViewModel VM { get; set; }

        /// <summary>
        /// Orders rows by request time, giving a negative result when x was requested earlier than
        /// y.
        /// </summary>
        private static int DateComparator(VaultShareMessageRow x, VaultShareMessageRow y)
        {
            return x.ShareRequestDateTime.CompareTo(y.ShareRequestDateTime);
        }


        /// <summary>
        /// Sortable columns with their display names and comparators; DefaultSortColumn is added as
        /// the last entry so lookups by grid column can also find it.
        /// </summary>
        private List<AccountInfoColumn<VaultShareMessageRow>> AccountInfoColumns;

        private AccountInfoColumn<VaultShareMessageRow> DefaultSortColumn;
        private AccountInfoColumn<VaultShareMessageRow> SortedColumn;
        private ListSortDirection SortedDirection;
        /// <summary>
        /// Static, so one lock is shared by every instance of this control; it guards the
        /// reassignment of UnfilteredAccountInfo during refresh.
        /// </summary>
        static object UnfilteredAccountInfoLock = new object();
        List<VaultShareMessageRow> UnfilteredAccountInfo = new List<VaultShareMessageRow>();

        public VaultRequestsControl() : base()
        {
            VM = new VaultRequestsControlViewModel();

            InitializeComponent();

            // Rows sort by request date unless a saved option chooses another column.
            DefaultSortColumn = new AccountInfoColumn<VaultShareMessageRow>()
            {
                column = DataGridColumnDateRequested,
                name = "Date Requested",
                comparator = (x, y) => AccountInfoColumn<VaultShareMessageRow>.DefaultCompare(x.ShareRequestDateTime, y.ShareRequestDateTime)

            };

            SortedColumn = DefaultSortColumn;

            AccountInfoColumns = new List<AccountInfoColumn<VaultShareMessageRow>>()
                {
                    new AccountInfoColumn<VaultShareMessageRow>()
                    {
                        column = DataGridColumnManager,
                        name = "Manager",
                        comparator = (x, y) => AccountInfoColumn<VaultShareMessageRow>.DefaultCompare(x.ShareByManagerEmail, y.ShareByManagerEmail)
                    },
                    new AccountInfoColumn<VaultShareMessageRow>()
                    {
                        column = DataGridColumnName,
                        name = "Vault Name",
                        comparator = (x, y) => AccountInfoColumn<VaultShareMessageRow>.DefaultCompare(x.VaultName, y.VaultName)
                    },
                    new AccountInfoColumn<VaultShareMessageRow>()
                    {
                        column = DataGridColumnDescription,
                        name = "Description",
                        comparator = (x, y) => AccountInfoColumn<VaultShareMessageRow>.DefaultCompare(x.Description, y.Description)
                    },
                    new AccountInfoColumn<VaultShareMessageRow>()
                    {
                        column = DataGridColumnTechEmail,
                        name = "Tech Email",
                        comparator = (x, y) => AccountInfoColumn<VaultShareMessageRow>.DefaultCompare(x.TechEmail, y.TechEmail)
                    },
                    DefaultSortColumn
                };

            this.CommandBindings.Add(new CommandBinding(Refresh, ButtonRefresh_Click));

            this.SetMessage("");

            // Runs after AccountInfoColumns is built because the restore helper receives that list
            // by reference.
            this.LoadOptionsFromPreviousExit();

            // No row is selected yet, so this leaves the action buttons disabled.
            UpdateSelectedRowDependents();
        }

        private void SaveSortColumn(DataGridColumn column)
        {
            // If the grid column is not in the list, FirstOrDefault yields null and the ?? falls
            // back to the date column; DefaultIfEmpty only matters when the list is empty.
            SortedColumn = AccountInfoColumns.DefaultIfEmpty(DefaultSortColumn).FirstOrDefault(c => c.column == column) ?? DefaultSortColumn;
            // A column with no sort direction is recorded as Ascending.
            SortedDirection = column.SortDirection ?? ListSortDirection.Ascending;

            // Reached only when DefaultSortColumn itself is null, because the line above already
            // falls back to it.
            if (SortedColumn is null)
            {
                MainWindow.LogMessage($"SortedColumn invalid: {column} / {SortedColumn}.", BasicLogger.LogLevels.Debug);
                return;
            }



            // The direction is stored as the text "Descending" or "Ascending" and the column by
            // its display name, e.g. "Date Requested".
            this.MainWindow.Options.SetOption(OptionPrefix + "_SortDirection", SortedDirection == ListSortDirection.Descending ? "Descending" : "Ascending");
            this.MainWindow.Options.SetOption(OptionPrefix + "_SortColumn", SortedColumn.name);
        }

        public override void SaveSpecialOptions()
        { }

        public override void SaveBeforeExit()
        {
            // The next four overrides hand this tab's column list, sort fields and grid to the
            // shared base helpers.
            SaveBeforeExit<VaultShareMessageRow>(AccountInfoColumns);
        }

        protected override void LoadSortColumn()
        {
            LoadSortColumn(ref AccountInfoColumns, ref DefaultSortColumn, ref SortedColumn, ref SortedDirection);
        }

        protected override void LoadColumnIndexOption(DataGridColumn column, string name)
        {
            LoadColumnIndexOption(DataGridUsernamesPasswords, column, name);
        }

        protected override void LoadOptionsFromPreviousExit()
        {
            LoadOptionsFromPreviousExit<VaultShareMessageRow>(ref AccountInfoColumns);
        }

        protected override void LoadSpecialOptions()
        { }

        /// <summary>
        /// Checks the connection before fetching and passes the user's RSAWrapper; any exception is
        /// logged and an empty list is returned, so a failed load looks like having no requests.
        /// </summary>
        private List<VaultShareRequestMessage> LoadPasswords()
        {

            MainWindow.LogMessage($"Run: VaultRequestsControl.LoadPasswords {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
            List<VaultShareRequestMessage> shareRequests = new List<VaultShareRequestMessage>();
            try
            {

                MainWindow.LogMessage($"Vault Requests Refreshing", BasicLogger.LogLevels.Unspecified);

                MainWindow.CentralHost.CheckConnection(true);
                shareRequests = this.MainWindow.CentralHost.vault.GetShareRequestMessages(this.MainWindow.Keys.RSAWrapper);

            }
            catch (Exception e)
            {
                MainWindow.LogMessage($"Failed loading Vault Requests: {e.Message}.", BasicLogger.LogLevels.Unspecified);
            }

            return shareRequests;
        }

        /// <summary>
        /// Returns early while the tab is hidden unless alwaysRefresh is true, so the Refresh calls
        /// after approve or deny only reload a visible tab.
        /// </summary>
        public override void RefreshAccountInfo(bool alwaysRefresh = false)
        {
            MainWindow.LogMessage($"Run: VaultRequestsControl.RefreshAccountInfo {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
            try
            {

                if (!alwaysRefresh && !this.IsVisible)
                {
                    return;
                }

                MainWindow.LogMessage($"Refreshing Vault Requests at {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);

                lock (UnfilteredAccountInfoLock)
                {
                    // Only the rebuild of the list is inside the lock; the grid binding and the
                    // count below read the field after the lock is released.
                    UnfilteredAccountInfo = VaultShareMessageRow.FromRestData(LoadPasswords()).ToList();
                }

                DataGridUsernamesPasswords.ItemsSource = UnfilteredAccountInfo;
                MainWindow.LogMessage($"Done: VaultRequestsControl.RefreshAccountInfo with {UnfilteredAccountInfo.Count} requests at {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);

                // Passes true only when at least one request was loaded, so a refresh that finds
                // zero requests passes false.
                this.MainWindow.ShowVaultRequestsTab(UnfilteredAccountInfo.Count > 0);

            }
            catch (Exception e)
            {
                MainWindow.LogMessage($"Error in VaultRequestsControl.RefreshAccountInfo: {e.Message} {e.StackTrace}.", BasicLogger.LogLevels.Unspecified);
                // Shows the stack trace to the user as well as logging it.
                MessageBox.Show($"Error in VaultRequestsControl.RefreshAccountInfo: {e.Message} {e.StackTrace}");
            }
        }

        public override void SetMessage(string message = "")
        {
            // Updates the label through the control's Dispatcher, so callers need not be on the UI
            // thread.
            CallDispatched(this.Dispatcher, () => { LabelRemainingSeconds.Text = message; });
        }






        protected override void ResetAllButtonLabels() { }

        /// <summary>
        /// Disables the buttons first, then enables them only when the selection is a request row;
        /// no selection leaves them off.
        /// </summary>
        private void UpdateSelectedRowDependents()
        {
            VM.ButtonsEnabled = false;

            if (DataGridUsernamesPasswords.SelectedItem is VaultShareMessageRow)
            {
                VM.ButtonsEnabled = true;
            }

            return;
        }

        private void ApproveRequest(VaultShareMessageRow vsr)
        {
            // Looks up the vault key by the request's key name and id.
            var vaultOnDisk = this.MainWindow.VaultKeys.GetKey(vsr.VaultKeyName, vsr.VaultKeyId);
            if (vaultOnDisk is null)
            {
                // On a miss, refreshes vaults from the host once and stores the result in
                // VaultsData before the lookup is retried.
                this.MainWindow.VaultsData = this.MainWindow.CentralHost.RefreshVaults(this.MainWindow.Keys, this.MainWindow.VaultKeys);
            }
            vaultOnDisk = this.MainWindow.VaultKeys.GetKey(vsr.VaultKeyName, vsr.VaultKeyId);
            if (vaultOnDisk is null)
            {
                MessageBox.Show($"Failed to find vault key.");
                return;
            }
            var vaultEncrypted = vaultOnDisk.Key;

            // Sends the vault id, the requesting tech's public key, the stored vault key and the
            // user's RSA key; Vault and Tech on the original message are assumed non-null here.
            var res = this.MainWindow.CentralHost.vault.SendVaultPrivateKey(vsr.Original.Vault!.VaultId, vsr.Original.Tech!.PublicKey, vaultEncrypted, this.MainWindow.Keys.RSA);

            if (res.Success) { RefreshAccountInfo(); }
            else { MessageBox.Show($"Error approving request: '{res.Message}'."); }
        }

        private void DenyRequest(VaultShareMessageRow vsr)
        {
            // Denies by the request id, passing the user's RSAWrapper.
            var res = this.MainWindow.CentralHost.vault.DenyVaultShareRequest(vsr.Original.Request!.VaultShareRequestId, this.MainWindow.Keys.RSAWrapper);

            if (res.Success) { RefreshAccountInfo(); }
            else { MessageBox.Show($"Error denying request: '{res.Message}'."); }
        }

        protected override void ClearSearch(bool andApplyFilters)
        { }



        protected override void ApplySearchFilters(bool clearWindowTitles = true)
        {}

        private void ButtonRefresh_Click(object sender, RoutedEventArgs re)
        {
            RefreshAccountInfo();
        }

        private void DataGridUsernamesPasswords_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectedRowDependents();
        }

        /// <summary>
        /// Double-clicking this element switches the main window's dark mode.
        /// </summary>
        private void TelreriaSoftware_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            MainWindow.ToggleDarkMode();
        }

        /// <summary>
        /// Button handlers come through these wrappers, which do nothing when the selection is not
        /// a request row.
        /// </summary>
        private void ApproveRequest()
        {
            if(DataGridUsernamesPasswords.SelectedItem is not VaultShareMessageRow vsr)
            {
                return;
            }
            ApproveRequest(vsr);
        }

        private void DenyRequest()
        {
            if (DataGridUsernamesPasswords.SelectedItem is not VaultShareMessageRow vsr)
            {
                return;
            }
            DenyRequest(vsr);
        }

        private void ApproveRequest_Click(object sender, RoutedEventArgs e)
        {
            ApproveRequest();
        }

        private void DenyRequest_Click(object sender, RoutedEventArgs re)
        {
            DenyRequest();
        }
    }

    /// <summary>
    /// View model over UnencryptedArchiveAccountInfo that adds nothing beyond the base constructor.
    /// </summary>
    public class ManagedPasswordHistoryViewModel : PasswordsViewModel<UnencryptedArchiveAccountInfo>
    {
        public ManagedPasswordHistoryViewModel() : base()
        {

        }
    }
}
