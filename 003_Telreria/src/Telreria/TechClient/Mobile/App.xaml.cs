using Microsoft.Maui.ApplicationModel.DataTransfer;
using Telreria.TechClient.Mobile.ViewModels;
using Telreria.Unencrypted;

namespace Telreria.TechClient.Mobile;

public partial class App : Application
{
    /// <summary>
    /// The app-wide state every view model reads; made before any page.
    /// </summary>
    public static AppViewModel AppViewModel { get; private set; } = null!;

    /// <summary>
    /// Device services the app reaches through here, so a host without the phone's platform can
    /// hand in its own.
    /// </summary>
    public static IClipboard Clipboard { get; set; } = Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default;
    public static ISecureStorage SecureStorage { get; set; } = Microsoft.Maui.Storage.SecureStorage.Default;
    public static Func<Task<bool>> CanUseCamera { get; set; } = AppViewModel.CanUseCamera;

    private const string PPStorageKey = "TechClientPP";

    public App()
    {
        InitializeComponent();

        KeysAES.ReadStoredPP = () => SecureStorage.GetAsync(PPStorageKey);
        KeysAES.WriteStoredPP = pp => SecureStorage.SetAsync(PPStorageKey, pp);
        KeysAES.AlertUser = Alert;
        UnencryptedAccount.AlertUser = Alert;

        AppViewModel = new AppViewModel();
    }

    /// <summary>
    /// Hands the view model's keys and host to the shared code; called again whenever the view
    /// model rebuilds its host.
    /// </summary>
    public static void ShareKeys(AppViewModel appViewModel)
    {
        UnencryptedAccount.MainKeys = appViewModel.Keys;
        UnencryptedAccount.VaultKeys = appViewModel.VaultKeys;
        UnencryptedAccount.CentralHost = appViewModel.CentralHost;
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new AppShell());
        window.Activated += AppViewModel.Window_Activated;
        window.Deactivated += AppViewModel.Window_Deactivated;
        return window;
    }

    public static void LogMessage(string message, BasicLogger.LogLevels level)
    {
        System.Diagnostics.Debug.WriteLine($"{level}: {message}");
    }

    private static void Alert(string message)
    {
        Shell.Current?.DisplayAlertAsync("TechClient", message, "OK");
    }
}
