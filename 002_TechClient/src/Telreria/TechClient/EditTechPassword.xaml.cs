/*
 * Runs a WPF dialog that shows or edits one technical credential: its name, site, description,
 * user name, password and OTP secret or URI. The constructor copies the given account into
 * OriginalAccount and EditedAccount and loads the fields into dependency properties that the XAML
 * binds to. Any change to the second-factor text updates EditedAccount and re-checks both OTP-copy
 * flags. OK and Cancel compare the fields against OriginalAccount: EditedAccount is filled in only
 * when something changed, and is otherwise replaced by a blank account before DialogResult closes
 * the dialog. The copy and view handlers put values on the clipboard and report usage against
 * OriginalAccount.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Telreria.Unencrypted;
using static Telreria.Consts.UsageType;

namespace Telreria.TechClient
{
    public partial class EditTechPassword : Window
    {
        public static readonly DependencyProperty IsEditingProperty =
            DependencyProperty.Register("IsEditing", typeof(bool), typeof(EditTechPassword),
                new PropertyMetadata(false));

        public static readonly DependencyProperty PasswordValueProperty =
            DependencyProperty.Register("PasswordValue", typeof(string), typeof(EditTechPassword),
                new PropertyMetadata(""));

        public static readonly DependencyProperty OldPasswordProperty =
            DependencyProperty.Register("OldPassword", typeof(string), typeof(EditTechPassword),
                new PropertyMetadata(""));

        /// <summary>
        /// Static field initializers run in textual order, so this delegate must be declared above
        /// SecondFactorValueProperty. If it came later it would still be null when that property is
        /// registered, and no change callback would be attached.
        /// </summary>
        private static PropertyChangedCallback SecondFactorChangedCallback = SecondFactorPropertyChanged;

        public static readonly DependencyProperty SecondFactorValueProperty =
            DependencyProperty.Register("SecondFactorValue", typeof(string), typeof(EditTechPassword),
                new PropertyMetadata("", SecondFactorChangedCallback));

        public static readonly DependencyProperty EntryNameProperty =
            DependencyProperty.Register("EntryName", typeof(string), typeof(EditTechPassword),
                new PropertyMetadata(""));

        public static readonly DependencyProperty SiteValueProperty =
            DependencyProperty.Register("SiteValue", typeof(string), typeof(EditTechPassword),
                new PropertyMetadata(""));

        public static readonly DependencyProperty DescriptionValueProperty =
            DependencyProperty.Register("DescriptionValue", typeof(string), typeof(EditTechPassword),
                new PropertyMetadata(""));

        public static readonly DependencyProperty UserNameValueProperty =
            DependencyProperty.Register("UserNameValue", typeof(string), typeof(EditTechPassword),
                new PropertyMetadata(""));

        /// <summary>
        /// Registered under the name "ErrorText" so the XAML can bind to it, although the wrapper
        /// property is private. OK sets it only when a non-empty OTP value fails validation.
        /// </summary>
        private static readonly DependencyProperty ErrorTextProperty =
            DependencyProperty.Register("ErrorText", typeof(string), typeof(EditTechPassword),
                new PropertyMetadata(""));

        public static readonly DependencyProperty IsOTPCopyableProperty =
            DependencyProperty.Register("IsOTPCopyable", typeof(bool), typeof(EditTechPassword),
                new PropertyMetadata(false));

        public static readonly DependencyProperty IsNewOTPCopyableProperty =
            DependencyProperty.Register("IsNewOTPCopyable", typeof(bool), typeof(EditTechPassword),
                new PropertyMetadata(false));

        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(EditTechPassword),
                new PropertyMetadata(false));

        /// <summary>
        /// When true, the Closing handler cancels every close attempt. Cancel sets it after the
        /// user declines to abandon changes, and OK or a later Cancel clears it again.
        /// </summary>
        private bool PreventClosing = false;
        /// <summary>
        /// The cast throws InvalidCastException if the application's main window is not a
        /// MainWindow.
        /// </summary>
        private MainWindow? MainWindow;

        public bool IsEditing
        {
            get => (bool)GetValue(IsEditingProperty);
            set => SetValue(IsEditingProperty, value);
        }

        public string PasswordValue
        {
            get => (string)GetValue(PasswordValueProperty);
            set => SetValue(PasswordValueProperty, value);
        }

        public string OldPassword
        {
            get => (string)GetValue(OldPasswordProperty);
            set => SetValue(OldPasswordProperty, value);
        }

        public string SecondFactorValue
        {
            get => (string)GetValue(SecondFactorValueProperty);
            set => SetValue(SecondFactorValueProperty, value);
        }

        /// <summary>
        /// Check on whenever the secret/URI changes, if it is a valid totp uri (otpauth) or just a totp secret.
        /// </summary>
        private static void SecondFactorPropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs args)
        {
            (sender as EditTechPassword)?.SecondFactorChanged((string)args.NewValue, (string)args.OldValue);
        }

        public string EntryName
        {
            get => (string)GetValue(EntryNameProperty);
            set => SetValue(EntryNameProperty, value);
        }

        public string SiteValue
        {
            get => (string)GetValue(SiteValueProperty);
            set => SetValue(SiteValueProperty, value);
        }

        public string DescriptionValue
        {
            get => (string)GetValue(DescriptionValueProperty);
            set => SetValue(DescriptionValueProperty, value);
        }

        public string UserNameValue
        {
            get => (string)GetValue(UserNameValueProperty);
            set => SetValue(UserNameValueProperty, value);
        }

        private string ErrorText
        {
            get => (string)GetValue(ErrorTextProperty);
            set => SetValue(ErrorTextProperty, value);
        }

        public bool IsOTPCopyable
        {
            get => (bool)GetValue(IsOTPCopyableProperty);
            set => SetValue(IsOTPCopyableProperty, value);
        }

        public bool IsNewOTPCopyable
        {
            get => (bool)GetValue(IsNewOTPCopyableProperty);
            set => SetValue(IsNewOTPCopyableProperty, value);
        }

        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        private void CheckOTPCopyable()
        {
            // Checks the saved secret, not the field, so the "copy old OTP" option reflects what
            // is stored. A null OriginalAccount passes null to the validator.
            IsOTPCopyable = OTPAuth.ValidateOTPUri(OriginalAccount?.SecondFactor);
        }

        private void CheckNewOTPCopyable()
        {
            IsNewOTPCopyable = OTPAuth.ValidateOTPUri(SecondFactorValue);
        }

        public UnencryptedTechAccount OriginalAccount { get; private set; }
        public UnencryptedTechAccount EditedAccount { get; private set; }

        /// <summary>
        /// Builds two separate account instances from the argument, so edits made in the dialog go
        /// to EditedAccount and never to the caller's object. The dependency properties are set
        /// before InitializeComponent, so the bindings read the loaded values once the XAML tree
        /// exists.
        /// </summary>
        public EditTechPassword(UnencryptedTechAccount originalAccount, bool isEditing = true,
            bool isReadOnly = false)
        {
            this.Closing += new CancelEventHandler(EditTechPassword_Closing);
            this.MainWindow = (MainWindow)Application.Current.MainWindow;
            IsReadOnly = isReadOnly;
            IsEditing = isEditing;
            OriginalAccount = new UnencryptedTechAccount(originalAccount);
            // EditedAccount must exist before SecondFactorValue is assigned below, because that
            // assignment can fire SecondFactorChanged, which writes to EditedAccount.SecondFactor.
            EditedAccount = new UnencryptedTechAccount(OriginalAccount);
            EntryName = OriginalAccount.Name;
            SiteValue = OriginalAccount.Site;
            DescriptionValue = OriginalAccount.Description;
            UserNameValue = OriginalAccount.UserName;
            OldPassword = OriginalAccount.Password;
            // The change callback fires only when the value differs from the current one. With an
            // empty stored secret ("" equals the default), nothing fires, so the two explicit
            // checks that follow are still needed.
            SecondFactorValue = OriginalAccount.SecondFactor;
            CheckOTPCopyable();
            CheckNewOTPCopyable();

            InitializeComponent();
            Icon = ((App)Application.Current).IconImage;
            // PasswordField is created by InitializeComponent, so it can only be focused after
            // that call.
            PasswordField.Focus();
        }

        /// <summary>
        /// Opens the dialog for a new entry: a blank account with TechPasswordId 0 and empty
        /// strings, in non-editing, writable mode.
        /// </summary>
        public EditTechPassword() : this(new UnencryptedTechAccount()
            {
                TechPasswordId = 0,
                UserName = "",
                Password = "",
                SecondFactor = ""
            },
            isEditing: false,
            isReadOnly: false)
        {
            ;
        }

        private void EditTechPassword_Closing(object? sender, CancelEventArgs e)
        {
            e.Cancel = PreventClosing;
        }

        /// <summary>
        /// EditedAccount.SecondFactor follows the field on every change; the old-OTP flag is
        /// checked against OriginalAccount's secret and the new-OTP flag against the field itself.
        /// </summary>
        private void SecondFactorChanged(string newValue, string oldValue)
        {
            EditedAccount.SecondFactor = SecondFactorValue;
            CheckOTPCopyable();
            CheckNewOTPCopyable();
        }

        private void OK(object sender, RoutedEventArgs e)
        {
            //Unfocus the button, to force commit any 'pending' changes, if any (likely the OTP edit field)
            (sender as Button)?.Focus();

            // In read-only mode OK just closes with a false result, and EditedAccount stays the
            // unchanged copy.
            if (IsReadOnly)
            {
                DialogResult = false;
                return;
            }

            // Example: if only the password box is filled and it equals the stored password,
            // AccountDetailsChanged returns false. The dialog then closes with false and a blank
            // EditedAccount.
            if (!AccountDetailsChanged())
            {
                PreventClosing = false;
                //Do not allow updating timestamp unless actual changes...
                EditedAccount = new UnencryptedTechAccount();
                DialogResult = false;
                return;
            }

            // If the two password entries disagree, the dialog stays open, and no ErrorText is set
            // here.
            if (!PasswordField.PasswordsMatch)
            {
                return;
            }

            // An empty second factor is accepted, meaning "no OTP". Any other text must pass
            // ValidateOTPUri, or the dialog stays open and shows the error.
            if (SecondFactorValue != "" && !OTPAuth.ValidateOTPUri(SecondFactorValue))
            {
                ErrorText = "OTP uri or secret is invalid.";
                return;
                
            }

            EditedAccount.Name = EntryName;
            EditedAccount.Site = SiteValue;
            EditedAccount.Description = DescriptionValue;
            EditedAccount.UserName = UserNameValue;
            // An empty password field means "keep the current password", so the stored value is
            // carried over.
            if (!string.IsNullOrEmpty(PasswordValue))
            {
                EditedAccount.Password = PasswordValue;
            }
            else
            {
                EditedAccount.Password = OriginalAccount.Password;
            }

            EditedAccount.SecondFactor = SecondFactorValue;
            EditedAccount.LastChanged = DateTime.Now;

            PreventClosing = false;
            DialogResult = true;
        }

        /// <summary>
        /// Returns true on the first field that differs from OriginalAccount. The password counts
        /// only when the field is non-empty, matching OK's rule that an empty field keeps the old
        /// password. Example: UserName "a" vs "b" returns true right away; all fields equal and an
        /// empty password returns false.
        /// </summary>
        private bool AccountDetailsChanged()
        {
            if (OriginalAccount.UserName != UserNameValue) return true;

            if (!string.IsNullOrEmpty(PasswordValue) && OriginalAccount.Password != PasswordValue) return true;

            if (OriginalAccount.SecondFactor != SecondFactorValue) return true;

            if (OriginalAccount.Name != EntryName) return true;

            if (OriginalAccount.Site != SiteValue) return true;

            if (OriginalAccount.Description != DescriptionValue) return true;

            return false;
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            //Unfocus the button, to force commit any 'pending' changes, if any (likely the OTP edit field)
            (sender as Button)?.Focus();

            // The confirmation appears only when something would be lost. With no changes, the
            // dialog closes straight away.
            if (AccountDetailsChanged())
            {
                if (MessageBox.Show("Abandon changes to this credential?", "Cancel Edits?", MessageBoxButton.YesNo) ==
                    MessageBoxResult.No)
                {
                    // Answering No keeps the dialog open, and while PreventClosing stays true any
                    // other close attempt is also cancelled.
                    PreventClosing = true;
                    return;
                }
            }

            PreventClosing = false;
            //Do not allow updating timestamp unless actual changes
            EditedAccount = new UnencryptedTechAccount();
            DialogResult = false;
        }

        /// <summary>
        /// Generate random Password 16 characters long.
        /// </summary>
        private void ButtonSuggest_Click(object sender, RoutedEventArgs e)
        {
            PasswordValue = PasswordGenerator.SuggestRandomPassword(16);
        }

        /// <summary>
        /// Generate additional shorter password (8 chars) and attach to the longer password.
        /// </summary>
        private void ButtonPlus8_Click(object sender, RoutedEventArgs e)
        {
            // Appends 8 characters to whatever is already in the field. Suggest followed by +8
            // gives 24 characters, and +8 on an empty field gives 8.
            PasswordValue = PasswordValue + PasswordGenerator.SuggestRandomPassword(8);
        }

        private void CopyNewOTP(object sender, RoutedEventArgs e)
        {
            // Usage is recorded against the stored account even though the code is read from
            // EditedAccount. That code follows the field, because SecondFactorChanged keeps
            // EditedAccount.SecondFactor in step with it.
            OriginalAccount.PostUsage(CopyOTP);
            Clipboard.SetDataObject(EditedAccount?.OTPCode);
        }

        private void CopyOldOTP(object sender, RoutedEventArgs e)
        {
            OriginalAccount.PostUsage(CopyOTP);
            Clipboard.SetDataObject(OriginalAccount?.OTPCode);
        }

        private void CopyNewSecret(object sender, RoutedEventArgs e)
        {
            // Usage is posted only when the field still holds the stored secret, so copying an
            // unsaved new secret is not logged as use of the saved one.
            if (OriginalAccount.SecondFactor == SecondFactorValue)
            {
                OriginalAccount.PostUsage(CopyOTPSecret);
            }

            Clipboard.SetDataObject(SecondFactorValue);
        }

        private void CopyOldSecret(object sender, RoutedEventArgs e)
        {
            OriginalAccount.PostUsage(CopyOTPSecret);
            Clipboard.SetDataObject(OriginalAccount.SecondFactor);
        }

        private void CopyPassword(object sender, RoutedEventArgs e)
        {
            // As with the secret, copying counts as usage only when the field matches the stored
            // password.
            if (PasswordValue == OldPassword)
            {
                OriginalAccount.PostUsage(CopyPass);
            }
            Clipboard.SetDataObject(PasswordValue);
        }

        private void CopyOld(object sender, RoutedEventArgs e)
        {
            OriginalAccount.PostUsage(CopyPass);
            Clipboard.SetDataObject(OldPassword);
        }

        /// <summary>
        /// See if we can find any totp uri/qr from a screen capture.
        /// </summary>
        private void CaptureMFAQR(object sender, RoutedEventArgs e)
        {
            // Clearing first forces a real change, so the callback fires again even if the capture
            // returns the same text already in the field. For example, with "abc" in the field and
            // "abc" returned, the callback runs twice instead of not at all.
            SecondFactorValue = "";
            SecondFactorValue = OTPAuth.GrabQR();
        }

        private void ShowablePassword_PasswordViewed(object? sender, EventArgs e)
        {
            // Each time the password is revealed, a ViewPass usage is recorded for the stored
            // account.
            OriginalAccount.PostUsage(ViewPass);
        }
    }
}
