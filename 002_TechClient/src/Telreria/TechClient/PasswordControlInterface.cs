/*
 * Base user control for account views that gives each view a KeySender for typing credentials and
 * a ClearingClipboard for copying them. Derived views override the virtual no-op hooks. The shared
 * helpers store and restore column widths, display order and sort under option keys built from
 * OptionPrefix, and they read and write encrypted JSON cache files. Status messages clear
 * themselves on a timer. Button label resets and filter reapplication go through CallDispatched,
 * so the key-sending worker thread can trigger them.
 */
using Microsoft.Windows.Themes;
using Telreria.Unencrypted;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RESTData;


namespace Telreria.TechClient
{
  /// <summary>
  /// Base for the account views: saves and restores column layout and sort, runs typing and
  /// clipboard copying, and shows status messages.
  /// Not abstract: the markup compiler refuses a name on a root element of an abstract type.
  /// </summary>
  public class PasswordControlInterface : UserControl
  {
    /// <summary>
    /// Taken from Application.Current in the constructor, as KeySender does.
    /// </summary>
    protected readonly MainWindow MainWindow;
    protected readonly KeySender keySender;
    protected readonly ClearingClipboard clearingClipboard;

    /// <summary>
    /// Set on the first render; SaveBeforeExit checks it so that layout from a view that was never
    /// drawn is not written.
    /// </summary>
    protected bool rendered = false;

    /// <summary>
    /// One-shot timer for the current status message; ClearMessage compares against it to tell the
    /// current timer from one that was replaced.
    /// </summary>
    private System.Threading.Timer? MessageClear;

    /// <summary>
    /// Prefix of every layout option key. For example, with prefix "A" and column "Name" the width
    /// is stored under "A_Name_ColumnWidth"; the base value "" gives "_Name_ColumnWidth".
    /// </summary>
    protected virtual string OptionPrefix => "";

    protected override void OnRender(DrawingContext drawingContext)
    {
      rendered = true;
      base.OnRender(drawingContext);
    }

    public virtual void RefreshAccountInfo(bool alwaysRefresh = false) { }

    public virtual void SaveSpecialOptions() { }
    public virtual void SaveBeforeExit() { }

    protected virtual void LoadColumnIndexOption(DataGridColumn column, string name) { }
    protected virtual void LoadSortColumn() { }
    protected virtual void LoadSpecialOptions() { }
    protected virtual void LoadOptionsFromPreviousExit() { }

    public virtual void SetMessage(string message = "") { }

    protected List<string> WindowTitles = new();

    protected virtual void ClearSearch(bool andApplyFilters = false) { }

    protected virtual void ApplySearchFilters(bool clearWindowTitles = true) { }

    protected virtual void ResetAllButtonLabels() { }

    public PasswordControlInterface()
    {
      MainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
      keySender = new KeySender(this);
      clearingClipboard = new ClearingClipboard(this);
    }

    public void CancelClipboardTimer()
    {
      clearingClipboard.CancelTimer();
    }

    /// <summary>
    /// Runs the action synchronously: directly when already on the dispatcher's thread, otherwise
    /// through Invoke, which blocks the caller until the action has run.
    /// </summary>
    public static void CallDispatched(Dispatcher CallDispatch, Action CallMe)
    {
      if (!CallDispatch.CheckAccess())
      {
        CallDispatch.Invoke(() => { CallMe.Invoke(); });
      }
      else
      {
        CallMe.Invoke();
      }
    }

    protected double GetColumnWidth(DataGridColumn column) { return column.ActualWidth; }

    protected void SetColumnWidthOption(DataGridColumn column, string name)
    {
      MainWindow.Options.SetOption(OptionPrefix + "_" + name + "_ColumnWidth", GetColumnWidth(column));
    }
    protected void SetColumnIndexOption(DataGridColumn column, string name)
    {
      MainWindow.Options.SetOption(OptionPrefix + "_" + name + "_DisplayIndex", column.DisplayIndex);
    }

    public void SaveBeforeExit<T>(List<AccountInfoColumn<T>> accountInfoColumns)
    {
      // An unrendered view saves nothing, not even its special options.
      if (!rendered) return;

      foreach (var column in accountInfoColumns)
      {
        SetColumnWidthOption(column.column, column.name);
        SetColumnIndexOption(column.column, column.name);
      }
      SaveSpecialOptions();
      MainWindow.Options.Save();
    }

    protected void LoadColumnWidthOption(DataGridColumn column, string columnName)
    {
      // A stored width of zero or less leaves the column's current width.
      double width = MainWindow.Options.GetOptionDouble(OptionPrefix + "_" + columnName + "_ColumnWidth");
      if (width > 0.0)
        column.Width = width;
    }

    protected void LoadColumnIndexOption(DataGrid DataGridUsernamesPasswords, DataGridColumn column, string name)
    {
      int index = MainWindow.Options.GetOptionInt(OptionPrefix + "_" + name + "_DisplayIndex");
      // Only indexes from 1 to Columns.Count - 1 are applied; 0 and out-of-range values leave the
      // column where it is.
      if (index > 0 && index < DataGridUsernamesPasswords.Columns.Count)
        column.DisplayIndex = index;
    }

    protected void LoadSortColumn<T>(ref List<AccountInfoColumn<T>> columnList, ref AccountInfoColumn<T> DefaultSortColumn, ref AccountInfoColumn<T> SortedColumn, ref ListSortDirection SortedDirection)
    {
      string sortColumnName = MainWindow.Options.GetOptionString(OptionPrefix + "_SortColumn");
      // DefaultIfEmpty makes an empty list search only the default column; a name with no match
      // also falls back to the default.
      SortedColumn = columnList.DefaultIfEmpty(DefaultSortColumn).FirstOrDefault((AccountInfoColumn<T> c) => { return c.name == sortColumnName; }) ?? DefaultSortColumn;
      if (SortedColumn != null)
      {
        string direction = MainWindow.Options.GetOptionString(OptionPrefix + "_SortDirection");
        // Any stored text other than "Descending" gives Ascending. Setting the column's
        // SortDirection shows the arrow in its header.
        SortedDirection = (direction == "Descending") ? ListSortDirection.Descending : ListSortDirection.Ascending;
        SortedColumn.column.SortDirection = SortedDirection;
      }
    }

    protected void LoadOptionsFromPreviousExit<T>(ref List<AccountInfoColumn<T>> accountInfoColumns)
    {
      foreach (var column in accountInfoColumns)
      {
        LoadColumnWidthOption(column.column, column.name);
        // Calls the two-argument virtual overload, a no-op here unless a derived view overrides
        // it.
        LoadColumnIndexOption(column.column, column.name);
      }
      LoadSpecialOptions();
      LoadSortColumn();
    }

    protected static System.Collections.ObjectModel.ObservableCollection<T> 
      RESTDataToSortedObservableCollection<T>(
      IEnumerable<T> source, AccountInfoColumn<T> SortedColumn, ref ListSortDirection SortedDirection,
      ref AccountInfoColumn<T> DefaultSortColumn)
    {
      try
      {
        List<T> list = source.ToList();
        // The column's comparator decides the order, and descending order comes from reversing the
        // ascending result. If sorting throws, the catch falls through to an unsorted collection
        // built from source again.
        list.Sort((x, y) => { return SortedColumn.comparator(x, y); });
        if (SortedDirection == ListSortDirection.Descending) list.Reverse();
        return new System.Collections.ObjectModel.ObservableCollection<T>(list);
      }
      catch (Exception)
      {
      }
      return new System.Collections.ObjectModel.ObservableCollection<T>(source);
    }

    protected string LoadTextFile(string path)
    {
      return File.ReadAllText(path);
    }

    protected List<T>? LoadCacheList<T>(string path)
    {
      if (File.Exists(path))
        return (JSON.Deserialize<List<T>>(MainWindow.Keys.TryDecryptS(LoadTextFile(path)))) ?? new List<T>();
      else
        return new List<T>();
    }
    protected void SaveCacheList<T>(string path, List<T> srcList)
    {
      // An empty list writes nothing, so any earlier cache file is left as it was.
      if (srcList.Count > 0)
      {
        if (!Directory.Exists(Consts.PathForCache)) Directory.CreateDirectory(Consts.PathForCache);
        File.WriteAllText(path, MainWindow.Keys.EncryptS(JSON.Serialize(srcList),"Tech"));
      }
    }

    protected void SendCredential<T>(T? credential, TextBlock buttonLabel, TextBlock specialMessage, 
      string buttonMessage, Consts.GetWhat getWhat, string usageType) where T : UnencryptedAccount
    {
      if (credential == null)
        return;

      string button = buttonLabel.Text.ToString();
      // A label that already shows buttonMessage means a send from this button is pending, so a
      // second click cancels it and restores every label.
      if (button.Contains(buttonMessage))
      {
        keySender.CancelSend();
        ResetAllButtonTexts();
        return;
      }

      if (credential != null)
      {
        ResetAllButtonTexts();
        // Stops any send started from another button before this one starts.
        keySender.ResetSend();
        if (MainWindow.CheckInputMapping())
          specialMessage.Text = Consts.NonDefaultLanguageWithoutMappingUsedWarning;
        buttonLabel.Text = buttonMessage;
        credential.PostUsage(usageType);
        keySender.SetSendKeys(credential.GetCredential(getWhat));
        // Minimizing takes focus away from this window, which lets KeySender's countdown run and
        // the keystrokes reach the target window.
        if (MainWindow.MinimizeOnSend)
          MainWindow.Minimize();
      }
    }

    protected void CopyCredential<T>(T? credential, Consts.GetWhat getWhat, string usageType, string message) where T : UnencryptedAccount
    {
      if (credential == null)
        return;

      try
      {
        if (credential != null)
        {
          // Copying cancels any pending typed send.
          keySender.CancelSend();
          ResetAllButtonTexts();
          credential.PostUsage(usageType);
          // The credential parts are joined without a separator. The auto-clear delay is the OTP's
          // remaining validity for OTPs, ClipboardClearSeconds for passwords, and 0 for anything
          // else.
          clearingClipboard.SetClipboardWithAutoclear(
            string.Join("", credential.GetCredential(getWhat)),
            (getWhat == Consts.GetWhat.OTP) ? credential.OTPRemainingSeconds : ((getWhat == Consts.GetWhat.Password) ? Consts.ClipboardClearSeconds : 0),
            getWhat);
          if (getWhat == Consts.GetWhat.OTP)
            message += $"\n(Valid for {credential.OTPRemainingSeconds}s)";
          SetMessageWithClear(message);
        }
      }
      catch (Exception e)
      {
        MessageBox.Show("Error trying to copy: " + e.Message);
      }
    }


    protected void ClearMessage(object? newContents)
    {
      // newContents is the timer that fired; one already replaced by a newer message does nothing.
      if (Interlocked.CompareExchange(ref this.MessageClear, null, newContents as System.Threading.Timer) != newContents) return;
      (newContents as System.Threading.Timer)?.Dispose();
      // Timer callbacks run on a thread-pool thread, so SetMessage is called here off the UI
      // thread.
      this.SetMessage("");
    }

    protected void SetMessageWithClear(string message)
    {
      if (MessageClear != null)
      {
        // Stops and disposes the previous timer so it cannot clear the message set below.
        MessageClear?.Change(Timeout.Infinite, Timeout.Infinite);
        this.MessageClear?.Dispose();
        this.MessageClear = null;
      }
      SetMessage(message);
      System.Threading.Timer? timer = null;
      // The lambda captures the variable timer, which is assigned in the same statement, so the
      // callback hands ClearMessage the timer it belongs to. An empty message starts no timer.
      if (message != string.Empty) MessageClear = timer = new System.Threading.Timer(_ => this.ClearMessage(timer), "", Consts.MessageClearTimeout, Timeout.Infinite);
    }

    protected void SearchWindows()
    {
      ClearSearch(andApplyFilters: false);

      WindowEnumerator enumerator = new WindowEnumerator(logWindowTitles: false);
      // Titles of the currently open windows, kept for ApplySearchFilters, which is called below
      // with clearWindowTitles false so they stay in use.
      WindowTitles = enumerator.CanonTitles;

      // Modifiers.ToString() equals "Shift" only when Shift is the sole modifier held; Ctrl+Shift
      // gives "Control, Shift" and skips the log.
      if (Keyboard.Modifiers.ToString() == "Shift") // secret log of window titles
      {
        File.WriteAllText(Consts.PathForWindowListLog, enumerator.ToString());
        SetMessageWithClear("Window list saved to " + Consts.PathForWindowListLog);
      }

      ApplySearchFilters(clearWindowTitles: false);
    }

    protected void ApplySearchFiltersDispatched()
    {
      // Marshals to the main window's thread and, unlike SearchWindows, clears the window titles.
      PasswordControlInterface.CallDispatched(MainWindow.Dispatcher, () => { ApplySearchFilters(clearWindowTitles: true); });
    }


    public void ResetAllButtonTexts()
    {
      // Dispatched because KeySender calls this from its worker thread.
      PasswordControlInterface.CallDispatched(this.Dispatcher, () => { this.ResetAllButtonLabels(); });
    }

  }
}
