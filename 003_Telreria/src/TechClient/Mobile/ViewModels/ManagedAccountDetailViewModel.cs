/*
 * Shows one managed account with its live TOTP code and sends its just-in-time enable requests.
 * Shell navigation sets ManagedAccountId from the query string, and that setter starts LoadItemId.
 * LoadItemId loads the account from the shared ManagedAccountDataStore, posts a signed usage
 * record and starts a one-second timer that refreshes the code and countdown. Toggling JIT posts a
 * signed request, shows an interim status at once, then polls the store every 15 seconds until the
 * status changes or ten polls pass.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Essentials;

using TechClient.Mobile.Models;
using TechClient.Mobile.Services;
using TechClient.Mobile.Views;

using Telreria;
using Telreria.TechClient;
using OtpNet;
using System.Threading;
using static Telreria.Consts;

namespace TechClient.Mobile.ViewModels
{
    [QueryProperty(nameof(ManagedAccountId), nameof(ManagedAccountId))]
    public class ManagedAccountDetailViewModel : BaseViewModel
    {
        private string managedAccountId;
        private ManagedAccount managedAccount;
        public string ManagedAccountId
        {
            get
            {
                return managedAccountId;
            }
            set
            {
                SetProperty(ref managedAccountId, value);
                // The load is not awaited; its result arrives later through ManagedAccount's
                // change notifications.
                _ = LoadItemId(managedAccountId);
            }
        }

        private ManagedAccountDataStore DataStore
        {
            get { return DependencyService.Get<ManagedAccountDataStore>(); }
        }

        public ManagedAccount ManagedAccount {
            get => managedAccount;
            set => SetProperty(ref managedAccount, value);
        }

        private string title = "";
        public string Title { get => title; set => SetProperty(ref title, value); }

        public Command<string> PasswordTapped { get; }
        public Command<string> UserNameTapped { get; }
        public Command<string> Copy { get; }

        public Command<string> ToggleJITEnabled { get; }

        public ManagedAccountDetailViewModel()
        {
            PasswordTapped = new Command<string>(OnPasswordSelected);
            UserNameTapped = new Command<string>(OnUserNameSelected);
            Copy = new Command<string>(OnCopy);
            ToggleJITEnabled = new Command<string>(OnToggleJITEnabled);
        }

        /// <summary>
        /// Status polling passes postusage false, so its reloads post no usage record, and passes
        /// forceUpdate true to the store.
        /// </summary>
        public async Task LoadItemId(string managedAccountId, bool postusage = true, bool forceUpdate = false)
        {
            try
            {
                ManagedAccount = await DataStore.GetItemAsync(managedAccountId, forceUpdate);

                if( postusage )
                    PostUsage(ManagedAccount.DomainId);
            }
            catch (Exception)
            {
            }

            // Any failure above is swallowed. If the fetch threw, ManagedAccount keeps its earlier
            // value, and when there is none the rest is skipped.
            if (ManagedAccount == null)
                return;

            Title = ManagedAccount.DomainName ?? "";
            HasTOTP = !string.IsNullOrEmpty(ManagedAccount.SecondFactor);

            OnPropertyChanged("ManagedAccount");
            OnPropertyChanged(nameof(JITEnableStatus));

            // Each successful load restarts the TOTP timer; RunTimer does nothing when the account
            // has no second factor.
            RunTimer( true );
        }

        async void OnCopy(string item)
        {
            if (ManagedAccount == null)
                return;
            await Clipboard.SetTextAsync(item);
            PostUsage(ManagedAccount.DomainId, "copy mobile");
        }

        async void OnPasswordSelected(string item)
        {
            await OnSomethingSelect("Password", item);
        }

        async void OnUserNameSelected(string item)
        {
            await OnSomethingSelect("User Name", item);
        }

        /// <summary>
        /// A null item is ignored; otherwise the value is URL-escaped into the Data parameter and
        /// the label goes in as Title.
        /// </summary>
        async Task OnSomethingSelect(string name, string item)
        {
            if (item == null)
                return;

            await Shell.Current.GoToAsync($"StringDetailPage?Data={Uri.EscapeDataString(item)}&Title={name}");
        }

        /// <summary>
        /// Each call builds a new CentralHost for the stored client GUID and signs the record with
        /// the stored private key; the default type records a view, and OnCopy passes "copy
        /// mobile".
        /// </summary>
        private void PostUsage(int domainID, String usageType = "view mobile")
        {
            new CentralHost(DataStore.ClientGuid).tech.PostAccountUsageSigned(domainID, usageType, new SimpleRSAWrapper() { PrivateKey = DataStore.PrivateKey });
        }

        private bool hasTOTP;
        public bool HasTOTP {
            get { return hasTOTP; }
            set { SetProperty(ref hasTOTP, value); }
        }

        private OtpNet.Totp totp;
        public OtpNet.Totp TOTP
        {
            get
            {
                // Built lazily from the Base32 secret and then cached, so it is created once per
                // view model.
                if( totp == null && ! string.IsNullOrEmpty(ManagedAccount.SecondFactor))
                    totp = new Totp( OtpNet.Base32Encoding.ToBytes(ManagedAccount.SecondFactor));

                return totp;
            }
        }

        private int totpValidSeconds;
        public int TOTPValidSeconds
        {
            get { return totpValidSeconds; }
            set { SetProperty(ref totpValidSeconds, value); }
        }

        private string totpCode;
        public string TOTPCode
        {
            get { return totpCode; }
            set { SetProperty(ref totpCode, value); }
        }

        /// <summary>
        /// A System.Threading.Timer, so CheckTOTPExpiry runs on a thread-pool thread and the
        /// setters raise PropertyChanged from there.
        /// </summary>
        Timer CheckTOTPExpiryTimer;

        private void CheckTOTPExpiry(Object state)
        {
            TOTPValidSeconds = TOTP?.RemainingSeconds() ?? 0;

            // A new code is computed when none is shown yet, or near a window edge. With Otp.NET's
            // default 30-second step, ticks showing 29 or 30 seconds left catch a freshly started
            // window, and 1 left catches its end.
            if (string.IsNullOrEmpty(TOTPCode) || TOTPValidSeconds > 28 || TOTPValidSeconds < 2)
            {
                TOTPCode = TOTP?.ComputeTotp();
            }
        }

        public void RunTimer(bool doRun = false)
        {
            if (!HasTOTP)
                return;

            if (CheckTOTPExpiryTimer == null)
            {
                // Created stopped; the Change calls below either start it with an immediate first
                // tick and a one-second period, or stop it.
                CheckTOTPExpiryTimer = new Timer(CheckTOTPExpiry, null, Timeout.Infinite, 1000);
            }

            if (doRun)
            {
                CheckTOTPExpiryTimer.Change(0, 1000);
            }
            else
            {
                CheckTOTPExpiryTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        public string JITEnableStatus
        {
            get
            {
                return (ManagedAccount.Status == AccountStatus.jit_enable || ManagedAccount.Status == AccountStatus.jit_enabling) ? "Disable" : "Enable";
            }
        }

        private int updateAttempts = 0;

        private void ScheduleUpdate()
        {
            Task.Run(UpdateStatus);
        }

        private async void UpdateStatus()
        {
            await Task.Delay(15000);
            updateAttempts++;

            var lastStatus = ManagedAccount.Status;
            await LoadItemId( ManagedAccountId, false, true );

            // lastStatus is the interim status set by the toggle, so polling stops once the store
            // reports anything else, or after the tenth poll, about 150 seconds in.
            if (updateAttempts < 10 && lastStatus == ManagedAccount.Status)
            {
                ScheduleUpdate();
            } else
            {
                updateAttempts = 0;
            }

            OnPropertyChanged("ManagedAccount");
        }

        private void OnToggleJITEnabled(string item)
        {
            // Example: from jit_disable the request is jit_enable and the interim local status is
            // jit_enabling, which turns the button text to "Disable". From jit_enable or
            // jit_enabling the request is jit_disable and the interim status is jit_disabling.
            var doActivate = ManagedAccount.Status == AccountStatus.jit_enable || ManagedAccount.Status == AccountStatus.jit_enabling ? AccountStatus.jit_disable : AccountStatus.jit_enable;
            var doStatus = (doActivate == AccountStatus.jit_enable) ? AccountStatus.jit_enabling : AccountStatus.jit_disabling;
            new CentralHost(DataStore.ClientGuid).tech.PostAccountRequest(ManagedAccount.DomainId, doActivate, new SimpleRSAWrapper() { PrivateKey = DataStore.PrivateKey});

            ManagedAccount.Status = doStatus;
            OnPropertyChanged("ManagedAccount");
            OnPropertyChanged(nameof(JITEnableStatus));

            // Starts the background poll that replaces the interim status with the stored one.
            ScheduleUpdate();
        }
    }
}
