/*
 * Runs the main window of a WPF client that holds managed, user and vault passwords. The
 * constructor logs the runtime environment and loads local options. It then either unlocks the
 * existing keys through a login popup, or loops a setup wizard until the new keys are uploaded and
 * saved. After that it creates the shared CentralHost, applies the server's options to choose
 * which password tabs appear, and starts a one-minute timer. Each timer tick can queue a refresh
 * and can lock the screen for idle time or for ticks that came late. LockScreen and UnLockScreen
 * hide and restore the tabs, and IsMFAForced can override them when MFA is demanded. Tab changes
 * close settings and history views and drop the short passphrase confirmation. URIs arriving as
 * window messages open a managed or vault item once the top menu is shown.
 */
using Telreria.Events;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

#nullable enable

namespace Telreria.TechClient {
	public partial class MainWindow : Window {
		/// <summary>
		/// CheckInputMapping sets this to true when no custom key mapping is loaded and the input
		/// language isn't en-US. Nothing in this class sets it back to false.
		/// </summary>
		public static bool NonDefaultLanguageWithoutMapping = false;
		/// <summary>
		/// The constructor creates this logger, so LogMessage does nothing before then, or when the
		/// constructor returns early.
		/// </summary>
		public static BasicLogger? basicLogger;

		/// <summary>
		/// Holds the header text for the user password tab. The Username setter keeps it in step
		/// with the tech name.
		/// </summary>
		public static readonly DependencyProperty UserPasswordTitleProperty = DependencyProperty.Register("UserPasswordTitle", typeof(string), typeof(MainWindow), new PropertyMetadata("USER PASSWORDS"));
		public static readonly DependencyProperty UsernameProperty = DependencyProperty.Register("Username", typeof(string), typeof(MainWindow));
		public static readonly DependencyProperty ShowTopMenuProperty = DependencyProperty.Register("ShowTopMenu", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));


		/// <summary>
		/// These are computed on every read and raise no change notification. For that reason the
		/// code copies them into each tab's Visibility whenever the flags or the lock state may
		/// have changed.
		/// </summary>
		public Visibility VaultPasswordTabVisibility => (ShowVaultPasswordTab) ? Visibility.Visible : Visibility.Collapsed;
		public Visibility UserPasswordTabVisibility => (ShowUserPasswordTab) ? Visibility.Visible : Visibility.Collapsed;
		public Visibility MobileTabVisibility => (ShowMobileTab) ? Visibility.Visible : Visibility.Collapsed;
		/// <summary>
		/// The requests tab appears only when vault passwords are enabled and ShowVaultRequestsTab
		/// has reported pending requests.
		/// </summary>
		public Visibility VaultRequestsTabVisibility => (ShowVaultPasswordTab && VaultRequestsPending) ? Visibility.Visible : Visibility.Collapsed;



		public static void LogMessage(string msg, BasicLogger.LogLevels logLevel = BasicLogger.LogLevels.Unspecified) {
			basicLogger?.Log(msg, logLevel, true);
		}
		public string? UserPasswordTitle {
			get { return (string?)GetValue(UserPasswordTitleProperty); }
			set { SetValue(UserPasswordTitleProperty, value); }
		}
		public string? Username {
			get { return (string?)GetValue(UsernameProperty); }
			set {
				SetValue(UsernameProperty, value);
				// For example, "alice" gives "ALICE'S PASSWORDS", while null or "" gives the
				// default "USER PASSWORDS". A binding that writes the dependency property directly
				// skips this setter, so the title changes only when Username is assigned in code.
				UserPasswordTitle = (string.IsNullOrEmpty(value) ? "USER PASSWORDS" : value?.ToUpper() + "'S PASSWORDS");
			}
		}

		public bool ShowTopMenu {
			get { return (bool)GetValue(ShowTopMenuProperty); }
			set { SetValue(ShowTopMenuProperty, value); }
		}
		/// <summary>
		/// Stored as 1 or 0. Any other stored value reads as false.
		/// </summary>
		public bool MinimizeOnSend {
			get {
				return Options.GetOptionInt("MinimizeOnSend") == 1;
			}
			set {
				Options.SetOptionInt("MinimizeOnSend", value == true ? 1 : 0);
			}
		}
		public bool StartCountDownOnFocusChange {
			get {
				return Options.GetOptionInt("StartCountDownOnFocusChange") == 1;
			}
			set {
				Options.SetOptionInt("StartCountDownOnFocusChange", value == true ? 1 : 0);
			}
		}
		/// <summary>
		/// A value of zero or less turns the idle lock off, because the tick handler also requires
		/// a value above 0. If the server sends a number, the constructor replaces the local value
		/// with it.
		/// </summary>
		public int IdleLockMinutes {
			get {
				return Options.GetOptionInt("IdleLockMinutes");
			}
			set {
				Options.SetOptionInt("IdleLockMinutes", value);
			}
		}

		public List<Telreria.Unencrypted.VaultData> VaultsData = new List<Telreria.Unencrypted.VaultData>();
		public List<RESTData.AccountLeaf> AccountLeafsManaged = new List<RESTData.AccountLeaf>();
		public List<RESTData.AccountLeaf> AccountLeafsVault = new List<RESTData.AccountLeaf>();
		/// <summary>
		/// Starting at MinValue makes the first CheckRefresh always queue a refresh.
		/// </summary>
		public DateTime LastRefresh = DateTime.MinValue;
		/// <summary>
		/// The tick handler compares this with the current time to find ticks that arrived far too
		/// late.
		/// </summary>
		private DateTime LastIdleCheck = DateTime.Now;
		public bool ShowUserPasswordTab = true;
		public bool ShowVaultPasswordTab = true;
		public bool ShowMobileTab = true;

		/// <summary>
		/// Kept up to date by the Activated and Deactivated handlers.
		/// </summary>
		public bool CachedIsActive { get; set; } = true;

		public string InputLanguageName = "";
		public string ErrorMessages = "";

		public event EventHandler? MessageReceived;

		public Options Options;
		public KeysAES Keys;
		public KeysAES VaultKeys;

		private ThemeWatcher ThemeWatcher;
		/// <summary>
		/// Index of the merged dictionary that holds the light or dark style. The application
		/// resources must have at least three merged dictionaries, because typesIndex uses slot 2.
		/// </summary>
		private const int styleModeIndex = 1;
		private const int typesIndex = 2;
		private bool dark;
		/// <summary>
		/// Keeps the times of the last ten timer ticks. They are written to the log only when a
		/// missed idle check is found.
		/// </summary>
		private List<DateTime> DispatchTicks = new();
		private DispatcherTimer dispatcherTimer;

		public CentralHost CentralHost;
		public bool VaultRequestsPending = false;

		public MainWindow() {
			// Returns before any setup runs, so no logger, keys or controls exist for this
			// instance.
			if (!((App)App.Current).IsUnique) {
				return;
			}
			InputLanguageName = System.Windows.Input.InputLanguageManager.Current.CurrentInputLanguage.Name;
			basicLogger = new BasicLogger("TechIDManager", BasicLogger.DefaultLogLevel, Consts.PathForLogs, false);
			basicLogger.DeleteLogFile();

			LogMessage($"Environment:\n" +
					$"\tOSVersion{Environment.OSVersion}\n" +
					$"\tVersion: {Environment.Version}\n" +
					$"\tIs64BitProcess=Is64BitOperatingSystem{Environment.Is64BitProcess}={Environment.Is64BitOperatingSystem}"
			);
			LogMessage($"RuntimeEnvironment:\n" +
					$"\tGetSystemVersion: {RuntimeEnvironment.GetSystemVersion()}\n" +
					$"\tOSDescription: {System.Runtime.InteropServices.RuntimeInformation.OSDescription}\n" +
					$"\tFrameworkDescription: {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}\n" +
					$"\tOSArchitecture: {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}\n" +
					$"\tProcessArchitecture: {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}"
			);

			Options = new Options(true);
			// A SendDelay that is unset or zero or less is replaced with 5.
			if (Options.GetOptionInt("SendDelay") <= 0) {
				Options.SetOptionInt("SendDelay", 5, false);
			}

			ThemeWatcher = new ThemeWatcher(this);
			// This first call runs before InitializeComponent, so UpdateTheme skips the images
			// that don't exist yet. It runs again after the controls are created.
			UpdateTheme();

			try {
				Keys = new KeysAES();
				VaultKeys = new KeysAES() { IsVault = true };

				// keys file exists, already been set up, lets open it
				if (Keys.KeysExist()) {
					{
						// A failed or cancelled login ends the process with exit code 1 before any
						// keys are loaded.
						if (CheckAuthorization(true) == false) {
							Environment.Exit(1);
						}
						Keys.Load();
						string msg = "";
						if (Keys.FirstName == "") { msg += "FirstName "; }
						if (Keys.LastName == "") { msg += "LastName "; }
						// Asks for the missing names only when the client, tech name and private
						// key are all present and at least one name is blank.
						if (Keys.ClientGuid != "" && Keys.TechName != "" && Keys.HasPrivateKey() && msg != "") {
							MessageBox.Show("Please fill in missing name information on the Settings Tab.");
						}
					}
				} else {
					// fire up the setup wizard
					bool keepTrying = true;
					// Each pass opens a fresh wizard. The loop ends only when the upload and both
					// local saves succeed. A cancelled wizard ends the process with exit code 1.
					while (keepTrying) {
						SetupWizard setupWizard = new SetupWizard();
						var startup = setupWizard.ShowDialog();
						if (startup.HasValue && startup.Value) {
							Keys = new KeysAES() {
								PP = setupWizard.PassPhrase,
								FirstName = setupWizard.FirstName,
								LastName = setupWizard.LastName,
								TechName = setupWizard.UserName,
								Email = setupWizard.Email,
								Phone = setupWizard.Phone,
								ClientGuid = setupWizard.ClientGuid
							};
							Keys.AddKey(new RSA() {
								PrivateKey = setupWizard.PrivateKey,
								PublicKey = setupWizard.PublicKey
							}, "Tech", "", false);
							Keys.CopyKeyStore(setupWizard.SetupKeys);

							// This sets up CentralHost from the wizard's keys, anew for each
							// attempt, so a corrected ClientGuid is used. The later call after
							// setup only fills an empty public key and does not replace the host.
							CentralHost = null!;
							CreateCentralHost(Keys.ClientGuid, Keys.PublicKey);
							// A connection exception is checked first. An empty BaseAddress
							// without an exception is reported as an invalid ClientGuid.
							if (CentralHost.HasLastException()) {
								CentralHost.GetLastException(out Exception? ex, out _, out _);
								MessageBox.Show("Error: Unable contact server because " + (ex?.Message ?? "Exception was null, no info available") + ". Nothing will be saved. Try again later.");
							} else if (string.IsNullOrEmpty(CentralHost.BaseAddress?.ToString())) {
								MessageBox.Show("ClientGuid appears to be invalid because server look up failed. Please check it and try again", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
							} else {
								// The key information is uploaded first. Only on success are the
								// passphrase and keys saved locally, so a failed upload saves
								// nothing and the wizard opens again.
								RESTData.SimpleReturn sr = CentralHost.tech.PostKeyInfo(Keys.PublicKey, Keys.TechName, Keys.FirstName, Keys.LastName, Keys.Email, Keys.Phone);
								if (sr.Success) {
									if (Keys.SavePP(false, "", null) && Keys.Save(true)) {
										keepTrying = false;
									} else {
										MessageBox.Show("Information was uploaded successfully, but could not be saved. Please fix the issue and try again", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
									}
								} else {
									string msg = sr.Message ?? "unknown error";
									// The match is case-insensitive on the start of the server's
									// message. In that case the user also gets advice about moving
									// keys from another computer.
									if (msg.ToLower().StartsWith("name already in use")) {
										MessageBox.Show("Error: Unable to upload information because " + msg + ". Nothing will be saved. " + Environment.NewLine + "If you are trying to setup TechClient on a second computer for yourself, you should \"Export Keys\" from the first computer and \"Import...\" those keys on this computer during the setup wizard.");
									} else {
										MessageBox.Show("Error: Unable to upload information because " + msg + ". Nothing will be saved. Try again later.");
									}
								}
							}
						} else {
							Environment.Exit(1);
						}
					}
				}

				// The shared account classes decrypt, encrypt and post usage with these.
				Telreria.Unencrypted.UnencryptedAccount.MainKeys = Keys;
				// VaultKeys has IsVault set but is never loaded here.
				Telreria.Unencrypted.UnencryptedAccount.VaultKeys = VaultKeys;
				Telreria.Unencrypted.UnencryptedAccount.AlertUser = ShowMessageBox;
				// On the wizard path the host already exists, so this call only fills an empty
				// public key. On the login path it creates the host.
				CreateCentralHost(Keys.ClientGuid, Keys.PublicKey);
				// The dictionary is indexed directly, so a missing key throws
				// KeyNotFoundException. The outer catch then reports it.
				Dictionary<string, string> optionsResult = CentralHost.tech.GetOptionsCached(ref Options);
				ShowUserPasswordTab = Consts.IsStringYesOrEmpty(optionsResult["UserPasswordTab"]);
				ShowVaultPasswordTab = Consts.IsStringYesOrEmpty(optionsResult["VaultPasswordTab"]);
				ShowMobileTab = Consts.IsStringYesOrEmpty(optionsResult["ShowMobileTab"]);
				// The server's idle lock minutes replace the local value only when they parse as
				// an integer.
				if (int.TryParse(optionsResult["IdleLockMinutes"], out int min)) {
					Options.SetOptionInt("IdleLockMinutes", min, false);
				}

				// The named tabs and lists exist only after this call, so every visibility change
				// that follows must come after it.
				InitializeComponent();
				UpdateTheme();
				Closing += OnWindowClosing;

				UserPasswordTab.Visibility = UserPasswordTabVisibility;
				VaultPasswordTab.Visibility = VaultPasswordTabVisibility;
				// Account details stay hidden until the passphrase is confirmed again.
				EnableShowPasswords(false);
				Username = Keys.TechName;

				RestoreMainWindowSizeAndLocation();

				InputSimulatorHelper.LoadCustomKeyMapping();
				CheckInputMapping();

				// start Idle/"Missed Ticks" Lock Check
				LastIdleCheck = DateTime.Now;
				// Because LastRefresh is still MinValue, this always queues RefreshAll at
				// ApplicationIdle priority. That lets the window finish loading before the lists
				// are fetched.
				CheckRefresh();
				// Fires every minute on this window's dispatcher and drives both the refresh and
				// the idle lock.
				dispatcherTimer = new System.Windows.Threading.DispatcherTimer(new TimeSpan(0, 1, 0), DispatcherPriority.Normal, OnDispatcherTimer_Tick, Dispatcher);
				dispatcherTimer.Start();

				// At startup this may switch to the MFA tab. Otherwise it selects the managed
				// passwords tab.
				IsMFAForced(true);
			} catch (Exception ex) {
				// Any startup exception is shown with its full text. The window stays open even if
				// it was only partly set up.
				MessageBox.Show("Error in startup of MainWindow: " + ex.ToString());
			}
		}

		/// <summary>
		/// Uses the main window's CentralHost, creating it for this client if none exists yet.
		/// Returns true only when the call succeeds and the returned data is exactly "true".
		/// </summary>
		public static bool IsMFAResetApproved(string clientGuid, KeysAES tempKeys) {
			MainWindow mw = (MainWindow)Application.Current.MainWindow;
			mw.CreateCentralHost(clientGuid, tempKeys.PublicKey);
			try {
				RESTData.SimpleReturn sr = mw.CentralHost.tech.GetAllowMFAReset(tempKeys.RSAWrapper);
				return sr.Success && sr.Data == "true";
			} catch (Exception) {
				// A host that can't be asked has approved no reset.
				return false;
			}
		}
		/// <summary>
		/// A static entry point that builds or updates the main window's host from outside the
		/// window.
		/// </summary>
		public static void SetupCentralHost(string clientGuid, string techPublicKey) {
			MainWindow m = (MainWindow)Application.Current.MainWindow;
			m.CreateCentralHost(clientGuid, techPublicKey);
		}
		/// <summary>
		/// Once a host exists, later calls only fill an empty TechPublicKey and ignore clientGuid.
		/// The address starts from the saved option and is overridden by a command-line host; a
		/// blank value leaves Consts unchanged. The address the host actually resolves is written
		/// back to Consts and to the options, so the next start uses it.
		/// </summary>
		public void CreateCentralHost(string clientGuid, string techPublicKey) {
			if (CentralHost != null) {
				if (string.IsNullOrEmpty(CentralHost.TechPublicKey)) {
					CentralHost.TechPublicKey = techPublicKey;
				}
				return;
			}
			string? host = Options.GetOptionString("CentralHostAddress");
			if (Consts.CommandLineSetCentralHost) {
				host = Consts.CentralHostAddress;
			}
			if (host != null && host.Trim() != "") {
				Consts.CentralHostAddress = host;
			}

			CentralHost = new CentralHost(clientGuid, techPublicKey, LogMessage);
			Telreria.Unencrypted.UnencryptedAccount.CentralHost = CentralHost;
			if (CentralHost.BaseAddress != null) {
				Consts.CentralHostAddress = CentralHost.BaseAddress.ToString();
				Options.SetOptionString("CentralHostAddress", CentralHost.BaseAddress.ToString());
			}
		}

		public bool IsMFAForced(bool isStartup = false, bool isReturningFromSetup = false) {
			// Both modes apply only while Keys.TOTPRequired is false. "force" blocks use of the
			// passwords until MFA is set up, while "suggest" only points the user to the MFA tab
			// at startup.
			bool force = Options.IsOptionEqual("CentralHost.ForceMFA", "force") && !Keys.TOTPRequired;
			bool suggest = Options.IsOptionEqual("CentralHost.ForceMFA", "suggest") && !Keys.TOTPRequired;
			if (force || (suggest && isStartup)) {
				if (force) {
					ShowTopMenu = false;
					ManagedPasswordTab.Visibility = Visibility.Collapsed;
					UserPasswordTab.Visibility = Visibility.Collapsed;
					VaultPasswordTab.Visibility = Visibility.Collapsed;
				}
				// With "suggest" the top menu stays available and the password tab visibility is
				// left unchanged.
				ShowTopMenu = !force;
				MfaSettingsTab.Visibility = Visibility.Visible;
				MfaSettingsTab.IsSelected = true;

			} else {
				// Not forced, or a suggestion after startup: restores the password tabs from the
				// configured flags.
				ShowTopMenu = true;
				ManagedPasswordTab.Visibility = Visibility.Visible;
				UserPasswordTab.Visibility = UserPasswordTabVisibility;
				VaultPasswordTab.Visibility = VaultPasswordTabVisibility;
				if (isStartup) {
					ShowManagedPasswords();
				}
				// A URI that was kept while MFA setup hid the menu is acted on now.
				if (isReturningFromSetup == true) {
					CheckForPassedURI();
				}
			}

			// Returns only the force result, so "suggest" counts as not forced for callers such as
			// UnLockScreen.
			return force;
		}

		public static void ShowMessageBox(string msg) {
			MessageBox.Show(msg);
		}

		private void MainWindow_Activated(object sender, EventArgs e) {
			CachedIsActive = true;
		}

		private void MainWindow_Deactivated(object sender, EventArgs e) {
			CachedIsActive = false;
		}

		public void Minimize() {
			WindowState = WindowState.Minimized;
		}

		/// <summary>
		/// Refreshes when a caller reports cached data, or when Consts.RefreshMinutes have passed.
		/// For example, with 10 minutes and a last refresh at 9:00, a tick at 9:10:30 refreshes.
		/// LastRefresh is set at once, so later ticks don't queue a second refresh while this one
		/// waits.
		/// </summary>
		public bool CheckRefresh(bool InfoIsCached = false) {
			if (InfoIsCached || LastRefresh.AddMinutes(Consts.RefreshMinutes) < DateTime.Now) {
				LogMessage($"Run: CheckRefresh RefreshAll {DateTime.Now.ToLocalTime()}, cached: {InfoIsCached}.");
				Dispatcher.BeginInvoke(() => {
					RefreshAll();
				}, DispatcherPriority.ApplicationIdle);
				LastRefresh = DateTime.Now;
				return true;
			}
			return false;
		}

		// also maintain idle time-out lock screen
		private void OnDispatcherTimer_Tick(object? sender, EventArgs e) {
			// Keeps only the ten most recent tick times.
			DispatchTicks.Add(DateTime.Now);
			if (DispatchTicks.Count > 10) {
				DispatchTicks.RemoveAt(0);
			}
			LogMessage($"Run: dispatcherTimer_Tick {DateTime.Now.ToLocalTime()}", BasicLogger.LogLevels.Trace);

			CheckRefresh();
			// check and perform signout after idle check
			if (IdleTimeFinder.GetIdleMinutes() >= IdleLockMinutes && IdleLockMinutes > 0) {
				// Skips locking again when the screen is already locked, which keeps the original
				// reason and saved tab.
				if (!IsScreenLocked()) {
					LockScreen("idle time exceeded");
				}
			}
			// Store last time, to see if we've missed the interval and lock again
			if (LastIdleCheck.AddSeconds(dispatcherTimer.Interval.TotalSeconds * 3) < DateTime.Now) {
				string allDates = String.Join(",", DispatchTicks);
				LogMessage($"missed idle check {dispatcherTimer.Interval.TotalSeconds}/{(DateTime.Now - LastIdleCheck).TotalSeconds} ({allDates})");
				LockScreen($"missed idle check {dispatcherTimer.Interval.TotalSeconds}/{(DateTime.Now - LastIdleCheck).TotalSeconds}");
			}
			// Updated on every tick, so each tick is measured only against the one before it.
			LastIdleCheck = DateTime.Now;
		}

		public bool IsScreenLocked() {
			// Returns false before the controls exist, because LockTab is still null then.
			return this.LockTab?.Visibility == Visibility.Visible;
		}

		/// <summary>
		/// The tab that was selected when the screen locked. UnLockScreen uses it to return there.
		/// </summary>
		private TabItem? PreLockSelectedTab;
		public void LockScreen(string reason = "") {
			// Clipboard timers are cancelled on every call, even when the screen is already
			// locked.
			CancelClipboardTimers();
			if (!IsScreenLocked()) {
				PreLockSelectedTab = (TabItem?)MainTabControl.SelectedItem;
				// Hides every tab, including settings, MFA and history, so only the lock tab can
				// be reached.
				foreach (TabItem item in MainTabControl.Items) {
					item.Visibility = Visibility.Collapsed;
				}
				LockTab.Visibility = Visibility.Visible;
				ShowTopMenu = false;
				MainTabControl.SelectedItem = LockTab;
				Lock.Show(reason);
			}
		}

		public void UnLockScreen() {
			if (IsScreenLocked()) {
				// Resetting this prevents the next tick from treating the time spent locked as a
				// missed check and locking again.
				LastIdleCheck = DateTime.Now;
				UserPasswordTab.Visibility = UserPasswordTabVisibility;
				VaultPasswordTab.Visibility = VaultPasswordTabVisibility;
				VaultRequestsTab.Visibility = VaultRequestsTabVisibility;
				ManagedPasswordTab.Visibility = Visibility.Visible;
				// Settings, MFA, mobile and history tabs stay collapsed. Reaching them again
				// requires the settings button.
				AboutTab.Visibility = Visibility.Visible;
				LockTab.Visibility = Visibility.Collapsed;
				// If MFA is forced, IsMFAForced hides the password tabs again and selects the MFA
				// tab. The menu and the previous selection are then left alone.
				if (IsMFAForced() == false) {
					ShowTopMenu = true;
					// Returns to the previous tab only if it was one of the three password tabs.
					// Any other tab falls back to managed passwords.
					if ((PreLockSelectedTab == ManagedPasswordTab) || (PreLockSelectedTab == UserPasswordTab) || (PreLockSelectedTab == VaultPasswordTab)) {
						MainTabControl.SelectedItem = PreLockSelectedTab;
					} else {
						MainTabControl.SelectedItem = ManagedPasswordTab;
					}
					// Forces an immediate refresh when any list is showing cached data. Otherwise
					// the usual interval decides.
					CheckRefresh(ManagedPasswords.VM.InfoIsCached || TechPasswords.VM.InfoIsCached || VaultPasswords.VM.InfoIsCached);
				}
			}
		}

		/// <summary>
		/// Called by LockScreen so that no pending clipboard action in any list or history view
		/// survives the lock.
		/// </summary>
		private void CancelClipboardTimers() {
			ManagedPasswords.CancelClipboardTimer();
			TechPasswords.CancelClipboardTimer();
			VaultPasswords.CancelClipboardTimer();
			ManagedPasswordHistory.CancelClipboardTimer();
			TechPasswordHistory.CancelClipboardTimer();
			VaultCredentialHistory.CancelClipboardTimer();
		}

		public void RefreshVaultShareRequests() {
			// The requests tab is hidden until requests are pending, so the list loads while hidden.
			VaultRequests.RefreshAccountInfo(true);
		}
		public void ShowVaultRequestsTab(bool vaultRequestsPending = false) {
			// The flag is stored even while locked, so UnLockScreen applies the right visibility
			// later.
			VaultRequestsPending = vaultRequestsPending;
			// don't do anything right now if screen is locked
			if (IsScreenLocked()) { return; }
			// If the requests tab is selected and about to be hidden, selection moves first to the
			// vault tab, or to managed passwords when vault passwords are disabled.
			if (VaultRequestsTab.IsSelected && !vaultRequestsPending) {
				if (ShowVaultPasswordTab) {
					VaultPasswordTab.IsSelected = true;
				} else {
					ManagedPasswordTab.IsSelected = true;
				}
			}
			VaultRequestsTab.Visibility = VaultRequestsTabVisibility;
		}

		/// <summary>
		/// Runs queued at idle priority. Lists for disabled tabs are skipped, and any pending URI
		/// is handled last.
		/// </summary>
		private void RefreshAll() {
			LogMessage($"Run: MainWindow.RefreshAll {DateTime.Now.ToLocalTime()}");
			ManagedPasswords.RefreshAccountInfo();
			if (ShowUserPasswordTab) { TechPasswords.RefreshAccountInfo(); }
			if (ShowVaultPasswordTab) { VaultPasswords.RefreshAccountInfo(); }
			CheckForPassedURI();
		}

		public bool CheckInputMapping() {
			// Only applies when no custom key mapping was loaded. Once set, the flag stays true
			// even if the language changes back.
			if (InputSimulatorHelper.CustomKeyMapping == null) {
				InputLanguageName = InputLanguageManager.Current.CurrentInputLanguage.Name;
				if (InputLanguageName != "en-US") {
					NonDefaultLanguageWithoutMapping = true;
				}
			}
			return NonDefaultLanguageWithoutMapping;
		}
		/// <summary>
		/// Width and height are applied only when greater than zero. Top is accepted between 0 and
		/// the bottom of the virtual screen, or between VirtualScreenTop and 0 for monitors above
		/// the primary one. For example, with VirtualScreenTop -1080 and height 2160, 500 and -500
		/// are accepted but 1200 is not. A value of exactly 0 keeps the default placement.
		/// </summary>
		private void RestoreMainWindowSizeAndLocation() {
			double dwidth = Options.GetOptionDouble("MainWindow_Width");
			if (dwidth > 0) {
				Width = dwidth;
			}
			double dheight = Options.GetOptionDouble("MainWindow_Height");
			if (dheight > 0) {
				Height = dheight;
			}
			double dtop = Options.GetOptionDouble("MainWindow_Top");
			if (0 < dtop && dtop < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight) {
				Top = dtop;
			} else if (0 > dtop && dtop > SystemParameters.VirtualScreenTop) {
				Top = dtop;
			}
			double dleft = Options.GetOptionDouble("MainWindow_Left");
			if (0 < dleft && dleft < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth) {
				Left = dleft;
			} else if (0 > dleft && dleft > SystemParameters.VirtualScreenLeft) {
				Left = dleft;
			}
		}

		private void SaveMainWindowSizeAndLocation() {
			Options.SetOptionDouble("MainWindow_Width", Width);
			Options.SetOptionDouble("MainWindow_Height", Height);
			// Left or Top is NaN when the position was never set. In that case the stored value is
			// removed so the default placement applies next time.
			if (double.IsNaN(Left)) {
				Options.DeleteOption("MainWindow_Left");
			} else {
				Options.SetOptionDouble("MainWindow_Left", Left);
			}
			if (double.IsNaN(Top)) {
				Options.DeleteOption("MainWindow_Top");
			} else {
				Options.SetOptionDouble("MainWindow_Top", Top);
			}
		}

		/// <summary>
		/// Lists are saved only for tabs that are enabled. Options are saved last, so the window
		/// size and position written just above are included.
		/// </summary>
		public void OnWindowClosing(object? sender, CancelEventArgs e) {
			SaveMainWindowSizeAndLocation();
			ManagedPasswords.SaveBeforeExit();
			if (ShowUserPasswordTab) {
				TechPasswords.SaveBeforeExit();
			}
			if (ShowVaultPasswordTab) {
				VaultPasswords.SaveBeforeExit();
			}
			Options.Save();
		}

		public void BringToForeground() {
			if (WindowState == WindowState.Minimized || Visibility == Visibility.Hidden) {
				Show();
				WindowState = WindowState.Normal;
			}

			// According to some sources these steps gurantee that an app will be brought to foreground.
			this.Activate();
			// Turning Topmost on and then off raises the window above others without leaving it
			// pinned on top.
			this.Topmost = true;
			this.Topmost = false;
			this.Focus();
		}

		public void ShowSettings() {
			SettingsTab.IsSelected = true;
		}

		public void ShowTechPasswords() {
			UserPasswordTab.IsSelected = true;
		}

		public void ShowPasswords() {
			ShowManagedPasswords();
		}

		public void ShowManagedPasswords() {
			ManagedPasswordTab.IsSelected = true;
		}

		/// <summary>
		/// A null account does nothing. The history tab is cleared and hidden again when the user
		/// selects another tab.
		/// </summary>
		public void ShowManagedAccountHistory(Telreria.Unencrypted.UnencryptedManagedAccount? uai) {
			if (uai != null) {
				ManagedPasswordHistory.ShowHistory(uai);
				ManagedHistoryTab.Visibility = Visibility.Visible;
				ManagedHistoryTab.IsSelected = true;
			}
		}

		public void ShowTechPasswordHistory(Telreria.Unencrypted.UnencryptedTechAccount? uai) {
			if (uai != null) {
				TechPasswordHistory.ShowHistory(uai);
				TechHistoryTab.Visibility = Visibility.Visible;
				TechHistoryTab.IsSelected = true;
			}
		}

		public void ShowVaultPasswordHistory(Telreria.Unencrypted.UnencryptedVaultPassword? uai) {
			if (uai != null) {
				VaultCredentialHistory.ShowHistory(uai);
				VaultHistoryTab.Visibility = Visibility.Visible;
				VaultHistoryTab.IsSelected = true;
			}
		}

		public void ClearVaultPasswordHistory() {
			VaultCredentialHistory.ClearHistory();
		}

		public void ClearTechPasswordHistory() {
			TechPasswordHistory.ClearHistory();
		}

		/// <summary>
		/// A closed popup or failed CheckAuth returns false. For a plain confirmation a passing
		/// check is enough. For login it also stores the passphrase, and the second-factor code
		/// only when it isn't blank, and the result of VerifyPP decides.
		/// </summary>
		private bool CheckAuthorization(bool IsLogin = false) {
			AuthResult? authResult = GetPassPhrase.ShowLoginPopup();
			if ((authResult != null) && (KeysAES.CheckAuth(authResult.Password ?? "", authResult.SecondFactorCode ?? "") == true)) {
				if (!IsLogin) {
					return true;
				}
				Keys.PP = authResult.Password;
				if (!String.IsNullOrWhiteSpace(authResult.SecondFactorCode)) {
					Keys.TOTP = authResult.SecondFactorCode;
				}
				return Keys.VerifyPP(true);
			}
			return false;
		}

		public DateTime LastPassPhraseConfirmation = DateTime.MinValue;
		/// <summary>
		/// A confirmation lasts five minutes. For example, one made at 10:00 is honoured until
		/// 10:05.
		/// </summary>
		public TimeSpan PassPhraseValidTimeSpan = new TimeSpan(0, 5, 0);
		/// <summary>
		/// Starts false, because the time since MinValue far exceeds the window.
		/// </summary>
		public bool IsPassPhraseConfirmed() {
			return (DateTime.Now - LastPassPhraseConfirmation) < PassPhraseValidTimeSpan;
		}
		/// <summary>
		/// force_confirmation always shows the popup, even inside the five-minute window. Any
		/// exception counts as not confirmed.
		/// </summary>
		public bool ConfirmPassPhrase(bool force_confirmation = false) {
			try {
				if (!force_confirmation && IsPassPhraseConfirmed()) {
					return true;
				}
				if (CheckAuthorization()) {
					LastPassPhraseConfirmation = DateTime.Now;
					return true;
				}
			} catch (Exception) {
			}
			return false;
		}
		/// <summary>
		/// Besides ending the confirmation, hides account details in every enabled list.
		/// </summary>
		public void UnConfirmPassPhrase() {
			LastPassPhraseConfirmation = DateTime.MinValue;
			EnableShowPasswords(false);
		}

		private void TabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
			UpdateTabsOnSelectionChanged(e);
		}
		private void UpdateTabsOnSelectionChanged(System.Windows.Controls.SelectionChangedEventArgs? e = null) {
			// SelectionChanged can fire while InitializeComponent is still building the tabs.
			if (SettingsTab == null) { return; } // don't do anything before tab controls loaded

			// force MFA
			if (Options.GetOptionString("CentralHost.ForceMFA").ToLower() == "force" && !Keys.TOTPRequired) {
				MfaSettingsTab.Visibility = Visibility.Visible;
				MfaSettingsTab.IsSelected = true;
				return;
			}
			// if leaving MFA tab, clean up
			if (!MfaSettingsTab.IsSelected && MfaSettingsTab.Visibility == Visibility.Visible && SettingsTab.Visibility != Visibility.Visible) {
				MfaSettingsTab.Visibility = Visibility.Collapsed;
			}

			// if leaving Settings tab, hide passwords
			if (SettingsTab.Visibility == Visibility.Visible && e is not null && !e.AddedItems.Contains(SettingsTab) && !e.AddedItems.Contains(MfaSettingsTab) && !e.AddedItems.Contains(AboutTab) &&!e.AddedItems.Contains(MobileSetupTab)) {
				// Moving to any tab outside settings, MFA, about and mobile setup closes that
				// group and withdraws the passphrase confirmation. Calls without event args, from
				// the Swap methods, skip this step.
				SettingsTab.Visibility = Visibility.Collapsed;
				MfaSettingsTab.Visibility = Visibility.Collapsed;
				MobileSetupTab.Visibility = Visibility.Collapsed;
				UnConfirmPassPhrase();
			}
			// and hide history tabs when we move off them
			if (ManagedHistoryTab.Visibility == Visibility.Visible && ManagedHistoryTab.IsSelected == false) {
				this.ManagedPasswordHistory.ClearHistory();
				ManagedHistoryTab.Visibility = Visibility.Collapsed;
			}
			if (TechHistoryTab.Visibility == Visibility.Visible && TechHistoryTab.IsSelected == false) {
				this.TechPasswordHistory.ClearHistory();
				TechHistoryTab.Visibility = Visibility.Collapsed;
			}
			if (VaultHistoryTab.Visibility == Visibility.Visible && VaultHistoryTab.IsSelected == false) {
				this.VaultCredentialHistory.ClearHistory();
				VaultHistoryTab.Visibility = Visibility.Collapsed;
			}
			// The lists load only while visible, so each loads when its tab is shown (at startup
			// RefreshAll loads the one shown first).
			if (IsLoaded && e != null) {
				// Skipped during startup, because RefreshAll is already queued for that first
				// load.
				if (e.AddedItems.Contains(ManagedPasswordTab)) { ManagedPasswords.RefreshAccountInfo(true); }
				if (e.AddedItems.Contains(UserPasswordTab)) { TechPasswords.RefreshAccountInfo(true); }
				if (e.AddedItems.Contains(VaultPasswordTab)) { VaultPasswords.RefreshAccountInfo(true); }
			}
			if (MobileSetupTab.Visibility == Visibility.Visible && MobileSetupTab.IsSelected == true) {
				// user has gone to mobile tab
				// always refresh data and show qr code
				// will set up certs if not already available
				MobileSetup.Showing();
			}
		}

		/// <summary>
		/// Each Swap method re-runs the tab cleanup directly with no event args.
		/// </summary>
		public void SwapToManagedPasswordsTab() {
			ManagedPasswordTab.IsSelected = true;
			UpdateTabsOnSelectionChanged();
		}

		public void SwapToTechPasswordsTab() {
			UserPasswordTab.IsSelected = true;
			UpdateTabsOnSelectionChanged();
		}

		public void SwapToVaultPasswordsTab() {
			VaultPasswordTab.IsSelected = true;
			UpdateTabsOnSelectionChanged();
		}

		public void EnableShowPasswords(bool enabled) {
			ManagedPasswords.VM.ShowAccountDetails = enabled;
			// View models for disabled tabs are left untouched.
			if (ShowUserPasswordTab) { TechPasswords.VM.ShowAccountDetails = enabled; }
			if (ShowVaultPasswordTab) { VaultPasswords.VM.ShowAccountDetails = enabled; }
		}

		private void Button_Click_Settings(object sender, RoutedEventArgs e) {
			// Ignored while locked. The same button both opens and closes the settings group.
			if (!IsScreenLocked()) {
				if (SettingsTab.Visibility == Visibility.Visible) {
					// if settings are open, close them
					SettingsTab.Visibility = Visibility.Collapsed;
					MfaSettingsTab.Visibility = Visibility.Collapsed;
					MobileSetupTab.Visibility = Visibility.Collapsed;

					ManagedPasswordTab.IsSelected = true;
				} else {
					// Opening settings always asks for the passphrase. A success also starts a new
					// five-minute confirmation window.
					if (ConfirmPassPhrase(true)) {
						// if settings are not open, open them
						SettingsTab.Visibility = Visibility.Visible;
						AboutTab.Visibility = Visibility.Visible;
						MfaSettingsTab.Visibility = Visibility.Visible;
						MobileSetupTab.Visibility = MobileTabVisibility;
						MobileSetup.Visibility = MobileTabVisibility;
						if (ShowMobileTab) {
							MobileSetup.Showing(); // prepare data if will be displayed
						}
						SettingsTab.IsSelected = true;
					}
				}
			}
		}

		private void Button_Click_Lock(object sender, RoutedEventArgs e) {
			LockScreen("lock button pushed");
		}

		/// <summary>
		/// Flips between the two styles based on the stored flag, not the Windows theme. types.xaml
		/// is re-assigned after each style swap, as in UpdateTheme.
		/// </summary>
		public void ToggleDarkMode() {
			if (this.dark == true) {
				Application.Current.Resources.MergedDictionaries[styleModeIndex].Source = new Uri("/Themes/Light.xaml", UriKind.Relative);
				this.LockScreenImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"/Resources/icon_password_black.png", UriKind.Relative));
				this.MenuImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"/Resources/icon_menu_black.png", UriKind.Relative));
			} else {
				Application.Current.Resources.MergedDictionaries[styleModeIndex].Source = new Uri("/Themes/Dark.xaml", UriKind.Relative);
				this.LockScreenImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"/Resources/icon_password_white.png", UriKind.Relative));
				this.MenuImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"/Resources/icon_menu_white.png", UriKind.Relative));
			}
			Application.Current.Resources.MergedDictionaries[typesIndex].Source = new Uri(@"/Resources/types.xaml", UriKind.Relative);
			this.dark = !this.dark;
			UpdateBranding();
		}

		/// <summary>
		/// Follows the Windows theme and sets the dark flag that ToggleDarkMode reads. The images
		/// are null-checked because the first call happens before the controls exist.
		/// </summary>
		public void UpdateTheme() {
			UpdateBranding();
			if (this.ThemeWatcher.GetWindowsTheme() == ThemeWatcher.WindowsTheme.Light) {
				Application.Current.Resources.MergedDictionaries[styleModeIndex].Source = new Uri("/Themes/Light.xaml", UriKind.Relative);
				if (LockScreenImage != null) {
					this.LockScreenImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"/Resources/icon_password_black.png", UriKind.Relative));
				}
				if (MenuImage != null) {
					this.MenuImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"/Resources/icon_menu_black.png", UriKind.Relative));
				}
				this.dark = false;

			} else {
				Application.Current.Resources.MergedDictionaries[styleModeIndex].Source = new Uri("/Themes/Dark.xaml", UriKind.Relative);
				if (LockScreenImage != null) {
					this.LockScreenImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"/Resources/icon_password_white.png", UriKind.Relative));
				}
				if (MenuImage != null) {
					this.MenuImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"/Resources/icon_menu_white.png", UriKind.Relative));
				}
				this.dark = true;
			}
			Application.Current.Resources.MergedDictionaries[typesIndex].Source = new Uri(@"/Resources/types.xaml", UriKind.Relative);
		}

		/// <summary>
		/// An unparsable colour, or any other failure, is ignored and leaves the current brush in
		/// place.
		/// </summary>
		private void SetBrush(string name, string value) {
			try {
				var b = new BrushConverter().ConvertFrom(value);
				if (b != null && Application.Current.Resources[name] != (SolidColorBrush)b) {
					Application.Current.Resources[name] = (SolidColorBrush)b;
				}
			} catch (Exception) {

			}
		}

		/// <summary>
		/// The option must split into exactly four parts on dots: a first part, "banner" or "icon",
		/// a hash, and an extension. For example, "x.banner.ab12.png" gives type banner, hash ab12
		/// and the file BannerPathNoExt plus ".png". Returns true only when a new image was
		/// downloaded and written.
		/// </summary>
		private bool SetBrandingImage(string optionPath, string brandingPathInit) {
			string[] optionParts = optionPath.Split('.');
			if (optionParts.Length != 4) { return false; }
			string argType = optionParts[1];
			if (argType.ToLower() != "banner" && argType.ToLower() != "icon") {
				LogMessage($"Tried to get invalid image type '{argType}'/'{optionPath}' from CH.");
				return false;
			}
			string hash = optionParts[2];
			string ext = optionParts[3];
			string brandingPath = brandingPathInit + "." + ext;

			// During the first UpdateTheme call in the constructor there is no host yet, so
			// nothing is downloaded until a later call.
			if (CentralHost == null) { return false; }
			if (Options.HasOption(argType + "Hash") && Options.HasOption(argType + "Path")) {
				string knownHash = Options.GetOptionString(argType + "Hash");
				string knownPath = Options.GetOptionString(argType + "Path");
				// Skips the download when the stored hash and path match and the file is still on
				// disk.
				if (knownHash == hash && knownPath == brandingPath && File.Exists(brandingPath)) { return false; }
			}

			byte[]? b = CentralHost.GetBrandingImage(optionPath);
			if (b == null) {
				LogMessage($"Failed to get image '{optionPath}' from CH.");
				return false;
			}
			if (!Directory.Exists(Consts.Branding.BrandingPath)) { Directory.CreateDirectory(Consts.Branding.BrandingPath); }
			File.WriteAllBytes(brandingPath, b);
			Options.SetOption(argType + "Path", brandingPath);
			Options.SetOption(argType + "Hash", hash);
			Options.Save();
			return true;
		}
		public void UpdateBranding() {
			// Without a server accent colour, a fixed default is applied.
			if (Options.HasOption("CentralHost.AccentColor")) {
				SetBrush("TechIDManager.Background", Options.GetOptionString("CentralHost.AccentColor"));
			} else {
				SetBrush("TechIDManager.Background", "#2C5285");
			}
			if (Options.HasOption("CentralHost.Banner")) {
				SetBrandingImage(Options.GetOptionString("CentralHost.Banner"), Consts.Branding.BannerPathNoExt);
			} else {
				// When the server has no banner, the stored path is removed so the built-in
				// default is loaded below.
				Options.DeleteOption("BannerPath");
			}
			if (Options.HasOption("CentralHost.Icon")) {
				SetBrandingImage(Options.GetOptionString("CentralHost.Icon"), Consts.Branding.IconPathNoExt);
			} else {
				Options.DeleteOption("IconPath");
			}

			// Loads the downloaded file when it exists, and falls back to the embedded resource
			// otherwise.
			string bannerPath = Options.GetOptionString("BannerPath");
			if (File.Exists(bannerPath)) {
				((App)App.Current).BannerImage = App.LoadImageFromFile(bannerPath);
			} else {
				((App)App.Current).BannerImage = App.LoadImageFromResource(Consts.Branding.BannerDefault);
			}
			string iconPath = Options.GetOptionString("IconPath");
			if (File.Exists(iconPath)) {
				((App)App.Current).IconImage = App.LoadImageFromFile(iconPath);
				this.Icon = ((App)App.Current).IconImage;
			} else {
				((App)App.Current).IconImage = App.LoadImageFromResource(Consts.Branding.IconDefault);
				this.Icon = ((App)App.Current).IconImage;
			}
		}

		public void CheckForPassedURI(string? passedURI = null) {
			// While the top menu is hidden, whether locked or with MFA forced, a new URI is kept
			// in App.PassedURI and is handled after unlock or setup.
			if (ShowTopMenu) {
				ShowItemByURI(passedURI ?? ((App)App.Current).PassedURI);
			} else if (passedURI != null) {
				((App)App.Current).PassedURI = passedURI;
			}
		}
		public void ShowItemByURI(string uri) {
			// Acts only when the query holds both a type and a guid that parses. Anything else is
			// ignored.
			if (!String.IsNullOrWhiteSpace(uri) && TechClientURI.IsForTechClient(uri)) {
				Dictionary<string, string> keyvalues = TechClientURI.ParseQueryFromWhole(uri);
				if (keyvalues.ContainsKey("type") && keyvalues.ContainsKey("guid") && Guid.TryParse(keyvalues["guid"], out Guid id)) {
					ShowItemByGuid(keyvalues["type"], id);
				}
			}
		}

		public void ShowItemByGuid(string itemType, Guid itemGuid) {
			// Agent items open in managed passwords. Vault items open only when the vault tab is
			// enabled, and other types are ignored.
			if (itemType == TechClientURI.URIGuidTypes.Agent) {
				ManagedPasswordTab.IsSelected = true;
				ManagedPasswords.ShowItemByGuid(itemGuid);
			} else if (ShowVaultPasswordTab && itemType == TechClientURI.URIGuidTypes.Vault) {
				VaultPasswordTab.IsSelected = true;
				VaultPasswords.ShowItemByGuid(itemGuid);
			}
		}

		public void OnMessageReceived(string msg) {
			// Raises the event that MainWindowRoot_Loaded subscribes to for URI handling.
			MessageReceived?.Invoke(this, new MessageReceivedEventArgs(msg));
		}
		private void MainWindowRoot_Loaded(object sender, RoutedEventArgs e) {
			// Subscribes only after the window loads, so messages that arrive earlier are not
			// routed here.
			MessageReceived += MainWindow_MessageReceived;
			WindowMessager.ListenForMessages((MainWindow)Application.Current.MainWindow);
		}

		private void MainWindow_MessageReceived(object? sender, EventArgs? e) {
			// Only messages recognised as TechIDManager URIs go on. ShowItemByURI still checks
			// them with IsForTechClient before acting.
			if (e is MessageReceivedEventArgs msg && TechClientURI.IsTechIDManagerURI(msg.Message)) {
				CheckForPassedURI(msg.Message);
			}
		}
	}
}
