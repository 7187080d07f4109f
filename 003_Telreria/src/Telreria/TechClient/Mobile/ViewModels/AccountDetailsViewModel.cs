/*
 * Backs a detail page for any account type. It holds the shown account, toggles password
 * visibility, copies a value, or opens it in a separate string page, and shows a one-time code
 * built from the account's second-factor string. Subclasses supply LoadItem, UnloadItem and
 * PostUsage. OnAppearing calls LoadItem, and OnDisappearing stops the code timer before calling
 * UnloadItem. For time-based codes, RunTimer(true) computes a code at once and starts a one-second
 * timer whose callback recomputes it near the edges of its validity window.
 */
using System.Runtime.CompilerServices;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Telreria.Unencrypted;

namespace Telreria.TechClient.Mobile.ViewModels;

public class AccountDetailsViewModel<AccountTypeClass> : ViewModelBase where AccountTypeClass : UnencryptedAccount
{
    private AccountTypeClass account;
    private bool showPassword = false;
    private bool hasSecondFactor = false;
    private OTPAuth otpAuth = null;
    private int? validSeconds = null;
    private string otpcode = "";
    private DateTime otpTime = DateTime.MinValue;

    public AccountDetailsViewModel()
    {
        // Both tap commands open the same string detail page and differ only in the title they
        // pass. A null value opens nothing.
        PasswordTapped = new Command<string>(async item => await OnSomethingSelect("Password", item));
        UserNameTapped = new Command<string>(async item => await OnSomethingSelect("User Name", item ));
        Copy = new Command<string>(OnCopy);
        Show = new Command(OnShow);
    }

    public AccountTypeClass Account
    {
        get => account;

        set => SetProperty(ref account, value);
    }

    public bool ShowPassword
    {
        get => showPassword;
        set => SetProperty(ref showPassword, value);
    }

    /// <summary>
    /// OnShow keeps this the opposite of ShowPassword. It starts true while showPassword starts
    /// false, so the pair agrees from construction.
    /// </summary>
    public bool HidePassword
    {
        get => hidePassword;
        set => SetProperty(ref hidePassword, value);
    }

    private bool hidePassword = true;
    public Command<string> PasswordTapped { get; }
    public Command<string> UserNameTapped { get; }

    protected virtual void LoadItem() { }
    protected virtual void UnloadItem() { }

    public Command<string> Copy { get; }
    public Command Show { get; }

    private async void OnCopy(string item)
    {
        await App.Clipboard.SetTextAsync(item);
        PostUsage("copy mobile");
    }

    private void OnShow()
    {
        // Order matters because HidePassword reads the already flipped ShowPassword. One tap gives
        // (true, false), and the next gives (false, true).
        ShowPassword = !ShowPassword;
        HidePassword = !ShowPassword;
    }

    private async Task OnSomethingSelect(string name, string item)
    {
        if (item is null)
        {
            return;
        }

        // The value is escaped so that characters such as '&' or '=' in it can't split the query
        // string. The title is passed unescaped.
        await Shell.Current.GoToAsync($"StringDetails?Data={Uri.EscapeDataString(item)}&Title={name}");
    }

    protected virtual void PostUsage(string usageType = "view mobile")
    {
    }

    public bool HasSecondFactor
    {
        get => hasSecondFactor;
        set => SetProperty(ref hasSecondFactor, value);
    }

    public OTPAuth OTPAuth
    {
        get
        {
            // Parsed lazily from Account.SecondFactor and then cached. If TryCreateAuth returns
            // null, the getter returns null and tries again on the next read.
            if (otpAuth == null)
            {
                if (!string.IsNullOrEmpty(Account?.SecondFactor))
                {
                    var auth = OTPAuth.TryCreateAuth(Account.SecondFactor);
                    if (auth != null)
                    {
                        OTPAuth = auth;
                    }
                }
            }

            return otpAuth;
        }
        set => SetProperty(ref otpAuth, value);
    }

    public int? ValidSeconds
    {
        get => validSeconds;
        set => SetProperty(ref validSeconds, value);
    }

    public string OTPCode
    {
        get => otpcode;
        set => SetProperty(ref otpcode, value);
    }

    private void UpdateOTPCode()
    {
        // Records when a code was last computed. CheckOTPExpiry treats MinValue as never computed
        // and computes one at once.
        otpTime = DateTime.Now;
        OTPCode = OTPAuth?.ComputeCode() ?? "";
    }

    private System.Threading.Timer? CheckOTPExpiryTimer = null;

    public void RunTimer(bool doRun = false)
    {
        if (OTPAuth?.IsTOTP ?? false)
        {
            if (CheckOTPExpiryTimer == null)
            {
                // A due time of -1 creates the timer disabled. It starts only through Change(1000,
                // 1000), a second after the code computed here, so the two don't run at once.
                CheckOTPExpiryTimer = new System.Threading.Timer(CheckOTPExpiry, null, -1, 1000);
            }

            if (doRun)
            {
                CheckOTPExpiryTimer.Change(1000, 1000);
                UpdateOTPCode();
            }
            else
            {
                // With a TOTP account and doRun false, the timer is only paused. A non-TOTP or
                // unparsable second factor also leaves no timer running.
                StopTimer();
            }
        }
        else
        {
            StopTimer();
        }
    }

    public void StopTimer()
    {
        CheckOTPExpiryTimer?.Change(-1, -1);
    }

    private void CheckOTPExpiry(object? state)
    {
        if (otpTime == DateTime.MinValue)
        {
            UpdateOTPCode();
            return;
        }
        ValidSeconds = OTPAuth?.RemainingSeconds;
        // Recomputes when RemainingSeconds is above 28 or below 2, for example at 29 or 1. A null
        // value fails both lifted comparisons, so nothing is recomputed. This runs on the timer's
        // thread.
        if (ValidSeconds > 28 || ValidSeconds < 2)
        {
            UpdateOTPCode();
        }
    }

    internal override async Task OnAppearing()
    {
        LoadItem();
    }

    internal override async Task OnDisappearing()
    {
        StopTimer();
        UnloadItem();
    }
}
