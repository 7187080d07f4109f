/*
 * Runs the tech client's settings screen. It shows the stored key pair, client GUID and tech
 * identity from MainWindow.Keys, and the typing, send, idle-lock and host options from
 * MainWindow.Options. Identity edits stay in the text boxes and are marked by UploadNeeded until
 * the upload button checks them, copies them into Keys, posts them to the central host and saves
 * the keys. Leaving or exporting while edits are pending asks for confirmation or is refused.
 * Delay, idle-lock, host-reset and checkbox settings take effect as soon as they change, and key
 * generation, passphrase change and export write key data at once.
 */
using Microsoft.Win32;
using RESTData;
using Telreria.TechClient;
using System;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Policy;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TechClient
{
    /// <summary>
    /// Interaction logic for SettingsControl.xaml
    /// </summary>
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// Taken from the application's main window with an `as` cast, so the control must be
        /// created while that window is a MainWindow; every handler below reads keys and options
        /// through it.
        /// </summary>
        readonly MainWindow MainWindow;
        /// <summary>
        /// Has no setter and is initialized to false, so it stays false for the life of the
        /// control.
        /// </summary>
        public bool showPlaintextExport { get; } = false;
        public SettingsControl()
        {
            MainWindow = App.Current.MainWindow as MainWindow;
            InitializeComponent();
            // Filling the text boxes here runs their TextChanged handlers, which set UploadNeeded,
            // so the flag is cleared afterwards and a freshly loaded screen counts as unchanged.
            ResetContents();

            UploadNeeded = false;

        }

        /// <summary>
        /// Reloads every field from the stored keys and options, discarding anything typed but not
        /// uploaded.
        /// </summary>
        private void ResetContents()
        {
            TypingWarningLabel.Visibility = Visibility.Hidden;


            // Only a shortened form of the private key is shown: a key longer than 60 characters
            // shows its first 30 characters, " ... " and its last 15, so a 1,700-character key
            // appears as 50 characters. Shorter or empty keys show nothing.
            if (MainWindow.Keys.PrivateKey.Length > 60)
            {
                PrivateKeyTextBox.Text = MainWindow.Keys.PrivateKey.Substring(0, 30) + " ... "
                    + MainWindow.Keys.PrivateKey.Substring(MainWindow.Keys.PrivateKey.Length - 15, 15); ;
            }
            else
            {
                PrivateKeyTextBox.Text = "";
            }

            PublicKeyTextBox.Text = MainWindow.Keys.PublicKey;
            ClientGuidTextBox.Text = MainWindow.Keys.ClientGuid;

            NameTextBox.Text = MainWindow.Keys.TechName;
            FirstNameTextBox.Text = MainWindow.Keys.FirstName;
            LastNameTextBox.Text = MainWindow.Keys.LastName;
            EmailTextBox.Text = MainWindow.Keys.Email;
            PhoneTextBox.Text = MainWindow.Keys.Phone;

            SendDelayTextBox.Text = MainWindow.Options.GetOptionInt("SendDelay").ToString();

            // The typing delays are stored in InputSimulatorHelper's static fields, so loading
            // this screen also changes the delay used for simulated typing. A stored value of zero
            // or less, including a missing option, falls back to 50.
            InputSimulatorHelper.keyboard_delay = MainWindow.Options.GetOptionInt("KeyboardDelay");
            if (InputSimulatorHelper.keyboard_delay <= 0)
                InputSimulatorHelper.keyboard_delay = 50;

            InputSimulatorHelper.keyboard_tab_delay = MainWindow.Options.GetOptionInt("KeyboardTabDelay");
            if (InputSimulatorHelper.keyboard_tab_delay <= 0)
                InputSimulatorHelper.keyboard_tab_delay = 50;

            TypingDelayTextBox.Text = InputSimulatorHelper.keyboard_delay.ToString();
            TabDelayTextBox.Text = InputSimulatorHelper.keyboard_tab_delay.ToString();

            // A null host setting becomes "", and "" or "techdefined" (in any case) lets the tech
            // set their own idle lock. Any other value, for example "15", is shown as "15
            // (CompanyWide)" and the box is disabled.
            var lockMinutes = MainWindow.Options.GetOptionString("CentralHost.IdleLockMinutes") ?? "";
            if (lockMinutes?.ToLower() == "techdefined" || lockMinutes?.ToLower() == "")
            {
                IdleLockTextBox.Text = MainWindow.Options.GetOptionInt("IdleLockMinutes").ToString();
                IdleLockTextBox.IsEnabled = true;
            }
            else
            {
                IdleLockTextBox.Text = lockMinutes + " (CompanyWide)";
                IdleLockTextBox.IsEnabled=false;
            }

            CheckBoxDelayCountDown.IsChecked = MainWindow.StartCountDownOnFocusChange;

            CheckBoxMinimizeOnSend.IsChecked = MainWindow.MinimizeOnSend;

            HostNameTextBox.Text = MainWindow.Options.GetOptionString("CentralHostAddress");

            // The export button is hidden only when the host setting is "no"; a missing setting
            // leaves it visible.
            var exportKeysHost = MainWindow.Options.GetOptionString("CentralHost.AllowExportKeys");
            if (exportKeysHost?.ToLower() == "no")
            {
                ExportKeysButton.Visibility= Visibility.Hidden;
            }

        }

        private void DoneButton_Click(object sender, RoutedEventArgs e)
        {
            // With pending edits the user must confirm leaving. Confirming reloads the stored
            // values into the boxes before the screen is switched, so the unsaved text is not
            // kept.
            if (UploadNeeded)
            {
                var msg = "Changes will be lost. You should \"" + UploadInformationButton.Content?.ToString() + "\" before leaving this screen. Are you sure you want to leave this screen?";
                if (MessageBoxResult.No == MessageBox.Show(msg,
                    "Are you sure?",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning))
                {
                    return;
                }
                ResetContents();
            }

            MainWindow.ShowManagedPasswords();
        }

        private void GenerateNewKeysButton_Click(object sender, RoutedEventArgs e)
        {
            // The warning is shown only when a key is already displayed. A first-time setup with
            // empty boxes generates keys without asking.
            if (PrivateKeyTextBox.Text != "" || PublicKeyTextBox.Text != "")
            {
                var msg = "Generating new keys requires that a manager has put your account in \"Allow Key Change\" state, and will require new credentials to be generated for you everywhere. Has this been done and are you sure you want to do this?";

                if (MessageBoxResult.No == MessageBox.Show(msg,
                    "Are you sure?",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning))
                {
                    return;
                }
            }

            // A new 2048-bit key is added and saved at once, before any upload. Setting the key
            // boxes below runs their TextChanged handlers, so UploadNeeded becomes true and the
            // user is steered toward uploading the new public key.
            var newKeys = new Telreria.RSA();
            newKeys.CreateKey(2048);
            MainWindow.Keys.AddKey(newKeys, "Tech", "");

            MainWindow.Keys.Save(true);

            // This display uses a different cut from ResetContents: a key longer than 50
            // characters shows its first and last 40 characters, for 85 characters in all.
            if (MainWindow.Keys.PrivateKey.Length > 50)
            {
                PrivateKeyTextBox.Text = MainWindow.Keys.PrivateKey.Substring(0, 40) + " ... "
                    + MainWindow.Keys.PrivateKey.Substring(MainWindow.Keys.PrivateKey.Length - 40, 40); ;
            }
            else
            {
                PrivateKeyTextBox.Text = "";
            }
            PublicKeyTextBox.Text = MainWindow.Keys.PublicKey;
        }

        private void ExportKeysPlainButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ExportKeysButton_Click(object sender, RoutedEventArgs e)
        {
            // Export is refused while edits are pending, because the export writes the keys held
            // in MainWindow.Keys.
            if (UploadNeeded)
            {
                MessageBox.Show("There are unsaved changes. All changes must be saved or canceled before exporting.", "Unsaved changes", MessageBoxButton.OK, MessageBoxImage.Stop);
                return;
            }

            var saveFileDialog = new Microsoft.Win32.SaveFileDialog();

            saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            saveFileDialog.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*";
            // The filter index is 1-based, so 2 preselects "All files".
            saveFileDialog.FilterIndex = 2;
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.CheckPathExists = true;
            saveFileDialog.FileName = "TechClientExport.txt";

            var result = saveFileDialog.ShowDialog();

            if (result == true)
            {
                String file = saveFileDialog.FileName;

                // A null result means the user cancelled the password prompt. A password rejected
                // by KeyCheck is reported with the reason it returns, and nothing is written.
                var fileAuth = GetPassPhrase.QueryNonAuthPassword("Enter a password to protect the " + Environment.NewLine + "Exported Key File", "Key File password");
                if (fileAuth == null)
                {
                    return;
                }

                if (!Telreria.CryptoEngine.KeyCheck(fileAuth.Password,out string Bail))
                {
                    MessageBox.Show("Bad password: " + Bail);
                    return;
                }

                MainWindow.Keys.Export(file,fileAuth.Password);
            }
        }

        private void UploadInformationButton_Click(object sender, RoutedEventArgs e)
        {
            // The host address is stored before any validation, so it is kept even when a check
            // below rejects the upload.
            MainWindow.Options.SetOptionString("CentralHostAddress", HostNameTextBox.Text);

            if (!Telreria.ActiveDirectoryUtility.IsValidActiveDirectoryName(NameTextBox.Text))
            {
                MessageBox.Show("UserName can only contain digits, letters, and dots.",
                    "Bad UserName",
                    MessageBoxButton.OK, MessageBoxImage.Stop);
                return;
            }
            // All() is true for an empty string, so an empty first or last name passes these
            // checks; any space or punctuation fails them.
            if (!LastNameTextBox.Text.All(char.IsLetterOrDigit))
            {
                MessageBox.Show("LastName can't contain space or special characters.",
                    "Bad LastName",
                    MessageBoxButton.OK, MessageBoxImage.Stop);
                return;
            }
            if (!FirstNameTextBox.Text.All(char.IsLetterOrDigit))
            {
                MessageBox.Show("FirstName can't contain space or special characters.",
                    "Bad FirstName",
                    MessageBoxButton.OK, MessageBoxImage.Stop);
                return;
            }

            // The GUID goes to both the central host client and the keys, so later host calls use
            // the new value. These assignments change the in-memory keys even if Verify or the
            // upload below fails.
            MainWindow.CentralHost.ClientGuid = MainWindow.Keys.ClientGuid = ClientGuidTextBox.Text;
            MainWindow.Keys.TechName = NameTextBox.Text;
            MainWindow.Keys.LastName = LastNameTextBox.Text;
            MainWindow.Keys.FirstName = FirstNameTextBox.Text;
            MainWindow.Keys.Email = EmailTextBox.Text;
            MainWindow.Keys.Phone = PhoneTextBox.Text;

            if(!MainWindow.Keys.Verify())
            {
                return;
            }

            var r = MainWindow.CentralHost.tech.PostKeyInfo2(MainWindow.Keys.RSAWrapper, MainWindow.Keys.PublicKey, NameTextBox.Text, FirstNameTextBox.Text, LastNameTextBox.Text,EmailTextBox.Text,PhoneTextBox.Text);
            // Only a successful upload followed by a successful save clears UploadNeeded and
            // leaves the screen. If the save fails the user stays here and can retry, and the data
            // is already on the server.
            if (r.Success)
            {
                if (MainWindow.Keys.Save(true))
                {
                    MessageBox.Show("Information uploaded and save successfully. If new keys were created, or keys were changed, please wait 1 day for servers to generate new passwords.",
                        "Success",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    UploadNeeded = false;
                    MainWindow.ShowManagedPasswords();
                }
                else
                {
                    MessageBox.Show("Information was uploaded successfully, but could not be saved. Please fix the issue and try again",
                        "Error",
                        MessageBoxButton.OK, MessageBoxImage.Stop);
                }
            }
            else
            {
                // The central host's last recorded exception, when present, is reported in place
                // of the result's own message.
                if (MainWindow.CentralHost.HasLastException())
                {
                    MainWindow.CentralHost.GetLastException(out Exception ex, out DateTime occured, out string url);
                    MessageBox.Show("Unable to upload information because " + ex.ToString() 
                        + ". Nothing will be saved. Try to \"" + UploadInformationButton.Content?.ToString() + "\"" +
                        " again or exit and restart to reload old information.");
                }
                else
                {
                    MessageBox.Show("Unable to upload information because " +r.Message+ ". Nothing will be saved. Try to \"" + UploadInformationButton.Content?.ToString() + "\""
                        + " again or exit and restart to reload old information.");
                }
            }
        }
        /// <summary>
        /// Set by the TextChanged handlers of the identity and key boxes and cleared only after a
        /// loaded screen or a saved upload; it gates leaving the screen and exporting keys.
        /// </summary>
        bool UploadNeeded;
        private void PrivateKeyTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UploadNeeded = true;
        }

        private void PublicKeyTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UploadNeeded = true;
        }

        private void ClientGuidTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UploadNeeded = true;
        }

        private void NameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UploadNeeded = true;
        }

        /// <summary>
        /// Only a whole number above zero is stored. Text such as "abc", "0" or "-3" is ignored and
        /// the previous SendDelay stays in effect.
        /// </summary>
        private void SendDelayTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var text = SendDelayTextBox.Text;
            int val = 5;
            if (Int32.TryParse(text, out val))
            {
                if (val > 0)
                {
                    MainWindow.Options.SetOptionInt("SendDelay", val);
                }
            }
        }

        private void ChangePassPhraseButton_Click(object sender, RoutedEventArgs e)
        {
            // Changing the passphrase requires a successful authorization first; a cancelled popup
            // (null) or an unverified result ends the handler silently.
            var auth = GetPassPhrase.ShowAuthorizationPopup("Please authenticate in order to change your passphrase.", null);

            if (auth == null)
            {
                return;
            }

            if (auth.Verified == false)
            {
                return;
            }

            var window = new ChangePassPhrase();

            bool? result = window.ShowDialog();

            if (result == true)
            {
                // The new passphrase is set on the keys and saved immediately; cancelling the
                // dialog leaves the old one in place.
                MainWindow.Keys.PP = window.NewPassword;
                MainWindow.Keys.Save(true);
                MessageBox.Show("PassPhrase changed! Make sure to remember the new PassPhrase.");
            }
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // These checkboxes write to MainWindow directly, so the choice applies at once and is
            // not part of the upload.
            MainWindow.MinimizeOnSend = true;
        }

        private void CheckBox_UnChecked(object sender, RoutedEventArgs e)
        {
            MainWindow.MinimizeOnSend = false;
        }

        private void IdleLockTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any integer is stored, including zero or negatives. While the box shows a
            // company-wide value such as "15 (CompanyWide)", the text does not parse, so the local
            // option stays as it was.
            var text = IdleLockTextBox.Text;
            int val = 5;
            if (Int32.TryParse(text, out val))
            {
                MainWindow.Options.SetOptionInt("IdleLockMinutes", val);
            }
        }

        private void MapKeyboardButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new InputMapping();

            bool? result = window.ShowDialog();

            if (result==true)
            {
                // Custom mappings are saved only when the mapping dialog returns true.
                InputSimulatorHelper.SaveCustomKeyMapping();
            }

        }

        private void ResetKeyboardButton_Click(object sender, RoutedEventArgs e)
        {
            InputSimulatorHelper.ResetCustomKeyMappings();
        }

        private void TypingDelayTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Both delay boxes are read on each change. A value that parses is stored and applied
            // at once, including 0, which ResetContents would turn back into 50 on the next load.
            var typingDelayText = TypingDelayTextBox.Text;
            int typingDelay = 50;
            if (Int32.TryParse(typingDelayText, out typingDelay))
            {
                MainWindow.Options.SetOptionInt("KeyboardDelay", typingDelay);
                    InputSimulatorHelper.keyboard_delay = typingDelay;
            }

            var tabDelayText = TabDelayTextBox.Text;
            int tabDelay = 50;
            if (Int32.TryParse(tabDelayText, out tabDelay))
            {
                MainWindow.Options.SetOptionInt("KeyboardTabDelay", tabDelay);
                InputSimulatorHelper.keyboard_tab_delay = tabDelay;
            }
            // The warning compares the stored options, so a box holding unparseable text keeps its
            // last stored value. For example, typing 80 with the tab delay at 50 shows the
            // warning, and returning both to 50 hides it.
            if(MainWindow.Options.GetOptionInt("KeyboardDelay")!=50||
                MainWindow.Options.GetOptionInt("KeyboardTabDelay") !=50 )
            {
                TypingWarningLabel.Text = "Default: 50, other values can cause issues";
                TypingWarningLabel.Visibility = Visibility.Visible;
                    }
            else
            {
                TypingWarningLabel.Visibility = Visibility.Hidden;
            }
        }
        void CheckHostNameUpdate()
        {
            // A host address that differs from the stored option shows the restart notice.
            if (MainWindow.Options.GetOptionString("CentralHostAddress") != HostNameTextBox.Text)
            {
                RestartRequiredLabel.Visibility = Visibility.Visible;
            }
            else
            {
                RestartRequiredLabel.Visibility = Visibility.Hidden;
            }
        }
        private void HostNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            CheckHostNameUpdate();
        }

        private void ResetHostNameButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting the text first runs the TextChanged check against the old stored address,
            // and the later check still sees that old value. So the restart notice is shown
            // whenever the default differs from the previous address, and the default is then
            // stored at once, without an upload.
            HostNameTextBox.Text = "https://ch001.central.example/";
            CheckHostNameUpdate();
            MainWindow.Options.SetOptionString("CentralHostAddress", "https://ch001.central.example/" );
        }

        private void CheckBoxDelayStart_Checked(object sender, RoutedEventArgs e)
        {
            // Applied directly to MainWindow, like the minimize option, independent of the upload.
            MainWindow.StartCountDownOnFocusChange = true;
        }

        private void CheckBoxDelayStart_UnChecked(object sender, RoutedEventArgs e)
        {
            MainWindow.StartCountDownOnFocusChange = false;
        }
    }
}
