/*
 * A dialog that collects a new pass phrase and validates it while it is typed. CheckPassword runs
 * three checks in order: the value is not empty, KeysAES accepts it, and the myConfirmingPassword
 * control reports a match. It runs whenever NewPassword changes and whenever the confirming
 * control raises its primary-entry event, and it puts its result in ErrorText. OK closes the
 * dialog with DialogResult true only when a fresh check passes, and Cancel clears NewPassword and
 * closes with false.
 */
using Telreria.TechClient;
using System;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace Telreria.TechClient
{
    /// <summary>
    /// Interaction logic for ChangePassPhrase.xaml
    /// </summary>
    public partial class ChangePassPhrase : Window
    {
        /// <summary>
        /// Holds the message from the latest CheckPassword call and starts empty; it has no change
        /// callback of its own.
        /// </summary>
        public static readonly DependencyProperty ErrorTextProperty = DependencyProperty.Register("ErrorText", typeof(string), typeof(ChangePassPhrase), new PropertyMetadata("", null));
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

        /// <summary>
        /// Every assignment runs PasswordPropertyChanged, so the null set by Cancel also sets the
        /// empty-password message before the window closes.
        /// </summary>
        public static readonly DependencyProperty NewPasswordProperty = DependencyProperty.Register("NewPassword", typeof(string), typeof(ChangePassPhrase), new PropertyMetadata("", PasswordPropertyChanged));
        public string NewPassword
        {
            get
            {
                return (string)GetValue(NewPasswordProperty);
            }
            set
            {
                SetValue(NewPasswordProperty, value);
            }
        }

        static void PasswordPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            if (sender is ChangePassPhrase w)
            {
                w.CheckPassword((string)args.NewValue);
            }
        }

        public ChangePassPhrase()
        {
            InitializeComponent();
            this.Icon = ((App)Application.Current).IconImage;
        }

        /// <summary>
        /// The first failing check sets its message and returns false. A confirmation mismatch
        /// fails with an empty message. Match state is read from the control as it is now, not
        /// derived from currentValue.
        /// </summary>
        bool CheckPassword(string currentValue)
        {
            if (string.IsNullOrEmpty(currentValue))
            {
                ErrorText = "An empty password is unusable.";
                return false;
            }

            if (!KeysAES.VerifyPPIsUsable(currentValue))
            {
                ErrorText = "This password is unusable; please try another.";
                return false;
            }

            if (!myConfirmingPassword.PasswordsMatch) 
            {
                ErrorText = "";
                return false;
            }

            ErrorText = "";
            return true;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(NewPassword))
            {
                // Checks run again at click time, so the confirmation state at that moment
                // decides; on failure DialogResult stays unset, the window stays open and
                // ErrorText shows why.
                if (CheckPassword(NewPassword))
                {
                    this.DialogResult = true;
                }
            }
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            NewPassword = null;
            this.DialogResult = false;
        }

        private void myConfirmingPassword_PrimaryEntryPasswordChanged(object sender, EventArgs e)
        {
            // Validates the value carried by the event rather than NewPassword; the cast throws if
            // the args are not PasswordChangedEventArgs.
            CheckPassword(((Telreria.Events.PasswordChangedEventArgs)e).NewValue);
        }
    }
}
