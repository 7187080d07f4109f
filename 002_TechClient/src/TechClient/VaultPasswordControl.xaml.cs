/*
 * Shows vault passwords in a grid filtered by a folder tree and search text, and lets the user
 * send, copy, view, edit or add credentials. RefreshAccountInfo fetches data through
 * LoadPasswords, which falls back to cache files when the server calls fail. Then, under a static
 * lock, it rebuilds the folder tree with ComputeTree and re-sorts and re-filters with
 * ApplySearchFilters. ApplySearchFilters sorts UnfilteredAccountInfo in place and gives the grid a
 * filtered copy; UpdateSelectedRowDependents then enables buttons and menu items from the selected
 * row. Sort column, direction, checkbox states and tree width are stored in MainWindow.Options
 * under keys starting with OptionPrefix, and short status messages share LabelRemainingSeconds
 * with the cached-data notice.
 */
using Telreria.TechClient;
using Telreria;
using RESTData;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using TechClient.Unencrypted;

namespace TechClient
{
    public partial class VaultPasswordControl: PasswordControlInterface, IComponentConnector
    {
        /// <summary>
        /// Every option key built in this control starts with this value, e.g.
        /// "VaultTab_SortColumn" or "VaultTab_TreeViewWidth".
        /// </summary>
        protected override string OptionPrefix => "VaultTab";
        /// <summary>
        /// F5 gesture; the constructor binds it to ButtonRefresh_Click, so F5 runs
        /// RefreshAccountInfo with alwaysRefresh false, which does nothing while the control is
        /// hidden.
        /// </summary>
        public static RoutedCommand Refresh = new RoutedCommand(
            "Refresh", typeof(VaultPasswordControl),
            new InputGestureCollection { new KeyGesture(Key.F5) });
        private static readonly UnencryptedVaultPassword NothingToShowAccountInfo = new UnencryptedVaultPassword();
        /// <summary>
        /// Each entry pairs a grid column with the name stored in options and a comparator;
        /// SaveSortColumn finds an entry by its grid column, and SortDataLikeColumns sorts with the
        /// chosen entry's comparator.
        /// </summary>
        private List<AccountInfoColumn<UnencryptedVaultPassword>> AccountInfoColumns;
        /// <summary>
        /// The Name column; SortDataLikeColumns falls back to it whenever SortedColumn is null.
        /// </summary>
        private AccountInfoColumn<UnencryptedVaultPassword> DefaultSortColumn;
        private AccountInfoColumn<UnencryptedVaultPassword> SortedColumn;
        /// <summary>
        /// Defaults to Ascending, the first value of ListSortDirection, until a sort is saved.
        /// </summary>
        private ListSortDirection SortedDirection;
        /// <summary>
        /// Static, so it is shared by every instance; RefreshAccountInfo holds it while it replaces
        /// the list, rebuilds the tree and reapplies filters.
        /// </summary>
        private static object UnfilteredAccountInfoLock = new object();
        /// <summary>
        /// Full result of the last refresh; ApplySearchFilters sorts it in place, and the grid only
        /// ever receives filtered copies of it.
        /// </summary>
        private List<UnencryptedVaultPassword> UnfilteredAccountInfo = new List<UnencryptedVaultPassword>();
        public List<UnencryptedVaultPassword> PollingAccounts { get; set; } = new List<UnencryptedVaultPassword>();
        public VaultRequestsControlViewModel VM { get; set; }
        /// <summary>
        /// Created empty on first use by GetAccountTypeCheckboxes, so the save, load and filter
        /// paths can loop over it without a null check.
        /// </summary>
        private List<CheckBox> AccountTypeCheckBoxes;
        /// <summary>
        /// One-shot timer for the current status message, or null if none is pending; ClearMessage
        /// compares against it to ignore callbacks from replaced timers.
        /// </summary>
        private Timer MessageClear;
        public VaultPasswordControl()
        {
            VM = new VaultRequestsControlViewModel();
            // InitializeComponent creates the named elements, such as DataGridColumnName and
            // DataGridUsernamesPasswords, so the column list below and the later calls must come
            // after it.
            InitializeComponent();
            DefaultSortColumn = new AccountInfoColumn<UnencryptedVaultPassword>{
                column = DataGridColumnName,
                name = "Name",
                comparator = (UnencryptedVaultPassword x, UnencryptedVaultPassword y) =>
                {
                    // Null-aware ordering: a non-null name sorts after a null one, two nulls are
                    // equal, otherwise string comparison decides. Example: x.Name "Mail", y.Name
                    // null gives 1, so x follows y.
                    return (x.Name == null || y.Name == null)? 
                        (x.Name != null)? 1 : ((y.Name != null)? -1 : 0) : 
                        x.Name.CompareTo(y.Name);
                }
            };
            // The grid starts sorted by Name until saved options select another column.
            SortedColumn = DefaultSortColumn;
            AccountInfoColumns = new List<AccountInfoColumn<UnencryptedVaultPassword>> {
                DefaultSortColumn,
                new AccountInfoColumn<UnencryptedVaultPassword>{
                    column = DataGridColumnSite,
                    name = "Site",
                    comparator = (UnencryptedVaultPassword x, UnencryptedVaultPassword y) =>
                    {
                        // An exception thrown by this or any other comparator is caught and logged
                        // in SortDataLikeColumns rather than reaching the caller.
                        return x.Site.CompareTo(y.Site);
                    }
                },
                new AccountInfoColumn<UnencryptedVaultPassword>{
                    column = DataGridColumnDescription,
                    name = "Description",
                    comparator = (UnencryptedVaultPassword x, UnencryptedVaultPassword y) =>
                    {
                        return x.Description.CompareTo(y.Description);
                    }
                },
                new AccountInfoColumn<UnencryptedVaultPassword>{
                    column = DataGridColumnUserName,
                    name = "UserName",
                    comparator = (UnencryptedVaultPassword x, UnencryptedVaultPassword y) =>
                    {
                        return x.UserName.CompareTo(y.UserName);
                    }
                },
                new AccountInfoColumn<UnencryptedVaultPassword>{
                    column = DataGridColumnLastChanged,
                    name = "LastChanged",
                    comparator = (UnencryptedVaultPassword x, UnencryptedVaultPassword y) =>
                    {
                        return x.LastChanged.CompareTo(y.LastChanged);
                    }
                }
            };
            // Routes the Refresh command (F5) raised inside this control to the same handler as
            // the refresh button.
            CommandBindings.Add(new CommandBinding(Refresh, this.ButtonRefresh_Click));
            SetMessage("");
            // Restores saved options for this control's columns, and then
            // UpdateSelectedRowDependents runs with no row selected, which disables every send,
            // copy and related menu item.
            LoadOptionsFromPreviousExit();
            UpdateSelectedRowDependents();
        }
        /// <summary>
        /// Runs through Dispatcher.BeginInvoke from the grid's Sorting handler, so the grid has
        /// already applied its new SortDirection to the column. DefaultIfEmpty only substitutes the
        /// default when the list itself is empty; a column missing from the list makes
        /// FirstOrDefault return null. In that case the failure is logged and nothing is saved, and
        /// SortDataLikeColumns later falls back to DefaultSortColumn. A null SortDirection becomes
        /// Ascending.
        /// </summary>
        private void SaveSortColumn(DataGridColumn column)
        {
            SortedColumn = AccountInfoColumns.DefaultIfEmpty(DefaultSortColumn).FirstOrDefault(c => c.column == column);
            SortedDirection = column.SortDirection ?? default(ListSortDirection);
            if(SortedColumn == null)
            {
                MainWindow.LogMessage(string.Format("SortedColumn invalid: {0} / {1}.", column, SortedColumn), BasicLogger.LogLevels.Debug);
                return;
            }
            // Direction is stored as the text "Descending" or "Ascending", and the column is
            // stored by its name field, e.g. "LastChanged".
            MainWindow.Options.SetOption(OptionPrefix + "_SortDirection", (SortedDirection == ListSortDirection.Descending) ? "Descending" : "Ascending");
            MainWindow.Options.SetOption(OptionPrefix + "_SortColumn", SortedColumn.name);
        }
        /// <summary>
        /// Writes one key per account-type checkbox, shaped as prefix, "_", checkbox name and
        /// "_IsChecked". The tree width is written only when it is a positive number, so a NaN or
        /// zero width from a layout that has not finished leaves the stored value unchanged.
        /// </summary>
        public override void SaveSpecialOptions()
        {
            GetAccountTypeCheckboxes();
            foreach(var item in AccountTypeCheckBoxes)
            {
                // IsChecked is a nullable bool, so this stores "True", "False" or an empty string;
                // LoadSpecialOptions reads it back with bool.TryParse, which rejects the empty
                // form and leaves that checkbox as it was.
                MainWindow.Options.SetOption(OptionPrefix + "_" + item.Name + "_IsChecked", item.IsChecked.ToString(), false);
            }
            if (!(double.IsNaN(TreeViewDock.ActualWidth) || TreeViewDock.ActualWidth <= 0))
            {
                MainWindow.Options.SetOption(OptionPrefix + "_TreeViewWidth", TreeViewDock.ActualWidth, false);
            }
        }
        /// <summary>
        /// These overrides hand this control's column list, default column and grid to the matching
        /// base-class overloads, which perform the actual option handling.
        /// </summary>
        public override void SaveBeforeExit()
        {
            SaveBeforeExit(AccountInfoColumns);
        }
        protected override void LoadSortColumn()
        {
            LoadSortColumn(AccountInfoColumns, DefaultSortColumn);
        }
        protected override void LoadColumnIndexOption(DataGridColumn column, string name)
        {
            LoadColumnIndexOption(DataGridUsernamesPasswords, column, name);
        }
        protected override void LoadOptionsFromPreviousExit()
        {
            LoadOptionsFromPreviousExit(AccountInfoColumns);
        }
        protected override void LoadSpecialOptions()
        {
            GetAccountTypeCheckboxes();
            foreach (var item in AccountTypeCheckBoxes)
            {
                // A missing or unparsable stored value leaves the checkbox in its current state.
                if (bool.TryParse(MainWindow.Options.GetOptionString(OptionPrefix + "_" + item.Name + "_IsChecked"), out bool isChecked))
                {
                    item.IsChecked = isChecked;
                }
            }
            double width = MainWindow.Options.GetOptionDouble(OptionPrefix + "_TreeViewWidth");
            // A NaN or non-positive stored width leaves VM.TreeViewWidth as it is.
            if (!double.IsNaN(width) && width > 0)
            {
                VM.TreeViewWidth = width;
            }
        }
        /// <summary>
        /// Fetches in a fixed order of leaves, then vaults, then passwords, and writes each result
        /// to its cache file right after it arrives. On success it sets IsOnline and clears
        /// InfoIsCached. If any step throws and no passwords have been collected yet, all three
        /// lists are reloaded from cache, which replaces any fresh leaves or vaults already
        /// fetched. If there is no password cache, an empty list is returned. Either way, each
        /// password then gets its vault name looked up from MainWindow.VaultsData.
        /// </summary>
        private List<VaultPassword> LoadPasswords()
        {
            MainWindow.LogMessage(string.Format("Run: VaultPasswordControl.LoadPasswords {0}", DateTime.Now.ToLocalTime()));
            List<VaultPassword> vpl = new List<VaultPassword>();
            try
            {
                MainWindow.LogMessage("Vault Passwords Refreshing");
                RESTClient.connected = true;
                MainWindow.AccountLeafsVault = MainWindow.CentralHost.tech.GetLeafsVaults(MainWindow.Keys.RSAWrapper);
                SaveCacheList(Consts.PathForLeafCacheFile, MainWindow.AccountLeafsVault);
                MainWindow.VaultsData = MainWindow.CentralHost.RefreshVaults(MainWindow.Keys, MainWindow.VaultKeys);
                SaveCacheList(Consts.PathForVaultCacheFile, MainWindow.VaultsData);
                vpl = MainWindow.CentralHost.GetVaultPasswordList(MainWindow.Keys, MainWindow.VaultKeys);
                SaveCacheList(Consts.PathForVaultPasswordCacheFile, vpl);
                IsOnline = true;
                InfoIsCached = false;
            }
            catch (Exception ex)
            {
                MainWindow.LogMessage("Failed loading Vault Passwords: " + ex.Message + ".");
                // The fallback needs both an empty result and an existing password cache file; if
                // the cache file is missing, nothing is reloaded and InfoIsCached keeps its
                // previous value.
                if (vpl.Count == 0 && File.Exists(Consts.PathForVaultPasswordCacheFile))
                { //we have failed to do an actual load already, and there's a cache available
                    MainWindow.AccountLeafsVault = LoadCacheList<AccountLeaf>(Consts.PathForLeafCacheFile);
                    MainWindow.VaultsData = LoadCacheList<Telreria.Unencrypted.VaultData>(Consts.PathForVaultCacheFile);
                    vpl = LoadCacheList<VaultPassword>(Consts.PathForVaultPasswordCacheFile);
                    MainWindow.LogMessage("Run: VaultPasswordControl.LoadPasswords showing cached info");
                    InfoIsCached = true;
                }
            }
            foreach (VaultPassword vc in vpl)
            {
                // The name comes from the vault whose VaultId matches, and stays null when none
                // matches; after a fallback this uses the cached vault data.
                vc.VaultName = MainWindow.VaultsData.FirstOrDefault(vd => vd.Vault.VaultId == vc.VaultId)?.Vault.Name;
            }
            return vpl;
        }
        /// <summary>
        /// Does nothing while the control is hidden unless alwaysRefresh is true; the F5 path and
        /// UploadPassword both pass false. After loading, the label shows a cached-data notice, or
        /// is cleared when the data is live, and vault share requests are refreshed. Any exception
        /// is logged and shown in a message box with its stack trace.
        /// </summary>
        public override void RefreshAccountInfo(bool alwaysRefresh = false)
        {
            MainWindow.LogMessage(string.Format("Run: VaultPasswordControl.RefreshAccountInfo {0}", DateTime.Now.ToLocalTime()));
            try
            {
                if (!alwaysRefresh && !IsVisible)
                {
                    return;
                }
                MainWindow.LogMessage(string.Format("Refreshing Vault Passwords at {0}", DateTime.Now.ToLocalTime()));
                lock (UnfilteredAccountInfoLock)
                {
                    // The new list replaces the old one, the tree is rebuilt and filters reapplied
                    // as one step under the lock; ApplySearchFilters also sorts the new list
                    // before the grid sees it.
                    UnfilteredAccountInfo = UnencryptedVaultPassword.FromRestData(LoadPasswords()).ToList();
                    ComputeTree();
                    ApplySearchFilters();
                }
                if (this.InfoIsCached)
                {
                    LabelRemainingSeconds.Text = "cached account" + Environment.NewLine + "data shown";
                    // Max throws on an empty list, so an empty cache skips the age check.
                    if (UnfilteredAccountInfo.Count > 0 && UnfilteredAccountInfo.Max((UnencryptedVaultPassword uai) => uai.LastChanged) < DateTime.Now.AddHours(-24.0))
                    {
                        MainWindow.LogMessage("Refreshing: data shown is old");
                        this.LabelRemainingSeconds.Text = this.LabelRemainingSeconds.Text + Environment.NewLine + "Data is over 24 hours old";
                    }
                }
                else
                {
                    LabelRemainingSeconds.Text = "";
                }
                MainWindow.LogMessage(string.Format("Done: VaultPasswordControl.RefreshAccountInfo {0}", DateTime.Now.ToLocalTime()));
                MainWindow.RefreshVaultShareRequests();
            }
            catch (Exception ex)
            {
                MainWindow.LogMessage("Error in RefreshAccountInfo: " + ex.Message + " " + ex.StackTrace + ".");
                MessageBox.Show("Error in RefreshAccountInfo: " + ex.Message + " " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Returns UnfilteredAccountInfo itself only when the search text is empty, the
        /// account-type list is null or empty, and the tree selection is not an AccountNode.
        /// Otherwise it keeps the entries on the selected branch whose SearchHashMatchesText
        /// accepts the text. RootNode is used as an AccountNode in ComputeTree, so selecting "All"
        /// takes the second path, where AccountIsOnBranch accepts every entry.
        /// </summary>
        private IEnumerable<UnencryptedVaultPassword> FilterAccountInfoList(string searchText, List<string> accountTypes = null)
        {
            if (searchText == string.Empty)
            {
                if (accountTypes == null || accountTypes.Count == 0)
                {
                    if (!(AccountTree.SelectedItem is AccountNode))
                    {
                        return UnfilteredAccountInfo;
                    }
                }
            }
            // With no AccountNode selected the path is empty, which AccountIsOnBranch treats as
            // "everything".
            string selectedPath = ((AccountTree.SelectedItem is AccountNode node) ? node.Path : string.Empty);
            return from uai in UnfilteredAccountInfo.Where((UnencryptedVaultPassword uai) => AccountIsOnBranch(selectedPath, uai.AccountLeaf))
                   where uai.SearchHashMatchesText(searchText)
                   select uai;
        }
        private void ApplySearchFilters()
        {
            // Can run before the grid field is set, because handlers such as TextChanged may fire
            // while InitializeComponent is still building the tree.
            if (DataGridUsernamesPasswords == null)
            {
                return;
            }
            // Sorting the source first means the filtered copy keeps the sorted order.
            SortDataLikeColumns(ref UnfilteredAccountInfo);
            // Search text is lowercased and trimmed before matching, e.g. "  Mail " becomes
            // "mail"; the grid gets a new list each time.
            DataGridUsernamesPasswords.ItemsSource = FilterAccountInfoList(TextBoxSearch.Text.ToLower().Trim(), GetFilteringAccountTypes()).ToList();
            UpdateSelectedRowDependents();
        }
        /// <summary>
        /// Returns true for the root node or an empty path; when a folder is selected, an entry
        /// with a null or empty leaf is excluded.
        /// </summary>
        private bool AccountIsOnBranch(string selectedPath, string leaf = "")
        {
            if (AccountTree.SelectedItem is RootNode || string.IsNullOrEmpty(selectedPath))
            {
                return true;
            }
            if (!string.IsNullOrEmpty(leaf))
            {
                // Matching is by whole folder names, so a selected path "A.B" matches a leaf "A.B"
                // or "A.B.C" but not "A.BC".
                return leaf == selectedPath || leaf.StartsWith(selectedPath + ".");
            }
            return false;
        }
        private void GetAccountTypeCheckboxes()
        {
            if (AccountTypeCheckBoxes == null)
            {
                AccountTypeCheckBoxes = new List<CheckBox>();
            }
        }
        /// <summary>
        /// Returns the names of the checked boxes with "AccountType" removed, e.g. a checked box
        /// named "AccountTypeServer" yields "Server"; with no boxes the list is empty.
        /// </summary>
        private List<string> GetFilteringAccountTypes()
        {
            GetAccountTypeCheckboxes();
            return (from cb in AccountTypeCheckBoxes.Where(cb => cb.IsChecked == true)
                    select cb.Name.ToString().Replace("AccountType", "")).ToList();
        }
        /// <summary>
        /// Rebuilds the folder tree from the distinct, non-empty leaf paths, splitting each on '.'
        /// and reusing a child with the same name at each level. Example: "A.B" and "A.C" produce
        /// All → A → {B, C} with paths "A", "A.B" and "A.C". Expansion survives a refresh because
        /// the old tree's expanded paths are collected first, and each new node whose Path is among
        /// them starts expanded. First-level nodes are marked IsPrimary.
        /// </summary>
        private void ComputeTree()
        {
            List<string> expandedPaths = new List<string>();
            // Only collects expanded paths when the old tree has a root with children; on the
            // first build, no folder below "All" starts expanded.
            if (VM.CredentialTree.Count > 0 && VM.CredentialTree.First().Children.Count > 0)
            {
                expandedPaths = VM.CredentialTree.First().FlattenExpanded().ToList();
            }
            IEnumerable<string> leafPaths = from leaf in MainWindow.AccountLeafsVault.Select((AccountLeaf leaf) => leaf.Path).Distinct()
                                            where !string.IsNullOrEmpty(leaf)
                                            select leaf;
            RootNode root = new RootNode
            {
                Name = "All",
                Path = "",
                IsExpanded = true
            };
            foreach (string leafPath in leafPaths)
            {
                AccountNode current = root;
                foreach (string split in leafPath.Split('.'))
                {
                    AccountNode existingChild = current.Children.FirstOrDefault((AccountNode child) => child.Name == split);
                    if (existingChild != null)
                    {
                        current = existingChild;
                        // A reused node keeps the expansion state it was given when it was
                        // created.
                        continue;
                    }
                    AccountNode accountNode = new AccountNode
                    {
                        Name = split,
                        Path = (string.IsNullOrEmpty(current.Path) ? split : (current.Path + "." + split)),
                        IsPrimary = (current == root)
                    };
                    accountNode.IsExpanded = expandedPaths.Contains(accountNode.Path);
                    current.Children.Add(accountNode);
                    current = accountNode;
                }
            }
            VM.IsTreeEmpty = root.Children.Count == 0;
            // The tree is replaced as a whole collection rather than updated in place.
            VM.CredentialTree = new ObservableCollection<AccountNode> { root };
            // A non-empty tree gets at least 100 width, e.g. a restored width of 40 is raised to
            // 100, so the folders are not hidden behind a collapsed pane.
            if (!VM.IsTreeEmpty && VM.TreeViewWidth < 100.0)
            {
                VM.TreeViewWidth = 100.0;
            }
        }
        /// <summary>
        /// Sorts the list in place with the current column's comparator, and produces descending
        /// order by sorting ascending and then reversing. Exceptions from the comparator are logged
        /// at Debug level, and the list keeps whatever order Sort left it in.
        /// </summary>
        private void SortDataLikeColumns(ref List<UnencryptedVaultPassword> list)
        {
            if (SortedColumn == null)
            {
                SortedColumn = DefaultSortColumn;
            }
            // Sets the header arrow on the grid column so it matches the order applied here.
            SortedColumn.column.SortDirection = SortedDirection;
            try
            {
                list.Sort((UnencryptedVaultPassword x, UnencryptedVaultPassword y) => SortedColumn.comparator(x, y));
                if (SortedDirection == ListSortDirection.Descending)
                {
                    list.Reverse();
                }
            }
            catch (Exception ex)
            {
                MainWindow.LogMessage("Failed to sort list like column: '" + ex.Message + "'.", BasicLogger.LogLevels.Debug);
            }
        }
        private void ClearMessage(object newContents)
        {
            // Runs on a timer thread with the timer as its state; the work is dispatched to the UI
            // thread, where only the timer of the message still shown clears it.
            CallDispatched(Dispatcher, delegate
            {
                // A callback from a timer that SetMessageWithClear has already replaced no longer
                // matches MessageClear, so it does not clear the newer message.
                if (MessageClear != newContents) return;
                MessageClear?.Dispose();
                MessageClear = null;
                // The default empty message clears the label.
                SetMessage();
            });
        }
        /// <summary>
        /// Any pending timer is stopped and disposed first, so it cannot clear the message set
        /// here. An empty message is shown without starting a timer.
        /// </summary>
        private void SetMessageWithClear(string message)
        {
            if (MessageClear != null)
            {
                MessageClear?.Change(Timeout.Infinite, Timeout.Infinite);
                MessageClear?.Dispose();
                MessageClear = null;
            }
            SetMessage(message);
            if (message != string.Empty)
            {
                // The timer fires once on a pool thread and passes itself to ClearMessage, which
                // dispatches to the UI thread.
                MessageClear = new Timer(ClearMessage);
                // Timer.Change takes milliseconds; an infinite period makes this a single firing
                // after Consts.MessageClearTimeout.
                MessageClear.Change(Consts.MessageClearTimeout, Timeout.Infinite);
            }
        }
        /// <summary>
        /// Dispatched so that timer callbacks can call it from other threads; it writes to the same
        /// label as the cached-data notice and so overwrites it.
        /// </summary>
        public override void SetMessage(string message = "")
        {
            CallDispatched(Dispatcher, delegate
            {
                this.LabelRemainingSeconds.Text = message;
            });
        }
        private void ResetAllButtonLabels()
        {
            // Puts every send caption back to its default text, ending any "cancel" state, and
            // clears the special warning.
            TextBlockSendBoth.Text = Consts.ButtonText.SendBoth;
            TextBlockSendUsername.Text = Consts.ButtonText.SendUserName;
            TextBlockSendPassword.Text = Consts.ButtonText.SendPassword;
            TextBlockSendOTP.Text = Consts.ButtonText.SendOTP;
            LabelSpecialWarning.Text = "";
        }
        public override void ResetAllButtonTexts()
        {
            // Dispatched so it can be called off the UI thread.
            CallDispatched(Dispatcher, delegate
            {
                ResetAllButtonLabels();
            });
        }
        /// <summary>
        /// Works as a toggle. If the button's caption already contains its cancel text, the pending
        /// send is cancelled and all captions are reset. Otherwise, with a row selected, the other
        /// captions are reset, this button switches to its cancel caption, the usage is posted to
        /// the server, and then the credential is handed to keySender. With neither condition met
        /// it does nothing.
        /// </summary>
        private void SendCredential(TextBlock tb, string cancelText, string getWhat, string sendWhat)
        {
            if (tb.Text.ToString().Contains(cancelText))
            {
                keySender.CancelSend();
                ResetAllButtonTexts();
            }
            else if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultPassword uap)
            {
                ResetAllButtonTexts();
                keySender.ResetSend();
                if (MainWindow.CheckInputMapping())
                {
                    // Shows the warning below the buttons when CheckInputMapping returns true.
                    LabelSpecialWarning.Text = Consts.NonDefaultLanguageWithoutMappingUsedWarning;
                }
                tb.Text = cancelText;
                MainWindow.CentralHost.tech.PostVaultPasswordUsageSigned(uap.VaultPasswordId, sendWhat, MainWindow.Keys.RSAWrapper);
                keySender.SetSendKeys(uap.GetCredential(getWhat));
                if (MainWindow.MinimizeOnSend)
                {
                    MainWindow.Minimize();
                }
            }
        }
        /// <summary>
        /// Cancels any pending keyboard send and resets captions before copying. The usage is
        /// posted before the clipboard is written. Only passwords are auto-cleared after
        /// Consts.ClipboardClearSeconds; other values pass 0. For an OTP the message gains its
        /// remaining lifetime, e.g. "OTP Copied" followed by "(Valid for 17s)". Errors are shown in
        /// a message box.
        /// </summary>
        private void CopyCredential(string getWhat, string sendWhat, string msg)
        {
            try
            {
                if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultPassword uap)
                {
                    keySender.CancelSend();
                    ResetAllButtonTexts();
                    MainWindow.CentralHost.tech.PostVaultPasswordUsageSigned(uap.VaultPasswordId, sendWhat, MainWindow.Keys.RSAWrapper);
                    // GetCredential's parts are joined with no separator into the single string
                    // placed on the clipboard.
                    clearingClipboard.SetClipboardWithAutoclear(string.Join("", uap.GetCredential(getWhat)), getWhat == "Password" ? Consts.ClipboardClearSeconds : 0);
                    if (getWhat == "OTP")
                    {
                        msg += $"\n(Valid for {uap.OTPRemainingSeconds}s)";
                    }
                    SetMessageWithClear(msg);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error trying to copy: " + ex.Message);
            }
        }
        /// <summary>
        /// Starts from all flags false, so with no selection every dependent control is disabled.
        /// Username and password items follow the row's IsShared, and OTP items also need a
        /// non-empty SecondFactor. It runs after every selection change and after every filter
        /// pass, so a row whose password is shown posts a "view" usage (or "tryview" when not
        /// shared) each time it is reselected or refiltered.
        /// </summary>
        private void UpdateSelectedRowDependents()
        {
            UserNameItemsEnabled = false;
            PasswordItemsEnabled = false;
            HasSecondFactor = false;
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultPassword uap)
            {
                UserNameItemsEnabled = uap.IsShared;
                PasswordItemsEnabled = uap.IsShared;
                HasSecondFactor = uap.IsShared && !string.IsNullOrEmpty(uap.SecondFactor);
                ShowAccountDetails = uap.IsPasswordShown;
                // Selecting a row whose password is hidden also hides passwords on every other
                // row, so at most the selected row can stay revealed.
                if (!uap.IsPasswordShown)
                {
                    UnfilteredAccountInfo.ForEach(delegate (UnencryptedVaultPassword unfai)
                    {
                        unfai.IsPasswordShown = false;
                    });
                }
                if (ShowAccountDetails)
                {
                    MainWindow.CentralHost.tech.PostVaultPasswordUsageSigned(uap.VaultPasswordId, uap.IsShared ? "view" : "tryview", MainWindow.Keys.RSAWrapper);
                }
            }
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
            MenuItemChangePassword.IsEnabled = PasswordItemsEnabled;
            MenuItemSendOTP.IsEnabled = HasSecondFactor;
            MenuItemCopyOTP.IsEnabled = HasSecondFactor;
            MenuItemShowAccountHistory.IsEnabled = PasswordItemsEnabled;
        }
        private void ClearSearch()
        {
            // Selects the first tree item, the "All" root, when its container exists, then clears
            // the text; both changes fire handlers that reapply filters.
            if (AccountTree.ItemContainerGenerator.ContainerFromIndex(0) is TreeViewItem treeViewItem)
            {
                treeViewItem.IsSelected = true;
            }
            TextBoxSearch.Clear();
        }
        private void SearchWindows()
        {
            ClearSearch();
            WindowEnumerator windows = new WindowEnumerator(false);
            // The ToString form equals "Shift" only when Shift is the sole modifier held; Shift
            // with Control gives "Control, Shift" and skips the dump.
            if (Keyboard.Modifiers.ToString() == "Shift")
            {
                File.WriteAllText(Consts.PathForWindowListLog, windows.ToString());
                SetMessageWithClear("Window list saved to " + Consts.PathForWindowListLog);
            }
            // Replaces the grid source with entries matching the open window titles, bypassing the
            // tree and text filters; this runs after any filter pass triggered by ClearSearch.
            DataGridUsernamesPasswords.ItemsSource = UnfilteredAccountInfo.Where((UnencryptedVaultPassword uai) => uai.SearchTextMatchesHash(windows.CanonTitles)).ToList();
        }
        private void HidePasswords()
        {
            // Drops the passphrase confirmation, so revealing a password afterwards requires
            // ConfirmPassPhrase to succeed again.
            MainWindow.UnConfirmPassPhrase();
            ShowAccountDetails = false;
            UnfilteredAccountInfo.ForEach(delegate (UnencryptedVaultPassword uai)
            {
                uai.IsPasswordShown = false;
            });
            UpdateSelectedRowDependents();
        }
        private void ShowPassword(UnencryptedVaultPassword uai)
        {
            // The row is marked shown only if the passphrase is confirmed;
            // UpdateSelectedRowDependents then posts the view usage.
            if (MainWindow.ConfirmPassPhrase())
            {
                uai.IsPasswordShown = true;
            }
            UpdateSelectedRowDependents();
        }
        private void OpenAccountHistory()
        {
            MainWindow.ShowVaultPasswordHistory(DataGridUsernamesPasswords.SelectedItem as Telreria.Unencrypted.UnencryptedVaultPassword);
        }
        private void AccountTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            ApplySearchFilters();
        }
        private void ShowHiddenAccounts()
        {
            VM.ShowHiddenAccounts = true;
            // Rebuilds the grid rows so they pick up the changed VM flag.
            DataGridUsernamesPasswords.Items.Refresh();
        }
        private void HideHiddenAccounts()
        {
            VM.ShowHiddenAccounts = false;
            DataGridUsernamesPasswords.Items.Refresh();
        }
        private void ButtonRefresh_Click(object sender, RoutedEventArgs re)
        {
            RefreshAccountInfo();
        }
        private void TextBoxSearch_GotFocus(object sender, RoutedEventArgs e)
        {
            // Reapplying on focus brings back the normal filtered view after SearchWindows has
            // replaced the grid source.
            ApplySearchFilters();
        }
        private void TextBoxSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplySearchFilters();
        }
        private void AccountType_Selected(object sender, RoutedEventArgs e)
        {
            ApplySearchFilters();
        }
        private void DataGridUsernamesPasswords_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectedRowDependents();
        }
        #region Control Events
        private void ButtonSearchWindows_Click(object sender, RoutedEventArgs e)
        {
            SearchWindows();
        }
        private void MenuItem_HidePasswords_Click(object sender, RoutedEventArgs e)
        {
            HidePasswords();
        }
        private void MenuItem_ShowPasswords_Click(object sender, RoutedEventArgs e)
        {
            ShowPassword(DataGridUsernamesPasswords.SelectedItem as UnencryptedVaultPassword);
        }
        private void MenuItem_ShowAccountHistory_Click(object sender, RoutedEventArgs e)
        {
            OpenAccountHistory();
        }
        private void TelreriaSoftware_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Double-clicking this element toggles dark mode for the main window.
            MainWindow.ToggleDarkMode();
        }
        private void SearchX_Click(object sender, RoutedEventArgs e)
        {
            TextBoxSearch.Clear();
        }
        private void DataGridUsernamesPasswords_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Deferred so the grid finishes its own sort before the column and direction are
            // saved.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                SaveSortColumn(e.Column);
            }));
        }
        private void ButtonSendBoth_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(TextBlockSendBoth, Consts.ButtonText.CancelBoth, "Both", Consts.UsageType.SendBoth);
        }
        private void ButtonSendBothNoDomain_Click(object sender, RoutedEventArgs e)
        {
            // The NoDomain variants share the caption, cancel text and usage type of their full
            // counterparts and differ only in the credential part requested.
            SendCredential(TextBlockSendBoth, Consts.ButtonText.CancelBoth, "BothNoDomain", Consts.UsageType.SendBoth);
        }
        private void ButtonSendUsername_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(TextBlockSendUsername, Consts.ButtonText.CancelUserName, "UserName", Consts.UsageType.SendUser);
        }
        private void ButtonSendUsernameNoDomain_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(TextBlockSendUsername, Consts.ButtonText.CancelUserName, "UserNameNoDomain", Consts.UsageType.SendUser);
        }
        private void ButtonSendPassword_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(TextBlockSendPassword, Consts.ButtonText.CancelPassword, "Password", Consts.UsageType.SendPass);
        }
        private void ButtonSendOTP_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(TextBlockSendOTP, Consts.ButtonText.CancelOTP, "OTP", Consts.UsageType.SendOTP);
        }
        private void ButtonCopyUsername_Click(object sender, RoutedEventArgs e)
        {
            CopyCredential("UserName", Consts.UsageType.CopyUser, "User Name\nCopied");
        }
        private void ButtonCopyUsernameNoDomain_Click(object sender, RoutedEventArgs e)
        {
            CopyCredential("UserNameNoDomain", Consts.UsageType.CopyUser, "User Name\nCopied");
        }
        private void ButtonCopyPassword_Click(object sender, RoutedEventArgs e)
        {
            // The message uses the same constant that CopyCredential passes as the auto-clear
            // delay for passwords.
            CopyCredential("Password", Consts.UsageType.CopyPass, $"Password Copied\n(Cleared in {Consts.ClipboardClearSeconds}s)");
        }
        private void ButtonCopyOTP_Click(object sender, RoutedEventArgs e)
        {
            CopyCredential("OTP", Consts.UsageType.CopyOTP, "OTP Copied");
        }
        private void MenuItem_ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            EditPassword();
        }
        private void ButtonChangePassword_Click(object sender, RoutedEventArgs re)
        {
            EditPassword();
        }
        private void DataGridUsernamesPasswords_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            EditPassword();
        }
        private void ButtonAddCredential_Click(object sender, RoutedEventArgs e)
        {
            AddCredential();
        }
        private void MenuItem_AddPassword_Click(object sender, RoutedEventArgs e)
        {
            AddCredential();
        }
        private void MenuItemShowHiddenAccounts_Click(object sender, RoutedEventArgs e)
        {
            ShowHiddenAccounts();
        }
        private void MenuItemHideHiddenAccounts_Click(object sender, RoutedEventArgs e)
        {
            HideHiddenAccounts();
        }
        # endregion Button Events
        /// <summary>
        /// The last exception is cleared before the update, so HasLastException reports only a
        /// failure recorded by this call. On failure the change is reported as not saved. The
        /// refresh afterwards runs either way and is skipped if the control is hidden.
        /// </summary>
        private void UploadPassword(UnencryptedVaultPassword utp)
        {
            MainWindow.CentralHost.ClearLastException();
            MainWindow.CentralHost.vault.UpdateCredential(utp.ToRESTDataVaultPassword(), utp.VaultId, MainWindow.Keys.RSAWrapper);
            if (MainWindow.CentralHost.HasLastException())
            {
                MainWindow.CentralHost.GetLastException(out Exception exception, out DateTime exceptionTime, out string exceptionMessage);
                MainWindow.LogMessage(string.Format("Exception updating vault password at {0}: {1} / {2}.", exceptionTime, exception.Message, exceptionMessage));
                MessageBox.Show("Error while saving password to server. Change will not be saved.");
            }
            RefreshAccountInfo();
        }
        private void EditPassword()
        {
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultPassword editee)
            {
                EditPassword(editee);
            }
        }
        /// <summary>
        /// Entries that are not shared cannot be edited, so double-clicking them does nothing. A
        /// null dialog result counts as cancelled.
        /// </summary>
        private void EditPassword(UnencryptedVaultPassword utp)
        {
            if (!utp.IsShared)
            {
                return;
            }
            EditVaultPassword editor = new EditVaultPassword(utp, true);
            if (editor.ShowDialog().GetValueOrDefault())
            {
                UploadPassword(editor.EditedAccount);
            }
        }
        private void AddCredential()
        {
            EditVaultPassword editor = new EditVaultPassword();
            // Only an explicit true result uploads the new credential.
            if (editor.ShowDialog() == true)
            {
                UploadPassword(editor.EditedAccount);
            }
        }
        private void GridSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (!double.IsNaN(VM.TreeViewWidth))
            {
                // Adds the drag delta to the stored width, e.g. 150 plus a 25-pixel drag gives
                // 175; a NaN width is left unchanged.
                VM.TreeViewWidth += e.HorizontalChange;
            }
        }
        public void ShowItemByGuid(Guid itemGuid)
        {
            // Searches the full list rather than the grid's filtered source; a missing GUID is
            // only logged at Debug level.
            UnencryptedVaultPassword foundUaid = UnfilteredAccountInfo.FirstOrDefault((UnencryptedVaultPassword ma) => ma.VaultCredentialGuid == itemGuid);
            if (foundUaid != null)
            {
                DataGridUsernamesPasswords.SelectedItem = foundUaid;
            }
            else
            {
                MainWindow.LogMessage($"Error: Guid not found attempting to open item by guid '{itemGuid}'.", BasicLogger.LogLevels.Debug);
            }
        }
        private void MenuItemCopyLink_Click(object sender, RoutedEventArgs e)
        {
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultPassword vpw)
            {
                // The link is copied with a 0 auto-clear delay, the same value used for
                // non-password copies.
                clearingClipboard.SetClipboardWithAutoclear(TechClientURI.GenerateTCURI(TechClientURI.URIGuidTypes.Vault, vpw.VaultCredentialGuid), 0);
            }
        }
    }
}
