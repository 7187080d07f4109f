/*
 * Pairs the mobile client from a QR code shown on the desktop. The text of a scanned barcode that
 * contains "ClientGuid" is parsed as a share request key. The key's host and client guid are
 * written into the shared keys and CentralHost, and the user data named by the key is fetched and
 * decrypted with the key's share key. On success the user data is saved, the host address is
 * stored, and the app navigates to About with a Login flag. Each failure ends by setting ErrorText
 * for the view.
 */
using ZXing.Net.Maui;

namespace Telreria.TechClient.Mobile.ViewModels;

public class SetupViewModel : ViewModelBase
{
    private bool beScanning = true;
    private string errorText = "";
    /// <summary>
    /// Reads one barcode at a time, with no auto-rotation and no extra-effort decoding.
    /// </summary>
    public BarcodeReaderOptions ReadOptions { get; private set; } =
        new BarcodeReaderOptions
        {
            AutoRotate = false,
            TryHarder = false,
            Multiple = false
        };

    public bool BeScanning
    {
        get => beScanning;
        set => SetProperty(ref beScanning, value);
    }

    private bool contactingCH;

    public bool ContactingCH
    {
        get => contactingCH;
        set => SetProperty(ref contactingCH, value);
    }

    public string ErrorText
    {
        get => errorText;
        set => SetProperty(ref errorText, value);
    }

    public SetupViewModel()
    { }

    public async void HandleBarcodeResults(BarcodeResult[] results)
    {
        var first = results.FirstOrDefault();

        // Only the first result is used, and text without "ClientGuid" is dropped before any JSON
        // parsing is tried.
        if (first == null || (!first.Value.Contains("ClientGuid")))
            return;

        var msrk = JSON.TryDeserialize<RESTData.MobileShareRequestKey>(first.Value);

        if (msrk != null)
            HandleMobileShareRequestKey(msrk);
    }

    public async void HandleMobileShareRequestKey(RESTData.MobileShareRequestKey msrk)
    {
        BeScanning = false;
        ContactingCH = true;

        var cg = msrk.ClientGuid.ToString();
        // The client guid goes into the shared keys before CentralHost is checked, so it is stored
        // even when that host is null.
        App.AppViewModel.Keys.ClientGuid = cg;


        // Make sure we are looking at the correct URL
        var ch = App.AppViewModel.CentralHost;
        if (ch != null)
        {
            ch.ClientGuid = cg;
            // The host has to point at the scanned address before GetMobileShareResponse runs,
            // because that request is sent to this host.
            ch.Setup(msrk.Host, 10);
            try
            {
                var resp = ch.tech.GetMobileShareResponse(msrk.Name);

                if (resp.UserData == "")
                {
                    ErrorText = $"Response UserData is empty.";
                    return;
                }

                ContactingCH = false;

                // The payload is decrypted with AES-256 using the share key from the QR code, and
                // a result without a ClientGuid counts as a failed decode.
                var ud = JSON.TryDeserialize(CryptoEngineAES256.Decrypt(resp.UserData, msrk.MobileShareKey), new UserData());

                if (string.IsNullOrEmpty(ud.ClientGuid))
                {
                    ErrorText = $"Error decoding user data.";
                    return;
                }

                var success = await App.AppViewModel.Keys.SetRandomPPAndSave(ud);

                if (!success)
                {
                    ErrorText = $"Failed to save UserData to system.";
                    return;
                }

                // The scanned host is kept, so the host rebuilt from the keys talks to it again.
                App.AppViewModel.Options.SetOptionString("CentralHostAddress", msrk.Host, true);
                Consts.CentralHostAddress = msrk.Host;

                App.AppViewModel.CheckIfHasKeys();

                await Shell.Current.GoToAsync("///About", new ShellNavigationQueryParameters {
                    { "Login", true }
                });
            }
            catch (Exception ex)
            {
                // QR has expired, or network issue
                if (ex.Message.Contains("NotFound"))
                    ErrorText = "Request not found; please restart the process on the desktop.";
                else
                    ErrorText = $"An exception occurred while trying to find user data on the server; please close the app and try again. Exception: '{ex.Message}'";
            }
        }
        else
        {
            ErrorText = $"CentralHost was not properly set up; please restart the application and try again.";
        }
    }
}
