/*
 * Shows the tech accounts in a searchable, sortable data grid and lets the user send, copy, view,
 * add, change or delete their credentials. RefreshAccountInfo asks LoadPasswords for the server
 * list, which is cached to a file and read back from that file when the request fails. The list is
 * converted into UnencryptedTechAccount rows held in UnfilteredTechPassword. ApplySearchFilters
 * sorts those rows in place, filters them and sets the grid's ItemsSource.
 * UpdateSelectedRowDependents enables buttons and menu items from the selected row and the
 * IsOnline flag. Each send, copy or view first posts a signed usage record to the central host,
 * and the sort column and direction are stored under option keys that start with OptionPrefix.
 */
using Telreria;
using RESTData;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static Telreria.TechClient.MainWindow;
using Telreria.TechClient;

namespace TechClient
{
    public partial class TechPasswordsControl : PasswordControlInterface
    {
        /// <summary>
        /// Prefixes the keys of this tab's stored options: SaveSortColumn writes
        /// "TechTab_SortDirection" and "TechTab_SortColumn".
        /// </summary>
        protected override string OptionPrefix { get { return "TechTab"; } }
        /// <summary>
        /// Each entry pairs a grid column with the name stored in options and the comparator used
        /// to sort by it; SaveSortColumn finds an entry by comparing the grid column reference.
        /// </summary>
        protected readonly List<AccountInfoColumn<Unencrypted.UnencryptedTechAccount>> AccountInfoColumns;
        protected AccountInfoColumn<Unencrypted.UnencryptedTechAccount> DefaultSortColumn { get; }
        private AccountInfoColumn<Unencrypted.UnencryptedTechAccount> SortedColumn;
        /// <summary>
        /// Until SaveSortColumn sets it, this holds the enum's default value, Ascending.
        /// </summary>
        private ListSortDirection SortedDirection;
        /// <summary>
        /// Master list from the last refresh: it is sorted in place, every filtered view is built
        /// from it, and the IsPasswordShown flags are set on its items.
        /// </summary>
        private List<Unencrypted.UnencryptedTechAccount> UnfilteredTechPassword = new List<Unencrypted.UnencryptedTechAccount>();
        /// <summary>
        /// One-shot timer that clears the status text; at most one is kept, and ClearMessage
        /// compares against it so that a replaced timer's callback does nothing.
        /// </summary>
        private Timer MessageClear;
        public static RoutedCommand Refresh = new RoutedCommand("Refresh", typeof(TechPasswordsControl), new InputGestureCollection { new KeyGesture(Key.F5) });
        /// <summary>
        /// Blank row put into the grid by DefaultIfEmpty when no account passes the filter, so the
        /// grid is never given an empty list.
        /// </summary>
        private static readonly Unencrypted.UnencryptedTechAccount NothingToShowTechPassword = new Unencrypted.UnencryptedTechAccount();

        public TechPasswordsControl()
        {
            this.InitializeComponent();
            // Null names sort first: a null x.Name with a set y.Name gives -1, the reverse gives
            // 1, and two nulls give 0. The other comparators call CompareTo directly, and any
            // throw from them is caught in SortDataLikeColumns.
            this.DefaultSortColumn = new AccountInfoColumn<Unencrypted.UnencryptedTechAccount> { column = this.DataGridColumnName, name = "Name", comparator = (x, y) => (x.Name == null || y.Name == null) ? ((x.Name != null) ? 1 : ((y.Name != null) ? -1 : 0)) : x.Name.CompareTo(y.Name) };
            // Name ascending is the starting order; it is used until saved options or a header
            // click change it.
            this.SortedColumn = this.DefaultSortColumn;
            this.AccountInfoColumns = new List<AccountInfoColumn<Unencrypted.UnencryptedTechAccount>> { this.DefaultSortColumn,
                                                                                                 new AccountInfoColumn<Unencrypted.UnencryptedTechAccount> { column = this.DataGridColumnSite, name = "Site", comparator = (x, y) => (x.Site.CompareTo(y.Site))},
                                                                                                 new AccountInfoColumn<Unencrypted.UnencryptedTechAccount> { column = this.DataGridColumnDescription, name = "Description", comparator = (x, y) => x.Description.CompareTo(y.Description)},
                                                                                                 new AccountInfoColumn<Unencrypted.UnencryptedTechAccount> { column = this.DataGridColumnUserName, name = "UserName", comparator = (x, y) => x.UserName.CompareTo(y.UserName)},
                                                                                                 new AccountInfoColumn<Unencrypted.UnencryptedTechAccount> { column = this.DataGridColumnLastChanged, name = "LastChanged", comparator = (x, y) => x.LastChanged.CompareTo(y.LastChanged)}
                                                                                                };

            // Makes F5 (the gesture of Refresh) reload the list through the same handler as the
            // refresh button.
            CommandBindings.Add(new CommandBinding(TechPasswordsControl.Refresh, this.ButtonRefresh_Click));

            // Clears the status label, restores saved options, then sets all button states before
            // any row exists, which leaves the selection-dependent ones disabled.
            this.SetMessage("");
            this.LoadOptionsFromPreviousExit();
            this.UpdateSelectedRowDependents();
        }

        private void SaveSortColumn(DataGridColumn column)
        {
            // Looks up the clicked column by reference and falls back to the default column, so an
            // unknown column sorts by Name.
            this.SortedColumn = this.AccountInfoColumns.DefaultIfEmpty(this.DefaultSortColumn).FirstOrDefault(c => c.column == column) ?? this.DefaultSortColumn;
            // A column whose SortDirection is null is stored as Ascending.
            this.SortedDirection = column.SortDirection ?? ListSortDirection.Ascending;

            if (this.SortedColumn == null)
            {
                MainWindow.LogMessage(string.Format("SortedColumn invalid: {0} / {1}.", column, this.SortedColumn), BasicLogger.LogLevels.Debug);
                return;
            }

            // Persisted as plain strings, "Descending" or "Ascending", plus the column's name
            // rather than its index.
            this.MainWindow.Options.SetOption(string.Concat(this.OptionPrefix, "_SortDirection"), this.SortedDirection == ListSortDirection.Descending ? "Descending" : "Ascending", true);
            this.MainWindow.Options.SetOption(string.Concat(this.OptionPrefix, "_SortColumn"), this.SortedColumn.name, true);
        }

        public override void SaveSpecialOptions()
        {
        }

        public override void SaveBeforeExit()
        {
            // This and the next three overrides pass this tab's column list, default column and
            // grid to the shared helpers.
            this.SaveBeforeExit(this.AccountInfoColumns);
        }

        protected override void LoadSortColumn()
        {
            this.LoadSortColumn(this.AccountInfoColumns, this.DefaultSortColumn);
        }

        protected override void LoadColumnIndexOption(DataGridColumn column, string name)
        {
            LoadColumnIndexOption(this.DataGridUsernamesPasswords, column, name);
        }

        protected override void LoadOptionsFromPreviousExit()
        {
            this.LoadOptionsFromPreviousExit(this.AccountInfoColumns);
        }

        protected override void LoadSpecialOptions()
        {
        }

        /// <summary>
        /// Returns the server list and writes it to the cache file. If any step throws, it reads
        /// the cache file, but only when nothing was fetched and the file exists; otherwise it
        /// returns what it has, which may be an empty list. Either outcome sets IsOnline and
        /// InfoIsCached, which UpdateSelectedRowDependents and RefreshAccountInfo then read.
        /// </summary>
        private List<TechPassword> LoadPasswords()
        {
            MainWindow.LogMessage(string.Format("Run: TechPasswordsControl.LoadPasswords {0}", DateTime.Now.ToLocalTime()), BasicLogger.LogLevels.Unspecified);
            List<TechPassword> ret = new List<TechPassword>();
            try
            {
                MainWindow.LogMessage("User Passwords Refreshing", BasicLogger.LogLevels.Unspecified);
                // Raised before the request so the client treats itself as connected while making
                // it.
                RESTClient.connected = true;//RESTClient is global signal to see if we are on-line
                ret = this.MainWindow.CentralHost.GetTechPasswordList(this.MainWindow.Keys.PublicKey, this.MainWindow.Keys.RSAWrapper);
                this.SaveCacheList(Consts.PathForTechPasswordCacheFile, ret);
                IsOnline = true;
                InfoIsCached = false;
            }
            catch (Exception e)//When you don't have a network connection
            {
                MainWindow.LogMessage("Failed loading Tech Passwords: " + e.Message + ".", BasicLogger.LogLevels.Info);
                // If the fetch succeeded but saving the cache threw, ret already holds rows, so
                // the cache is not read; the state is still marked offline and cached.
                if (ret.Count == 0 && File.Exists(Consts.PathForTechPasswordCacheFile))
                {
                    ret = this.LoadCacheList<TechPassword>(Consts.PathForTechPasswordCacheFile);
                    MainWindow.LogMessage(string.Format("Run: TechPasswordsControl.LoadPasswords showing cached info"), BasicLogger.LogLevels.Unspecified);

                }
                IsOnline = false;
                InfoIsCached = true;
            }
            return ret;
        }

        public override void RefreshAccountInfo(bool alwaysRefresh = false)
        {
            MainWindow.LogMessage(string.Format("Run: TechPasswordsControl.RefreshAccountInfo {0}", DateTime.Now.ToLocalTime()), BasicLogger.LogLevels.Unspecified);
            try
            {
                // A hidden tab keeps its old rows unless the caller passes alwaysRefresh.
                if (!alwaysRefresh && !this.IsVisible)//We use this flag to know if it should refresh the window.
                    return;
                MainWindow.LogMessage(string.Format("Refreshing User Passwords at {0}", DateTime.Now.ToLocalTime()), BasicLogger.LogLevels.Unspecified);
                // Replaces the whole master list, then re-sorts and re-filters it for the grid.
                this.UnfilteredTechPassword = Unencrypted.UnencryptedTechAccount.FromRestData(this.LoadPasswords()).ToList();
                this.ApplySearchFilters();

                // The status label is shared with SetMessage, so a later status message overwrites
                // this cached-data notice.
                if (InfoIsCached)
                {
                    this.LabelRemainingSeconds.Text = "cached account" + Environment.NewLine + "data shown";
                }
                else
                {
                    this.LabelRemainingSeconds.Text = "";
                }

                this.UpdateSelectedRowDependents();
            }

            catch (Exception e)
            {
                MessageBox.Show("Error in TechPasswordsControl.RefreshAccountInfo: " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// An empty search string returns the master list itself. Otherwise it returns a lazy Where
        /// over it, which the caller materializes with ToList.
        /// </summary>
        private IEnumerable<Unencrypted.UnencryptedTechAccount> FilterAccountInfoList(string searchText)
        {
            if (searchText == string.Empty)
                return this.UnfilteredTechPassword;

            return this.UnfilteredTechPassword.Where(utp => utp.SearchHashMatchesText(searchText));
        }

        private void ApplySearchFilters()
        {
            // Returns without work while the grid field is still null.
            if (this.DataGridUsernamesPasswords == null)
                return;

            // Sorting the master list first lets the filtered result keep the column order without
            // sorting again.
            this.SortDataLikeColumns(ref this.UnfilteredTechPassword);
            // The search text is lowercased and trimmed, so "  Foo " searches for "foo" and a
            // space-only box shows every row.
            this.DataGridUsernamesPasswords.ItemsSource = FilterAccountInfoList(this.TextBoxSearch.Text.ToLower().Trim()).DefaultIfEmpty(NothingToShowTechPassword).ToList();
            this.UpdateSelectedRowDependents();
        }

        private void SortDataLikeColumns(ref List<Unencrypted.UnencryptedTechAccount> list)
        {
            if (this.SortedColumn == null)
                this.SortedColumn = this.DefaultSortColumn;

            // Sets the header's sort arrow to the stored direction, since replacing ItemsSource
            // does not carry it over.
            this.SortedColumn.column.SortDirection = this.SortedDirection;

            try
            {
                // Always sorts ascending and then reverses for Descending: names B, A, C become A,
                // B, C, then C, B, A.
                list.Sort((x, y) => this.SortedColumn.comparator(x, y));
                if (this.SortedDirection == ListSortDirection.Descending)
                    list.Reverse();
            }
            catch (Exception e)
            {
                MainWindow.LogMessage("Failed to sort list like column: '" + e.Message + "'.", BasicLogger.LogLevels.Debug);
            }
        }

        private void ClearMessage(Object newContents)
        {
            // Runs on a timer thread with the timer as its state; the work is dispatched to the UI
            // thread, where only the timer of the message still shown clears it.
            PasswordControlInterface.CallDispatched(this.Dispatcher, () =>
            {
                if (MessageClear != newContents) return;
                // Only reached by the current timer, so disposing and nulling it here cannot
                // remove a newer one.
                MessageClear?.Dispose();
                MessageClear = null;
                SetMessage("");
            });
        }

        /// <summary>
        /// Shows a message and arranges for it to be cleared later. A pending clear is stopped
        /// first, so an older timer cannot blank this newer message.
        /// </summary>
        private void SetMessageWithClear(string message)
        {
            if (MessageClear != null)
            {
                MessageClear?.Change(Timeout.Infinite, Timeout.Infinite);//Stop Clear
                MessageClear?.Dispose();//Clean up
                MessageClear = null;
            }

            SetMessage(message);//Do immediate change
            if (message != string.Empty)//Special Case: Because LogMessage will call us with empty string.
            {
                // The one-shot timer fires once after Consts.MessageClearTimeout milliseconds and
                // has no repeat period.
                MessageClear = new Timer(ClearMessage);//Sets this timer to clear message text
                MessageClear.Change(Consts.MessageClearTimeout, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs through the dispatcher, so timer threads and the UI thread can both call it.
        /// </summary>
        public override void SetMessage(string message = "")
        {
            PasswordControlInterface.CallDispatched(this.Dispatcher, () =>
            {
                this.LabelRemainingSeconds.Text = message;
            });
        }

        /// <summary>
        /// Puts the original text back on all four send buttons, replacing any cancel label, and
        /// clears the language-mapping warning.
        /// </summary>
        private void ResetAllButtonLabels()
        {
            this.TextBlockSendBoth.Text = Consts.ButtonText.SendBoth;
            this.TextBlockSendUsername.Text = Consts.ButtonText.SendUserName;
            this.TextBlockSendPassword.Text = Consts.ButtonText.SendPassword;
            this.TextBlockSendOTP.Text = Consts.ButtonText.SendOTP;
            this.LabelSpecialWarning.Text = "";
        }

        public override void ResetAllButtonTexts()
        {
            PasswordControlInterface.CallDispatched(this.Dispatcher, () =>
            {
                ResetAllButtonLabels();
            });
        }

        /// <summary>
        /// Send buttons toggle. If the button already shows its cancel text, the pending send is
        /// cancelled and every label is restored. Otherwise, when a row is selected, every label is
        /// reset so that only this button shows cancel. Usage is then posted before the keys are
        /// queued, and the window may be minimized. With no row selected, nothing happens.
        /// </summary>
        private void SendCredential(TextBlock tb, String cancelText, String getWhat, String sendWhat)
        {
            if (tb.Text.ToString().Contains(cancelText))
            {
                this.keySender.CancelSend();
                ResetAllButtonTexts();
                return;
            }
            if (this.DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount tech)
            {
                ResetAllButtonTexts();
                this.keySender.ResetSend();
                // Warns when CheckInputMapping returns true, but the send still goes ahead.
                if (MainWindow.CheckInputMapping())
                    this.LabelSpecialWarning.Text = Consts.NonDefaultLanguageWithoutMappingUsedWarning;
                tb.Text = cancelText;
                this.MainWindow.CentralHost.tech.PostTechPasswordUsageSigned(tech.TechPasswordId, sendWhat, this.MainWindow.Keys.RSAWrapper);
                this.keySender.SetSendKeys(tech.GetCredential(getWhat));
                if (this.MainWindow.MinimizeOnSend)
                    this.MainWindow.Minimize();
            }
        }

        /// <summary>
        /// Copying cancels any pending key send first, so a send and a copy never run together.
        /// Usage is posted before the clipboard is set, and any failure is shown in a message box.
        /// </summary>
        private void CopyCredential(string getWhat, string sendWhat, string msg)
        {
            try
            {
                if (this.DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount tech)
                {
                    this.keySender.CancelSend();
                    ResetAllButtonTexts();
                    this.MainWindow.CentralHost.tech.PostTechPasswordUsageSigned(tech.TechPasswordId, sendWhat, this.MainWindow.Keys.RSAWrapper);
                    // Only a password gets Consts.ClipboardClearSeconds as its clear delay;
                    // usernames and OTPs are passed 0.
                    this.clearingClipboard.SetClipboardWithAutoclear(string.Join("", tech.GetCredential(getWhat)), getWhat == "Password" ? Consts.ClipboardClearSeconds : 0);
                    if (getWhat == "OTP")//Special for OTP
                    {
                        // The OTP's remaining validity is read when the copy happens and shown in
                        // the status message.
                        msg += String.Format("\n(Valid for {0}s)", tech.OTPRemainingSeconds);//Can't put in clipboard so add it to message. 
                    }
                    this.SetMessageWithClear(msg);
                }
            }
            catch (Exception e) { MessageBox.Show("Error trying to copy: " + e.Message); }
        }

        /// <summary>
        /// Starts every flag at false, so with no row selected, all selection-dependent buttons and
        /// menu items are disabled. Then it mirrors the flags onto buttons and menu items. Change
        /// and delete also need IsOnline, and the delete menu item depends only on IsOnline.
        /// </summary>
        private void UpdateSelectedRowDependents()
        {
            this.UserNameItemsEnabled = false;
            this.PasswordItemsEnabled = false;
            this.HasSecondFactor = false;
            if (DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount tech)
            {
                this.UserNameItemsEnabled = true;
                // A selected row with an empty password enables the username actions only.
                this.PasswordItemsEnabled = !string.IsNullOrEmpty(tech.Password);
                this.ShowAccountDetails = tech.IsPasswordShown;
                //Hide all if  selected account is not shown, so that we don't change all of the list passwords by accident
                if (!tech.IsPasswordShown)
                {
                    // Clears the flag on every row when the selected one is hidden, so a row shown
                    // earlier cannot stay revealed after the selection moves.
                    this.UnfilteredTechPassword.ForEach(unfai => unfai.IsPasswordShown = false);
                }
                // A "view" usage is posted on every call while the selected row is shown, which
                // includes selection changes and refreshes.
                if (ShowAccountDetails)
                    this.MainWindow.CentralHost.tech.PostTechPasswordUsageSigned(tech.TechPasswordId, "view", this.MainWindow.Keys.RSAWrapper);
                this.HasSecondFactor = !string.IsNullOrEmpty(tech.SecondFactor);
            };

            this.ButtonCopyPassword.IsEnabled = this.PasswordItemsEnabled;
            this.ButtonCopyUsername.IsEnabled = this.UserNameItemsEnabled;
            this.ButtonSendBoth.IsEnabled = this.PasswordItemsEnabled;
            this.ButtonSendPassword.IsEnabled = this.PasswordItemsEnabled;
            this.ButtonSendUsername.IsEnabled = this.UserNameItemsEnabled;
            this.ButtonChangePassword.IsEnabled = this.UserNameItemsEnabled && this.IsOnline;
            this.ButtonSendOTP.IsEnabled = this.HasSecondFactor;
            this.ButtonCopyOTP.IsEnabled = this.HasSecondFactor;

            this.MenuItemSendBoth.IsEnabled = this.PasswordItemsEnabled;
            this.MenuItemSendUsername.IsEnabled = this.UserNameItemsEnabled;
            this.MenuItemSendPassword.IsEnabled = this.PasswordItemsEnabled;

            this.MenuItemCopyUsername.IsEnabled = this.UserNameItemsEnabled;
            this.MenuItemCopyPassword.IsEnabled = this.PasswordItemsEnabled;
            this.MenuItemCopyOTP.IsEnabled = this.HasSecondFactor;
            this.MenuItemSendOTP.IsEnabled = this.HasSecondFactor;

            this.MenuItemDeletePassword.IsEnabled = this.IsOnline;
            this.MenuItemChangePassword.IsEnabled = this.IsOnline;
        }

        private void ClearSearch()
        {
            this.TextBoxSearch.Clear();
        }

        /// <summary>
        /// Clearing the box refilters through TextChanged; the grid is then replaced with rows that
        /// match the open windows' canonical titles.
        /// </summary>
        private void SearchWindows()
        {
            ClearSearch();
            WindowEnumerator Windows = new WindowEnumerator(false);
            // Compares the modifier set's text, so the list is saved only when Shift alone is
            // held: Shift with Ctrl gives "Control, Shift" and does not match.
            if (Keyboard.Modifiers.ToString() == "Shift")
            {
                File.WriteAllText(Consts.PathForWindowListLog, Windows.ToString());
                this.SetMessageWithClear("Window list saved to " + Consts.PathForWindowListLog);
            }

            this.DataGridUsernamesPasswords.ItemsSource = this.UnfilteredTechPassword.Where(uai => uai.SearchTextMatchesHash(Windows.CanonTitles)).DefaultIfEmpty(NothingToShowTechPassword).ToList();
        }

        /// <summary>
        /// Drops the passphrase confirmation, so showing a password again requires confirming the
        /// passphrase again.
        /// </summary>
        private void HidePasswords()
        {
            this.MainWindow.UnConfirmPassPhrase();
            this.ShowAccountDetails = false;
            this.UnfilteredTechPassword.ForEach(uai => uai.IsPasswordShown = false);
            this.UpdateSelectedRowDependents();
        }

        private void ShowPassword(Unencrypted.UnencryptedTechAccount utp)
        {
            // The passphrase prompt runs before the null check, so it appears even when no row is
            // selected.
            if (this.MainWindow.ConfirmPassPhrase() && utp != null)
                utp.IsPasswordShown = true;
            this.UpdateSelectedRowDependents();
        }

        private void OpenAccountHistory()
        {
            this.MainWindow.ShowTechPasswordHistory(this.DataGridUsernamesPasswords.SelectedItem as Telreria.Unencrypted.UnencryptedTechAccount);
        }

        /// <summary>
        /// The delete request is signed with a wrapper built from both keys. The list is refreshed
        /// whether the user confirmed or not.
        /// </summary>
        private void DeletePassword()
        {
            if (this.DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount utp)
            {
                if (MessageBox.Show("Please confirm deletion of \"" + utp.Name + "\" password. This is permanent and can't be undone.", "Delete confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Telreria.RSA rsa = new Telreria.RSA() { PublicKey = this.MainWindow.Keys.PublicKey, PrivateKey = this.MainWindow.Keys.PrivateKey };
                    this.MainWindow.CentralHost.tech.DeleteTechPassword(utp.TechPasswordId, new SimpleRSAWrapper(rsa));
                }
                this.RefreshAccountInfo();
            }
        }

        private void UploadPassword(Unencrypted.UnencryptedTechAccount utp)
        {
            // Clearing first means HasLastException reports only a failure of this post; on
            // failure, the user is told and the list is refreshed either way.
            this.MainWindow.CentralHost.ClearLastException();
            this.MainWindow.CentralHost.tech.PostTechPassword(utp.ToRESTDataTechPassword(), this.MainWindow.Keys.RSAWrapper);
            if (this.MainWindow.CentralHost.HasLastException())
            {
                Exception e;
                DateTime date;
                string stack;
                this.MainWindow.CentralHost.GetLastException(out e, out date, out stack);
                MainWindow.LogMessage(string.Format("Exception updating user password at {0}: {1} / {2}.", date, e.Message, stack), BasicLogger.LogLevels.Unspecified);
                MessageBox.Show("Error while saving password to server. Change will not be saved.");
            }
            this.RefreshAccountInfo();
        }

        private void EditPassword()
        {
            if (this.DataGridUsernamesPasswords.SelectedItem is Unencrypted.UnencryptedTechAccount utp)
            {
                this.EditPassword(utp);
            }
        }
        /// <summary>
        /// Only a true dialog result uploads; false or null discards the edits.
        /// </summary>
        private void EditPassword(Unencrypted.UnencryptedTechAccount utp)
        {
            EditPassword editTechPassword = new EditPassword(utp);
            bool? value = editTechPassword.ShowDialog();
            if (value == true)
                this.UploadPassword(editTechPassword.EditedAccount);
        }

        //Need to create new account
        private void AddCredential()
        {
            // An empty dialog builds a new account, which is uploaded only when the dialog returns
            // true.
            EditPassword editTechPassword = new EditPassword();
            var result = editTechPassword.ShowDialog();
            if (result.HasValue && result.Value)
            {
                this.UploadPassword(editTechPassword.EditedAccount);
            }
        }
        private void ButtonRefresh_Click(object sender, RoutedEventArgs re)
        {
            this.RefreshAccountInfo();
        }
        /// <summary>
        /// Entering the search box reapplies the filter, which also restores the grid after a
        /// window search.
        /// </summary>
        private void TextBoxSearch_GotFocus(object sender, RoutedEventArgs e)
        {
            this.ApplySearchFilters();
        }
        private void TextBoxSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.ApplySearchFilters();
        }
        private void DataGridUsernamesPasswords_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.UpdateSelectedRowDependents();
        }
        private void ButtonSearchWindows_Click(object sender, RoutedEventArgs e)
        {
            this.SearchWindows();
        }
        private void MenuItem_HidePasswords_Click(object sender, RoutedEventArgs e)
        {
            this.HidePasswords();
        }

        private void MenuItem_ShowPasswords_Click(object sender, RoutedEventArgs e)
        {
            this.ShowPassword(this.DataGridUsernamesPasswords.SelectedItem as Unencrypted.UnencryptedTechAccount);
        }

        private void MenuItem_ShowAccountHistory_Click(object sender, RoutedEventArgs e)
        {
            this.OpenAccountHistory();
        }
        /// <summary>
        /// Double-clicking this element toggles the main window's dark mode.
        /// </summary>
        private void TelreriaSoftware_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            this.MainWindow.ToggleDarkMode();
        }

        /// <summary>
        /// Clearing the box fires TextChanged, which refilters to the full list.
        /// </summary>
        private void SearchX_Click(object sender, RoutedEventArgs e)
        {
            this.TextBoxSearch.Clear();
        }

        private void DataGridUsernamesPasswords_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Deferred through the dispatcher so it runs after the grid has handled the sort click
            // and updated the column's SortDirection.
            this.Dispatcher.BeginInvoke(new Action(() => SaveSortColumn(e.Column)));
        }

        /// <summary>
        /// Each send handler passes its label, its cancel text, the credential key given to
        /// GetCredential and the usage type to post.
        /// </summary>
        private void ButtonSendBoth_Click(object sender, RoutedEventArgs e)
        {
            this.SendCredential(this.TextBlockSendBoth, Consts.ButtonText.CancelBoth, "Both", Consts.UsageType.SendBoth);
        }

        private void ButtonSendUsername_Click(object sender, RoutedEventArgs e)
        {
            this.SendCredential(this.TextBlockSendUsername, Consts.ButtonText.CancelUserName, "UserName", Consts.UsageType.SendUser);
        }

        private void ButtonSendPassword_Click(object sender, RoutedEventArgs e)
        {
            this.SendCredential(this.TextBlockSendPassword, Consts.ButtonText.CancelPassword, "Password", Consts.UsageType.SendPass);
        }

        private void ButtonSendOTP_Click(object sender, RoutedEventArgs e)
        {
            this.SendCredential(this.TextBlockSendOTP, Consts.ButtonText.CancelOTP, "OTP", Consts.UsageType.SendOTP);
        }

        /// <summary>
        /// Each copy handler passes the credential key, the usage type and the status text to show.
        /// </summary>
        private void ButtonCopyUsername_Click(object sender, RoutedEventArgs e)
        {
            this.CopyCredential("UserName", Consts.UsageType.CopyUser, "User Name\nCopied");
        }

        private void ButtonCopyPassword_Click(object sender, RoutedEventArgs e)
        {
            this.CopyCredential("Password", Consts.UsageType.CopyPass, string.Format("Password Copied\n(Cleared in {0}s)", Consts.ClipboardClearSeconds));
        }

        private void ButtonCopyOTP_Click(object sender, RoutedEventArgs e)
        {
            this.CopyCredential("OTP", Consts.UsageType.CopyOTP, "OTP Copied");
        }

        /// <summary>
        /// The menu item, the change button and a double-click on a row all edit the selected
        /// account.
        /// </summary>
        private void MenuItem_ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            this.EditPassword();
        }

        private void ButtonChangePassword_Click(object sender, RoutedEventArgs re)
        {
            this.EditPassword();
        }

        private void DataGridUsernamesPasswords_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            this.EditPassword();
        }

        /// <summary>
        /// The button and the menu item both open an empty edit dialog for a new account.
        /// </summary>
        private void ButtonAddCredential_Click(object sender, RoutedEventArgs e)
        {
            this.AddCredential();
        }

        private void MenuItem_AddPassword_Click(object sender, RoutedEventArgs e)
        {
            this.AddCredential();
        }

        /// <summary>
        /// Asks for confirmation, then deletes the selected account on the server.
        /// </summary>
        private void MenuItem_Delete_Click(object sender, RoutedEventArgs e)
        {
            this.DeletePassword();
        }

    };
}
