/*
 * Edits and persists the tech's identity, keys and client options on the settings screen, reading
 * and writing the Keys and Options objects held by the application's MainWindow. ResetContents
 * copies stored values into the controls. Most option boxes save back to Options as soon as their
 * text parses, while the key, client guid and name boxes only set UploadNeeded. That flag blocks
 * export and warns on leaving until UploadInformationButton_Click validates the identity fields,
 * posts them with the public key to the central host and, on success, saves Keys locally and
 * clears it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;


namespace Telreria.TechClient
{
    /// <summary>
    /// Interaction logic for SettingsControl.xaml
    /// </summary>
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// Taken from Application.Current.MainWindow with an "as" cast, so it is null unless the
        /// main window is a MainWindow; the members below dereference it without a check.
        /// </summary>
        private readonly MainWindow MainWindow;
        /// <summary>
        /// True once a key, guid or name box has changed and the change has not yet been posted and
        /// saved; DoneButton_Click and ExportKeysButton_Click consult it.
        /// </summary>
        bool UploadNeeded;

		public bool showPlaintextExport { get; }

        public SettingsControl()
        {
			showPlaintextExport = false;
			MainWindow = (Application.Current.MainWindow as MainWindow);
            InitializeComponent();
            ResetContents();
            // Cleared after ResetContents because filling the text boxes raises their TextChanged
            // handlers, which set the flag even though nothing was edited.
            UploadNeeded = false;
        }

		//anything that needs to happen on load or when we navigate to the settings screen
        private void ResetContents()
        {

			TypingWarningLabel.Visibility = Visibility.Hidden;

			// Only a masked preview of the private key is shown. For a 1000-character key the box
			// holds characters 0–29, " ... ", then characters 985–999; a key of 60 characters or
			// fewer shows as empty.
			if (MainWindow.Keys.PrivateKey.Length > 60)
            {
                PrivateKeyTextBox.Text = MainWindow.Keys.PrivateKey.Substring(0, 30) + " ... " + MainWindow.Keys.PrivateKey.Substring(MainWindow.Keys.PrivateKey.Length - 15, 15);
            } else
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
            
            // ResetContents writes into several boxes whose TextChanged handlers save options, so
            // loading the screen can write those values straight back to the settings file.
            SendDelayTextBox.Text = MainWindow.Options.GetOptionInt("SendDelay").ToString();
            InputSimulatorHelper.keyboard_delay = MainWindow.Options.GetOptionInt("KeyboardDelay");
            // A stored delay of 0 or less is replaced by 50 ms in the helper and in the box, so a
            // typed 0 only lasts until the screen is reset.
            if (InputSimulatorHelper.keyboard_delay <= 0)
            {
                InputSimulatorHelper.keyboard_delay = 50;
            }
            InputSimulatorHelper.keyboard_tab_delay = MainWindow.Options.GetOptionInt("KeyboardTabDelay");
            if (InputSimulatorHelper.keyboard_tab_delay <= 0)
            {
                InputSimulatorHelper.keyboard_tab_delay = 50;
            }
            TypingDelayTextBox.Text = InputSimulatorHelper.keyboard_delay.ToString();
            TabDelayTextBox.Text = InputSimulatorHelper.keyboard_tab_delay.ToString();

            var idleMinutes = MainWindow.Options.GetOptionString("CentralHost.IdleLockMinutes") ?? "";
            // The comparison is case-insensitive through ToLower. A null option becomes "" via the
            // ?? above, so both an absent value and "TechDefined" let the tech set their own idle
            // lock.
            if (idleMinutes.ToLower() == "techdefined" || idleMinutes.ToLower() == "")
            {
                IdleLockTextBox.Text = MainWindow.Options.GetOptionInt("IdleLockMinutes").ToString();
                IdleLockTextBox.IsEnabled = true;
            }
            else
            {
                // For a company value such as "15" the box shows "15 (CompanyWide)" and is
                // disabled; the suffix also makes IdleLockTextBox_TextChanged fail its parse, so
                // the company value is never saved as the tech's own option.
                IdleLockTextBox.Text = idleMinutes + " (CompanyWide)";
                IdleLockTextBox.IsEnabled = false;
            }

            CheckBoxDelayCountDown.IsChecked = MainWindow.StartCountDownOnFocusChange;

            CheckBoxMinimizeOnSend.IsChecked = MainWindow.MinimizeOnSend;

            HostNameTextBox.Text = MainWindow.Options.GetOptionString("CentralHostAddress");
			
			//Allowing manager to prevent Techs from exporting keys if they want to
			string allowExportKeys = MainWindow.Options.GetOptionString("CentralHost.AllowExportKeys");
			// Only hides the button. Nothing here makes it visible again, so it stays hidden for
			// the life of this control once hidden.
			if (allowExportKeys != null && allowExportKeys.ToLower() == "no")
			{
				ExportKeysButton.Visibility = Visibility.Hidden;
			}
		}

        //These buttons onscreen can be used without having saved info to the central host
        #region EasyButtons
        private void DoneButton_Click(object sender, RoutedEventArgs e)
        {
            //if we haven't uploaded, give them a warning, if they dont care then actually revert back to the old contents
            if (UploadNeeded)
            {
                // The button's current caption is quoted in the prompt so the message matches the
                // UI. Answering No keeps the user on the screen with the edits intact.
                if (MessageBox.Show("Changes will be lost. You should \"" + UploadInformationButton.Content + "\" before leaving this screen. Are you sure you want to leave this screen?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                {
                    return;
                }
                else
                {
                    // Yes discards edits by reloading the stored values before navigating away.
                    ResetContents();
                }
            }
            
            MainWindow.ShowManagedPasswords();
        }

        private void GenerateNewKeysButton_Click(object sender, RoutedEventArgs e)
        {
            // Confirmation is asked only when a key is already shown; a first-time setup with both
            // boxes empty generates keys without prompting.
            if (PrivateKeyTextBox.Text != "" || PublicKeyTextBox.Text != "")
            {
                if (MessageBoxResult.No == MessageBox.Show("Generating new keys requires that a manager has put your account in \"Allow Key Change\" state, and will require new credentials to be generated for you everywhere. Has this been done and are you sure you want to do this?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Warning))
                {
                    return;
                }
            }

            var rsa = new RSA();
            rsa.CreateKey(2048); //creates keys, saves them to the variables in the class
            MainWindow.Keys.AddKey(rsa, "Tech", ""); //takes the keys from variables and puts them in the interface properties
            // The new keys are saved locally before any upload, so they replace the old ones on
            // disk even if the tech later leaves without uploading.
            MainWindow.Keys.Save(true); //saves the interface properties to the settings file
			if (MainWindow.Keys.PrivateKey.Length > 50)
            {
                // Uses a different preview from ResetContents: for a 100-character key it shows
                // characters 0–39, " ... ", then characters 60–99.
                PrivateKeyTextBox.Text = MainWindow.Keys.PrivateKey.Substring(0, 40) + " ... " + MainWindow.Keys.PrivateKey.Substring(MainWindow.Keys.PrivateKey.Length - 40, 40);
            }
            else
            {
                PrivateKeyTextBox.Text = "";
            }
            // Writing the key boxes raises their TextChanged handlers, which set UploadNeeded, so
            // freshly generated keys leave the screen flagged for upload.
            PublicKeyTextBox.Text = MainWindow.Keys.PublicKey; //set the text boxes to the new values.
        }

		private void ExportKeysPlainButton_Click(object sender, RoutedEventArgs e)
		{
		}

		private void ExportKeysButton_Click(object sender, RoutedEventArgs e)
        {
            // Export works from the saved Keys, so it is refused while edited fields have not been
            // uploaded and saved.
            if (UploadNeeded)
            {
                MessageBox.Show("There are unsaved changes. All changes must be saved or canceled before exporting.", "Unsaved changes", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // FilterIndex is 1-based, so 2 preselects "All files"; the dialog opens on the desktop
            // with a default file name.
            var dialog = new Microsoft.Win32.SaveFileDialog()
            {
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*",
                FilterIndex = 2,
                RestoreDirectory = true,
                CheckPathExists = true,
                FileName = "TechClientExport.txt"
            };
            if (dialog.ShowDialog() == true)
            {
                var PathOrigin = dialog.FileName;
                var keyfilePassword = GetPassPhrase.QueryNonAuthPassword("Enter a password to protect the " + Environment.NewLine + "Exported Key File", "Key File password");
                // A cancelled prompt (null) or a blank password ends the export silently, without
                // writing a file.
                if(keyfilePassword != null && !string.IsNullOrWhiteSpace(keyfilePassword.Password))
                {
                    string evaluationResult;
                    // KeyCheck fills evaluationResult with the reason a password is rejected,
                    // which is shown to the user before aborting.
                    if (!CryptoEngineAES256.KeyCheck(keyfilePassword.Password, out evaluationResult))
                    {
                        MessageBox.Show("Bad password: " + evaluationResult);
                        return;
                    }
                    MainWindow.Keys.Export(PathOrigin, keyfilePassword.Password);
				}
			}
		}

        private void UploadInformationButton_Click(object sender, RoutedEventArgs e)
        {
            //poke into options and just set CentralHost directly to be sure that it gets updated
            MainWindow.Options.SetOptionString("CentralHostAddress", HostNameTextBox.Text, true);

            //Then verify and save info in the current instantiation
            if(!ActiveDirectoryUtility.IsValidActiveDirectoryName(NameTextBox.Text))
            {
                MessageBox.Show("UserName can only contain digits, letters, and dots.", "Bad UserName", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // All returns true for an empty string, so an empty last or first name passes;
            // char.IsLetterOrDigit also accepts non-ASCII Unicode letters.
            if(!LastNameTextBox.Text.All(c => char.IsLetterOrDigit(c)))
            {
                MessageBox.Show("LastName can't contain space or special characters.", "Bad LastName", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if(!FirstNameTextBox.Text.All(c => char.IsLetterOrDigit(c)))
            {
                MessageBox.Show("FirstName can't contain space or special characters.", "Bad FirstName", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }


            // Fields are copied into Keys before Verify and the post. If either fails, the
            // in-memory Keys already hold the new values, but they have not been saved to disk.
            MainWindow.CentralHost.ClientGuid = MainWindow.Keys.ClientGuid = ClientGuidTextBox.Text;
            MainWindow.Keys.TechName = NameTextBox.Text;
            MainWindow.Keys.LastName = LastNameTextBox.Text;
            MainWindow.Keys.FirstName = FirstNameTextBox.Text;
            MainWindow.Keys.Email = EmailTextBox.Text;
            MainWindow.Keys.Phone = PhoneTextBox.Text;
            
            // Verify(true) returns false to abort; any message to the user is left to Verify.
            if (!MainWindow.Keys.Verify(true))
            {
                return;
            }

            var ret = MainWindow.CentralHost.tech.PostKeyInfo2(
                MainWindow.Keys.RSAWrapper,
                MainWindow.Keys.PublicKey,
                NameTextBox.Text,
                FirstNameTextBox.Text,
                LastNameTextBox.Text,
                EmailTextBox.Text,
                PhoneTextBox.Text
                );
            //if no exception happened in PostKeyInfo2 and there's no authorization error, then it will have used the key to get a new password from the server
            if (ret.Success)
            {
                //so save the keys to the settings file
                if (MainWindow.Keys.Save(true))
                {
                    MessageBox.Show("Information uploaded and save successfully. If new keys were created, or keys were changed, please wait 1 day for servers to generate new passwords.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    UploadNeeded = false;
                    MainWindow.ShowManagedPasswords();
                } else
                {
                    //don't change the upload needed flag because upload needed is still technically true
                    MessageBox.Show("Information was uploaded successfully, but could not be saved. Please fix the issue and try again", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            } else
            {
                // A recorded exception from the central host is preferred over ret.Message as the
                // explanation; the time and message from GetLastException are not used.
                if(MainWindow.CentralHost.HasLastException())
                {
                    MainWindow.CentralHost.GetLastException(out Exception ex, out DateTime time, out string message); //no where to save the time or message right now
                    MessageBox.Show("Unable to upload information because " + (ex?.ToString() ?? "Exception was null, no info available") + ". Nothing will be saved. Try to \"" + UploadInformationButton.Content + "\" again or exit and restart to reload old information.");
                } else
                {
                    MessageBox.Show("Unable to upload information because " + ret.Message + ". Nothing will be saved. Try to \"" + UploadInformationButton.Content + "\" again or exit and restart to reload old information.");
                }
                //dont change the upload needed flag because upload needed is still technically true
            }

        }

        #region UploadNeededInfo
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
        #endregion UploadNeededInfo

        private void SendDelayTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var delayString = SendDelayTextBox.Text;
            int delay;
            // Only positive whole numbers are saved; text such as "0", "-5" or "abc" leaves the
            // stored send delay unchanged.
            if (Int32.TryParse(delayString, out delay)) //if the parse succeeds then update it and save the settings file
            {
                if (delay > 0)
                { 
                    MainWindow.Options.SetOptionInt("SendDelay", delay, true);
                }
            }
        }

        private void ChangePassPhraseButton_Click(object sender, RoutedEventArgs e)
        {
            // A null result means the popup was dismissed; a non-null but unverified result also
            // aborts before the change dialog opens.
            var authres = GetPassPhrase.ShowAuthorizationPopup("Please authenticate in order to change your passphrase.", null);
            if (authres != null)
            {
                if (!authres.Verified)
                {
                    return;
                }
                var changePassPhrase = new ChangePassPhrase();
                // Every key file is re-written under the new passphrase at once; no upload is
                // involved.
                if (true == changePassPhrase.ShowDialog() && MainWindow.Keys.ChangePP(changePassPhrase.NewPassword ?? throw new Exception("Change Pass Phrase dialogue returned a null New Password."), true))
                {
                    // The null check with throw is only evaluated after the dialog returns true,
                    // because && stops at a false or cancelled result.
                    MessageBox.Show("PassPhrase changed! Make sure to remember the new PassPhrase.");
                }
            }
        }


        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Set directly on MainWindow at once, without touching UploadNeeded.
            MainWindow.MinimizeOnSend = true;
        }

        private void CheckBox_UnChecked(object sender, RoutedEventArgs e)
        {
            MainWindow.MinimizeOnSend = false;
        }

        private void IdleLockTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var delayString = IdleLockTextBox.Text;
            int delay;
            if (Int32.TryParse(delayString, out delay)) //if the parse succeeds then update it and save the settings file
            {
                // Unlike the send delay, any parsed integer is saved here, including 0 or negative
                // values.
                MainWindow.Options.SetOptionInt("IdleLockMinutes", delay, true);
            }
        }

        private void MapKeyboardButton_Click(object sender, RoutedEventArgs e)
        {
            var mappingDialog = new InputMapping();

            if (mappingDialog.ShowDialog() == true)
            {
                // The custom mapping is saved only when the mapping dialog is confirmed.
                InputSimulatorHelper.SaveCustomKeyMapping();
            }
        }

        private void ResetKeyboardButton_Click(object sender, RoutedEventArgs e)
        {
            InputSimulatorHelper.ResetCustomKeyMappings();
        }

        private void TypingDelayTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Both boxes are re-read on every change, so one handler keeps both delays in step
            // whichever box fired; a box whose text does not parse is skipped.
            var delayString = TypingDelayTextBox.Text;
            int delay;
            if (Int32.TryParse(delayString, out delay)) //if the parse succeeds then update it and save the settings file
            {
                MainWindow.Options.SetOptionInt("KeyboardDelay", delay, true);
                InputSimulatorHelper.keyboard_delay = delay;
            }

            var tabDelayString = TabDelayTextBox.Text;
            int tabDelay;
            if (Int32.TryParse(tabDelayString, out tabDelay))
            {
                MainWindow.Options.SetOptionInt("KeyboardTabDelay", tabDelay, true);
                InputSimulatorHelper.keyboard_tab_delay = tabDelay;
            }

            // The warning compares the stored options, not the typed text, with 50 ms. For
            // example, KeyboardDelay 80 with KeyboardTabDelay 50 shows the label.
            if (MainWindow.Options.GetOptionInt("KeyboardDelay") != 50 || MainWindow.Options.GetOptionInt("KeyboardTabDelay") != 50)
            {
                TypingWarningLabel.Text = "Default: 50, other values can cause issues";
                TypingWarningLabel.Visibility = Visibility.Visible;
            }
            else
            {

                TypingWarningLabel.Visibility = Visibility.Hidden;
            }
        }

        private void CheckHostNameUpdate()
        {
            // The label shows whenever the box differs from the stored address.
            // UploadInformationButton_Click stores the new address but does not re-run this check.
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
            // The text is set before the option is saved, so this explicit check compares against
            // the previously stored address and can show the restart label; saving the option
            // afterwards does not re-run the check.
            HostNameTextBox.Text = "https://ch001.centralhost.example/";
            CheckHostNameUpdate();
            MainWindow.Options.SetOptionString("CentralHostAddress", "https://ch001.centralhost.example/", true);
        }

        private void CheckBoxDelayStart_Checked(object sender, RoutedEventArgs e)
        {
            // Controls whether the countdown starts on a focus change; it is held on MainWindow
            // and applies immediately.
            MainWindow.StartCountDownOnFocusChange = true;
        }

        private void CheckBoxDelayStart_UnChecked(object sender, RoutedEventArgs e)
        {
            MainWindow.StartCountDownOnFocusChange = false;
        }
        #endregion EasyButtons
    }
}
