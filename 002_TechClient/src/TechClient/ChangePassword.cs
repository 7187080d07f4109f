/*
 * Dialog for replacing a password. The caller may preload the old password through
 * CurrentPassword, the user types or generates a new one twice, and the caller reads Password
 * after ShowDialog returns true. The PasswordChanged handler enables OK and copy-new only while
 * both entry boxes hold the same text, and mirrors each box into a hidden TextBox. The show
 * buttons swap a PasswordBox for its TextBox while the mouse is held down, and the copy buttons
 * read those TextBox mirrors, so the mirrors must be kept in step with the boxes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telreria;

namespace TechClient
{
    /// <summary>
    /// Interaction logic for ChangePassword.xaml
    /// </summary>
    public partial class ChangePassword : Window
    {
        /// <summary>
        /// Write-only. The value is cut to the masked box's MaxLength so both controls get the same
        /// text; with MaxLength 20, a 25-character value keeps its first 20 characters.
        /// </summary>
        public string CurrentPassword
        {
            set
            {
                var s = value;
                if (s.Length > PasswordBoxPasswordCurrent.MaxLength)
                {
                    s = s.Substring(0, PasswordBoxPasswordCurrent.MaxLength);
                }

                // Fills both the masked box and its TextBox mirror, which the show-current button
                // reveals and ButtonCopyOld copies.
                PasswordBoxPasswordCurrent.Password = TextBoxPasswordCurrent.Text = s;
            }
        }

        /// <summary>
        /// Reads only the top box. The PasswordChanged handler disables ButtonOK whenever it finds
        /// the two boxes different.
        /// </summary>
        public string Password => PasswordBoxPasswordTop.Password;

        public ChangePassword()
        {
            InitializeComponent();
            // Both boxes start empty and therefore equal, so the mismatch warning starts hidden.
            PasswordBoxPasswordTop.Focus();
            LabelNoMatch.Visibility = Visibility.Hidden;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // In WPF, assigning DialogResult closes the window and makes ShowDialog return this
            // value.
            DialogResult = true;
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ButtonSuggest_Click(object sender, RoutedEventArgs e)
        {
            // The same generated value goes into both boxes so they match and OK can be enabled.
            var passwordGenerator = new PasswordGenerator(16, false, false);
            var randomPassword = passwordGenerator.CreatePassword();
            
            PasswordBoxPasswordTop.Password = randomPassword;
            PasswordBoxPasswordBottom.Password = randomPassword;
        }

        private void ButtonShowTop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            PasswordBoxPasswordTop.Visibility = Visibility.Hidden;
            TextBoxPasswordTop.Visibility = Visibility.Visible;
            TextBoxPasswordTop.IsReadOnly = true;
        }
        private void ButtonShowTop_MouseUp(object sender, MouseButtonEventArgs e)
        {
            PasswordBoxPasswordTop.Visibility = Visibility.Visible;
            TextBoxPasswordTop.Visibility = Visibility.Hidden;
            TextBoxPasswordTop.IsReadOnly = true;
        }

        private void ButtonShowBottom_MouseDown(object sender, MouseButtonEventArgs e)
        {
            PasswordBoxPasswordBottom.Visibility = Visibility.Hidden;
            TextBoxPasswordBottom.Visibility = Visibility.Visible;
            TextBoxPasswordBottom.IsReadOnly = true;
        }
        private void ButtonShowBottom_MouseUp(object sender, MouseButtonEventArgs e)
        {
            PasswordBoxPasswordBottom.Visibility = Visibility.Visible;
            TextBoxPasswordBottom.Visibility = Visibility.Hidden;
            TextBoxPasswordBottom.IsReadOnly = true;
        }

        private void PasswordBoxPasswordTop_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // The same comparison gates OK and copy-new, so a password can be accepted or copied
            // only while both entries agree.
            var match = PasswordBoxPasswordTop.Password == PasswordBoxPasswordBottom.Password;
            LabelNoMatch.Visibility = match ? Visibility.Hidden : Visibility.Visible;
            ButtonOK.IsEnabled = match;
            ButtonCopyNew.IsEnabled = match;

            // Refreshes both mirrors, which the show and copy handlers depend on.
            TextBoxPasswordTop.Text = PasswordBoxPasswordTop.Password;
            TextBoxPasswordBottom.Text = PasswordBoxPasswordBottom.Password;
        }

        private void ButtonShowCurrent_MouseDown(object sender, MouseButtonEventArgs e)
        {
            PasswordBoxPasswordCurrent.Visibility = Visibility.Hidden;
            TextBoxPasswordCurrent.Visibility = Visibility.Visible;
            TextBoxPasswordCurrent.IsReadOnly = true;
        }

        private void ButtonShowCurrent_MouseUp(object sender, MouseButtonEventArgs e)
        {
            PasswordBoxPasswordCurrent.Visibility = Visibility.Visible;
            TextBoxPasswordCurrent.Visibility = Visibility.Hidden;
            TextBoxPasswordCurrent.IsReadOnly = true;
        }

        private void ButtonCopyOld_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetDataObject(TextBoxPasswordCurrent.Text);
        }

        private void ButtonCopyNew_Click(object sender, RoutedEventArgs e)
        {
            // Copies the top mirror, which holds the value from the last run of the
            // PasswordChanged handler.
            Clipboard.SetDataObject(TextBoxPasswordTop.Text);
        }

        private void ButtonPlus8_Click(object sender, RoutedEventArgs e)
        {
            var passwordGenerator = new PasswordGenerator(8, false, false);
            var randomPassword = passwordGenerator.CreatePassword();

            // Appends the same 8 characters to both boxes, so boxes that were equal stay equal; a
            // 16-character suggestion becomes 24.
            PasswordBoxPasswordTop.Password += randomPassword;
            PasswordBoxPasswordBottom.Password += randomPassword;

        }
    }
}
