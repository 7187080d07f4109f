/*
 * Backs the about screen with the app version, the data directory, and the client GUID, host and
 * private-key length, all read from the ManagedAccountDataStore registered with DependencyService.
 * The store is fetched again on every access. The constructor builds two commands: one opens a web
 * page in the browser, and one starts QR scanning. Scanning runs TryShowScanPage, then
 * checkCameraPermissions, then canUseCamera, and ScanPage is pushed onto the Shell navigation
 * stack only when permission is granted.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

using TechClient.Mobile.Views;
using TechClient.Mobile.Models;
using TechClient.Mobile.Services;
using Telreria;

namespace TechClient.Mobile.ViewModels
{
    public class AboutViewModel : BaseViewModel
    {
        public string TechIDManagerVersion
        {
            get { return Consts.Version;  }
        }

        public string TechIDManagerDirectory
        {
            get { return ManagedAccountDataStore.DataPath; }
        }

        private string techIDManagerPrivateKeyExists;
        /// <summary>
        /// Gives the key's length as text (a key of length 1704 shows "1704"), or "No Private Key"
        /// when none is stored; the getter does not read the backing field.
        /// </summary>
        public string TechIDManagerPrivateKeyExists
        {
            get {
                return (mads.PrivateKey != null) ? mads.PrivateKey.Length.ToString() : "No Private Key"; }
            set { SetProperty(ref techIDManagerPrivateKeyExists, value); }
        }

        private string techIDManagerClientGuid;
        public string TechIDManagerClientGuid
        {
            get { return mads.ClientGuid;  }
            set { SetProperty(ref techIDManagerClientGuid, value); }
        }

        private string techIDManagerHost;
        public string TechIDManagerHost
        {
            get { return mads.Host; }
            set { SetProperty(ref techIDManagerHost, value); }
        }

        public ManagedAccountDataStore mads
        {
            get { return DependencyService.Get<ManagedAccountDataStore>(); }
        }

        public ICommand OpenWebCommand { get; }

        public ICommand ScanKeyQRCommand { get; }

        public AboutViewModel()
        {
            OpenWebCommand = new Command(async () => await Browser.OpenAsync("https://telreriasoftware.com"));
            ScanKeyQRCommand = new Command(this.TryShowScanPage);
        }

        /// <summary>
        /// On refusal, checkCameraPermissions has already shown its own alert, and this method then
        /// shows a second one before returning.
        /// </summary>
        public async void TryShowScanPage()
        {
            if (!(await checkCameraPermissions()))
            {
                await Shell.Current.DisplayAlert("Camera permission denied.", "Cannot scan QR codes.", "OK", "Cancel");
                return;
            }

            // The push is queued onto the main thread rather than run directly from this
            // continuation.
            Device.BeginInvokeOnMainThread(this.ShowScanPage);
        }

        public async void ShowScanPage()
        {
            await Shell.Current.Navigation.PushAsync(new ScanPage());
        }

        protected async Task<bool> checkCameraPermissions()
        {
            if (!(await canUseCamera()))
            {
                await Shell.Current.DisplayAlert("Must have permission to use camera to scan QR Code", "", "OK");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true at once when camera permission is already granted. Otherwise it prompts the
        /// user and, on a grant, waits 100 ms before returning true; any other outcome gives false.
        /// </summary>
        async Task<bool> canUseCamera()
        {
            var status =   await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.Camera>();
            if (status == PermissionStatus.Granted) return true;

            var results = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.Camera>();
            if (results == PermissionStatus.Granted)
            {
                await Task.Delay(100);
                return true;
            }

            return false;
        }
    }
}
