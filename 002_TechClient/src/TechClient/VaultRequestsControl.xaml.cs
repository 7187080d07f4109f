/*
 * Shows pending vault share requests from the central host in a data grid, and lets the user
 * approve or deny the selected one. The constructor builds the sortable column list, binds F5 to
 * refresh and restores saved grid options through the base class helpers. RefreshAccountInfo
 * fetches requests with LoadPasswords, converts them to rows, shows them in the grid, and shows
 * the tab only when at least one request exists. Approve and deny act on the selected row and
 * refresh the list after the server reports success.
 */
using Telreria.TechClient;
using Telreria;
using RESTData;
using TechClient.Unencrypted;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TechClient
{
    public partial class VaultRequestsControl : PasswordControlInterface
    {
        /// <summary>
        /// Prefix for every option key this control saves, so the sort column is stored as
        /// "VaultRequestsTab_SortColumn".
        /// </summary>
        protected override string OptionPrefix // Virtual
        {
            get { return "VaultRequestsTab"; }
        }

        /// <summary>
        /// The constructor binds this command to ButtonRefresh_Click, so F5 and the refresh button
        /// take the same path.
        /// </summary>
        public static RoutedCommand Refresh = new RoutedCommand("Refresh", typeof(VaultRequestsControl),
            new InputGestureCollection() { new KeyGesture(Key.F5) });

        public VaultRequestsControlViewModel VM { get; set; }

        /// <summary>
        /// Each entry pairs a grid column with the name stored in the options and the comparator
        /// used to sort by it.
        /// </summary>
        private readonly List<AccountInfoColumn<VaultShareMessageRow>> AccountInfoColumns;
        private readonly AccountInfoColumn<VaultShareMessageRow> DefaultSortColumn;
        /// <summary>
        /// Starts as DefaultSortColumn and is replaced when SaveSortColumn runs.
        /// </summary>
        private AccountInfoColumn<VaultShareMessageRow> SortedColumn;
        private ListSortDirection SortedDirection;

        private static int DateComparator(VaultShareMessageRow x, VaultShareMessageRow y)
        {
            return x.ShareRequestDateTime.CompareTo(y.ShareRequestDateTime);
        }

        public VaultRequestsControl()
        {
            VM = new VaultRequestsControlViewModel();
            // Must run before the column list is built, because the DataGridColumn fields used
            // below are created from the XAML here.
            InitializeComponent();

            // Sorts by request date, the same ordering DateComparator gives.
            DefaultSortColumn = new AccountInfoColumn<VaultShareMessageRow>
                { column = DataGridColumnDateRequested, name = "Date Requested",
                    comparator = (x, y) => x.ShareRequestDateTime.CompareTo(y.ShareRequestDateTime) };

            SortedColumn = DefaultSortColumn;
            // DefaultSortColumn is included last so it can be matched and saved like any other
            // column.
            AccountInfoColumns = new List<AccountInfoColumn<VaultShareMessageRow>>()
            {
                new AccountInfoColumn<VaultShareMessageRow>
                    { column = DataGridColumnManager, name = "Manager",
                        comparator = (x, y) => x.ShareByManagerEmail.CompareTo(y.ShareByManagerEmail) },
                new AccountInfoColumn<VaultShareMessageRow>
                    { column = DataGridColumnName, name = "Vault Name",
                        comparator = (x, y) => x.VaultName.CompareTo(y.VaultName) },
                new AccountInfoColumn<VaultShareMessageRow>
                    { column = DataGridColumnDescription, name = "Description",
                        comparator = (x, y) => x.Description.CompareTo(y.Description) },
                new AccountInfoColumn<VaultShareMessageRow>
                    { column = DataGridColumnTechEmail, name = "Tech Email",
                        comparator = (x, y) => x.TechEmail.CompareTo(y.TechEmail) },
                DefaultSortColumn
            };

            // We need to hook in refresh when it comes from a key combo:
            CommandBindings.Add(new CommandBinding(Refresh, ButtonRefresh_Click));

            SetMessage("");
            LoadOptionsFromPreviousExit();

            // Nothing is selected yet, so this starts with the request actions disabled.
            UpdateSelectedRowDependents();
        }

      


        // Remember which column the user wants sorted:
        private void SaveSortColumn(DataGridColumn column)
        {
            // Matches by column reference; DefaultIfEmpty only substitutes the default when the
            // list itself is empty, so a column not in the list yields null.
            SortedColumn = AccountInfoColumns.DefaultIfEmpty(DefaultSortColumn).
                                              FirstOrDefault(c => c.column == column);
            // An unsorted column has a null SortDirection, which becomes Ascending here.
            SortedDirection = column.SortDirection.GetValueOrDefault();
            if (SortedColumn == null) // shouldn't be possible
            {
                MainWindow.LogMessage($"SortedColumn invalid: {column} / {SortedColumn}.", BasicLogger.LogLevels.Debug);
                return;
            }
            // Both values are persisted so the same sort can be restored on the next run.
            MainWindow.Options.SetOption($"{OptionPrefix}_SortDirection",
                SortedDirection == ListSortDirection.Descending ? "Descending" : "Ascending",
                persist: true);
            MainWindow.Options.SetOption($"{OptionPrefix}_SortColumn", SortedColumn.name, persist: true);
        }

        #region pass-through function overrides

        // We have no additional data to save
        public override void SaveSpecialOptions()
        {
        }

        public override void SaveBeforeExit()
        {
            SaveBeforeExit(AccountInfoColumns);
        }

        protected override void LoadSortColumn()
        {
            base.LoadSortColumn<VaultShareMessageRow>(AccountInfoColumns, DefaultSortColumn);
        }

        protected override void LoadColumnIndexOption(DataGridColumn column, string name)
        {
            // Column index options always apply to the one request grid.
            LoadColumnIndexOption(DataGridUsernamesPasswords, column, name);
        }

        protected override void LoadOptionsFromPreviousExit()
        {
            LoadOptionsFromPreviousExit(AccountInfoColumns);
        }

        // We don't have any special columns
        protected override void LoadSpecialOptions()
        {
        }
        #endregion

        /// <summary>
        /// Static, so refreshes from every instance of this control share one lock while the row
        /// list is fetched and replaced.
        /// </summary>
        private static object UnfilteredAccountInfoLock = new object();  // So, one refresh at a time
        /// <summary>
        /// Replaced as a whole on each refresh rather than changed in place.
        /// </summary>
        private List<VaultShareMessageRow> UnfilteredAccountInfo = new List<VaultShareMessageRow>();

        /// <summary>
        /// Any exception is logged and an empty list is returned, so a failed fetch shows an empty
        /// grid and hides the tab.
        /// </summary>
        private List<VaultShareRequestMessage> LoadPasswords()
        {
            MainWindow.LogMessage($"Run: VaultRequestsControl.LoadPasswords {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);

            List<VaultShareRequestMessage> rv = new List<VaultShareRequestMessage>();
            try
            {
                MainWindow.LogMessage("Vault Requests Refreshing", BasicLogger.LogLevels.Unspecified);
                RESTClient.connected = true;
                rv = MainWindow.CentralHost.vault.GetShareRequestMessages(MainWindow.Keys.RSAWrapper);
            }
            catch (Exception exc)
            {
                MainWindow.LogMessage($"Failed loading Vault Requests: {exc.Message}.", BasicLogger.LogLevels.Unspecified);
            }

            return rv;
        }


        #region base class function overrides

        /// <summary>
        /// Unless alwaysRefresh is true, a hidden control skips the fetch entirely.
        /// </summary>
        public override void RefreshAccountInfo(bool alwaysRefresh = false)
        {
            MainWindow.LogMessage($"Run: VaultRequestsControl.RefreshAccountInfo {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);

            try
            {
                if (!alwaysRefresh && !IsVisible) // Don't refresh if not visible, too wasteful -- unless we want to refresh certain columns (like the timer)
                    return;
                MainWindow.LogMessage($"Refreshing Vault Requests at {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);

                lock (UnfilteredAccountInfoLock)
                {
                    // The server messages are converted to grid rows inside the lock so the list
                    // is swapped in one step.
                    UnfilteredAccountInfo = VaultShareMessageRow.FromRestData(LoadPasswords()).ToList();
                }

                // The grid shows the same list object held in UnfilteredAccountInfo.
                DataGridUsernamesPasswords.ItemsSource = UnfilteredAccountInfo;
                MainWindow.LogMessage($"Done: VaultRequestsControl.RefreshAccountInfo with {UnfilteredAccountInfo.Count} requests at {DateTime.Now.ToLocalTime()}",
                    BasicLogger.LogLevels.Unspecified);
                // The tab is shown for one or more requests and hidden for zero, so an empty or
                // failed fetch hides it.
                MainWindow.ShowVaultRequestsTab(UnfilteredAccountInfo.Count > 0);
            }
            catch (Exception exc)
            {
                // Errors are both logged with the stack trace and shown to the user.
                MainWindow.LogMessage("Error in VaultRequestsControl.RefreshAccountInfo: " + exc.Message + " "
                                             + exc.StackTrace + ".", BasicLogger.LogLevels.Unspecified);
                MessageBox.Show("Error in VaultRequestsControl.RefreshAccountInfo: " + exc.Message + " " + exc.StackTrace);
            }
        }

        // Show the specified string
        public override void SetMessage(string message = "")
        {
            // The label is set through the control's Dispatcher.
            CallDispatched(Dispatcher, () =>
            {
                LabelRemainingSeconds.Text = message;
            });
        }


        // Nothing to do
        public override void ResetAllButtonTexts()
        {
        }

        #endregion

        #region Selection change affects

        // Request actions are enabled only while a request row is selected
        private void UpdateSelectedRowDependents()
        {
            // Null or any non-row selection leaves the actions disabled.
            PasswordItemsEnabled = false;
            if (DataGridUsernamesPasswords.SelectedItem is VaultShareMessageRow)
                PasswordItemsEnabled = true;
        }

        #endregion

        #region tech requests vault


        /// <summary>
        /// Looks up the vault key named in the request; if it is missing, vault data is reloaded
        /// once and the lookup repeated before giving up.
        /// </summary>
        private void ApproveRequest(VaultShareMessageRow vsr)
        {
            var vk = MainWindow.VaultKeys.GetKey(vsr.VaultKeyName, vsr.VaultKeyId);
            if (vk == null)
            {
                MainWindow.VaultsData = MainWindow.CentralHost.RefreshVaults(MainWindow.Keys, MainWindow.VaultKeys);
            }
            vk = MainWindow.VaultKeys.GetKey(vsr.VaultKeyName, vsr.VaultKeyId);
            if (vk == null)
            {
                MessageBox.Show("Failed to find vault key.");
                return;
            }

            // Sends the vault's private key together with the requesting tech's public key and the
            // user's RSA keys; the server response decides what happens next.
            var response = MainWindow.CentralHost.vault.SendVaultPrivateKey(vsr.Original.Vault.VaultId, vsr.Original.Tech.PublicKey, vk.Key, MainWindow.Keys.RSA);

            if ( response.Success == true )
            {
                // On success the list is reloaded, so the handled request's row reflects the
                // server's state.
                RefreshAccountInfo();
            }
            else
            {
                MessageBox.Show("Error approving request: '" + response.Message + "'.");
            }
        }

        private void DenyRequest(VaultShareMessageRow vsr)
        {
            // Deny needs only the request id, with no vault key lookup.
            var response = MainWindow.CentralHost.vault.DenyVaultShareRequest(vsr.Original.Request.VaultShareRequestId, MainWindow.Keys.RSAWrapper);
            if (response.Success == true)
            {
                RefreshAccountInfo();
            }
            else
            {
                MessageBox.Show("Error denying request: '" + response.Message + "'.");
            }
        }


        #endregion


        // The refresh button or hot key:
        private void ButtonRefresh_Click(object sender, RoutedEventArgs re)
        {
            // Also reached through the F5 command binding.
            RefreshAccountInfo();
        }

        #region row selection event

        private void DataGridUsernamesPasswords_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Keeps the approve and deny actions in step with the current selection.
            UpdateSelectedRowDependents();
        }
        #endregion

        #region darkmode

        private void TelreriaSoftware_MouseDoubleClick(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Double-clicking this element toggles dark mode for the whole window.
            MainWindow.ToggleDarkMode();
        }
        #endregion

        #region selected request actions

        private void ApproveRequest()
        {
            // Does nothing when no row is selected.
            if (DataGridUsernamesPasswords.SelectedItem is VaultShareMessageRow)
                ApproveRequest((VaultShareMessageRow) DataGridUsernamesPasswords.SelectedItem);
        }

        private void DenyRequest()
        {
            if (DataGridUsernamesPasswords.SelectedItem is VaultShareMessageRow)
                DenyRequest((VaultShareMessageRow)DataGridUsernamesPasswords.SelectedItem);
        }

        #endregion

 


        #region password actions

        /// <summary>
        /// The button only forwards; the selection check is in ApproveRequest().
        /// </summary>
        private void ApproveRequest_Click(object sender, RoutedEventArgs e)
        {
            ApproveRequest();
        }

        private void DenyRequest_Click(object sender, RoutedEventArgs re)
        {
            DenyRequest();
        }
        #endregion
    }
}
