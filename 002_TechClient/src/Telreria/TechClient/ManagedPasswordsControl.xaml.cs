/*
 * Drives the managed-accounts tab: it loads managed account records from the central host, or from
 * local cache files when that fails, and shows them in a sortable, filterable grid next to an
 * account tree. RefreshAccountInfo rebuilds the view model's Accounts and tree from LoadPasswords,
 * while filter changes only re-run FilterAccountInfoListBool over the existing rows. Actions that
 * ask the server for a change (JIT enable, OTP edit, forced rotation) add the account to
 * PollingAccounts. A thread-pool timer then re-reads those accounts until the server reports a
 * change, and hands the results back to the UI thread. The static lock guards PollingAccounts and
 * the Accounts collection against the timer thread, and the selection-dependent button flags are
 * recomputed after every change.
 */
using RESTData;

using Telreria.Unencrypted;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using static System.Environment;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

using static Telreria.TechClient.MainWindow;

namespace Telreria.TechClient
{
	/// <summary>
	/// Interaction logic for ManagedPasswordsControl.xaml
	/// </summary>
	public partial class ManagedPasswordsControl : PasswordControlInterface
	{
		/// <summary>
		/// F5 runs the same handler as the refresh button through the command binding added in the
		/// constructor.
		/// </summary>
		public static RoutedCommand Refresh = new RoutedCommand("Refresh", typeof(ManagedPasswordsControl), new InputGestureCollection { new System.Windows.Input.KeyGesture(Key.F5) });

		/// <summary>
		/// Prefix for every option key this tab saves or loads, e.g. "ManagedTab_SortColumn".
		/// </summary>
		protected override string OptionPrefix => "ManagedTab";

		public ManagedPasswordsViewModel VM { get; set; }

		// collumns used for accounts list that can be sorted
		private List<AccountInfoColumn<UnencryptedManagedAccount>>? AccountInfoColumns;
		/// <summary>
		/// Used when no grid column matches a sort request; also the initial sort.
		/// </summary>
		private AccountInfoColumn<UnencryptedManagedAccount>? DefaultSortColumn;
		private AccountInfoColumn<UnencryptedManagedAccount>? SortedColumn;
		private ListSortDirection SortedDirection;
		/// <summary>
		/// Static, so it is shared by every instance of this control; it serialises the UI thread
		/// and the poll timer over PollingAccounts and the Accounts collection.
		/// </summary>
		private static object UnfilteredAccountInfoLock = new();

		// Refresh Poll
		private const int RefreshPollInterval = 5000;
		/// <summary>
		/// Created with no due time, so it does not fire until BeginRefreshPolling sets one.
		/// </summary>
		private readonly Timer RefreshPoller;
		/// <summary>
		/// Checked at the start of each tick so that a tick already queued after EndRefreshPolling
		/// does nothing.
		/// </summary>
		private bool RefreshPollingIsPaused;
		public List<UnencryptedManagedAccount> PollingAccounts { get; set; } = new List<UnencryptedManagedAccount>();

		/// <summary>
		/// Row whose password was last revealed; its password is hidden again when the selection
		/// moves to another row.
		/// </summary>
		private UnencryptedManagedAccount? WasSelected;
		/// <summary>
		/// DomainId of the row selected before a reload; -1 means none.
		/// </summary>
		private int SelectedBeforeRefresh = -1;

		public ManagedPasswordsControl()
		{
			// The view model is created before InitializeComponent so it already exists while the
			// XAML loads.
			this.VM = new ManagedPasswordsViewModel();

			this.InitializeComponent();

			// The default sort column is both the fallback and one entry of the list below, so
			// matching by reference finds it.
			this.DefaultSortColumn = new AccountInfoColumn<UnencryptedManagedAccount>()
			{
				column = this.DataGridColumnDomainName,
				name = "DomainName",
				comparator = (x, y) => { return AccountInfoColumn<UnencryptedManagedAccount>.DefaultCompare(x.DomainName, y.DomainName); }
			};

			this.SortedColumn = this.DefaultSortColumn;

			this.AccountInfoColumns = new List<AccountInfoColumn<UnencryptedManagedAccount>>
			{
				new() { column = this.DataGridColumnAccountType,  name = "AccountType",  comparator = (x, y) => { return AccountInfoColumn<UnencryptedManagedAccount>.DefaultCompare(x.AccountType,  y.AccountType);  } },
				new() { column = this.DataGridColumnMachineName,  name = "MachineName",  comparator = (x, y) => { return AccountInfoColumn<UnencryptedManagedAccount>.DefaultCompare(x.MachineName,  y.MachineName);  } },
				this.DefaultSortColumn,
				new() { column = this.DataGridColumnFriendlyName, name = "FriendlyName", comparator = (x, y) => { return AccountInfoColumn<UnencryptedManagedAccount>.DefaultCompare(x.FriendlyName, y.FriendlyName); } },
				new() { column = this.DataGridColumnRmmName,      name = "RmmName",      comparator = (x, y) => { return AccountInfoColumn<UnencryptedManagedAccount>.DefaultCompare(x.RmmName,      y.RmmName);      } },
				new() { column = this.DataGridColumnUserName,     name = "UserName",     comparator = (x, y) => { return AccountInfoColumn<UnencryptedManagedAccount>.DefaultCompare(x.UserName,     y.UserName);     } },
				new() { column = this.DataGridColumnLastChanged, name = "LastChanged",   comparator = (x, y) => { return AccountInfoColumn<UnencryptedManagedAccount>.DefaultCompare(x.LastChanged,  y.LastChanged);  } },
			};

			// SaveSpecialOptions, LoadSpecialOptions and the type filter all walk this list, so it
			// is filled before the saved options are loaded.
			this.VM.AccountTypeCheckBoxes = new List<CheckBox> { this.AccountTypeLA, this.AccountTypeLD, this.AccountTypeLL, this.AccountTypePA, this.AccountTypePD, this.AccountTypePL };

			var allowOneTimeShare = this.MainWindow.Options.GetOptionString("CentralHost.AllowOneTimeShare");
			// Shown when the option is "yes" or empty; any other value hides one-time share.
			this.VM.ShowOneTimeShare = allowOneTimeShare == "yes" || allowOneTimeShare == "";

			this.CommandBindings.Add(new CommandBinding(Refresh, this.ButtonRefresh_Click));

			this.SetMessage();

			this.LoadOptionsFromPreviousExit();

			this.UpdateSelectedRowDependents();

			// The poller is created last; nothing called earlier in the constructor starts
			// polling.
			this.RefreshPoller = new Timer(this.RefreshPoll);
		}

		/// <summary>
		/// Runs deferred from the Sorting handler, after the grid has applied its new sort
		/// direction to the column.
		/// </summary>
		private void SaveSortColumn(DataGridColumn column)
		{
			// Looks up the sort descriptor whose column is the clicked one and falls back to the
			// default column when none matches.
			this.SortedColumn = this.AccountInfoColumns?.DefaultIfEmpty(this.DefaultSortColumn).FirstOrDefault(c => c.column == column) ?? this.DefaultSortColumn;
			// A column with no sort direction counts as ascending, the default ListSortDirection.
			this.SortedDirection = column.SortDirection ?? default(ListSortDirection);

			if (column.SortDirection != this.SortedDirection)
				column.SortDirection = this.SortedDirection;

			if (this.SortedColumn == null)
			{
				LogMessage("SortedColumn invalid: " + column + " / " + this.SortedColumn + ".", BasicLogger.LogLevels.Debug);
				return;
			}

			this.SortedColumn.column.SortDirection = this.SortedDirection;

			// Persists the direction as the text "Descending" or "Ascending" and the column by its
			// descriptor name, which LoadSortColumn reads back.
			this.MainWindow.Options.SetOption(this.OptionPrefix + "_SortDirection", this.SortedDirection == ListSortDirection.Descending ? "Descending" : "Ascending");
			this.MainWindow.Options.SetOption(this.OptionPrefix + "_SortColumn", this.SortedColumn.name);
		}

		/// <summary>
		/// Checkbox states are stored as "True"/"False" without persisting immediately; an unset
		/// (null) checkbox is stored as "False".
		/// </summary>
		public override void SaveSpecialOptions()
		{
			foreach (var checkbox in this.VM.AccountTypeCheckBoxes)
				this.MainWindow.Options.SetOption(this.OptionPrefix + "_" + checkbox.Name + "_IsChecked", (checkbox.IsChecked?.ToString() ?? false.ToString()).ToString(), persist: false);

			// A width that is zero or NaN, as before layout, is not saved, so the last good width
			// survives.
			if (!double.IsNaN(this.TreeViewDock.ActualWidth) && this.TreeViewDock.ActualWidth > 0)
				this.MainWindow.Options.SetOption(this.OptionPrefix + "_TreeViewWidth", this.TreeViewDock.ActualWidth, false);
		}

		public override void SaveBeforeExit()
		{
			this.SaveBeforeExit(this.AccountInfoColumns);
		}

		protected override void LoadSortColumn()
		{
			this.LoadSortColumn(ref this.AccountInfoColumns, ref this.DefaultSortColumn, ref this.SortedColumn, ref this.SortedDirection);
		}

		protected override void LoadColumnIndexOption(DataGridColumn? column, string name)
		{
			LoadColumnIndexOption(this.DataGridUsernamesPasswords, column, name);
		}

		protected override void LoadOptionsFromPreviousExit()
		{
			this.LoadOptionsFromPreviousExit(ref this.AccountInfoColumns);
		}

		protected override void LoadSpecialOptions()
		{
			foreach (var checkbox in this.VM.AccountTypeCheckBoxes)
			{
				// Only values that bool.TryParse accepts are applied; a missing or malformed entry
				// leaves the checkbox as it was.
				if (bool.TryParse(this.MainWindow.Options?.GetOptionString(this.OptionPrefix + "_" + checkbox.Name + "_IsChecked") ?? "", out bool boolValue))
					checkbox.IsChecked = boolValue;
			}

			// The saved tree width is applied only when it is a positive number.
			if (this.MainWindow.Options?.GetOptionDouble(this.OptionPrefix + "_TreeViewWidth") is double dvalue)
				if (!double.IsNaN(dvalue) && dvalue > 0)
					this.VM.TreeViewWidth = dvalue;
		}

		/// <summary>
		/// Read managed account data from JSON. Gets managed account info from MainWindow or from cache.
		/// </summary>
		/// <returns>List of credentials from JSON</returns>
		private List<AccountInfo> LoadPasswords()
		{
			MainWindow.LogMessage("Run: ManagedPasswordsControl.LoadPasswords " + DateTime.Now.ToLocalTime());

			var credset = new List<AccountInfo>();

			// Online path: check the connection, fetch tree leaves and then accounts, and write
			// each to its cache file right after fetching it.
			try
			{
				LogMessage("Managed Passwords Refreshing");
				this.MainWindow.CentralHost.CheckConnection();
				this.MainWindow.AccountLeafsManaged = this.MainWindow.CentralHost.tech.GetLeafsAccounts(this.MainWindow.Keys.RSAWrapper);
				this.SaveCacheList(Consts.PathForManagedLeafCacheFile, this.MainWindow.AccountLeafsManaged);
				credset = this.MainWindow.CentralHost.GetManagedAccountInfoList(this.MainWindow.Keys.PublicKey, this.MainWindow.Keys.RSAWrapper);
				this.SaveCacheList(Consts.PathForManagedPasswordCacheFile, credset);
				this.VM.IsOnline = true;
				this.VM.InfoIsCached = false;
			}
			catch (Exception ex)
			{
				// Any failure in the online path lands here, including a failed cache write.
				LogMessage("Failed loading Managed Passwords: " + ex.Message + ".");

				// The cache is read only when no account list came back. If the list was fetched
				// and a later step failed, that list is returned, but the flags below still mark
				// it offline and cached.
				if (credset.Count == 0 && File.Exists(Consts.PathForManagedPasswordCacheFile))
				{
					this.MainWindow.AccountLeafsManaged = this.LoadCacheList<AccountLeaf>(Consts.PathForManagedLeafCacheFile);
					credset = this.LoadCacheList<AccountInfo>(Consts.PathForManagedPasswordCacheFile);

					MainWindow.LogMessage("Run: ManagedPasswordsControl.LoadPasswords showing cached info");
				}

				// If no cache file exists, an empty list is returned and the grid ends up empty.
				this.VM.IsOnline = false;
				this.VM.InfoIsCached = true;
			}

			LogMessage("ManagedPasswordsControl LoadPasswords: return.");
			return credset;
		}

		/// <summary>
		/// Rebuilds the whole account list, so the selected row and the tree search are saved first
		/// and restored by DomainId and text after the reload.
		/// </summary>
		public override void RefreshAccountInfo(bool alwaysRefresh = false)
		{
			// Restore search and selected account at end of method (window is recreated and we lose it).
			var oldSearchText = this.VM.TreeSearchText;
			// The tree search is cleared during the rebuild so ComputeTree builds the full tree.
			this.VM.TreeSearchText = "";
			this.SelectedBeforeRefresh = this.VM.SelectedAccount?.DomainId ?? -1;

			MainWindow.LogMessage("Run: ManagedPasswordsControl.RefreshAccountInfo " + DateTime.Now.ToLocalTime());

			try
			{
				// A hidden control skips the reload unless alwaysRefresh is set; the return skips the
				// restore below, so the search text is put back first.
				if (!alwaysRefresh && !this.IsVisible)
				{
					this.VM.TreeSearchText = oldSearchText;
					return;
				}

				LogMessage("Refreshing Managed Passwords at " + DateTime.Now.ToLocalTime());

				// Polling stops during the reload so the timer thread does not walk the accounts
				// while they are replaced.
				this.EndRefreshPolling();

				lock (UnfilteredAccountInfoLock)
				{
					// LoadPasswords does network I/O while holding the lock, so a poll tick that
					// needs the lock waits until the reload finishes.
					this.VM.Accounts = RESTDataToSortedObservableCollection(UnencryptedManagedAccount.FromRestData(this.LoadPasswords()), this.SortedColumn, ref this.SortedDirection, ref this.DefaultSortColumn);
					this.VM.ComputeTree(this.MainWindow.AccountLeafsManaged);

					// Carries pending polls over to the newly built account objects, matched by
					// DomainId.
					this.UpdatePollingAccounts();
				}

				if (this.VM.InfoIsCached == true)
				{
					this.LabelRemainingSeconds.Text = "cached account" + NewLine + "data shown";
					// Shows the age warning when even the newest LastChanged among the cached
					// accounts is more than 24 hours old.
					if (this.VM.Accounts.Any() && this.VM.Accounts.Max(uai => uai.LastChanged) < DateTime.Now.AddHours(-24))
					{
						MainWindow.LogMessage("Refreshing: data shown is old");
						this.LabelRemainingSeconds.Text += NewLine + "Data is over 24 hours old";
					}
				}
				else
				{
					this.LabelRemainingSeconds.Text = "";
				}

				// Restarts the timer even with nothing to poll; the first tick finds an empty list
				// and stops it again.
				this.BeginRefreshPolling();
			}
			catch (Exception ex)
			{
				MainWindow.LogMessage("Error in ManagedPasswordsControl.RefreshAccountInfo: " + ex.Message + " " + ex.StackTrace + ".");
				// The error is shown to the user but not rethrown, so the selection and search
				// restore below still runs.
				MessageBox.Show("Error in ManagedPasswordsControl.RefreshAccountInfo: " + ex.Message + " " + ex.StackTrace);
			}

			// Restore selected in case (window is recreated and we lose it).
			if (SelectedBeforeRefresh > 0)
			{
				// If the account no longer exists after the reload, the selection is left as the
				// grid set it.
				var ua = this.VM.Accounts.FirstOrDefault(uma => uma.DomainId == this.SelectedBeforeRefresh);
				if (ua != null)
					this.VM.SelectedAccount = ua;
			}

			// Restore search in case (window is recreated and we lose it).
			if (!String.IsNullOrEmpty(oldSearchText))
				this.VM.TreeSearchText = oldSearchText;

			this.UpdateSelectedRowDependents();
		}

		/// <summary>
		/// Refreshing the default view re-runs FilterCredentialList for every row. By default the
		/// window-title matches from a window search are dropped first, so a normal filter change
		/// ends a window search.
		/// </summary>
		protected override void ApplySearchFilters(bool clearWindowTitles = true)
		{
			// Returns while the grid does not exist yet.
			if (this.DataGridUsernamesPasswords == null)
				return;

			if (clearWindowTitles)
				this.WindowTitles.Clear();

			if (this.DataGridUsernamesPasswords.ItemsSource != null)
				CollectionViewSource.GetDefaultView(this.DataGridUsernamesPasswords.ItemsSource).Refresh();

			this.UpdateSelectedRowDependents();
		}

		private void FilterCredentialList(object? sender, FilterEventArgs e)
		{
			// Rows that are not managed accounts are rejected.
			e.Accepted = e.Item is UnencryptedManagedAccount uai && this.FilterAccountInfoListBool(uai);
		}

		/// <summary>
		/// Applies the filters in order: hidden flag, tree branch, account type, search text, then
		/// window titles; the first failing test rejects the row.
		/// </summary>
		private bool FilterAccountInfoListBool(UnencryptedManagedAccount uai)
		{
			if (uai.IsHidden && !this.VM.ShowHiddenAccounts)
				return false;

			var selectedPath = (this.AccountTree.SelectedItem as AccountNode)?.Path ?? string.Empty;
			if (!this.AccountIsOnBranch(selectedPath, uai.AccountLeaf))
				return false;

			// The type filter applies only when at least one box is ticked; with all six unticked,
			// every type passes.
			if (!this.VM.AccountTypeCheckBoxes.All(cb => cb.IsChecked == false)
				&& !this.AccountTypeBoxIsChecked(uai.AccountType))
				return false;

			// The search text is lowercased and trimmed before matching; whitespace-only text
			// matches everything.
			if (!string.IsNullOrWhiteSpace(this.VM.SearchText) && !uai.SearchHashMatchesText(this.VM.SearchText.ToLower().Trim()))
				return false;

			// An empty WindowTitles list means no window search is active, so the row passes.
			return this.WindowTitles.Count == 0 || uai.SearchTextMatchesHash(this.WindowTitles);
		}

		private bool AccountTypeBoxIsChecked(string accountType)
		{
			// Maps each known account type string to its checkbox; a type not listed here is never
			// filtered out by type.
			switch (accountType)
			{
				case "AzureAD": return this.AccountTypePA.IsChecked == true;
				case "Domain": return this.AccountTypePD.IsChecked == true;
				case "LocalMachine": return this.AccountTypePL.IsChecked == true;
				case "SharedAzureAD": return this.AccountTypeLA.IsChecked == true;
				case "SharedDomain": return this.AccountTypeLD.IsChecked == true;
				case "SharedLocalMachine": return this.AccountTypeLL.IsChecked == true;
				default: return true;
			}
		}

		/// <summary>
		/// Selecting the root node, or having no path, accepts every account. Otherwise the
		/// account's leaf must start with the selected path, so an account with an empty leaf is
		/// rejected when a branch is selected.
		/// </summary>
		private bool AccountIsOnBranch(string selectedPath, string leaf = "")
		{
			return this.AccountTree.SelectedItem is RootNode
				|| string.IsNullOrEmpty(selectedPath)
				|| (!string.IsNullOrEmpty(leaf) && leaf.StartsWith(selectedPath));
		}

		protected override void ClearSearch(bool andApplyFilters = false)
		{
			// Selecting the first top-level tree item resets the branch filter; its
			// SelectedItemChanged handler also re-applies the filters.
			var treeviewitem = this.AccountTree.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
			if (treeviewitem != null) treeviewitem.IsSelected = true;

			this.WindowTitles.Clear();
			this.VM.SearchText = "";
			this.AccountTypeLD.IsChecked = false;
			this.AccountTypeLL.IsChecked = false;
			this.AccountTypeLA.IsChecked = false;
			this.AccountTypePD.IsChecked = false;
			this.AccountTypePL.IsChecked = false;
			this.AccountTypePA.IsChecked = false;

			// Filters are re-applied only on request, because unticking the boxes here does not do
			// it by itself.
			if (andApplyFilters)
				this.ApplySearchFilters();
		}

		public override void SetMessage(string message = "")
		{
			// Dispatched so the message can also be set from a thread other than the UI thread.
			CallDispatched(this.Dispatcher, () => this.LabelRemainingSeconds.Text = message);
		}

		protected override void ResetAllButtonLabels()
		{
			this.TextBlockSendBoth.Text = Consts.ButtonText.SendBoth;
			this.TextBlockSendUsername.Text = Consts.ButtonText.SendUserName;
			this.TextBlockSendPassword.Text = Consts.ButtonText.SendPassword;
			this.TextBlockSendOTP.Text = Consts.ButtonText.SendOTP;

			this.LabelSpecialWarning.Text = "";
		}

		/// <summary>
		/// All action flags are cleared first, so with no selected row every action stays disabled;
		/// JitButtonsEnabled is only updated when a row is selected.
		/// </summary>
		private void UpdateSelectedRowDependents()
		{
			this.VM.UserNameItemsEnabled = false;
			this.VM.PasswordItemsEnabled = false;
			this.VM.HasSecondFactor = false;
			this.VM.JitCanShow = false;
			this.VM.JitCanEnable = false;
			this.VM.JitCanDisable = false;
			this.VM.CanForcePasswordRotationRequest = false;

			if (this.DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount selected)
			{
				// A password revealed on the previous row is hidden again once another row is
				// selected.
				if (this.WasSelected != null && this.WasSelected != selected && this.WasSelected.IsPasswordShown)
					this.WasSelected.IsPasswordShown = false;
				this.WasSelected = selected;

				this.VM.UserNameItemsEnabled = true;
				this.VM.PasswordItemsEnabled = !String.IsNullOrEmpty(selected.Password);
				this.VM.HasSecondFactor = !String.IsNullOrEmpty(selected.SecondFactor);
				this.VM.CanForcePasswordRotationRequest = selected.CanForcePasswordRotationRequest;
				this.VM.ShowAccountDetails = selected.IsPasswordShown;

				// Showing details of a row whose password is revealed records a View usage, which
				// happens again on each recomputation while it stays revealed.
				if (this.VM.ShowAccountDetails)
					selected.PostUsage(Consts.UsageType.View);

				this.VM.JitCanShow = selected.IsJIT;
				// Example: status jit_enabling offers only Disable, and jit_disabling offers only
				// Enable. A JIT account in any other status has its JIT controls hidden.
				if (selected.IsJIT)
				{
					if (selected.Status == Consts.AccountStatus.jit_enable || selected.Status == Consts.AccountStatus.jit_enabling)
					{
						this.VM.JitCanEnable = false;
						this.VM.JitCanDisable = true;
					}
					else if (selected.Status == Consts.AccountStatus.jit_disable || selected.Status == Consts.AccountStatus.jit_disabling)
					{
						this.VM.JitCanEnable = true;
						this.VM.JitCanDisable = false;
					}
					else
						this.VM.JitCanShow = false;
				}

				// JIT requests are disabled while cached data is shown.
				this.VM.JitButtonsEnabled = !this.VM.InfoIsCached;

				// Highlights the selected account's leaf in the tree; the empty string clears the
				// mark.
				this.VM.MarkLeaf(selected.AccountLeaf);
			}
			else
				this.VM.MarkLeaf("");
		}

		private void HidePasswords()
		{
			// The passphrase confirmation is withdrawn, so the next reveal asks for the passphrase
			// again.
			this.MainWindow.UnConfirmPassPhrase();

			this.VM.ShowAccountDetails = false;
			foreach (var credential in this.VM.Accounts)
				credential.IsPasswordShown = false;

			this.UpdateSelectedRowDependents();
		}

		private void ShowPassword(UnencryptedManagedAccount uai)
		{
			// The password is revealed only after the passphrase is confirmed; a failed
			// confirmation just recomputes the flags.
			if (this.MainWindow.ConfirmPassPhrase())
				uai.IsPasswordShown = true;

			this.UpdateSelectedRowDependents();
		}

		private void OpenAccountHistory()
		{
			if (this.DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount currentRow)
			{
				this.MainWindow.ShowManagedAccountHistory(currentRow);
			}
		}

		private void AccountTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			this.ApplySearchFilters();
		}

		/// <summary>
		/// Runs on the UI thread via the timer's dispatch; server records whose DomainId is not in
		/// the grid are ignored.
		/// </summary>
		private void UpdateSomeAccounts(List<AccountInfo> UpdatedAccounts)
		{
			lock (UnfilteredAccountInfoLock)
			{
				foreach (var uai in UpdatedAccounts)
				{
					var matchuai = this.VM.Accounts.FirstOrDefault(i => i.DomainId == uai.DomainId);
					matchuai?.UpdateData(uai);
				}
				this.ApplySearchFilters();
			}
		}

		private void BeginRefreshPolling(bool pollnow = false)
		{
			// pollnow gives the first tick after 250 ms instead of 5000 ms; later ticks come every
			// 5000 ms either way.
			this.RefreshPoller.Change(pollnow ? 250 : RefreshPollInterval, RefreshPollInterval);
			this.RefreshPollingIsPaused = false;
		}

		private void EndRefreshPolling()
		{
			// The pause flag is set before the timer is stopped, so a tick already queued returns
			// early.
			this.RefreshPollingIsPaused = true;
			this.RefreshPoller.Change(Timeout.Infinite, Timeout.Infinite);
		}

		/// <summary>
		/// Keeps a pending poll only if its account is still present and its LastChanged has not
		/// moved past the polled copy's; the matching new object replaces the old one in the list.
		/// </summary>
		private void UpdatePollingAccounts()
		{
			var newlist = new List<UnencryptedManagedAccount>();

			foreach (var olduai in this.PollingAccounts)
			{
				var matchuai = this.VM.Accounts.FirstOrDefault(uai => uai.DomainId == olduai.DomainId);

				if (matchuai != null && matchuai.LastChanged <= olduai.LastChanged)
				{
					newlist.Add(matchuai);
					matchuai.IsPolling = true;
				}
			}

			this.PollingAccounts.Clear();
			this.PollingAccounts.AddRange(newlist);
		}

		/// <summary>
		/// Timer callback on a thread-pool thread; the timer is stopped during the pass so ticks do
		/// not overlap, and restarted at the end only if accounts remain.
		/// </summary>
		private void RefreshPoll(object? _)
		{
			if (this.RefreshPollingIsPaused)
			{
				return;
			}

			this.EndRefreshPolling();

			var UpdatedAccounts = new List<AccountInfo>();
			// The UI thread adds and replaces poll entries, so this pass works on a copy taken
			// under the lock.
			List<UnencryptedManagedAccount> polled;
			lock (UnfilteredAccountInfoLock)
				polled = this.PollingAccounts.ToList();
			foreach (var uai in polled)
			{
				uai.TimesPolled++;

				// Be aggressive at first, then back off if the change is not happening.
				if ((uai.TimesPolled <= 30 || uai.TimesPolled > 60 || uai.TimesPolled % 2 == 0)
					&& (uai.TimesPolled <= 60 || uai.TimesPolled % 3 == 0))
				{
					// The first query past tick 120 is tick 123, the first multiple of 3; it is
					// the last, since the account is then dropped from polling.
					if (uai.TimesPolled > 120)
						uai.IsPolling = false;

					// A failed call counts as no change yet, so the account is polled again.
					AccountInfo? ai = null;
					try { ai = this.MainWindow.CentralHost.tech.GetAccountInfo(uai.DomainId, this.MainWindow.Keys.RSAWrapper).FirstOrDefault(); } catch (Exception) { }
					if (ai != null)
					{
						// A change is a newer record time than the shown LastChanged, a different
						// status, or a different forced-rotation flag; the account stops polling
						// once one is seen.
						if (ai.CreatedDateTime.ToLocalTime() > uai.LastChanged
							|| ai.Status != uai.Status || ai.ForcePasswordRotationRequest != uai.ForcePasswordRotationRequest)
						{
							UpdatedAccounts.Add(ai);
							uai.IsPolling = false;
						}
					}
				}
			}

			lock (UnfilteredAccountInfoLock)
			{
				// Drops accounts that found a change or ran out of attempts; an empty list leaves
				// the timer stopped.
				this.PollingAccounts.RemoveAll(uai => !uai.IsPolling);

				if (this.PollingAccounts.Count == 0)
					this.EndRefreshPolling();
				else
					this.BeginRefreshPolling();
			}

			// Grid rows are updated on the UI thread after the lock is released; an empty update
			// list still re-applies the filters.
			CallDispatched(this.Dispatcher, delegate () { this.UpdateSomeAccounts(UpdatedAccounts); });
		}

		private void AddItemToPoll(UnencryptedManagedAccount? credential, bool pollnow = false)
		{
			// Accounts already polled by DomainId are not added twice, but the timer is restarted
			// in either case. The poll list is shared with the timer thread, hence the lock.
			lock (UnfilteredAccountInfoLock)
			{
				if (credential != null && !this.PollingAccounts.Any(uai => uai.DomainId == credential.DomainId))
				{
					// A JIT account added here is marked as enabling until the poll sees the
					// server's status.
					if (credential.AgentType == Consts.AgentType.JIT)
						credential.Status = Consts.AccountStatus.jit_enabling;
					credential.IsPolling = true;
					this.PollingAccounts.Add(credential);
				}
				this.BeginRefreshPolling(pollnow);
			}
		}

		private void EnableJIT()
		{
			// JIT Toggle Code
			if (this.DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount uai)
			{
				// The request is posted before the local status changes; an exception here leaves
				// the row unchanged and no poll starts.
				this.MainWindow.CentralHost.tech.PostAccountRequest(uai.DomainId, Consts.AccountStatus.jit_enable, this.MainWindow.Keys.RSAWrapper);

				uai.Status = Consts.AccountStatus.jit_enabling;

				// Re-renders the rows so the new status shows; the recomputed flags then offer
				// only Disable.
				this.DataGridUsernamesPasswords.Items.Refresh();
				this.UpdateSelectedRowDependents();
				this.AddItemToPoll(uai);
			}
		}

		private void DisableJIT()
		{
			if (this.DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount uai)
			{
				// The status is set locally to disabling, which leaves only Enable offered.
				this.MainWindow.CentralHost.tech.PostAccountRequest(uai.DomainId, Consts.AccountStatus.jit_disable, this.MainWindow.Keys.RSAWrapper);

				uai.Status = Consts.AccountStatus.jit_disabling;

				this.DataGridUsernamesPasswords.Items.Refresh();
				this.UpdateSelectedRowDependents();
			}
		}

		private void ExtendJIT()
		{
			if (this.DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount uai)
			{
				// Re-posts the enable request without changing the local status or starting a
				// poll.
				this.MainWindow.CentralHost.tech.PostAccountRequest(uai.DomainId, Consts.AccountStatus.jit_enable, this.MainWindow.Keys.RSAWrapper);
			}
		}

		/// <summary>
		/// Unhide a particular account.
		/// </summary>
		private void ShowAccount()
		{
			if (this.DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount uai)
			{
				// The server flag is set first, then the local flag, and the re-filter hides the
				// row unless hidden accounts are shown.
				this.MainWindow.CentralHost.tech.PostAccountIsHidden(uai.DomainId, false, this.MainWindow.Keys.RSAWrapper);

				uai.IsHidden = false;

				this.ApplySearchFilters();
			}
		}

		/// <summary>
		/// Hides a particular account
		/// </summary>
		private void HideAccount()
		{
			if (this.DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount uai)
			{
				// Same order as ShowAccount, with the hidden flag set.
				this.MainWindow.CentralHost.tech.PostAccountIsHidden(uai.DomainId, true, this.MainWindow.Keys.RSAWrapper);

				uai.IsHidden = true;

				this.ApplySearchFilters();
			}
		}

		private void ShowHiddenAccounts()
		{
			// The flag is read by FilterAccountInfoListBool, so the filters are re-applied.
			this.VM.ShowHiddenAccounts = true;
			this.ApplySearchFilters();
		}

		private void HideHiddenAccounts()
		{
			this.VM.ShowHiddenAccounts = false;
			this.ApplySearchFilters();
		}

		private void ButtonRefresh_Click(object sender, System.Windows.RoutedEventArgs re)
		{
			this.RefreshAccountInfo();
		}

		private void TextBoxSearch_GotFocus(object sender, EventArgs e)
		{
			this.ApplySearchFilters();
		}

		private void TextBoxSearch_TextChanged(object sender, EventArgs e)
		{
			this.ApplySearchFiltersDispatched();
		}

		private void SearchX_Click(object sender, EventArgs e)
		{
			this.ClearSearch(true);
		}

		private void AccountType_Selected(object sender, RoutedEventArgs e)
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
			if (this.DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount selected)
				this.ShowPassword(selected);
		}

		private void MenuItem_ShowAccountHistory_Click(object sender, RoutedEventArgs e)
		{
			this.OpenAccountHistory();
		}

		private void TelreriaSoftware_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			this.MainWindow.ToggleDarkMode();
		}

		private void DataGridUsernamesPasswords_Sorting(object sender, DataGridSortingEventArgs e)
		{
			// Deferred with BeginInvoke so SaveSortColumn reads the column's direction after the
			// grid has applied the sort.
			this.Dispatcher.BeginInvoke(new Action(() => { this.SaveSortColumn(e.Column); }));
		}

		#region Send and Copy Buttons

		/// <summary>
		/// Every send button passes the selected account, the text block to relabel while sending,
		/// the cancel label, the credential form and the usage type to record; the Both variants
		/// differ only in the username form.
		/// </summary>
		private void ButtonSendBothSAM_Click(object sender, RoutedEventArgs e) => this.SendCredential(this.VM.SelectedAccount, this.TextBlockSendBoth, this.LabelSpecialWarning, Consts.ButtonText.CancelBoth, Consts.GetWhat.BothSAM, Consts.UsageType.SendBoth);
		private void ButtonSendBothUPN_Click(object sender, RoutedEventArgs e) => this.SendCredential(this.VM.SelectedAccount, this.TextBlockSendBoth, this.LabelSpecialWarning, Consts.ButtonText.CancelBoth, Consts.GetWhat.BothUPN, Consts.UsageType.SendBoth);
		private void ButtonSendBothNoDomain_Click(object sender, RoutedEventArgs e) => this.SendCredential(this.VM.SelectedAccount, this.TextBlockSendBoth, this.LabelSpecialWarning, Consts.ButtonText.CancelBoth, Consts.GetWhat.BothNoDomain, Consts.UsageType.SendBoth);
		private void ButtonSendBoth_Click(object sender, RoutedEventArgs e) => this.SendCredential(this.VM.SelectedAccount, this.TextBlockSendBoth, this.LabelSpecialWarning, Consts.ButtonText.CancelBoth, Consts.GetWhat.Both, Consts.UsageType.SendBoth);

		/// <summary>
		/// Username sends, in SAM, UPN, no-domain and plain forms.
		/// </summary>
		private void ButtonSendUsernameSAM_Click(object sender, RoutedEventArgs e) => this.SendCredential(this.VM.SelectedAccount, this.TextBlockSendUsername, this.LabelSpecialWarning, Consts.ButtonText.CancelUserName, Consts.GetWhat.UserNameSAM, Consts.UsageType.SendUser);
		private void ButtonSendUsernameUPN_Click(object sender, RoutedEventArgs e) => this.SendCredential(this.VM.SelectedAccount, this.TextBlockSendUsername, this.LabelSpecialWarning, Consts.ButtonText.CancelUserName, Consts.GetWhat.UserNameUPN, Consts.UsageType.SendUser);
		private void ButtonSendUsernameNoDomain_Click(object sender, RoutedEventArgs e) => this.SendCredential(this.VM.SelectedAccount, this.TextBlockSendUsername, this.LabelSpecialWarning, Consts.ButtonText.CancelUserName, Consts.GetWhat.UserNameNoDomain, Consts.UsageType.SendUser);
		private void ButtonSendUsername_Click(object sender, RoutedEventArgs e) => this.SendCredential(this.VM.SelectedAccount, this.TextBlockSendUsername, this.LabelSpecialWarning, Consts.ButtonText.CancelUserName, Consts.GetWhat.UserName, Consts.UsageType.SendUser);

		private void ButtonSendPassword_Click(object sender, RoutedEventArgs e) => this.SendCredential(this.VM.SelectedAccount, this.TextBlockSendPassword, this.LabelSpecialWarning, Consts.ButtonText.CancelPassword, Consts.GetWhat.Password, Consts.UsageType.SendPass);

		private void ButtonSendOTP_Click(object sender, RoutedEventArgs e) => this.SendCredential(this.VM.SelectedAccount, this.TextBlockSendOTP, this.LabelSpecialWarning, Consts.ButtonText.CancelOTP, Consts.GetWhat.OTP, Consts.UsageType.SendOTP);

		/// <summary>
		/// Copy buttons pass the credential form, the usage type and the confirmation text to show.
		/// </summary>
		private void ButtonCopyUsername_Click(object sender, RoutedEventArgs e) => this.CopyCredential(this.VM.SelectedAccount, Consts.GetWhat.UserName, Consts.UsageType.CopyUser, "User Name\nCopied");
		private void ButtonCopyUsernameNoDomain_Click(object sender, RoutedEventArgs e) => this.CopyCredential(this.VM.SelectedAccount, Consts.GetWhat.UserNameNoDomain, Consts.UsageType.CopyUser, "User Name\nCopied");
		private void ButtonCopyUsernameSAM_Click(object sender, RoutedEventArgs e) => this.CopyCredential(this.VM.SelectedAccount, Consts.GetWhat.UserNameSAM, Consts.UsageType.CopyUser, "User Name\nCopied");
		private void ButtonCopyUsernameUPN_Click(object sender, RoutedEventArgs e) => this.CopyCredential(this.VM.SelectedAccount, Consts.GetWhat.UserNameUPN, Consts.UsageType.CopyUser, "User Name\nCopied");

		/// <summary>
		/// The message states the clipboard clear delay from Consts.ClipboardClearSeconds.
		/// </summary>
		private void ButtonCopyPassword_Click(object sender, RoutedEventArgs e) => this.CopyCredential(this.VM.SelectedAccount, Consts.GetWhat.Password, Consts.UsageType.CopyPass, $"Password Copied\n(Cleared in {Consts.ClipboardClearSeconds}s)");

		private void ButtonCopyOTP_Click(object sender, RoutedEventArgs e) => this.CopyCredential(this.VM.SelectedAccount, Consts.GetWhat.OTP, Consts.UsageType.CopyOTP, "OTP Copied");

		#endregion


		private void MenuItemShowHiddenAccounts_Click(object sender, RoutedEventArgs e)
		{
			this.ShowHiddenAccounts();
		}

		private void MenuItemHideHiddenAccounts_Click(object sender, RoutedEventArgs e)
		{
			this.HideHiddenAccounts();
		}

		private void MenuItem_ShowAccount_Click(object sender, RoutedEventArgs e)
		{
			this.ShowAccount();
		}

		private void MenuItem_HideAccount_Click(object sender, RoutedEventArgs e)
		{
			this.HideAccount();
		}

		private void ButtonJITEnable_Click(object sender, RoutedEventArgs e)
		{
			this.EnableJIT();
		}

		private void ButtonJITDisable_Click(object sender, RoutedEventArgs e)
		{
			this.DisableJIT();
		}
		private void ButtonJITExtend_Click(object sender, RoutedEventArgs e)
		{
			this.ExtendJIT();
		}

		private void GridSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
		{
			// The splitter's horizontal drag is added to the saved tree width unless that width is
			// NaN.
			if (!double.IsNaN(this.VM.TreeViewWidth))
				this.VM.TreeViewWidth += e.HorizontalChange;
		}

		private void UpdateOTP(UnencryptedManagedAccount item, string newOTPCode)
		{
			// The new code is encrypted with the client's keys before it is posted.
			this.MainWindow.CentralHost.tech.PostAccountInfoSecondFactor(item.DomainId, this.MainWindow.Keys.EncryptS(newOTPCode, "Tech"), this.MainWindow.Keys.RSAWrapper);
		}

		private void EditOTP(UnencryptedManagedAccount item)
		{
			// no changing OTP if managed accounts can't be decrypted.
			if (this.VM.InfoIsCached)
				return;

			EditManagedMFA emfa = new(item);
			var cont = emfa.ShowDialog();

			// A cancelled dialog posts nothing; on confirm the account is polled at once to pick
			// up the new code.
			if (cont == true)
			{
				this.UpdateOTP(item, emfa.NewSecondFactor);
				this.AddItemToPoll(item, pollnow: true);
			}
		}

		private void EditOTP()
		{
			if (this.DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount item)
				this.EditOTP(item);
		}

		private void EditOTP_Click(object sender, RoutedEventArgs e)
		{
			this.EditOTP();
		}

		public void ShowItemByGuid(Guid itemGuid)
		{
			// Matches on AgentGuid, not DomainId; the first match is selected and scrolled into
			// view.
			UnencryptedManagedAccount? item = this.VM.Accounts.FirstOrDefault(ma => ma.AgentGuid == itemGuid);
			if (item != null)
			{
				this.VM.SelectedAccount = item;
				this.DataGridUsernamesPasswords.ScrollIntoView(item);
				return;
			}

			// An unknown guid only logs at debug level; the selection stays unchanged.
			LogMessage($"Error: Guid not found attempting to open item by guid '{itemGuid}'.", BasicLogger.LogLevels.Debug);
		}

		private void MenuItemCopyLink_Click(object sender, RoutedEventArgs e)
		{
			if (this.DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount uai)
				this.clearingClipboard.SetClipboardWithAutoclear(TechClientURI.GenerateTCURI(TechClientURI.URIGuidTypes.Agent, uai.AgentGuid));
		}

		private void TreeSearchBox_TextChanged(object sender, EventArgs e)
		{
			// Dispatch so Filter uses TreeSearchText instead of e or sender
			CallDispatched(this.Dispatcher, FilterTree);
		}

		private void FilterTree()
		{
			this.VM.FilterTree();
		}

		/// <summary>
		/// Adjust wether search is live based on wether user selected
		/// something in TreeView.
		/// </summary>
		private void AccountTree_Expanded(object sender, RoutedEventArgs e)
		{
			// Records that the user opened this node; only TreeViewItems whose header is an
			// AccountNode are tracked.
			if (e.OriginalSource is TreeViewItem node
				&& node.Header is AccountNode na)
				na.UserExpanded = true;
		}

		/// <summary>
		/// Adjust wether search is live based on wether user selected
		/// something in TreeView.
		/// </summary>
		private void AccountTree_Collapsed(object sender, RoutedEventArgs e)
		{
			if (e.OriginalSource is TreeViewItem node
				&& node.Header is AccountNode na)
				na.UserExpanded = false;
		}

		private void TreeSearchBox_XClicked(object sender, EventArgs e)
		{
			// Clears the text and rebuilds the visible tree immediately, without the dispatch used
			// for typed text.
			this.VM.TreeSearchText = "";
			this.VM.FilterTree();
		}

		private void MenuItemForcePasswordRotation_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			if (this.DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount uai)
			{
				// The local flag is set before the request, so the poll counts a change only when
				// the server's flag differs from true.
				uai.ForcePasswordRotationRequest = true;
				this.MainWindow.CentralHost.tech.ForcePasswordRotation(this.MainWindow.Keys.RSAWrapper, uai.DomainId);
				// Polled at once, starting within 250 ms.
				this.AddItemToPoll(uai, pollnow: true);
			}
		}

		private void MenuItem_OneTimeShare_Click(object sender, RoutedEventArgs e)
		{
			if (this.DataGridUsernamesPasswords.SelectedItem is UnencryptedManagedAccount uai)
			{
				// The dialog receives the decrypted username, password and second factor; the
				// display label joins the friendly name and RMM name with a space.
				var dialog = new OneTimeShareControl(this.MainWindow, this.clearingClipboard, uai.UserName, uai.Password, uai.SecondFactor, uai.DomainName, uai.FriendlyName + " " + uai.RmmName, uai.AgentGuid, "Managed");
				dialog.ShowDialog();
			}
		}
	}
}
