/*
 * Shows the vault passwords tab: it loads vault leaves, vault data and vault passwords from the
 * central host, falling back to local cache files when loading fails. It shows the results in a
 * sortable, filterable grid beside an account tree. RefreshAccountInfo drives a reload:
 * LoadPasswords fetches and caches the data, the list is sorted by the saved column, the tree is
 * rebuilt, and the previous selection and tree search text are put back. The filter combines the
 * hidden flag, the selected tree branch, the search box and captured window titles.
 * UpdateSelectedRowDependents keeps the buttons, the shown-password state and the marked leaf in
 * step with the selected row. Edits and new credentials are uploaded and then followed by a full
 * refresh.
 */
using RESTData;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Telreria.Unencrypted;

namespace Telreria.TechClient
{
    public partial class VaultPasswordsControl : PasswordControlInterface
    {
        /// <summary>
        /// Prefix for every option key this tab saves, such as "VaultTab_SortColumn", so its
        /// settings stay apart from other tabs.
        /// </summary>
        protected override string OptionPrefix { get => "VaultTab"; }

        /// <summary>
        /// F5 routes through the binding added in the constructor to ButtonRefresh_Click, which
        /// refreshes only while the control is visible.
        /// </summary>
        public static RoutedCommand Refresh = new RoutedCommand("Refresh", typeof(VaultPasswordsControl), new InputGestureCollection() { new KeyGesture(Key.F5) });
        public VaultPasswordsViewModel VM { get; set; }
        List<AccountInfoColumn<UnencryptedVaultPassword>> AccountInfoColumns;
        AccountInfoColumn<UnencryptedVaultPassword> DefaultSortColumn;
        AccountInfoColumn<UnencryptedVaultPassword> SortedColumn;
        ListSortDirection SortedDirection;
        public List<UnencryptedVaultPassword> PollingAccounts { get; set; } = new List<UnencryptedVaultPassword>();
        /// <summary>
        /// Static, so one lock covers the list rebuild in every instance of this control, not just
        /// this one.
        /// </summary>
        static object UnfilteredAccountInfoLock = new object();
        /// <summary>
        /// VaultPasswordId of the row selected when a refresh began; -1 means none, and only
        /// positive ids are reselected afterwards.
        /// </summary>
        int SelectedBeforeRefresh = -1;
        /// <summary>
        /// Last selected row, kept so its shown password can be hidden once the selection moves to
        /// another row.
        /// </summary>
        UnencryptedVaultPassword WasSelected = null;

        public VaultPasswordsControl()
        {
            // The view model exists before InitializeComponent runs, and before the options and
            // selection code below touches VM.
            VM = new VaultPasswordsViewModel();
            InitializeComponent();

            // Name sorting is the fallback whenever a saved or clicked column cannot be matched,
            // and it is also the first entry in AccountInfoColumns.
            DefaultSortColumn = new AccountInfoColumn<UnencryptedVaultPassword>
            {
                column = DataGridColumnName,
                name = "Name",
                comparator = (x, y) => AccountInfoColumn<UnencryptedVaultPassword>.DefaultCompare(x.Name, y.Name),
            };
            SortedColumn = DefaultSortColumn;

            // Each entry ties a grid column to the option name stored for it and to the comparator
            // used when the list is rebuilt in sorted order.
            AccountInfoColumns = new List<AccountInfoColumn<UnencryptedVaultPassword>>()
            {
                DefaultSortColumn,
                new AccountInfoColumn<UnencryptedVaultPassword>
                {
                    column = DataGridColumnSite,
                    name = "Site",
                    comparator = (x, y) => AccountInfoColumn<UnencryptedVaultPassword>.DefaultCompare(x.Site, y.Site),
                },
                new AccountInfoColumn<UnencryptedVaultPassword>
                {
                    column = DataGridColumnDescription,
                    name = "Description",
                    comparator = (x, y) => AccountInfoColumn<UnencryptedVaultPassword>.DefaultCompare(x.Description, y.Description),
                },
                new AccountInfoColumn<UnencryptedVaultPassword>
                {
                    column = DataGridColumnUserName,
                    name = "UserName",
                    comparator = (x, y) => AccountInfoColumn<UnencryptedVaultPassword>.DefaultCompare(x.UserName, y.UserName),
                },
                new AccountInfoColumn<UnencryptedVaultPassword>
                {
                    column = DataGridColumnLastChanged,
                    name = "LastChanged",
                    comparator = (x, y) => AccountInfoColumn<UnencryptedVaultPassword>.DefaultCompare(x.LastChanged, y.LastChanged),
                }
            };

            var allowOneTimeShare = this.MainWindow.Options.GetOptionString("CentralHost.AllowOneTimeShare");
            // Any option value other than "yes" or the empty string hides the one-time share item.
            VM.ShowOneTimeShare = allowOneTimeShare == "yes" || allowOneTimeShare == "";

            CommandBindings.Add(new CommandBinding(Refresh, ButtonRefresh_Click));

            // Clears the status label, restores the saved column layout and sort, and then sets
            // the button state for the current selection, which is none at construction.
            SetMessage("");
            LoadOptionsFromPreviousExit();
            UpdateSelectedRowDependents();
        }

        private void SaveSortColumn(DataGridColumn column)
        {
            // DefaultIfEmpty yields the default column if the list is empty, and the ?? covers a
            // clicked column that is not in the list, so SortedColumn always ends up set.
            SortedColumn = AccountInfoColumns.DefaultIfEmpty(DefaultSortColumn).FirstOrDefault(c => c.column == column) ?? DefaultSortColumn;
            // Runs after the grid has handled the sort click, so it reads the direction the grid
            // just chose; a column with no direction counts as ascending, and that value is
            // written back to the column.
            SortedDirection = column.SortDirection ?? ListSortDirection.Ascending;
            if (column.SortDirection != SortedDirection)
            {
                column.SortDirection = SortedDirection;
            }

            if (SortedColumn == null)
            {
                MainWindow.LogMessage($"SortedColumn invalid: {column} / {SortedColumn}.", BasicLogger.LogLevels.Debug);
                return;
            }
            // If the clicked column was not matched, this sets the direction on the Name column,
            // so the stored column and direction still agree.
            SortedColumn.column.SortDirection = SortedDirection;
            this.MainWindow.Options.SetOption(OptionPrefix + "_SortDirection", (SortedDirection == ListSortDirection.Descending ? "Descending" : "Ascending"), true);
            this.MainWindow.Options.SetOption(OptionPrefix + "_SortColumn", SortedColumn.name, true);
        }

        public override void SaveSpecialOptions()
        {
            // A width that is NaN or zero, as before layout has measured the dock, is not saved,
            // so a usable stored width is kept.
            if (!double.IsNaN(TreeViewDock.ActualWidth) && TreeViewDock.ActualWidth > 0d)
            {
                this.MainWindow.Options.SetOption(OptionPrefix + "_TreeViewWidth", TreeViewDock.ActualWidth, false);
            }
        }

        /// <summary>
        /// These overrides pass this tab's own grid and fields to the shared base helpers; the ref
        /// arguments let the helpers replace the column list, default column, sorted column and
        /// direction.
        /// </summary>
        public override void SaveBeforeExit() => SaveBeforeExit(AccountInfoColumns);
        protected override void LoadSortColumn() => LoadSortColumn(ref AccountInfoColumns, ref DefaultSortColumn, ref SortedColumn, ref SortedDirection);
        protected override void LoadColumnIndexOption(DataGridColumn column, string name) => LoadColumnIndexOption(DataGridUsernamesPasswords, column, name);
        protected override void LoadOptionsFromPreviousExit() => LoadOptionsFromPreviousExit(ref AccountInfoColumns);


        protected override void LoadSpecialOptions()
        {
            double w = this.MainWindow.Options.GetOptionDouble(OptionPrefix + "_TreeViewWidth");
            // A stored width that is NaN or not positive is ignored, and the view model keeps its
            // own width.
            if (!double.IsNaN(w) && w > 0d)
            {
                VM.TreeViewWidth = w;
            }
        }

        /// <summary>
        /// Returns decrypted-list input for the grid and sets MainWindow.AccountLeafsVault and
        /// VaultsData as side effects; the tree and vault-name lookup below depend on those.
        /// </summary>
        List<RESTData.VaultPassword> LoadPasswords()
        {
            MainWindow.LogMessage($"Run: VaultPasswordsControl.LoadPasswords {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
            List<RESTData.VaultPassword> accnts = new List<RESTData.VaultPassword>();
            try
            {
                MainWindow.LogMessage("Vault Passwords Refreshing", BasicLogger.LogLevels.Unspecified);
                // Each step writes its cache file right after it succeeds; the first step that
                // throws skips all later fetches and jumps to the cache fallback.
                this.MainWindow.CentralHost.CheckConnection(true);
                this.MainWindow.AccountLeafsVault = this.MainWindow.CentralHost.tech.GetLeafsVaults(this.MainWindow.Keys.RSAWrapper);
                SaveCacheList(Consts.PathForVaultLeafCacheFile, this.MainWindow.AccountLeafsVault);
                this.MainWindow.VaultsData = this.MainWindow.CentralHost.RefreshVaults(this.MainWindow.Keys, this.MainWindow.VaultKeys);
                SaveCacheList(Consts.PathForVaultCacheFile, this.MainWindow.VaultsData);
                accnts = this.MainWindow.CentralHost.GetVaultPasswordList(this.MainWindow.Keys, this.MainWindow.VaultKeys);
                SaveCacheList(Consts.PathForVaultPasswordCacheFile, accnts);

                VM.IsOnline = true;
                VM.InfoIsCached = false;
            }
            catch (Exception ex)
            { 
                MainWindow.LogMessage("Failed loading Vault Passwords: " + ex.Message + ".", BasicLogger.LogLevels.Unspecified);
                // The cache is read only if no password list was fetched yet and the password
                // cache file exists; vault keys are rebuilt from the cached vault data before the
                // cached passwords are loaded.
                if (accnts.Count == 0 && File.Exists(Consts.PathForVaultPasswordCacheFile))
                {
                    this.MainWindow.AccountLeafsVault = LoadCacheList<RESTData.AccountLeaf>(Consts.PathForVaultLeafCacheFile);
                    this.MainWindow.VaultsData = LoadCacheList<VaultData>(Consts.PathForVaultCacheFile);
                    this.MainWindow.CentralHost.RefreshVaultKeysFromData(this.MainWindow.VaultsData, this.MainWindow.Keys, this.MainWindow.VaultKeys);
                    accnts = LoadCacheList<RESTData.VaultPassword>(Consts.PathForVaultPasswordCacheFile);
                    MainWindow.LogMessage("Run: VaultPasswordsControl.LoadPasswords showing cached info", BasicLogger.LogLevels.Unspecified);
                }
                // These flags are set even when no cache file was found, so the grid is then empty
                // while the UI still reports cached, offline data.
                VM.IsOnline = false;
                VM.InfoIsCached = true;
            }

            foreach (RESTData.VaultPassword rc in accnts)
            {
                // Looks up each password's vault by VaultId in VaultsData; if no vault matches, or
                // the match has no Vault, the name becomes an empty string.
                rc.VaultName = this.MainWindow.VaultsData.FirstOrDefault(vd => vd.Vault?.VaultId == rc.VaultId)?.Vault?.Name ?? "";
            }
            return accnts;
        }
        public override void RefreshAccountInfo(bool alwaysRefresh = false)
        {
            // A tab hidden by management is never loaded, even when alwaysRefresh is true.
            if (!MainWindow.ShowVaultPasswordTab)
            {
                MainWindow.LogMessage("VaultPasswordsControl: not refreshing because tab is hidden by management.", BasicLogger.LogLevels.Debug);
                return;
            }

            // The tree search text is cleared while the tree is rebuilt and put back afterwards
            // only when it was not empty.
            string keepSearchText = VM.TreeSearchText;
            VM.TreeSearchText = "";
            SelectedBeforeRefresh = VM.SelectedAccount?.VaultPasswordId ?? -1;
            try
            {
                // Returning here skips the restore below, so the search text is put back first.
                if (!alwaysRefresh && !IsVisible)
                {
                    VM.TreeSearchText = keepSearchText;
                    return;
                }
                MainWindow.LogMessage($"Refreshing Vault Passwords at {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Unspecified);
                lock (UnfilteredAccountInfoLock)
                {
                    // The new collection is sorted by the saved column; SortedDirection and
                    // DefaultSortColumn go by ref, so the helper can change them.
                    VM.Accounts = RESTDataToSortedObservableCollection(UnencryptedVaultPassword.FromRestData(LoadPasswords()),
                        SortedColumn, ref SortedDirection, ref DefaultSortColumn);
                    // The tree is built from the leaves that LoadPasswords just stored, so the two
                    // steps must stay in this order.
                    VM.ComputeTree(MainWindow.AccountLeafsVault);
                }
                //String indicates cached data.
                if (VM.InfoIsCached)
                {
                    LabelRemainingSeconds.Text = $"cached account{Environment.NewLine}data shown";
                }
                else
                {
                    LabelRemainingSeconds.Text = "";
                }
                // Share requests are refreshed only after a load that did not throw.
                this.MainWindow.RefreshVaultShareRequests();
            }
            catch (Exception e)
            {
                // Any failure is logged and shown, and then the code carries on, so selection and
                // search text are still restored against whatever list VM.Accounts holds.
                MainWindow.LogMessage($"Error in VaultPasswordsControl.RefreshAccountInfo: {e.Message} {e.StackTrace}.", BasicLogger.LogLevels.Unspecified);
                MessageBox.Show($"Error in VaultPasswordsControl.RefreshAccountInfo: " + e.Message + " " + e.StackTrace);
            }
            // Example: if row 42 was selected and a row with VaultPasswordId 42 still exists, it
            // is reselected; if the row is gone, the selection stays as the new list left it.
            if (SelectedBeforeRefresh > 0)
            {
                var ua = VM.Accounts.FirstOrDefault(uma => uma.VaultPasswordId == SelectedBeforeRefresh);
                if (ua != null)
                {
                    VM.SelectedAccount = ua;
                }
            }
            if (!string.IsNullOrEmpty(keepSearchText))
            {
                VM.TreeSearchText = keepSearchText;
            }
            // Runs last, so button state, shown password and marked leaf follow the selection that
            // was restored.
            UpdateSelectedRowDependents();
        }

        protected override void ApplySearchFilters(bool clearWindowTitles = true)
        {
            // The handlers can fire before the grid exists, so the method does nothing then.
            if (DataGridUsernamesPasswords == null)
                return;

            if (clearWindowTitles)
                WindowTitles.Clear();

            // Refreshing the default view runs FilterCredentialList again for every item.
            if (DataGridUsernamesPasswords.ItemsSource != null)
                CollectionViewSource.GetDefaultView(DataGridUsernamesPasswords.ItemsSource).Refresh();

            UpdateSelectedRowDependents();
        }

        private void FilterCredentialList(object sender, FilterEventArgs e)
        {
            e.Accepted = (e.Item is UnencryptedVaultPassword uai && FilterAccountInfoListBool(uai));
        }

        private bool FilterAccountInfoListBool(UnencryptedVaultPassword uai)
        {
            // A row passes only if all four tests hold: it is not hidden (or hidden rows are
            // shown), it sits on the selected branch, it matches the search text (lowercased and
            // trimmed), and it matches any captured window titles.
            if (!uai.IsHidden || VM.ShowHiddenAccounts)
            {
                if (AccountIsOnBranch((AccountTree.SelectedItem as AccountNode)?.Path ?? string.Empty, uai.AccountLeaf))
                {
                    if (string.IsNullOrWhiteSpace(VM.SearchText) || uai.SearchHashMatchesText(VM.SearchText.ToLower().Trim(), true))
                    {
                        return WindowTitles.Count == 0 || uai.SearchTextMatchesHash(WindowTitles, false);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Everything passes when the root node or nothing is selected; otherwise the leaf must
        /// start with the selected node's path, for example a leaf "A/B/C" with "A/B" selected, and
        /// an empty leaf never passes.
        /// </summary>
        private bool AccountIsOnBranch(string selectedPath, string leaf = "") => AccountTree.SelectedItem is RootNode || (string.IsNullOrEmpty(selectedPath) || (!string.IsNullOrEmpty(leaf) && leaf.StartsWith(selectedPath)));

        protected override void ClearSearch(bool andApplyFilters = false)
        {
            // Selecting the first tree item resets the branch filter; if that container has not
            // been generated yet, this step is skipped.
            if (AccountTree.ItemContainerGenerator.ContainerFromIndex(0) is TreeViewItem item)
            {
                item.IsSelected = true;
            }
            WindowTitles.Clear();
            VM.SearchText = "";
            if (andApplyFilters)
                ApplySearchFilters();
        }

        public override void SetMessage(string message = "")
        {
            // Sent through the dispatcher so the label is updated on the UI thread.
            CallDispatched(Dispatcher, () => LabelRemainingSeconds.Text = message);
        }

        protected override void ResetAllButtonLabels()
        {
            TextBlockSendBoth.Text = Consts.ButtonText.SendBoth;
            TextBlockSendUsername.Text = Consts.ButtonText.SendUserName;
            TextBlockSendPassword.Text = Consts.ButtonText.SendPassword;
            TextBlockSendOTP.Text = Consts.ButtonText.SendOTP;
            LabelSpecialWarning.Text = "";
        }

        private void UpdateSelectedRowDependents()
        {
            // Every flag starts disabled, so having no selection leaves all credential actions
            // off.
            VM.UserNameItemsEnabled = false;
            VM.PasswordItemsEnabled = false;
            VM.HasSecondFactor = false;
            UnencryptedVaultPassword uai = DataGridUsernamesPasswords.SelectedItem as UnencryptedVaultPassword;
            if (uai != null)
            {
                if (WasSelected != null && WasSelected != uai && WasSelected.IsPasswordShown)
                {
                    WasSelected.IsPasswordShown = false;
                }
                WasSelected = uai;
                // Only shared rows enable the username, password and second-factor actions; second
                // factor also needs a non-empty SecondFactor.
                VM.UserNameItemsEnabled = uai.IsShared;
                VM.PasswordItemsEnabled = uai.IsShared;
                VM.HasSecondFactor = uai.IsShared && !string.IsNullOrEmpty(uai.SecondFactor);
                VM.ShowAccountDetails = uai.IsPasswordShown;
                if (VM.ShowAccountDetails)
                {
                    // A usage record is posted every time this runs while details are shown, for
                    // example after each refresh or filter, as View for shared rows and ViewTry
                    // for the others.
                    uai.PostUsage(uai.IsShared ? Consts.UsageType.View : Consts.UsageType.ViewTry);
                }
                VM.MarkLeaf(uai.AccountLeaf);
            }
            else
            {
                VM.MarkLeaf("");
            }
        }

        private void HidePasswords()
        {
            // Revokes the pass-phrase confirmation first, so the next ShowPassword has to ask for
            // it again.
            MainWindow.UnConfirmPassPhrase();
            VM.ShowAccountDetails = false;
            foreach (UnencryptedVaultPassword uai in VM.Accounts)
            {
                uai.IsPasswordShown = false;
            }
            UpdateSelectedRowDependents();
        }
        private void ShowPassword(UnencryptedVaultPassword uai)
        {
            // If the pass phrase is not confirmed, nothing is shown; the refresh below still runs.
            if (MainWindow.ConfirmPassPhrase(false))
            {
                uai.IsPasswordShown = true;
            }
            UpdateSelectedRowDependents();
        }

        private void OpenAccountHistory()
        {
            UnencryptedVaultPassword uai = DataGridUsernamesPasswords.SelectedItem as UnencryptedVaultPassword;
            if (uai != null)
                MainWindow.ShowVaultPasswordHistory(uai);
        }

        private void AccountTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) => ApplySearchFilters(true);

        private void ButtonRefresh_Click(object sender, RoutedEventArgs re) => RefreshAccountInfo(false);
        private void TextBoxSearch_GotFocus(object sender, EventArgs e) => ApplySearchFilters();
        private void TextBoxSearch_TextChanged(object sender, EventArgs e) => ApplySearchFiltersDispatched();
        private void SearchX_Click(object sender, EventArgs e) => ClearSearch(true);
        private void AccountType_Selected(object sender, RoutedEventArgs e) => ApplySearchFilters(clearWindowTitles: true);

        private void DataGridUsernamesPasswords_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateSelectedRowDependents();
        private void ButtonSearchWindows_Click(object sender, RoutedEventArgs e) => SearchWindows();
        private void MenuItem_HidePasswords_Click(object sender, RoutedEventArgs e) => HidePasswords();
        private void MenuItem_ShowPasswords_Click(object sender, RoutedEventArgs e)
        {
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultPassword uai)
                ShowPassword(uai);
        }
        private void MenuItem_ShowAccountHistory_Click(object sender, RoutedEventArgs e) => OpenAccountHistory();

        private void TelreriaSoftware_MouseDoubleClick(object sender, MouseEventArgs e) => MainWindow.ToggleDarkMode();

        /// <summary>
        /// Deferred with BeginInvoke so SaveSortColumn reads the column's direction after the grid
        /// has applied the new sort.
        /// </summary>
        private void DataGridUsernamesPasswords_Sorting(object sender, DataGridSortingEventArgs e) => Dispatcher.BeginInvoke(() => SaveSortColumn(e.Column));
        /// <summary>
        /// Each send button passes the text block that turns into its cancel label, together with
        /// what to send and the usage type to record.
        /// </summary>
        private void ButtonSendBoth_Click(object sender, RoutedEventArgs e) => SendCredential(VM.SelectedAccount, TextBlockSendBoth, LabelSpecialWarning, Consts.ButtonText.CancelBoth, Consts.GetWhat.Both, Consts.UsageType.SendBoth);
        private void ButtonSendUsername_Click(object sender, RoutedEventArgs e) => SendCredential(VM.SelectedAccount, TextBlockSendUsername, LabelSpecialWarning, Consts.ButtonText.CancelUserName, Consts.GetWhat.UserName, Consts.UsageType.SendUser);
        private void ButtonSendPassword_Click(object sender, RoutedEventArgs e) => SendCredential(VM.SelectedAccount, TextBlockSendPassword, LabelSpecialWarning, Consts.ButtonText.CancelPassword, Consts.GetWhat.Password, Consts.UsageType.SendPass);
        private void ButtonSendOTP_Click(object sender, RoutedEventArgs e) => SendCredential(VM.SelectedAccount, TextBlockSendOTP, LabelSpecialWarning, Consts.ButtonText.CancelOTP, Consts.GetWhat.OTP, Consts.UsageType.SendOTP);
        private void ButtonCopyUsername_Click(object sender, RoutedEventArgs e) => CopyCredential(VM.SelectedAccount, Consts.GetWhat.UserName, Consts.UsageType.CopyUser, $"User Name\nCopied");
        /// <summary>
        /// The copy handlers differ only in the credential part, the usage type recorded, and the
        /// status text shown.
        /// </summary>
        private void ButtonCopyPassword_Click(object sender, RoutedEventArgs e) => CopyCredential(VM.SelectedAccount, Consts.GetWhat.Password, Consts.UsageType.CopyPass, $"Password Copied\n(Cleared in {Consts.ClipboardClearSeconds}s)");
        private void ButtonCopyOTP_Click(object sender, RoutedEventArgs e) => CopyCredential(VM.SelectedAccount, Consts.GetWhat.OTP, Consts.UsageType.CopyOTP, $"OTP Copied");
        private void MenuItem_ChangePassword_Click(object sender, RoutedEventArgs e) => EditPassword();
        private void ButtonChangePassword_Click(object sender, RoutedEventArgs re) => EditPassword();
        private void DataGridUsernamesPasswords_MouseDoubleClick(object sender, MouseButtonEventArgs e) => EditPassword();
        private void ButtonAddCredential_Click(object sender, RoutedEventArgs e) => AddCredential();

        private void UploadPassword(UnencryptedVaultPassword uai)
        {
            // The last error is cleared first so HasLastException reports only this upload;
            // failures are stored, not thrown.
            MainWindow.CentralHost.ClearLastException();
            MainWindow.CentralHost.vault.UpdateCredential(uai.ToRESTDataVaultPassword(), uai.VaultId, MainWindow.Keys.RSAWrapper);
            if (MainWindow.CentralHost.HasLastException())
            {
                MainWindow.CentralHost.GetLastException(out Exception ex, out DateTime when, out string where);
                @MainWindow.LogMessage($"Exception updating vault password at {when}: {ex?.Message ?? "Exception was null"} / {where}.", BasicLogger.LogLevels.Unspecified);
                MessageBox.Show("Error while saving password to server. Change will not be saved.");
            }
            // Refreshes even when the upload failed, so the grid shows what the server holds; the
            // call uses alwaysRefresh false, so nothing reloads while the control is not visible.
            RefreshAccountInfo();
        }
        private void EditPassword()
        {
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultPassword uai)
                EditPassword(uai);
        }
        private void EditPassword(UnencryptedVaultPassword uai)
        {
            // Rows that are not shared cannot be opened for editing at all.
            if (!uai.IsShared)
            {
                return;
            }
            // The dialog still opens when the data is cached and gets that flag, but with cached
            // data its result is thrown away below and nothing is uploaded.
            var dialog = new EditVaultPassword(uai, isEditing: true, VM.InfoIsCached);
            var result = dialog.ShowDialog();
            if (VM.InfoIsCached)
            {
                return;
            }
            if ((result ?? false) == true)
            {
                UploadPassword(dialog.EditedAccount);
            }
        }

        private void AddCredential()
        {
            EditVaultPassword editAccount = new EditVaultPassword();
            var result = editAccount.ShowDialog();
            // Unlike editing, adding checks neither sharing nor the cached state before uploading.
            if ((result ?? false) == true)
            {
                UploadPassword(editAccount.EditedAccount);
            }
        }

        private void MenuItem_OneTimeShare_Click(object sender, RoutedEventArgs e)
        {
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultPassword ua)
                new OneTimeShareControl(this.MainWindow, this.clearingClipboard, ua.UserName, ua.Password, ua.SecondFactor, ua.Name, ua.Description, ua.VaultCredentialGuid, "Vault").ShowDialog();
        }

        private void GridSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // The width is nudged by the drag distance; a NaN width is left alone because adding
            // to it would stay NaN.
            if (!(double.IsNaN(VM.TreeViewWidth)))
            {
                VM.TreeViewWidth = VM.TreeViewWidth + e.HorizontalChange;
            }
        }

        public void ShowItemByGuid(Guid itemGuid)
        {
            // Selects the row and scrolls it into view; an unknown guid only writes a debug log
            // entry.
            var cred = VM.Accounts.FirstOrDefault(ma => ma.VaultCredentialGuid == itemGuid);
            if (cred != null)
            {
                DataGridUsernamesPasswords.SelectedItem = cred;
                DataGridUsernamesPasswords.ScrollIntoView(cred);
            }
            else
            {
                MainWindow.LogMessage($"Error: Guid not found attempting to open item by guid '{itemGuid}'.", BasicLogger.LogLevels.Debug);
            }
        }

        private void MenuItemCopyLink_Click(object sender, RoutedEventArgs e)
        {
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultPassword ua)
            {
                // The copied link encodes the credential's guid as a vault item.
                clearingClipboard.SetClipboardWithAutoclear(TechClientURI.GenerateTCURI(TechClientURI.URIGuidTypes.Vault, ua.VaultCredentialGuid), 0, Consts.GetWhat.UserName);
            }
        }

        private void ButtonCopySite_Click(object sender, RoutedEventArgs e)
        {
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultPassword ua)
            {
                // Any pending key send is cancelled and the button labels are reset before the
                // clipboard is overwritten.
                keySender.CancelSend();
                ResetAllButtonTexts();
                clearingClipboard.SetClipboardWithAutoclear(ua.Site, 0, Consts.GetWhat.UserName);
                SetMessageWithClear("Site Copied");
            }
        }
        private void ButtonCopyDescription_Click(object sender, RoutedEventArgs e)
        {
            if (DataGridUsernamesPasswords.SelectedItem is UnencryptedVaultPassword ua)
            {
                keySender.CancelSend();
                ResetAllButtonTexts();
                clearingClipboard.SetClipboardWithAutoclear(ua.Description, 0, Consts.GetWhat.UserName);
                SetMessageWithClear("Description Copied");
            }
        }

        private void TreeSearchBox_TextChanged(object sender, EventArgs e)
        {
            // Filtering is deferred through the dispatcher, so it runs after the text change has
            // been handled.
            CallDispatched(Dispatcher, () => FilterTree());
        }

        private void FilterTree()
        {
            VM.FilterTree();
        }

        private void AccountTree_Expanded(object sender, RoutedEventArgs e)
        {
        }

        private void AccountTree_Collapsed(object sender, RoutedEventArgs e)
        {
        }

        private void TreeSearchBox_XClicked(object sender, EventArgs e)
        {
            // The text is cleared first so FilterTree runs against an empty search.
            VM.TreeSearchText = "";
            VM.FilterTree();
        }
    }

}
