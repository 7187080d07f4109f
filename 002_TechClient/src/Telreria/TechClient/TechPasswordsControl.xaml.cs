/*
 * Shows tech account credentials in a sortable, filterable WPF grid and wires its buttons and menu
 * items to view, copy, send, edit, add, delete and share the selected account. RefreshAccountInfo
 * pulls the list through LoadPasswords, which asks the central host and falls back to a local
 * cache file when the call fails. The list is then wrapped as unencrypted accounts, sorted by the
 * remembered column, and bound to VM.Accounts. Most actions end in UpdateSelectedRowDependents,
 * which recomputes from the current grid selection which buttons the view model enables. Sort
 * column and direction are saved to the main window's options whenever the user re-sorts.
 */
using RESTData;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Telreria.TechClient
{
    /// <summary>
    /// Interaction logic for TechPasswordsControl.xaml
    /// </summary>
    public partial class TechPasswordsControl : PasswordControlInterface
    {
        /// <summary>
        /// Refresh is reachable through F5 as well as the button; the constructor binds it to the
        /// same handler the refresh button uses.
        /// </summary>
        public static RoutedCommand Refresh = new RoutedCommand("Refresh", typeof(TechPasswordsControl), new InputGestureCollection() { new KeyGesture(Key.F5) });
        /// <summary>
        /// One entry per sortable grid column, pairing the column with the name saved in options
        /// and a comparator over the matching account property.
        /// </summary>
        List<AccountInfoColumn<Unencrypted.UnencryptedTechAccount>> AccountInfoColumns;
        protected override string OptionPrefix { get { return "TechTab"; } }
        public TechPasswordsViewModel VM { get; set; }
        /// <summary>
        /// Name column, used at start and whenever a saved or clicked column can't be matched.
        /// </summary>
        AccountInfoColumn<Unencrypted.UnencryptedTechAccount> DefaultSortColumn;
        AccountInfoColumn<Unencrypted.UnencryptedTechAccount> SortedColumn;
        ListSortDirection SortedDirection;
        /// <summary>
        /// TechPasswordId of the row selected before a refresh, so it can be reselected afterwards;
        /// -1 means nothing to restore, as only ids above zero are kept.
        /// </summary>
        int SelectedBeforeRefresh = -1;
        public TechPasswordsControl()
        {
            // The column fields used below (DataGridColumnName and the rest) are only set by
            // InitializeComponent, so the column list has to be built after it.
            VM = new TechPasswordsViewModel();
            InitializeComponent();

            DefaultSortColumn = new AccountInfoColumn<Unencrypted.UnencryptedTechAccount>
            {
                column = DataGridColumnName,
                name = "Name",
                comparator = (x, y) => AccountInfoColumn<Unencrypted.UnencryptedTechAccount>.DefaultCompare(x.Name, y.Name)
            };
            SortedColumn = DefaultSortColumn;

            AccountInfoColumns = new()
            {
                DefaultSortColumn,
                new AccountInfoColumn<Unencrypted.UnencryptedTechAccount>
                {
                    column = DataGridColumnSite,
                    name = "Site",
                    comparator = (x, y) => AccountInfoColumn<Unencrypted.UnencryptedTechAccount>.DefaultCompare(x.Site, y.Site)
                },
                new AccountInfoColumn<Unencrypted.UnencryptedTechAccount>
                {
                    column = DataGridColumnDescription,
                    name = "Description",
                    comparator = (x, y) => AccountInfoColumn<Unencrypted.UnencryptedTechAccount>.DefaultCompare(x.Description, y.Description)
                },
                new AccountInfoColumn<Unencrypted.UnencryptedTechAccount>
                {
                    column = DataGridColumnUserName,
                    name = "UserName",
                    comparator = (x, y) => AccountInfoColumn<Unencrypted.UnencryptedTechAccount>.DefaultCompare(x.UserName, y.UserName)
                },
                new AccountInfoColumn<Unencrypted.UnencryptedTechAccount>
                {
                    column = DataGridColumnLastChanged,
                    name = "LastChanged",
                    comparator = (x, y) => AccountInfoColumn<Unencrypted.UnencryptedTechAccount>.DefaultCompare(x.LastChanged, y.LastChanged)
                },
            };

            string allowOneTimeShare = MainWindow.Options.GetOptionString("CentralHost.AllowOneTimeShare");
            // Both "yes" and an empty option value show the one-time share item; any other value
            // hides it.
            VM.ShowOneTimeShare = allowOneTimeShare == "yes" || allowOneTimeShare == "";

            this.CommandBindings.Add(new CommandBinding(Refresh, ButtonRefresh_Click));
            SetMessage("");
            // Saved options may replace the column order and sort chosen above.
            LoadOptionsFromPreviousExit();

            // No row is selected yet, so this leaves every selection-dependent action disabled.
            UpdateSelectedRowDependents();
        }

        /// <summary>
        /// Called deferred from the Sorting handler, by which time the grid has set the clicked
        /// column's new SortDirection.
        /// </summary>
        private void SaveSortColumn(DataGridColumn column)
        {
            // Looks the clicked column up in AccountInfoColumns and falls back to the Name column
            // when it isn't one of them.
            SortedColumn = ((IEnumerable<AccountInfoColumn<Unencrypted.UnencryptedTechAccount>>)AccountInfoColumns).DefaultIfEmpty(DefaultSortColumn).FirstOrDefault(c => c.column == column) ?? DefaultSortColumn;
            // A column with no sort direction counts as ascending, the enum's default.
            SortedDirection = column.SortDirection ?? default;
            if (column.SortDirection != SortedDirection)
            {
                column.SortDirection = SortedDirection;
            }

            if (SortedColumn == null)
            {
                MainWindow.LogMessage($"SortedColumn invalid: {column} / {SortedColumn}.", BasicLogger.LogLevels.Debug);
                return;
            }
            SortedColumn.column.SortDirection = SortedDirection;

            // Direction and column name are saved under the tab's prefix, for example
            // "TechTab_SortColumn", so LoadSortColumn can restore them on the next start.
            MainWindow.Options.SetOption(OptionPrefix + "_SortDirection", SortedDirection == ListSortDirection.Descending ? "Descending" : "Ascending", true);
            MainWindow.Options.SetOption(OptionPrefix + "_SortColumn", SortedColumn.name, true);
        }
        public override void SaveSpecialOptions()
        {
        }
        public override void SaveBeforeExit()
        {
            SaveBeforeExit(AccountInfoColumns);
        }
        protected override void LoadSortColumn()
        {
            LoadSortColumn(ref AccountInfoColumns, ref DefaultSortColumn, ref SortedColumn, ref SortedDirection);
        }
        protected override void LoadColumnIndexOption(DataGridColumn column, string name)
        {
            LoadColumnIndexOption(this.DataGridUsernamesPasswords, column, name);
        }
        protected override void LoadOptionsFromPreviousExit()
        {
            LoadOptionsFromPreviousExit(ref AccountInfoColumns);
        }
        protected override void LoadSpecialOptions()
        {
        }

        #region Action Functions

        /// <summary>
        /// Returns the server list when the call succeeds, otherwise whatever the cache file holds,
        /// and records in VM which of the two was used.
        /// </summary>
        List<RESTData.TechPassword> LoadPasswords()
        {
            MainWindow.LogMessage($"Run: TechPasswordsControl.LoadPasswords {DateTime.Now.ToLocalTime()}");
            List<RESTData.TechPassword> list = new List<RESTData.TechPassword>();
            try
            {
                MainWindow.LogMessage("User Passwords Refreshing");

                this.MainWindow.CentralHost.CheckConnection(true);
                // Only a successful fetch reaches the next line, so the cache file always holds
                // the last list the server returned.
                list = this.MainWindow.CentralHost.GetTechPasswordList(this.MainWindow.Keys.PublicKey, this.MainWindow.Keys.RSAWrapper);
                SaveCacheList(Consts.PathForTechPasswordCacheFile, list);
                this.VM.IsOnline = true;
                this.VM.InfoIsCached = false;
            }
            catch (Exception e)
            {
                MainWindow.LogMessage("Failed loading Tech Passwords: " + e.Message + ".", BasicLogger.LogLevels.Info);
                // The cache is read only when no list was fetched; if the failure came after the
                // fetch, such as while writing the cache, the fetched list is kept, but the flags
                // below still report offline and cached.
                if (list.Count == 0 && File.Exists(Consts.PathForTechPasswordCacheFile))
                {
                    list = LoadCacheList<RESTData.TechPassword>(Consts.PathForTechPasswordCacheFile);
                    MainWindow.LogMessage($"Run: TechPasswordsControl.LoadPasswords showing cached info");
                }
                this.VM.IsOnline = false;
                this.VM.InfoIsCached = true;
            }
            return list;
        }
        /// <summary>
        /// With alwaysRefresh false, an invisible control skips the reload; callers pass true to
        /// force it.
        /// </summary>
        public override void RefreshAccountInfo(bool alwaysRefresh = false)
        {
            // Nothing is reloaded, and the selection isn't touched, while
            // MainWindow.ShowUserPasswordTab is false.
            if (!this.MainWindow.ShowUserPasswordTab)
            {
                MainWindow.LogMessage("TechPasswordsControl: not refreshing because tab is hidden by management.",
                BasicLogger.LogLevels.Debug);
                return;
            }
            // The id is noted before the visibility check, so a skipped refresh still overwrites
            // SelectedBeforeRefresh.
            if (VM.SelectedAccount != null && VM.SelectedAccount.TechPasswordId > 0)
            {
                SelectedBeforeRefresh = VM.SelectedAccount.TechPasswordId;
            }
            else SelectedBeforeRefresh = -1;

            try
            {
                if (!alwaysRefresh && !this.IsVisible)
                {
                    // This return leaves the method completely, so the selection restore and
                    // button update below are skipped too.
                    return;
                }

                MainWindow.LogMessage($"Refreshing User Passwords at {DateTime.Now.ToLocalTime()}");

                // Replaces the whole collection, already sorted by SortedColumn; SortedDirection
                // and DefaultSortColumn are passed by reference and may be changed by the helper.
                VM.Accounts = RESTDataToSortedObservableCollection(Unencrypted.UnencryptedTechAccount.FromRestData(LoadPasswords()), SortedColumn, ref SortedDirection, ref DefaultSortColumn);

                if (this.VM.InfoIsCached)
                {
                    // The label that normally shows messages tells the user the rows come from the
                    // cache file.
                    LabelRemainingSeconds.Text = "cached account" + Environment.NewLine + "data shown";
                }
                else
                {
                    LabelRemainingSeconds.Text = "";
                }

            }
            catch (Exception e)
            {
                MainWindow.LogMessage($"Error in TechPasswordsControl.RefreshAccountInfo: {e.Message} {e.StackTrace}.");
                // The error is logged and shown, and the method then goes on to restore the
                // selection and update the buttons.
                MessageBox.Show("Error in TechPasswordsControl.RefreshAccountInfo: " + e.Message + " " + e.StackTrace);
            }


            if (SelectedBeforeRefresh > 0)
            {
                // The match is by TechPasswordId rather than by reference, since VM.Accounts has
                // just been replaced.
                var userAccountInfo = VM.Accounts.FirstOrDefault(uma => uma.TechPasswordId == SelectedBeforeRefresh);
                if (userAccountInfo != null)
                {
                    VM.SelectedAccount = userAccountInfo;
                }
            }

            UpdateSelectedRowDependents();
        }


        /// <summary>
        /// Refreshing the default view makes it re-run its filter over every item, so a changed
        /// search text or title list takes effect.
        /// </summary>
        protected override void ApplySearchFilters(bool clearWindowTitles = true)
        {
            if (DataGridUsernamesPasswords == null)
                return;
            if (clearWindowTitles)
                WindowTitles.Clear();

            if (DataGridUsernamesPasswords.ItemsSource != null)
            {
                var viewForMessages = CollectionViewSource.GetDefaultView(DataGridUsernamesPasswords.ItemsSource);
                viewForMessages.Refresh();
            }

            UpdateSelectedRowDependents();
        }

        private void FilterCredentialList(object sender, FilterEventArgs e)
        {
            // Items that aren't tech accounts are always filtered out.
            e.Accepted = e.Item is Unencrypted.UnencryptedTechAccount userAccountInfo && FilterAccountInfoListBool(userAccountInfo);
        }
        bool FilterAccountInfoListBool(Unencrypted.UnencryptedTechAccount uai)
        {
            // A row must pass both tests: an empty or blank search passes the first, and an empty
            // WindowTitles list passes the second. The search text is lower-cased and trimmed
            // first, so "  Router " is matched as "router".
            return (string.IsNullOrWhiteSpace(VM.SearchText) || uai.SearchHashMatchesText(VM.SearchText.ToLower().Trim(), true)) &&
                (WindowTitles.Count == 0 || uai.SearchTextMatchesHash(WindowTitles, false));
        }
        protected override void ClearSearch(bool andApplyFilters = false)
        {
            // Both filter inputs are cleared, but the grid keeps its old filtering until
            // ApplySearchFilters runs, which happens here only when andApplyFilters is true.
            WindowTitles.Clear();
            VM.SearchText = "";

            if (andApplyFilters)
                ApplySearchFilters();
        }
        public override void SetMessage(string message = "")
        {
            // The label is written through CallDispatched with this control's Dispatcher, because
            // it belongs to the UI thread.
            CallDispatched(this.Dispatcher, () =>
            {
                LabelRemainingSeconds.Text = message;
            });
        }


        protected override void ResetAllButtonLabels()
        {
            TextBlockSendBoth.Text = Consts.ButtonText.SendBoth;
            TextBlockSendUsername.Text = Consts.ButtonText.SendUserName;
            TextBlockSendPassword.Text = Consts.ButtonText.SendPassword;
            TextBlockSendOTP.Text = Consts.ButtonText.SendOTP;
            LabelSpecialWarning.Text = "";
        }
        /// <summary>
        /// Last row handled by UpdateSelectedRowDependents, kept so a revealed password can be
        /// hidden again once the selection moves away.
        /// </summary>
        Unencrypted.UnencryptedTechAccount WasSelected;
        /// <summary>
        /// The enable flags are cleared first, so with no row selected every user-name, password
        /// and OTP action stays disabled.
        /// </summary>
        void UpdateSelectedRowDependents()
        {
            VM.UserNameItemsEnabled = false;
            VM.PasswordItemsEnabled = false;
            VM.HasSecondFactor = false;
            var chosen = DataGridUsernamesPasswords.SelectedItem as Unencrypted.UnencryptedTechAccount;
            // Edit, delete and history need a selected row.
            VM.ShowChangePassword = chosen != null;
            if (chosen != null)
            {
                // When the selection moves to another row, the previous row's password is hidden
                // again.
                if (WasSelected != null && WasSelected != chosen && WasSelected.IsPasswordShown)
                {
                    WasSelected.IsPasswordShown = false;
                }
                WasSelected = chosen;
                VM.UserNameItemsEnabled = true;
                // Password and OTP actions need a non-empty value on the row itself; a row with
                // only a user name enables only the user-name items.
                VM.PasswordItemsEnabled = !string.IsNullOrEmpty(chosen.Password);
                VM.HasSecondFactor = !string.IsNullOrEmpty(chosen.SecondFactor);
                VM.ShowAccountDetails = chosen.IsPasswordShown;
                // A View usage is posted each time this runs while the row's password is shown,
                // including on refreshes and filter changes, not only on the first reveal.
                if (VM.ShowAccountDetails)
                    chosen.PostUsage(Consts.UsageType.View);
            }
        }
        void HidePasswords()
        {

            // The main window's pass-phrase confirmation is reset before every row's shown flag is
            // cleared.
            MainWindow.UnConfirmPassPhrase();

            VM.ShowAccountDetails = false;
            foreach (var uai in VM.Accounts)
            {
                uai.IsPasswordShown = false;
            }
            UpdateSelectedRowDependents();
        }
        void ShowPassword(Unencrypted.UnencryptedTechAccount uai)
        {
            // ConfirmPassPhrase decides whether the password is revealed; when it returns false
            // the row stays hidden.
            if (MainWindow.ConfirmPassPhrase(false))
            {
                uai.IsPasswordShown = true;
            }
            UpdateSelectedRowDependents();
        }
        void OpenAccountHistory()
        {
            if (DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount userAccountInfo)
            {
                MainWindow.ShowTechPasswordHistory(userAccountInfo);
            }
        }
        void DeletePassword()
        {
            if (DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount userAccountInfo)
            {
                if (MessageBox.Show($"Please confirm deletion of \"{userAccountInfo.Name}\" password. This is permanent and can't be undone.", "Delete confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Unlike uploads, which use MainWindow.Keys.RSAWrapper, deletion builds a
                    // wrapper that holds the private key as well as the public one.
                    var rsaKeys = new RSA() { PublicKey = MainWindow.Keys.PublicKey, PrivateKey = MainWindow.Keys.PrivateKey };
                    var rsaWrapper = new SimpleRSAWrapper(rsaKeys);
                    MainWindow.CentralHost.tech.DeleteTechPassword(userAccountInfo.TechPasswordId, rsaWrapper);
                }
                // The list is reloaded whether or not the deletion was confirmed.
                RefreshAccountInfo();
            }
        }
        void UploadPassword(Unencrypted.UnencryptedTechAccount uai)
        {
            // The upload's outcome is read from the host's last-exception state rather than
            // caught, so that state is cleared before the post.
            MainWindow.CentralHost.ClearLastException();

            MainWindow.CentralHost.tech.PostTechPassword(uai.ToRESTDataTechPassword(), MainWindow.Keys.RSAWrapper);

            if (MainWindow.CentralHost.HasLastException())
            {
                MainWindow.CentralHost.GetLastException(out var ex, out var when, out var where);
                MainWindow.LogMessage($"Exception updating user password at {when}: {ex?.Message ?? "Exception was null"} / {where}.");
                MessageBox.Show("Error while saving password to server. Change will not be saved.");
            }
            // The list is reloaded after the upload, even when it failed, so the grid shows what
            // the server holds.
            RefreshAccountInfo();
        }
        void EditPassword()
        {
            if (DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount uai)
            {
                EditPassword(uai);
            }
        }
        void EditPassword(Unencrypted.UnencryptedTechAccount uai)
        {
            // Cached data opens the dialog read-only, and no upload follows whatever the dialog
            // returns.
            var edit = new EditTechPassword(uai, isEditing: true, isReadOnly: VM.InfoIsCached);
            var result = edit.ShowDialog();
            if (VM.InfoIsCached)
            {
                return;
            }
            else if (result.HasValue && result.Value)
            {
                UploadPassword(edit.EditedAccount);
            }
        }
        void AddCredential()
        {
            // Adding has no cached-data check; a failed upload is reported through
            // UploadPassword's error message.
            var edit = new EditTechPassword();
            var result = edit.ShowDialog();
            if (result.HasValue && result.Value)
            {
                UploadPassword(edit.EditedAccount);
            }
        }


        #endregion
        #region Event Handlers


        private void TextBoxSearch_GotFocus(object sender, EventArgs e)
        {
            ApplySearchFilters(clearWindowTitles: true);
        }

        private void TextBoxSearch_TextChanged(object sender, EventArgs e)
        {
            // Typing uses the dispatched variant, while gaining focus filters straight away.
            ApplySearchFiltersDispatched();
        }
        private void SearchX_Click(object sender, EventArgs e)
        {
            ClearSearch(true);
        }
        private void DataGridUsernamesPasswords_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectedRowDependents();
        }

        private void ButtonRefresh_Click(object sender, RoutedEventArgs re)
        {
            RefreshAccountInfo();
        }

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
            if (DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount uai)
            {
                ShowPassword(uai);
            }
        }
        private void MenuItem_ShowAccountHistory_Click(object sender, RoutedEventArgs e)
        {
            OpenAccountHistory();
        }
        private void TelreriaSoftware_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            MainWindow.ToggleDarkMode();
        }
        private void DataGridUsernamesPasswords_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Deferred with BeginInvoke because the Sorting event fires before the grid updates
            // the column's SortDirection; run at once, SaveSortColumn would read the old
            // direction.
            this.Dispatcher.BeginInvoke(() => SaveSortColumn(e.Column));
        }
        private void ButtonSendBoth_Click(object sender, RoutedEventArgs e)
        {
            // Each send button gives SendCredential its own text block, the shared warning label,
            // its cancel caption, what to send and the usage kind to record.
            SendCredential(VM.SelectedAccount, TextBlockSendBoth, LabelSpecialWarning, Consts.ButtonText.CancelBoth, Consts.GetWhat.Both, Consts.UsageType.SendBoth);
        }
        private void ButtonSendUsername_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(VM.SelectedAccount, TextBlockSendUsername, LabelSpecialWarning, Consts.ButtonText.CancelUserName, Consts.GetWhat.UserName, Consts.UsageType.SendUser);
        }
        private void ButtonSendPassword_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(VM.SelectedAccount, TextBlockSendPassword, LabelSpecialWarning, Consts.ButtonText.CancelPassword, Consts.GetWhat.Password, Consts.UsageType.SendPass);
        }
        private void ButtonSendOTP_Click(object sender, RoutedEventArgs e)
        {
            SendCredential(VM.SelectedAccount, TextBlockSendOTP, LabelSpecialWarning, Consts.ButtonText.CancelOTP, Consts.GetWhat.OTP, Consts.UsageType.SendOTP);
        }

        private void ButtonCopyUsername_Click(object sender, RoutedEventArgs e)
        {
            CopyCredential(VM.SelectedAccount, Consts.GetWhat.UserName, Consts.UsageType.CopyUser, "User Name\nCopied");
        }
        private void ButtonCopyPassword_Click(object sender, RoutedEventArgs e)
        {
            // The message shows the auto-clear delay taken from Consts.ClipboardClearSeconds.
            CopyCredential(VM.SelectedAccount, Consts.GetWhat.Password, Consts.UsageType.CopyPass, $"Password Copied\n(Cleared in {Consts.ClipboardClearSeconds}s)");
        }
        private void ButtonCopyOTP_Click(object sender, RoutedEventArgs e)
        {
            CopyCredential(VM.SelectedAccount, Consts.GetWhat.OTP, Consts.UsageType.CopyOTP, "OTP Copied");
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

        private void MenuItem_Delete_Click(object sender, RoutedEventArgs e)
        {
            DeletePassword();
        }

        private void ButtonCopySite_Click(object sender, RoutedEventArgs e)
        {
            if (DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount userAccountInfo)
            {
                // Any send in progress is cancelled and the button captions are reset before the
                // site goes to the clipboard.
                keySender.CancelSend();
                ResetAllButtonTexts();
                clearingClipboard.SetClipboardWithAutoclear(userAccountInfo.Site, 0, Consts.GetWhat.UserName);
                SetMessageWithClear("Site Copied");
            }
        }
        private void ButtonCopyDescription_Click(object sender, RoutedEventArgs e)
        {
            if (DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount userAccountInfo)
            {
                keySender.CancelSend();
                ResetAllButtonTexts();
                clearingClipboard.SetClipboardWithAutoclear(userAccountInfo.Description, 0, Consts.GetWhat.UserName);
                SetMessageWithClear("Description Copied");
            }
        }

        private void MenuItem_OneTimeShare_Click(object sender, RoutedEventArgs e)
        {
            if (DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount userAccountInfo)
            {
                // The dialog gets the clipboard helper plus the selected row's credentials, name,
                // description and Guid, and is tagged as "Tech".
                var oneTime = new OneTimeShareControl(MainWindow, clearingClipboard,
                    userAccountInfo.UserName, userAccountInfo.Password, userAccountInfo.SecondFactor,
                    userAccountInfo.Name, userAccountInfo.Description, userAccountInfo.GuidAsGuid, "Tech");
                // Modal, so the grid stays unusable until the share dialog is closed.
                oneTime.ShowDialog();
            }
        }




        #endregion
    }
}
