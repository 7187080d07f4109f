/*
 * Collects a new password entry in a modal dialog: name, site, description, user name and a
 * password typed twice. The caller reads the public properties after the dialog closes, with
 * DialogResult set by OK or Cancel. Each password box is mirrored into a hidden read-only text
 * box, so holding a show button swaps in the plain text. The change handler keeps OK enabled only
 * while both entries match. Suggest and Plus8 write the same generated text into both boxes, which
 * keeps them equal.
 */
using System.Windows;
using System.Windows.Input;
using Telreria;

namespace TechClient
{
    public partial class AddPassword : Window
    {
        /// <summary>
        /// Each property reads its control when called, so after the dialog closes it returns what
        /// was in that control at that moment.
        /// </summary>
        public string _Name
        {
            get
            {
                return TextBoxName.Text;
            }
        }
        public string Site
        {
            get
            {
                return TextBoxSite.Text;
            }
        }
        public string Description
        {
            get
            {
                return TextBoxDescription.Text;
            }
        }
        public string UserName
        {
            get
            {
                return TextBoxUserName.Text;
            }
        }
        /// <summary>
        /// Only the top box is read; OK is disabled whenever the top box differs from the bottom
        /// one, so an accepted dialog returns a confirmed value.
        /// </summary>
        public string Password
        {
            get
            {
                return PasswordBoxPasswordTop.Password;
            }
        }
        public AddPassword()
        {
            InitializeComponent();
            TextBoxName.Focus();
            LabelNoMatch.Visibility = Visibility.Hidden; // ensure it has space
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a dialog opened with ShowDialog and hands true back to
            // the caller.
            DialogResult = true;
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ButtonSuggest_Click(object sender, RoutedEventArgs e)
        {
            PasswordGenerator generator = new PasswordGenerator(16, false, false);
            string Generated = generator.CreatePassword();
            PasswordBoxPasswordTop.Password = Generated;
            PasswordBoxPasswordBottom.Password = Generated;
        }

        /// <summary>
        /// Press-and-hold reveal: while the button is down, the read-only text box replaces the
        /// masked box, and MouseUp swaps them back.
        /// </summary>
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
            // Comparing both boxes on each change means the mismatch label and the OK button track
            // whether the two entries currently match.
            bool Equal = PasswordBoxPasswordTop.Password == PasswordBoxPasswordBottom.Password;
            LabelNoMatch.Visibility = Equal ? Visibility.Hidden : Visibility.Visible;
            ButtonOK.IsEnabled = Equal;

            // Mirroring keeps the reveal text boxes and the copy button showing the current
            // passwords.
            TextBoxPasswordTop.Text = PasswordBoxPasswordTop.Password;
            TextBoxPasswordBottom.Text = PasswordBoxPasswordBottom.Password;
        }

        private void ButtonCopyNew_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetDataObject(TextBoxPasswordTop.Text);
        }

        private void ButtonPlus8_Click(object sender, RoutedEventArgs e)
        {
            PasswordGenerator generator = new PasswordGenerator(8, false, false);
            string Generated = generator.CreatePassword();
            // Appending identical text to both boxes keeps an already matching pair matching.
            PasswordBoxPasswordTop.Password += Generated;
            PasswordBoxPasswordBottom.Password += Generated;
        }
    }
}
