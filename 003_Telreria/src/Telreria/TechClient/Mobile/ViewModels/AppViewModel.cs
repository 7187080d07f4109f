/*
 * Holds app-wide state that the other view models reach through App.AppViewModel. This covers the
 * keys, the central host client, the loaded account lists, the selected detail item, and the flags
 * that decide which setup, login and tab views show. Construction loads stored options, may
 * override the host address, builds the host client and checks for stored keys. TryLogin runs an
 * optional biometric check, then Keys.GetPPAndLogin, then fetches server options that decide
 * whether the mobile client and each tab are allowed. Deactivating the window logs out and
 * activating it retries login, so each return asks for authentication again.
 */
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using Telreria.Unencrypted;

namespace Telreria.TechClient.Mobile.ViewModels;

public class AppViewModel : ViewModelBase, IQueryAttributable
{
    /// <summary>
    /// Plain fields, so changing them raises no notification. The Show*Tab getters combine them
    /// with their own flags, so a tab stays hidden while its Can* field is false even if its Show*
    /// value was set true.
    /// </summary>
    public bool CanShowVaultTab = false;
    public bool CanShowUserTab = false;

    private bool showVaultTab = false;
    private bool showUserTab = false;
    private bool hasLoggedIn = false;
    private bool hasKeys = false;
    private bool showMajorError = false;
    private bool keysAreSetup = false;
    private bool showLogin = false;
    private FingerprintAvailability CanFingerPrints;
    private bool TryToLogInNow;

    public CentralHost CentralHost { get; private set; }

    // keys are used in all the ViewModels
    public Options Options = new Options(false);
    /// <summary>
    /// CentralHost is built from this object's ClientGuid and PublicKey. CheckIfHasKeys rebuilds
    /// the host when these no longer match it.
    /// </summary>
    public KeysAES Keys { get; set; } = new KeysAES();
    public KeysAES VaultKeys { get; set; } = new KeysAES { IsVault = true };
    public List<VaultData> VaultsData { get; set; } = new();
    public List<RESTData.AccountLeaf> AccountLeafs { get; set; } = new();
    public bool ShowVaultTab { get => CanShowVaultTab && showVaultTab; set => SetProperty(ref showVaultTab, value); }
    public bool ShowUserTab { get => CanShowUserTab && showUserTab; set => SetProperty(ref showUserTab, value); }
    public bool HasLoggedIn { get => hasLoggedIn; set => SetProperty(ref hasLoggedIn, value); }

    public bool HasKeys { get => hasKeys; set => SetProperty(ref hasKeys, value); }

    private bool showSetup = true;

    public bool ShowSetup { get => showSetup; set => SetProperty(ref showSetup, value); }

    public List<UnencryptedManagedAccount> ItemsManaged { get; set; } = new();
    public List<UnencryptedTechAccount> ItemsTech { get; set; } = new();
    public List<UnencryptedVaultPassword> ItemsVault { get; set; } = new();
    public UnencryptedManagedAccount? DetailsManaged;
    public UnencryptedTechAccount? DetailsTech;
    public UnencryptedVaultPassword? DetailsVault;

    private string majorError = "";

    public Command OpenWebCommand { get; } = new Command(async () => await Browser.OpenAsync("https://telreriasoftware.com"));

    public Command ScanKeyQRCommand { get; } = new Command(TryShowScanPage);

    public string MajorError { get => majorError; set => SetProperty(ref majorError, value); }
    public bool ShowMajorError { get => showMajorError; set => SetProperty(ref showMajorError, value); }
    public string Version { get => Consts.Version; }

    public string UserFolder { get => Consts.TelreriaSoftwarePath; }

    public bool KeysAreSetup { get => keysAreSetup; set => SetProperty(ref keysAreSetup, value); }

    private string clientGuid = "None";
    private string hostAddress = "Empty";

    public string ClientGuid { get => clientGuid; set => SetProperty(ref clientGuid, value); }

    public string HostAddress { get => hostAddress; set => SetProperty(ref hostAddress, value); }

    /// <summary>
    /// Reads the host through the shared App.AppViewModel instance rather than this object's own
    /// CentralHost property.
    /// </summary>
    public string Host { get => App.AppViewModel.CentralHost?.BaseAddress?.ToString() ?? "Empty"; }

    public Command LoginCommand { get; }

    public AppViewModel()
    {
        LoginCommand = new Command(async () => await TryLogin());
        KeysAES.CreateTelreriaDirectory();

        Options.Load();
        var host = Options.GetOptionString("CentralHostAddress");
        if (!string.IsNullOrEmpty(host))
        {
            // A stored CentralHostAddress option is assigned before SetupCH creates the host
            // client.
            Consts.CentralHostAddress = host;
        }

        SetupCH();

        CheckIfHasKeys();
    }

    public void SetupCH()
    {
        CentralHost = new CentralHost(Keys.ClientGuid, Keys.PublicKey, (message, logLevel) => App.LogMessage(message, logLevel) );
        // App.ShareKeys receives this instance after every host rebuild, not only during
        // construction.
        App.ShareKeys(this);
    }

    private string setupText = "Scan Setup QR Code";

    public string SetupText { get => setupText; set => SetProperty(ref setupText, value); }

    private bool showSetupButton = true;

    public bool ShowLogin { get => showLogin; set => SetProperty(ref showLogin, value); }
    public bool ShowSetupButton { get => showSetupButton; set => SetProperty(ref showSetupButton, value); }

    public void CheckIfHasKeys()
    {
        HasKeys = Keys.KeysExist();
        KeysAreSetup = HasKeys;
        ShowLogin = HasKeys;
        ShowSetup = !HasKeys;
        if (HasKeys)
        {
            ClientGuid = Keys.ClientGuid;

            // Rebuilds the host client when none exists, or when its client id (compared
            // case-insensitively) or public key differs from the stored keys. This happens, for
            // example, when the keys changed after construction.
            if (CentralHost == null || 
                (string.IsNullOrEmpty(CentralHost?.ClientGuid) && !string.IsNullOrEmpty(Keys.ClientGuid)) ||
                (string.IsNullOrEmpty(CentralHost?.TechPublicKey) && !string.IsNullOrEmpty(Keys.PublicKey)) ||
                CentralHost?.ClientGuid?.ToLower() != Keys.ClientGuid.ToLower() ||
                CentralHost.TechPublicKey != Keys.PublicKey)
            {
                SetupCH();
            }

            // HostAddress is refreshed only when keys exist. Otherwise it keeps its previous
            // value, which starts as "Empty".
            HostAddress = CentralHost.BaseAddress.AbsoluteUri;
        }
    }

    public async Task Login()
    {
        if (await Keys.GetPPAndLogin())
        {
            CheckIfHasKeys();
            // Options is passed by reference, so the call can replace the stored options object.
            var options = CentralHost.tech.GetOptionsCached(ref Options);
            // If ShowMobileTab fails IsStringYesOrEmpty, every setup, login and tab view is hidden
            // and an error is shown instead, which leaves the user logged out.
            if (!Consts.IsStringYesOrEmpty(options[Consts.Options.ShowMobileTab]))
            {
                HasLoggedIn = false;
                CanShowUserTab = false;
                CanShowVaultTab = false;
                ShowSetup = false;
                ShowSetupButton = false;
                ShowLogin = false;

                MajorError = "Your organization does not allow the Mobile Client. Please speak with your administrator or contact support if this is in error.";
                ShowMajorError = true;

                return;
            }

            ShowLogin = false;
            HasLoggedIn = true;
            CanShowUserTab = Consts.IsStringYesOrEmpty(options[Consts.Options.UserPasswordTab]);
            CanShowVaultTab = Consts.IsStringYesOrEmpty(options[Consts.Options.VaultPasswordTab]);
            // Set after the Can* fields so that the combined Show*Tab getters report the new
            // permissions when these setters raise their notifications.
            ShowUserTab = true;
            ShowVaultTab = true;
            MajorError = "";
            ShowMajorError = false;
            await Shell.Current.GoToAsync($"///{Consts.Tab.Managed}");
        }
    }

    public async Task UnLogin()
    {
        HasLoggedIn = false;
        CanShowUserTab = false;
        CanShowVaultTab = false;
        ShowUserTab = false;
        ShowVaultTab = false;
        // The login view comes back only when keys exist. ShowSetup is left as it was.
        ShowLogin = HasKeys;
        await Shell.Current.GoToAsync("///About");
    }

    public async Task TryLogin()
    {
        MajorError = "";
        ShowMajorError = false;
        // Errors from an earlier attempt are cleared first. An already logged-in user gets no
        // further prompt.
        if (!App.AppViewModel.HasLoggedIn)
        {
            var biometricAvailability = await CrossFingerprint.Current.GetAvailabilityAsync();
            // Devices without available biometrics go straight to key login. On other devices, an
            // unsuccessful prompt stops before Login runs.
            if (biometricAvailability == FingerprintAvailability.Available)
            {
                // Configure the authentication request
                var authRequestConfig = new AuthenticationRequestConfiguration(
                    "Unlock TechClient Mobile",
                    "Please authenticate with biometrics.");

                // Perform the authentication
                var authResult = await CrossFingerprint.Current.AuthenticateAsync(authRequestConfig);

                if (!authResult.Authenticated)
                {
                    MajorError = "Failed to authenticate with biometrics.";
                    ShowMajorError = true;
                    return;
                }
            }

            await App.AppViewModel.Login();
        }
    }

    public async void AttemptLogin()
    {
        // Called without being awaited from ApplyQueryAttributes and Window_Activated, so those
        // return before the delay and the login finish.
        if (HasKeys && !HasLoggedIn)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(500));
            await TryLogin();
        }
    }

    public async void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Only a Login value that is a boxed bool true starts a login attempt. A string such as
        // "true" does not match the pattern.
        if (query.TryGetValue("Login", out object value) && value is bool needsLogin)
        {
            if (needsLogin) AttemptLogin();
        }
    }

    private static async void TryShowScanPage()
    {
        if (App.AppViewModel.HasKeys)
        {
            // When keys already exist, the user must confirm before the setup page opens, because
            // scanning overwrites them. Cancel stops here.
            if (!await Shell.Current.DisplayAlert("Load new keys?", "Scanning a new code will overwrite existing keys; do you wish to continue?", "Yes", "Cancel"))
            {
                return;
            }
        }

        if (!await CheckCameraPermissions())
        {
            await Shell.Current.DisplayAlert("Camera permission denied.", "Cannot scan QR codes.", "OK", "Cancel");
            return;
        }

        await Shell.Current.GoToAsync($"/{Consts.PageRoute.Setup}");
    }

    public static async Task<bool> CheckCameraPermissions()
    {
        if (!await App.CanUseCamera())
        {
            await Shell.Current.DisplayAlert("Must have permission to use camera to scan QR Code", "", "OK");
            return false;
        }

        return true;
    }

    public static async Task<bool> CanUseCamera()
    {
        // Checks the current status first so that an already granted permission shows no prompt.
        // Only then does it ask the user.
        var cameraStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();
        if (cameraStatus == PermissionStatus.Granted)
        {
            return true;
        }

        cameraStatus = await Permissions.RequestAsync<Permissions.Camera>();
        if (cameraStatus == PermissionStatus.Granted)
        {
            await Task.Delay(100);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Leaving the window always logs the user out, so Window_Activated must go through TryLogin
    /// again.
    /// </summary>
    public async void Window_Deactivated(object sender, EventArgs e)
    {
        await UnLogin();
    }

    public async void Window_Activated(object sender, EventArgs e)
    {
        AttemptLogin();
    }
}
