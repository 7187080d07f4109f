/*
 * Runs a sign-in prompt that asks for a passphrase and then, if needed, an MFA code, and reports
 * the outcome to the bound OKCommand as an AuthResult. OKClicked checks the passphrase against
 * TestKeys. If that passphrase has a TOTP attached, the control switches to the MFA entry and
 * checks the code on the next click. Each failure goes through Throttle; once the count passes
 * Consts.AuthorizationThrottle, the control locks for one minute while a one-second
 * DispatcherTimer counts down in ThrottleText. Both completion and Cancel reset the entries, the
 * tries, the error text and TestKeys before invoking their bound command.
 */
using System;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Telreria.TechClient
{
    public partial class AuthControl : UserControl
    {
        /// <summary>
        /// These are mutable statics shared by every AuthControl. The registered defaults copy them
        /// once, at type initialisation, so reassigning one later changes only the fallback used by
        /// the setters.
        /// </summary>
        public static string MessageDefault = "Welcome";
        public static string PromptDefault = "Enter PassPhrase";
        public static string PromptMFA = "Enter MFA Code";
        public static string OKTextDefault = "OK";
        public static string SignInText = "SIGN IN";

        /// <summary>
        /// A set made from code reaches RequiresAuthChanged twice, once through this callback and
        /// once through the CLR setter. It only recomputes OKText, so running it twice gives the
        /// same result.
        /// </summary>
        public static readonly DependencyProperty RequiresAuthProperty = DependencyProperty.Register(nameof(RequiresAuth), typeof(bool), typeof(AuthControl), new PropertyMetadata(false, RequiresAuthPropertyChanged));
        public bool RequiresAuth { get { return (bool)GetValue(RequiresAuthProperty); } set { SetValue(RequiresAuthProperty, value); RequiresAuthChanged(value); } }
        private static void RequiresAuthPropertyChanged(DependencyObject ac, DependencyPropertyChangedEventArgs args)
        {
            if (ac is AuthControl a)
            {
                a.RequiresAuthChanged((bool)args.NewValue);
            }
        }
        private void RequiresAuthChanged(bool b)
        {
            UpdateOKText();
        }

        public static readonly DependencyProperty CheckResetMFAProperty = DependencyProperty.Register(nameof(CheckResetMFA), typeof(Boolean), typeof(AuthControl), new PropertyMetadata(false));
        public bool CheckResetMFA { get { return (bool)GetValue(CheckResetMFAProperty); } set { SetValue(CheckResetMFAProperty, value); } }

        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(nameof(Message), typeof(string), typeof(AuthControl), new PropertyMetadata(MessageDefault));
        /// <summary>
        /// Setting null or empty through this setter stores MessageDefault instead. Values arriving
        /// from a binding skip this setter and are stored exactly as given.
        /// </summary>
        public string? Message { get { return (string)GetValue(MessageProperty); } set { SetValue(MessageProperty, string.IsNullOrEmpty(value) ? MessageDefault : value); } }

        public static readonly DependencyProperty PromptProperty = DependencyProperty.Register(nameof(Prompt), typeof(string), typeof(AuthControl), new PropertyMetadata(PromptDefault));
        public string Prompt { get { return (string)GetValue(PromptProperty); } set { SetValue(PromptProperty, string.IsNullOrEmpty(value) ? PromptDefault : value); } }

        public static readonly DependencyProperty ReasonProperty = DependencyProperty.Register(nameof(Reason), typeof(string), typeof(AuthControl), new PropertyMetadata(""));
        public string Reason { get { return (string)GetValue(ReasonProperty); } set { SetValue(ReasonProperty, value); } }

        public static readonly DependencyProperty OKCommandProperty = DependencyProperty.Register(nameof(OKCommand), typeof(ICommand), typeof(AuthControl));
        public ICommand OKCommand { get { return (ICommand)GetValue(OKCommandProperty); } set { SetValue(OKCommandProperty, value); } }

        public static readonly DependencyProperty CancelCommandProperty = DependencyProperty.Register(nameof(CancelCommand), typeof(ICommand), typeof(AuthControl));
        public ICommand CancelCommand { get { return (ICommand)GetValue(CancelCommandProperty); } set { SetValue(CancelCommandProperty, value); } }

        public static readonly DependencyProperty CanCancelProperty = DependencyProperty.Register(nameof(CanCancel), typeof(bool), typeof(AuthControl), new PropertyMetadata(true));
        public bool CanCancel { get { return (bool)GetValue(CanCancelProperty); } set { SetValue(CanCancelProperty, value); } }
        /// <summary>
        /// In this class it is set only by UpdateOKText, which shows SIGN IN when authentication is
        /// required and OK otherwise.
        /// </summary>
        private static readonly DependencyProperty OKTextProperty = DependencyProperty.Register(nameof(OKText), typeof(string), typeof(AuthControl), new PropertyMetadata(OKTextDefault));
        private string OKText { get { return (string)GetValue(OKTextProperty); } set { SetValue(OKTextProperty, string.IsNullOrEmpty(value) ? OKTextDefault : value); } }
        public static readonly DependencyProperty ErrorTextProperty = DependencyProperty.Register(nameof(ErrorText), typeof(string), typeof(AuthControl), new PropertyMetadata(""));
        public string ErrorText { get { return (string)GetValue(ErrorTextProperty); } set { SetValue(ErrorTextProperty, value); } }

        public static readonly DependencyProperty IsThrottledProperty = DependencyProperty.Register(nameof(IsThrottled), typeof(bool), typeof(AuthControl), new PropertyMetadata(false));
        public bool IsThrottled { get { return (bool)GetValue(IsThrottledProperty); } set { SetValue(IsThrottledProperty, value); } }
        public static readonly DependencyProperty ThrottleTextProperty = DependencyProperty.Register(nameof(ThrottleText), typeof(string), typeof(AuthControl), new PropertyMetadata(""));
        public string ThrottleText { get { return (string)GetValue(ThrottleTextProperty); } set { SetValue(ThrottleTextProperty, value); } }


        public static readonly DependencyProperty ShowSecondFactorEntryProperty = DependencyProperty.Register(nameof(ShowSecondFactorEntry), typeof(bool), typeof(AuthControl), new PropertyMetadata(false));
        public bool ShowSecondFactorEntry { get { return (bool)GetValue(ShowSecondFactorEntryProperty); } set { SetValue(ShowSecondFactorEntryProperty, value); } }

        public SimpleCommand OK { get; set; }

        public SimpleCommand Cancel { get; set; }

        /// <summary>
        /// A key object for each attempt. It is rebuilt by CreateTempKeys at construction and on
        /// every ResetControl. After the passphrase passes, it is given that passphrase and loaded,
        /// before the TOTP checks use it.
        /// </summary>
        KeysAES TestKeys;
        /// <summary>
        /// Counts failures since the last reset, the last passphrase success or the last
        /// unthrottle. Throttle compares it with Consts.AuthorizationThrottle.
        /// </summary>
        int Tries;
        DispatcherTimer ThrottleTimer;
        /// <summary>
        /// MinValue means no lockout is active; any other value is the moment the lockout ends.
        /// </summary>
        DateTime ThrottleTime = DateTime.MinValue;

        private void UpdateOKText()
        {
            OKText = RequiresAuth ? SignInText : OKTextDefault;
        }
        public static string Version { get { return Consts.Version; } }

        public AuthControl()
        {
            TestKeys = KeysAES.CreateTempKeys("", "");
            OK = new SimpleCommand(OKClicked, CanExecute);
            Cancel = new SimpleCommand(CancelClicked, CanExecute);
            ThrottleTimer = new DispatcherTimer();
            ThrottleTimer.Tick += CheckThrottle;
            // The one-second ticks let CheckThrottle refresh the countdown text. Only Throttle
            // starts the timer.
            ThrottleTimer.Interval = new TimeSpan(0, 0, 1);
            InitializeComponent();
            // This must run after InitializeComponent, because it focuses the named entries that
            // call creates.
            SetFocus();
        }

        private void AuthControl_MouseEnter(object sender, MouseEventArgs e)
        {
            SetFocus();
        }

        /// <summary>
        /// Picks the entry that matches the current stage: the MFA box once the passphrase has
        /// passed, the passphrase box otherwise, and sets Prompt to fit. It also runs on mouse
        /// enter, so hovering brings focus back to the current entry.
        /// </summary>
        private void SetFocus()
        {
            if (ShowSecondFactorEntry)
            {
                Prompt = PromptMFA;
                MFAEntry.Focus();
            }
            else
            {
                PasswordEntry.Focus();
                Prompt = PromptDefault;
            }
        }

        private void ResetControl()
        {
            Tries = 0;
            PasswordEntry.Clear();
            MFAEntry.Clear();
            ErrorText = "";
            TestKeys = KeysAES.CreateTempKeys("", "");
            ShowSecondFactorEntry = false;
        }
        /// <summary>
        /// The entry values come in as arguments, captured before ResetControl runs; that reset
        /// clears both boxes. The command runs after the reset, so its handler sees a fresh
        /// control.
        /// </summary>
        private void AuthComplete(string password, string secondFactorCode, bool verified = false)
        {
            var AuthResult = new AuthResult()
            {
                Password = password,
                SecondFactorCode = secondFactorCode,
                Verified = verified
            };

            ResetControl();
            OKCommand?.Execute(AuthResult);
        }
        private void AuthComplete(bool verified = false)
        {
            AuthComplete(PasswordEntry.Password, MFAEntry.Text, verified);
        }


        /// <summary>
        /// OK and Cancel both use this check, so Cancel is also disabled while the control is
        /// throttled.
        /// </summary>
        private bool CanExecute(Object sender)
        {
            if (IsThrottled) return false;
            return true;
        }
        /// <summary>
        /// Each tick shows the remaining seconds, rounded up: with 12.3 s left, the text says 13
        /// seconds. Once the end time has passed, the timer stops, the tries and the lockout are
        /// cleared, and ThrottleText changes to the retry message.
        /// </summary>
        private void CheckThrottle(Object? sender, EventArgs e)
        {
            int ThrottleWait = (int)Math.Ceiling((ThrottleTime - DateTime.Now).TotalSeconds);
            var ThrottleDisplayText = $"Attempt rate exceeded; please try again in {ThrottleWait} seconds.";
            ThrottleText = ThrottleDisplayText;
            if (DateTime.Now > ThrottleTime)
            {
                ThrottleTimer.Stop();
                ThrottleTime = DateTime.MinValue;
                Tries = 0;
                IsThrottled = false;
                ThrottleText = "Please attempt login again.";
                MainWindow.LogMessage($"CheckThrottle unthrottled {DateTime.Now}.", BasicLogger.LogLevels.Debug);
            }
        }
        /// <summary>
        /// Counts one failure and locks only when the count exceeds the limit. With a limit of 3,
        /// the fourth failure locks. The lockout lasts one minute from that failure, and the text
        /// passed in stays until the first tick replaces it with the countdown.
        /// </summary>
        private void Throttle(string throttleText= "Attempt rate exceeded; please try again in 1 min.")
        {
            Tries++;
            if (Tries > Consts.AuthorizationThrottle)
            {
                ThrottleText = throttleText;
                IsThrottled = true;
                ThrottleTime = DateTime.Now.AddMinutes(1);
                ThrottleTimer.Start();
            }
        }
        /// <summary>
        /// Both stages share this handler; ShowSecondFactorEntry tells which stage a click belongs
        /// to.
        /// </summary>
        private void OKClicked(Object sender)
        {
            if (RequiresAuth)
            {
                // Stops clicks that arrive without going through CanExecute.
                if (IsThrottled) return;

                if (ShowSecondFactorEntry)
                {
                    var InputCode = MFAEntry.Text;
                    // The code is checked against the TestKeys loaded during the passphrase stage.
                    if (TestKeys.VerifyTOTPOnly(InputCode))
                    {
                        AuthComplete(true);
                    }
                    else
                    {
                        var ThrottleText = "Attempt rate exceeded; please try again in 1 min.";
                        ErrorText = "MFA code didn't match. Check the times on this computer and the MFA device.";
                        Throttle(ThrottleText);
                    }
                }
                else
                {
                    // Tries is reset when the passphrase passes, so passphrase failures and MFA
                    // failures are counted separately.
                    if (TestKeys.TempAuthPassOnly(PasswordEntry.Password))
                    {
                        Tries = 0;
                        TestKeys.PP = PasswordEntry.Password;
                        TestKeys.Load();

                        // Only a passphrase with a TOTP attached leads on to the MFA stage; any
                        // other passphrase completes as verified straight away.
                        if (TestKeys.PPHasTOTP(PasswordEntry.Password))
                        {
                            // An approved reset completes sign-in with the removal code, so the
                            // control stays reset at the passphrase stage.
                            if (CheckResetMFA && MainWindow.IsMFAResetApproved(TestKeys.ClientGuid, TestKeys))
                            {
                                AuthComplete(PasswordEntry.Password, TestKeys.TOTPRemovalCode, true);
                                return;
                            }
                            // The control stays at the MFA stage through failed codes; only
                            // completion or cancel resets it to the passphrase stage.
                            ShowSecondFactorEntry = true;
                            SetFocus();
                        }
                        else
                        {
                            AuthComplete(true);
                        }
                    }
                    else
                    {
                        ErrorText = "Bad PassPhrase.";
                        var ThrottleText = "Attempt rate exceeded; please try again in 1 min.";
                        Throttle(ThrottleText);
                    }
                }
            }
            else
            {
                // Without RequiresAuth nothing is checked: the entries are passed on with Verified
                // set to false.
                AuthComplete(false);
            }
        }

        /// <summary>
        /// Resets before invoking CancelCommand, and the command receives null rather than an
        /// AuthResult.
        /// </summary>
        private void CancelClicked(Object sender)
        {
            ResetControl();
            CancelCommand?.Execute(null);
        }

    }
}
