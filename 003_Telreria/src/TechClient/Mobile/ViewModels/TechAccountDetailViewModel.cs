/*
 * Shows one tech account chosen by the TechAccountId query parameter. Setting the id loads the
 * account from the data store, reports a view usage, updates Title and HasTOTP, and starts a
 * one-second timer that keeps a TOTP code and its remaining seconds current. Username and password
 * taps open the string detail page with the value escaped into the query. Copy places a value on
 * the clipboard and reports a copy usage. Usage reports are signed with the data store's private
 * key and sent for the store's client GUID.
 */
using System;

using Xamarin.Essentials;
using Xamarin.Forms;

using TechClient.Mobile.Models;
using TechClient.Mobile.Services;
using TechClient.Mobile.Views;

using OtpNet;

namespace TechClient.Mobile.ViewModels {
    [QueryProperty(nameof(TechAccountId), nameof(TechAccountId))]
    public class TechAccountDetailViewModel : BaseViewModel {
        private string techAccountId;
        private TechAccount techAccount;
        private bool hasTOTP;

        public string TechAccountId {
            get => techAccountId;
            set {
                SetProperty(ref techAccountId, value);
                LoadItemId(techAccountId);
            }
        }

        private string title = "";
        public string Title { get => title; set => SetProperty(ref title, value); }

        public TechAccountDataStore DataStore => DependencyService.Get<TechAccountDataStore>();
        public TechAccount TechAccount {
            get => techAccount;
            set => SetProperty(ref techAccount, value);
        }

        public Command<string> PasswordTapped { get; }
        public Command<string> UserNameTapped { get; }
        public Command<string> Copy { get; }

        public TechAccountDetailViewModel() {
            PasswordTapped = new Command<string>(OnPasswordSelected);
            UserNameTapped = new Command<string>(OnUserNameSelected);
            Copy = new Command<string>(OnCopy);
        }

        /// <summary>
        /// Load and usage failures are swallowed. The title and TOTP flag are still updated
        /// afterwards and fall back to an empty title and no TOTP when TechAccount is null.
        /// </summary>
        public async void LoadItemId(string techAccountId, bool postusage = true, bool forceUpdate = false) {
            try {
                TechAccount = await DataStore.GetItemAsync(techAccountId);
                if (postusage) {
                    PostUsage(TechAccount.TechPasswordId);
                }
            } catch (Exception) {

            }
            Title = TechAccount?.Name ?? "";
            HasTOTP = !string.IsNullOrEmpty(TechAccount?.SecondFactor);
            // Raising TechAccount again refreshes its bindings even when SetProperty saw no
            // change.
            OnPropertyChanged(nameof(TechAccount));
            RunTimer(true);
        }

        /// <summary>
        /// Does nothing until an account is loaded, so no usage is reported without one.
        /// </summary>
        private async void OnCopy(string item) {
            if (TechAccount is null)
                return;
            await Clipboard.SetTextAsync(item);
            PostUsage(TechAccount.TechPasswordId, "copy mobile");
        }

        async void OnPasswordSelected(string item) {
            if (item is null)
                return;
            // The value is URI-escaped so that characters such as & or = cannot split the query;
            // the Title value is passed as a literal.
            await Shell.Current.GoToAsync($"{nameof(StringDetailPage)}?{nameof(StringDetailViewModel.Data)}={Uri.EscapeDataString(item)}&{nameof(StringDetailViewModel.Title)}=Password");
        }
        async void OnUserNameSelected(string item) {
            if (item is null)
                return;
            await Shell.Current.GoToAsync($"{nameof(StringDetailPage)}?{nameof(StringDetailViewModel.Data)}={Uri.EscapeDataString(item)}&{nameof(StringDetailViewModel.Title)}=User Name");
        }

        /// <summary>
        /// Builds a new central-host client and RSA wrapper on each call; the usage type defaults
        /// to "view mobile".
        /// </summary>
        void PostUsage(int passwordID, string usageType = "view mobile") { 
            var centralHost = new Telreria.TechClient.CentralHost(DataStore.ClientGuid);
            var rsaWrapper = new Telreria.SimpleRSAWrapper {
                PrivateKey = DataStore.PrivateKey
            };
            centralHost.tech.PostTechPasswordUsageSigned(passwordID, usageType, rsaWrapper);
        }

        public bool HasTOTP {
            get => hasTOTP;
            set => SetProperty(ref hasTOTP, value);
        }

        OtpNet.Totp totp = null;

        /// <summary>
        /// Created lazily on first read and then cached, so a later change to SecondFactor does not
        /// rebuild it.
        /// </summary>
        public Totp TOTP {
            get {
                if (totp is null && !string.IsNullOrEmpty(TechAccount.SecondFactor)) {
                    totp = new Totp(Base32Encoding.ToBytes(TechAccount.SecondFactor));
                }
                return totp;
            }
        }

        private int totpValidSeconds;
        public int TOTPValidSeconds {
            get => totpValidSeconds;
            set => SetProperty(ref totpValidSeconds, value);
        }

        private string totpCode;
        public string TOTPCode {
            get => totpCode;
            set => SetProperty(ref totpCode, value);
        }

        System.Threading.Timer CheckTOTPExpiryTimer;

        /// <summary>
        /// Runs on the timer's callback thread. It recomputes the code when there is none yet, or
        /// when the remaining time is above 28 or below 2 seconds, that is near a step boundary.
        /// Example: 29 seconds left after a rollover triggers a recompute, while 15 seconds left
        /// keeps the current code.
        /// </summary>
        void CheckTOTPExpiry(object state)
        {
            TOTPValidSeconds = TOTP?.RemainingSeconds() ?? 0;
            if (string.IsNullOrEmpty(TOTPCode) || (TOTPValidSeconds > 28) || TOTPValidSeconds < 2) {
                TOTPCode = TOTP?.ComputeTotp();
            }
        }

        /// <summary>
        /// Returns early when the account has no second factor. With doRun true the timer fires at
        /// once and then every second; with false both times are set to infinite, which pauses the
        /// timer but keeps it for reuse.
        /// </summary>
        public void RunTimer(bool doRun = false) {
            if (!HasTOTP) {
                return;
            }
            if (CheckTOTPExpiryTimer == null) {
                // Created with an infinite due time so it stays idle until Change starts it.
                CheckTOTPExpiryTimer = new System.Threading.Timer(CheckTOTPExpiry, null, System.Threading.Timeout.Infinite, 1000);
            }
            if (doRun) {
                CheckTOTPExpiryTimer.Change(0, 1000);
            }
            else {
                CheckTOTPExpiryTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }
        }
    }
}
