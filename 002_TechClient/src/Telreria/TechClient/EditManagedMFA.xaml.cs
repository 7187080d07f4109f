/*
 * A dialog for editing the OTP second factor of a managed account. The constructor builds two
 * accounts from the one passed in: OriginalAccount stays as the baseline, and EditedAccount
 * receives every change to SecondFactorValue through the dependency-property callback, which also
 * refreshes both copyable flags. OK compares the edited value with the baseline. An unchanged
 * value closes with false, an invalid non-empty value stays open with an error, and anything else
 * stores NewSecondFactor and closes with true. Cancel asks before abandoning edits, and
 * PreventClosing is read by the Closing handler to veto a close. Copy handlers put OTP values on
 * the clipboard and post usage reports signed with the main window's keys.
 */
using Telreria.Unencrypted;
using System.Windows;
using System.Windows.Controls;

namespace Telreria.TechClient
{
    /// <summary>
    /// Interaction logic for EditManagedMFA.xaml
    /// </summary>
    public partial class EditManagedMFA : Window
    {
        /// <summary>
        /// Read by EditManagedMFA_Closing. It is set true only when the user declines to abandon
        /// edits; the OK and Cancel paths that close reset it to false.
        /// </summary>
        bool PreventClosing = false;
        /// <summary>
        /// The application's main window, captured in the constructor; the copy handlers reach
        /// CentralHost and Keys through it.
        /// </summary>
        MainWindow MainWindow;

        public bool IsEditing
        {
            get { return (bool)GetValue(IsEditingProperty); }
            set { SetValue(IsEditingProperty, value); }
        }
        public static readonly DependencyProperty IsEditingProperty =
            DependencyProperty.Register("IsEditing", typeof(bool), typeof(EditManagedMFA));

        public string SecondFactorValue
        {
            get
            {
                return (string)GetValue(SecondFactorValueProperty);
            }
            set
            {
                SetValue(SecondFactorValueProperty, value);
            }
        }
        /// <summary>
        /// Routes each real change of SecondFactorValue, including those made by the constructor
        /// and CaptureMFAQR, to SecondFactorChanged.
        /// </summary>
        private static PropertyChangedCallback? SecondFactorChangedCallback = new PropertyChangedCallback(SecondFactorPropertyChanged);
        public static readonly DependencyProperty SecondFactorValueProperty = DependencyProperty.Register("SecondFactorValue", typeof(string), typeof(EditManagedMFA), new PropertyMetadata("", SecondFactorChangedCallback));
        private static void SecondFactorPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            (sender as EditManagedMFA)?.SecondFactorChanged((string)args.NewValue, (string)args.OldValue);
        }

        public string UserNameValue
        {
            get
            {
                return (string)GetValue(UserNameValueProperty);
            }
            set
            {
                SetValue(UserNameValueProperty, value);
            }
        }
        public static readonly DependencyProperty UserNameValueProperty = DependencyProperty.Register("UserNameValue", typeof(string), typeof(EditManagedMFA), new PropertyMetadata(""));

        public static readonly DependencyProperty ErrorTextProperty = DependencyProperty.Register("ErrorText", typeof(string), typeof(EditManagedMFA), new PropertyMetadata(""));
        public string ErrorText
        {
            get
            {
                return (string)GetValue(ErrorTextProperty);
            }
            set
            {
                SetValue(ErrorTextProperty, value);
            }
        }

        public static readonly DependencyProperty IsOTPCopyableProperty = DependencyProperty.Register("IsOTPCopyable", typeof(bool), typeof(EditManagedMFA), new PropertyMetadata(false, null));
        public bool IsOTPCopyable
        {
            get
            {
                return (bool)GetValue(IsOTPCopyableProperty);
            }
            set
            {
                SetValue(IsOTPCopyableProperty, value);
            }
        }
        private void CheckOTPCopyable()
        {
            // Reads EditedAccount.SecondFactor, which SecondFactorChanged keeps equal to
            // SecondFactorValue once the value has changed.
            IsOTPCopyable = OTPAuth.ValidateOTPUri(EditedAccount?.SecondFactor);
        }

        public static readonly DependencyProperty IsNewOTPCopyableProperty = DependencyProperty.Register("IsNewOTPCopyable", typeof(bool), typeof(EditManagedMFA), new PropertyMetadata(false, null));
        public bool IsNewOTPCopyable
        {
            get
            {
                return (bool)GetValue(IsNewOTPCopyableProperty);
            }
            set
            {
                SetValue(IsNewOTPCopyableProperty, value);
            }
        }
        private void CheckNewOTPCopyable()
        {
            IsNewOTPCopyable = OTPAuth.ValidateOTPUri(SecondFactorValue);
        }


        // preserve original values for 'cancel' usage
        public UnencryptedManagedAccount OriginalAccount { get; private set; }
        // preserve edited values for comparison
        public UnencryptedManagedAccount EditedAccount { get; private set; }
        /// <summary>
        /// Set only by a successful OK. An empty string with DialogResult true means the factor was
        /// cleared; with false it means no change.
        /// </summary>
        public string NewSecondFactor { get; private set; } = "";

        public EditManagedMFA(UnencryptedManagedAccount utp)
        {
            this.Closing += EditManagedMFA_Closing;
            this.MainWindow = (MainWindow)Application.Current.MainWindow;
            // Properties are set before InitializeComponent, so any callback here touches only the
            // accounts and dependency properties. Focus and SuggestButton need the elements that
            // InitializeComponent creates.
            IsEditing = true;
            OriginalAccount = new UnencryptedManagedAccount(utp);
            EditedAccount = new UnencryptedManagedAccount(utp);
            SecondFactorValue = OriginalAccount.SecondFactor;
            UserNameValue = OriginalAccount.UserName;
            CheckOTPCopyable();
            CheckNewOTPCopyable();
            InitializeComponent();
            this.Icon = ((App)Application.Current).IconImage;
            OTPField.Focus();
            SuggestButton.Visibility = Visibility.Hidden;
        }

        private void EditManagedMFA_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // While PreventClosing is true, every close attempt is vetoed, including the window's
            // own close button.
            e.Cancel = PreventClosing;
        }

        void SecondFactorChanged(string newValue ,string oldValue) 
        {
            // Reads the property instead of the callback arguments; both hold the same new value.
            EditedAccount.SecondFactor = SecondFactorValue;
            CheckOTPCopyable();
            CheckNewOTPCopyable();
        }

        private void OK(object sender, RoutedEventArgs e)
        {
            (sender as Button)?.Focus();
            ErrorText = "";
            NewSecondFactor = "";
            // An unchanged factor closes the same way as Cancel, so the caller sees no edit.
            if (!AccountDetailsChanged())
            {
                PreventClosing = false;
                this.DialogResult = false;
                return;
            }
            // An empty value is accepted and clears the factor. For example, "abc" fails
            // ValidateOTPUri, sets the error and returns without a DialogResult, so the window
            // stays open.
            if (!(SecondFactorValue == "" || OTPAuth.ValidateOTPUri(SecondFactorValue)))
            {
                ErrorText = "OTP uri or secret is invalid.";
                return;
            }

            NewSecondFactor = SecondFactorValue;
            PreventClosing = false;
            this.DialogResult = true;
        }

        private bool AccountDetailsChanged()
        {
            // Only the second factor counts as a change; UserNameValue is never compared.
            return SecondFactorValue != OriginalAccount.SecondFactor ;
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            (sender as Button)?.Focus();
            if (AccountDetailsChanged())
            {
                MessageBoxResult r = MessageBox.Show("Abandon changes to this credential?", "Cancel Edits?", MessageBoxButton.YesNo);
                // Answering No leaves DialogResult unset and sets PreventClosing, so later close
                // attempts are vetoed until OK or Cancel resets it.
                if (r == MessageBoxResult.No)
                {
                    PreventClosing = true;
                    return;
                }
            }
            PreventClosing = false;
            NewSecondFactor = "";
            this.DialogResult = false;
        }

        private void ButtonSuggest_Click(object sender, RoutedEventArgs e)
        {
           
        }

        private void CopyNewOTP(object sender, RoutedEventArgs e)
        {
            // Usage is posted against the original account's DomainId before the copy, even though
            // the code comes from the edited account.
            MainWindow.CentralHost.tech.PostAccountUsageSigned(OriginalAccount.DomainId, Consts.UsageType.CopyOTP, MainWindow.Keys.RSAWrapper);
            Clipboard.SetDataObject(EditedAccount?.OTPCode);
        }
        private void CopyOldOTP(object sender, RoutedEventArgs e)
        {
            MainWindow.CentralHost.tech.PostAccountUsageSigned(OriginalAccount.DomainId, Consts.UsageType.CopyOTP, MainWindow.Keys.RSAWrapper);
            Clipboard.SetDataObject(OriginalAccount?.OTPCode);
        }

        private void CopyNewSecret(object sender, RoutedEventArgs e)
        {
            // Usage is reported only when the secret still equals the stored one; a newly entered
            // secret is copied without a report.
            if (OriginalAccount.SecondFactor == SecondFactorValue)
            {
                MainWindow.CentralHost.tech.PostAccountUsageSigned(OriginalAccount.DomainId, Consts.UsageType.CopyOTPSecret, MainWindow.Keys.RSAWrapper);
            }
            Clipboard.SetDataObject(SecondFactorValue);
        }
        private void CopyOldSecret(object sender, RoutedEventArgs e)
        {
            MainWindow.CentralHost.tech.PostAccountUsageSigned(OriginalAccount.DomainId, Consts.UsageType.CopyOTPSecret, MainWindow.Keys.RSAWrapper);
            Clipboard.SetDataObject(OriginalAccount.SecondFactor);
        }

        private void CaptureMFAQR(object sender, RoutedEventArgs e)
        {
            // WPF raises the change callback only when a value differs, so clearing first makes a
            // scan that returns the current value still run SecondFactorChanged.
            SecondFactorValue = "";
            SecondFactorValue = OTPAuth.GrabQR();
        }

    }
}
