/*
 * Abstract WPF base for controls that show account data in a DataGrid. It owns a KeySender and a
 * ClearingClipboard bound to itself, registers bool dependency properties for bindings, and stores
 * the grid layout and cache lists. Subclasses supply message display, button reset, refresh and
 * OptionPrefix, plus the hooks that SaveBeforeExit<T> and LoadOptionsFromPreviousExit<T> call in a
 * fixed order: the width and position of each column, then the subclass's special options, then,
 * on load, the sort column. Option keys join OptionPrefix, the column name and a suffix, so prefix
 * "List" and column "Name" give "List_Name_ColumnWidth".
 */
using Telreria.TechClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;
using Telreria;

namespace TechClient {
    public abstract class PasswordControlInterface : UserControl {
        protected readonly MainWindow MainWindow;
        protected readonly KeySender keySender;
        protected readonly ClearingClipboard clearingClipboard;

        public static readonly DependencyProperty ShowAccountDetailsProperty = DependencyProperty.Register("ShowAccountDetails",
            typeof(bool), typeof(PasswordControlInterface), new PropertyMetadata(false));

        public static readonly DependencyProperty InfoIsCachedProperty = DependencyProperty.Register("InfoIsCached",
            typeof(bool), typeof(PasswordControlInterface), new PropertyMetadata(false));

        public static readonly DependencyProperty HasSecondFactorProperty = DependencyProperty.Register("HasSecondFactor",
            typeof(bool), typeof(PasswordControlInterface), new PropertyMetadata(false));

        public static readonly DependencyProperty PasswordItemsEnabledProperty = DependencyProperty.Register("PasswordItemsEnabled",
            typeof(bool), typeof(PasswordControlInterface), new PropertyMetadata(false));

        public static readonly DependencyProperty UserNameItemsEnabledProperty = DependencyProperty.Register("UserNameItemsEnabled",
            typeof(bool), typeof(PasswordControlInterface), new PropertyMetadata(false));

        public static readonly DependencyProperty IsOnlineProperty = DependencyProperty.Register("IsOnline",
            typeof(bool), typeof(PasswordControlInterface), new PropertyMetadata(false));

        public PasswordControlInterface() {
            MainWindow = Application.Current.MainWindow as MainWindow;
            keySender = new KeySender(this);
            // SetMessage is abstract, so this delegate binds to the subclass's override even
            // though the subclass constructor has not run yet.
            clearingClipboard = new ClearingClipboard(this, SetMessage);
        }

        protected readonly List<AccountInfoColumn<Telreria.Unencrypted.UnencryptedAccount>> co;
        protected readonly AccountInfoColumn<Telreria.Unencrypted.UnencryptedAccount> cp;
        /// <summary>
        /// Set by the first render. SaveBeforeExit skips saving until then, since ActualWidth stays
        /// 0 before layout.
        /// </summary>
        protected bool rendered = false;
        protected override void OnRender(DrawingContext drawingContext) {
            rendered = true;
            base.OnRender(drawingContext);
        }
        #region Properties
        /// <summary>
        /// Reads and writes are ANDed with the passphrase check, so setting true while unconfirmed
        /// stores false. WPF bindings use the dependency property directly and do not pass through
        /// this check.
        /// </summary>
        public bool ShowAccountDetails { get => (bool)GetValue(ShowAccountDetailsProperty) && MainWindow.IsPassPhraseConfirmed(); 
            set => SetValue(ShowAccountDetailsProperty, value && MainWindow.IsPassPhraseConfirmed()); }
        public bool InfoIsCached { get => (bool)GetValue(InfoIsCachedProperty); set => SetValue(InfoIsCachedProperty, value); }
        public bool HasSecondFactor { get => (bool)GetValue(HasSecondFactorProperty); set => SetValue(HasSecondFactorProperty, value); }
        public bool PasswordItemsEnabled { get => (bool)GetValue(PasswordItemsEnabledProperty); set => SetValue(PasswordItemsEnabledProperty, value); }
        public bool UserNameItemsEnabled { get => (bool)GetValue(UserNameItemsEnabledProperty); set => SetValue(UserNameItemsEnabledProperty, value); }
        public bool IsOnline { get => (bool)GetValue(IsOnlineProperty); set => SetValue(IsOnlineProperty, value); }
        #endregion

        #region RefreshAccountInfo
        public abstract void RefreshAccountInfo(bool alwaysRefresh = false);
        #endregion

        #region set message
        public abstract void SetMessage(string message = "");
        #endregion

        #region reset all button texts
        public abstract void ResetAllButtonTexts();
        #endregion

        #region clear clipboard
        public void CancelClipboardTimer() {
            clearingClipboard.CancelTimer();
        }
        #endregion

        #region misc static

        /// <summary>
        /// Invoke blocks the caller until CallMe has run on the dispatcher's thread; when already
        /// on that thread, CallMe is called directly.
        /// </summary>
        public static void CallDispatched(Dispatcher CallDispatch, Action CallMe) {
            if(!CallDispatch.CheckAccess()) {
                CallDispatch.Invoke(() => CallMe());
            } else {
                CallMe();
            }
        }
        #endregion

        #region save and load Options
        #region Save Options
        protected double GetColumnWidth(DataGridColumn column) {
            return column.ActualWidth;
        }

        protected void SetColumnWidthOption(DataGridColumn column, string name) {
            MainWindow.Options.SetOption(OptionPrefix + "_" + name + "_ColumnWidth", GetColumnWidth(column));
        }

        protected void SetColumnIndexOption(DataGridColumn column, string name) {
            MainWindow.Options.SetOption(OptionPrefix + "_" + name + "_DisplayIndex", column.DisplayIndex);
        }

        public abstract void SaveBeforeExit();
        /// <summary>
        /// Writes the width and display index of each column in the list, then the subclass's
        /// options, and then saves the option store once for the whole batch.
        /// </summary>
        public void SaveBeforeExit<T>(List<AccountInfoColumn<T>> accountInfoColumns) {
            if(!rendered) { return; }
            foreach(var column in accountInfoColumns) {
                SetColumnWidthOption(column.column, column.name);
                SetColumnIndexOption(column.column, column.name);
            }

            SaveSpecialOptions();
            MainWindow.Options.Save();
        }
        public abstract void SaveSpecialOptions();
        #endregion

        #region loadOptions
        protected void LoadColumnWidthOption(DataGridColumn column, string columnName) {
            var optionWidth = MainWindow.Options.GetOptionDouble(OptionPrefix + "_" + columnName + "_ColumnWidth");
            // Zero or negative stored widths are ignored, so the column keeps its current width.
            if(optionWidth > 0) { column.Width = optionWidth; }
        }

        protected abstract void LoadColumnIndexOption(DataGridColumn column, string name);
        protected void LoadColumnIndexOption(DataGrid DataGridUsernamesPasswords, DataGridColumn column, string name) {
            var optionDisplayIndex = MainWindow.Options.GetOptionInt(OptionPrefix + "_" + name + "_DisplayIndex");
            // Only indexes from 1 to Columns.Count - 1 are applied. With four columns, a stored 3
            // moves the column, while 0 or 4 leave it in place.
            if(optionDisplayIndex > 0 && optionDisplayIndex < DataGridUsernamesPasswords.Columns.Count) { column.DisplayIndex = optionDisplayIndex; }
        }

        protected void LoadSortColumn<T>(List<AccountInfoColumn<T>> columnList, AccountInfoColumn<T> defaultSortColumn) {
            var sortColumnName = MainWindow.Options.GetOptionString(OptionPrefix + "_SortColumn");
            // The named column wins if present, otherwise defaultSortColumn is used.
            // DefaultIfEmpty also yields the default for an empty list, so sortColumn is null only
            // when the default itself is null.
            var sortColumn = columnList.DefaultIfEmpty(defaultSortColumn).FirstOrDefault(c => c.name == sortColumnName) ?? defaultSortColumn;
            var sortDirection = MainWindow.Options.GetOptionString(OptionPrefix + "_SortDirection");
            if(sortColumn == null) { return; }  //first time
            // Any stored value other than "Descending", including none, gives Ascending.
            sortColumn.column.SortDirection = sortDirection == "Descending" ? ListSortDirection.Descending : ListSortDirection.Ascending;
        }
        protected abstract void LoadSortColumn();

        protected abstract void LoadSpecialOptions();
        protected abstract void LoadOptionsFromPreviousExit();
        protected void LoadOptionsFromPreviousExit<T>(List<AccountInfoColumn<T>> accountInfoColumns) {
            foreach(var column in accountInfoColumns) {
                LoadColumnWidthOption(column.column, column.name);
                LoadColumnIndexOption(column.column, column.name);
            }

            LoadSpecialOptions();
            LoadSortColumn();
        }

        protected string LoadTextFile(string path) {
            return File.ReadAllText(path);
        }

        /// <summary>
        /// A missing file gives an empty list. An existing file is decrypted first, and the
        /// resulting text is parsed as a list of T.
        /// </summary>
        protected List<T> LoadCacheList<T>(string path) {
            if(File.Exists(path)) {
                return JSON.Deserialize<List<T>>(MainWindow.Keys.TryDecryptS(LoadTextFile(path), ""));
            } else {
                return new List<T>();
            }
        }

        protected void SaveCacheList<T>(string path, List<T> srcList) {
            // An empty list writes nothing, so a file already on disk keeps its previous contents.
            // Otherwise the user data folder is created if needed and the file is overwritten.
            if(srcList.Count > 0) {
                if(!Directory.Exists(Consts.PathForUserdata)) {Directory.CreateDirectory(Consts.PathForUserdata);}
                File.WriteAllText(path, MainWindow.Keys.EncryptS(JSON.Serialize(srcList), "Tech", ""));
            }
        }

        protected abstract string OptionPrefix {get; }
        #endregion
        #endregion
    }

}
