/*
 * Pairs a password entry with a confirmation entry and publishes the password only when the two
 * agree. Changes to the private properties PasswordEntry and PasswordConfirmation call
 * CheckPasswordsMatch. That method sets PasswordsMatch and ErrorText and copies a matching value
 * into the public Password. Setting Password from outside writes the same value into both entries
 * through InitPassword. While it does so, a flag suppresses the match check, since the two entries
 * briefly differ. The control also forwards the primary entry's change events and the
 * password-reveal events as its own events.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Telreria.TechClient
{
    public partial class ConfirmingPassword : UserControl
    {
        public static string PasswordsDoNotMatchWarning = "Passwords do not match.";

        public static readonly DependencyProperty PasswordsMatchProperty = DependencyProperty.Register(nameof(PasswordsMatch), typeof(bool), typeof(ConfirmingPassword), new PropertyMetadata(true));
        public bool PasswordsMatch { get { return (bool)GetValue(PasswordsMatchProperty); } set { SetValue(PasswordsMatchProperty, value); } }

        /// <summary>
        /// An outside change seeds both entries. When CheckPasswordsMatch itself sets Password,
        /// this callback also fires, but both entries already hold that value, so InitPassword
        /// writes nothing.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(nameof(Password), typeof(string), typeof(ConfirmingPassword), new PropertyMetadata("", PasswordPropertyChanged));
        public string Password { get { return (string)GetValue(PasswordProperty); } set { SetValue(PasswordProperty, value); } }

        private static void PasswordPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            if (sender is ConfirmingPassword cp)
            {
                cp.InitPassword(args.NewValue as string);
            }
        }
        /// <summary>
        /// While this is true, entry changes skip the match check. Without it, writing the first
        /// entry would flag a mismatch before the second entry is written.
        /// </summary>
        bool IsInitializingPasswordProperty = false;
        private void InitPassword(string initialValue)
        {
            IsInitializingPasswordProperty = true;
            if (PasswordEntry != initialValue)
                PasswordEntry = initialValue;
            if (PasswordConfirmation != initialValue)
                PasswordConfirmation = initialValue;
            IsInitializingPasswordProperty = false;
        }

        /// <summary>
        /// Any change to either entry reaches CheckPasswordsMatch through
        /// PasswordPropertiesChanged.
        /// </summary>
        private static readonly DependencyProperty PasswordEntryProperty = DependencyProperty.Register(nameof(PasswordEntry), typeof(string), typeof(ConfirmingPassword), new PropertyMetadata("", PasswordPropertiesChanged));
        private string PasswordEntry { get { return (string)GetValue(PasswordEntryProperty); } set { SetValue(PasswordEntryProperty, value); } }
        private static readonly DependencyProperty PasswordConfirmationProperty = DependencyProperty.Register(nameof(PasswordConfirmation), typeof(string), typeof(ConfirmingPassword), new PropertyMetadata("", PasswordPropertiesChanged));
        private string PasswordConfirmation { get { return (string)GetValue(PasswordConfirmationProperty); } set { SetValue(PasswordConfirmationProperty, value); } }

        private static void PasswordPropertiesChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            if (sender is ConfirmingPassword cp)
            {
                cp.CheckPasswordsMatch();
            }
        }

        public static readonly DependencyProperty ErrorTextProperty = DependencyProperty.Register(nameof(ErrorText), typeof(string), typeof(ConfirmingPassword), new PropertyMetadata(""));
        public string ErrorText { get { return (string)GetValue(ErrorTextProperty); } set { SetValue(ErrorTextProperty, value); } }

        public event EventHandler? PrimaryEntryPasswordChanged;
        /// <summary>
        /// Raised when either entry reveals the password.
        /// </summary>
        public event EventHandler? PasswordViewed;

        /// <summary>
        /// Uses ordinal string equality, so case and trailing spaces count: "abc" and "abc " do not
        /// match. Password only ever receives a value both entries agree on; while they differ, it
        /// keeps its last matching value.
        /// </summary>
        private void CheckPasswordsMatch()
        {
            if (!IsInitializingPasswordProperty)
            {
                PasswordsMatch = PasswordEntry == PasswordConfirmation;
                if (PasswordsMatch)
                {
                    ErrorText = "";
                    // This check avoids writing the same value back into Password.
                    if (Password != PasswordEntry)
                        Password = PasswordEntry;
                }
                else
                {
                    ErrorText = PasswordsDoNotMatchWarning;
                }
            }
        }

        public ConfirmingPassword()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Relays the primary entry's change event, with this control as the sender and the
        /// original arguments passed through.
        /// </summary>
        public void EntryPrimary_PasswordChanged(object sender, EventArgs e)
        {
            PrimaryEntryPasswordChanged?.Invoke(this,e);
        }

        /// <summary>
        /// Relays a reveal from either entry, with this control as the sender.
        /// </summary>
        private void Entry_PasswordViewed(object? sender, EventArgs e)
        {
            PasswordViewed?.Invoke(this, e);
        }
    }
}
