/*
 * Holds the details of an account as dependency properties on a user control, so a view can bind
 * to them: the vault flag and vault name, the shared flag, the user name, the password and the
 * second factor. HasSecondFactor is kept in step with SecondFactor in two places. The CLR setter
 * sets it before storing the value. The change callback sets it again on every real change,
 * including changes from bindings, which skip the CLR wrapper.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telreria.TechClient
{
    /// <summary>
    /// Interaction logic for AccountDetails.xaml
    /// </summary>
    public partial class AccountDetails : UserControl
    {
        public static readonly DependencyProperty IsVaultProperty = DependencyProperty.Register(nameof(IsVault), typeof(bool), typeof(AccountDetails), new PropertyMetadata(false));
        public bool IsVault { get { return (bool)GetValue(IsVaultProperty); } set { SetValue(IsVaultProperty, value); } }

        /// <summary>
        /// Defaults to true, unlike IsVault, so a new control counts as shared until it is told
        /// otherwise.
        /// </summary>
        public static readonly DependencyProperty IsSharedProperty = DependencyProperty.Register(nameof(IsShared), typeof(bool), typeof(AccountDetails), new PropertyMetadata(true));
        public bool IsShared { get { return (bool)GetValue(IsSharedProperty); } set { SetValue(IsSharedProperty, value); } }

        public static readonly DependencyProperty VaultNameProperty = DependencyProperty.Register(nameof(VaultName), typeof(string), typeof(AccountDetails));
        public string VaultName { get { return (string)GetValue(VaultNameProperty); } set { SetValue(VaultNameProperty, value); } }

        public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register(nameof(UserName), typeof(string), typeof(AccountDetails));
        public string UserName { get { return (string)GetValue(UserNameProperty); } set { SetValue(UserNameProperty, value); } }

        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(nameof(Password), typeof(string), typeof(AccountDetails));
        public string Password { get { return (string)GetValue(PasswordProperty); } set { SetValue(PasswordProperty, value); } }

        /// <summary>
        /// The default is an empty string. The callback runs only when the value actually changes,
        /// so the default alone never reaches OnSetSecondFactor, and HasSecondFactor keeps its own
        /// default of false.
        /// </summary>
        public static readonly DependencyProperty SecondFactorProperty = DependencyProperty.Register(nameof(SecondFactor), typeof(string), typeof(AccountDetails), new PropertyMetadata("", OnSetSecondFactor));
        public string SecondFactor { get { return (string)GetValue(SecondFactorProperty); } set { HasSecondFactor = !string.IsNullOrWhiteSpace(value); SetValue(SecondFactorProperty, value); } }

        /// <summary>
        /// Codes made only of whitespace count as absent: "  " gives HasSecondFactor false. A null
        /// new value, or one that is not a string, also gives false through the as cast.
        /// </summary>
        private static void OnSetSecondFactor(DependencyObject ad, DependencyPropertyChangedEventArgs args)
        {
            if (ad is AccountDetails a)
            {
                a.HasSecondFactor = !string.IsNullOrWhiteSpace(args.NewValue as string);
            }
        }

        public static readonly DependencyProperty HasSecondFactorProperty = DependencyProperty.Register(nameof(HasSecondFactor), typeof(bool), typeof(AccountDetails), new PropertyMetadata(false));
        public bool HasSecondFactor { get { return (bool)GetValue(HasSecondFactorProperty); } set { SetValue(HasSecondFactorProperty, value); } }

        public AccountDetails()
        {
            InitializeComponent();
        }
    }
}
