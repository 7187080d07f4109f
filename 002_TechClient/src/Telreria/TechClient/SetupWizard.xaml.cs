/*
 * Walks a new user through first-run setup one screen at a time, collecting a pass phrase, a
 * client GUID, a user name, first and last names, optional email and phone, and finally an RSA key
 * pair. The Step enum orders the screens. SetupScreen reconfigures the shared input controls for
 * the current step, and SaveScreenData validates that step's input and stores it in public fields,
 * which hold the results once DialogResult is true. Next advances only when validation passes,
 * while Previous saves without checking, and both skip the keyboard notice on a US layout.
 * Importing an exported key file fills the fields at once and marks the keys as imported, so no
 * new pair is generated.
 */
using Telreria;
using Telreria.TechClient;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using InputLanguage = System.Windows.Forms.InputLanguage;

namespace Telreria.TechClient;

public partial class SetupWizard : Window
{
	/// <summary>
	/// The values are consecutive from 1, so navigation moves with ++ and --. Going one past
	/// SaveKeys, to 11, marks the wizard as finished.
	/// </summary>
	private enum Step
	{
		PassPhrase = 1,
		PassPhraseConfirm = 2,
		ClientGUID = 3,
		UserName = 4,
		FirstName = 5,
		LastName = 6,
		Email = 7,
		Phone = 8,
		Keyboard = 9,
		SaveKeys = 10
	}

	private Step step = Step.PassPhrase;

	/// <summary>
	/// Receives the pass phrase for the usability check, and on import it holds the loaded key
	/// file.
	/// </summary>
	public KeysAES SetupKeys;

	public string PassPhrase = "";

	public string ConfirmPassPhrase = "";

	public string ClientGuid = "";

	public string UserName = "";

	public string FirstName = "";

	public string LastName = "";

	/// <summary>
	/// PrivateKey and PublicKey stay empty until an import or the SaveKeys step fills them.
	/// SaveKeys generates a pair only when either one is empty, so imported keys are kept.
	/// </summary>
	public string PrivateKey = "";

	public string PublicKey = "";

	public string Email = "";

	public string Phone = "";

	public string TechName = "";

	/// <summary>
	/// Only changes the wording of the final screen.
	/// </summary>
	public bool Imported;

	public SetupWizard()
	{
		// Self-hosted builds prefill ClientGuid, but the ClientGUID screen still shows it and
		// validates it.
		if (Consts.SelfHosted)
		{
			ClientGuid = Consts.SelfHostGuid.ToString();
		}
		SetupKeys = new KeysAES();
		InitializeComponent();
		SetupScreen();
	}

	/// <summary>
	/// Returns false and sets ErrorText when the current step's input is rejected. Each field is
	/// assigned before it is checked, so a rejected value is still kept and shown again on that
	/// screen. The Keyboard step has no case and always passes.
	/// </summary>
	private bool SaveScreenData()
	{
		switch (step)
		{
		case Step.PassPhrase:
			PassPhrase = PasswordBoxInput.Password;
			SetupKeys.PP = PassPhrase;
			// VerifyPPIsUsable may show its own messages; the error text adds the minimum length
			// from CryptoEngineAES256.
			if (!SetupKeys.VerifyPPIsUsable(ShowMessages: true))
			{
				ErrorText.Text = $"Bad PassPhrase. Try something else. (Minimum length: {CryptoEngineAES256.MinimumKeyLength})";
				return false;
			}
			break;
		case Step.PassPhraseConfirm:
			ConfirmPassPhrase = PasswordBoxInput.Password;
			// Compares with the value saved on the previous screen. Because Next from the first
			// screen always leads here, changing the first entry means confirming it again.
			if (PassPhrase != ConfirmPassPhrase)
			{
				ErrorText.Text = "PassPhrases do not match.";
				return false;
			}
			break;
		case Step.ClientGUID:
		{
			ClientGuid = TextBoxInput.Text.Trim();
			// Guid.TryParse accepts several layouts, for example with or without braces or dashes.
			// The parsed value is discarded and the trimmed text is kept as typed.
			if (!Guid.TryParse(ClientGuid, out var _))
			{
				ErrorText.Text = "ClientGuid does not appear to be in the correct format.";
				return false;
			}
			break;
		}
		case Step.UserName:
			UserName = TextBoxInput.Text.Trim();
			if (UserName == "")
			{
				ErrorText.Text = "UserName can't be blank.";
				return false;
			}
			if (!ActiveDirectoryUtility.IsValidActiveDirectoryName(UserName))
			{
				ErrorText.Text = "UserName can only contain digits, letters, and dots.";
				return false;
			}
			break;
		case Step.FirstName:
			FirstName = TextBoxInput.Text.Trim();
			if (FirstName == "")
			{
				ErrorText.Text = "FirstName can't be blank.";
				return false;
			}
			// char.IsLetterOrDigit accepts non-ASCII letters, so "José" passes, while "Mary-Ann"
			// fails on the dash.
			if (!FirstName.Trim().All(char.IsLetterOrDigit))
			{
				ErrorText.Text = "FirstName can only contain digits and letters.";
				return false;
			}
			break;
		case Step.LastName:
			LastName = TextBoxInput.Text.Trim();
			if (LastName == "")
			{
				ErrorText.Text = "LastName can't be blank.";
				return false;
			}
			if (!LastName.Trim().All(char.IsLetterOrDigit))
			{
				ErrorText.Text = "LastName can only contain digits and letters.";
				return false;
			}
			break;
		case Step.Email:
			Email = TextBoxInput.Text.Trim();
			if (Email == "")
			{
				// Email is optional: blank input returns early with Email set to "".
				return true;
			}
			// The only format rule is an @ that is neither first nor last, so "a@b" passes and
			// "@b" fails.
			if (!Email.Contains("@"))
			{
				ErrorText.Text = "Email must contain @.";
				return false;
			}
			if (Email.StartsWith("@") || Email.EndsWith("@"))
			{
				ErrorText.Text = "Email cannot start, or end, with @.";
				return false;
			}
			break;
		case Step.Phone:
			Phone = TextBoxInput.Text.Trim();
			// Phone is optional: blank input returns early with Phone set to "".
			if (Phone == "")
			{
				return true;
			}
			// Spaces and dashes are rejected, so "+441234567" passes and "+44 1234" fails.
			if (!Phone.All((char x) => char.IsDigit(x) || x == '+'))
			{
				ErrorText.Text = "Phone number can only contain digits or plus (+) .";
				return false;
			}
			break;
		case Step.SaveKeys:
			// Previous on this screen also runs this code, so a pair can be made before Finish;
			// once both keys are set, they are kept.
			if (PrivateKey == "" || PublicKey == "")
			{
				RSA rsa = new RSA();
				rsa.CreateKey(2048);
				PrivateKey = rsa.PrivateKey;
				PublicKey = rsa.PublicKey;
			}
			break;
		}
		return true;
	}

	/// <summary>
	/// Resets the Next caption and the error, then shows the password box, the text box or neither,
	/// refilled from the saved fields so moving back and forth keeps entries. Step 11, reached
	/// after Finish, matches no case and only gets the reset.
	/// </summary>
	private void SetupScreen()
	{
		ButtonNext.Content = "Next >>";
		ErrorText.Text = "";
		switch (step)
		{
		case Step.PassPhrase:
			WelcomeText.Visibility = Visibility.Visible;
			MessageText.Text = "Step 1 is to create a PassPhrase. This PassPhrase will be required anytime you start TechIDManager. You need to remember it.";
			InputNameText.Content = "New PassPhrase:";
			PasswordBoxInput.Password = PassPhrase;
			PasswordBoxInput.Visibility = Visibility.Visible;
			TextBoxInput.Visibility = Visibility.Hidden;
			ButtonImport.Visibility = Visibility.Hidden;
			ButtonPrevious.IsEnabled = false;
			ButtonNext.IsEnabled = true;
			PasswordBoxInput.Focus();
			break;
		case Step.PassPhraseConfirm:
			WelcomeText.Visibility = Visibility.Hidden;
			MessageText.Text = "Let's make sure you still remember the PassPhrase. Please re-enter the same PassPhrase.";
			InputNameText.Content = "Confirm PassPhrase:";
			PasswordBoxInput.Password = ConfirmPassPhrase;
			PasswordBoxInput.Visibility = Visibility.Visible;
			TextBoxInput.Visibility = Visibility.Hidden;
			ButtonImport.Visibility = Visibility.Hidden;
			ButtonPrevious.IsEnabled = true;
			ButtonNext.IsEnabled = true;
			PasswordBoxInput.Focus();
			break;
		case Step.ClientGUID:
			MessageText.Text = "Step 2 is to connect you to the right company. Your company was assigned a ClientGuid by Telreria Software. Please enter that below. Your manager should know what it is. It should look like XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX.";
			InputNameText.Content = "ClientGuid:";
			TextBoxInput.Text = ClientGuid;
			PasswordBoxInput.Visibility = Visibility.Hidden;
			TextBoxInput.Visibility = Visibility.Visible;
			ButtonImport.Visibility = Visibility.Visible;
			ButtonPrevious.IsEnabled = true;
			ButtonNext.IsEnabled = true;
			TextBoxInput.Focus();
			break;
		case Step.UserName:
			MessageText.Text = "Step 3 is to set your user name. This is a unique name to identify you within your company. Let's default it to your logon name, but you can change it now if you want. Once set, this it is how you will be identified forever, so pick well. We will get your first and last name next, and we already know your company name, so your user name doesn't have to include those.";
			InputNameText.Content = "User Name:";
			// The logon name is used only while UserName is empty, so an edited or imported name
			// is kept.
			if (UserName == "")
			{
				UserName = Environment.UserName;
			}
			TextBoxInput.Text = UserName;
			PasswordBoxInput.Visibility = Visibility.Hidden;
			TextBoxInput.Visibility = Visibility.Visible;
			ButtonPrevious.IsEnabled = true;
			ButtonNext.IsEnabled = true;
			TextBoxInput.Focus();
			break;
		case Step.FirstName:
			MessageText.Text = "Step 4 is to get some additional naming information. What is your first name?";
			InputNameText.Content = "First Name:";
			TextBoxInput.Text = FirstName;
			PasswordBoxInput.Visibility = Visibility.Hidden;
			TextBoxInput.Visibility = Visibility.Visible;
			ButtonPrevious.IsEnabled = true;
			ButtonNext.IsEnabled = true;
			TextBoxInput.Focus();
			break;
		case Step.LastName:
			MessageText.Text = "Step 5 is to get some additional naming information. What is your last name?";
			InputNameText.Content = "Last Name:";
			TextBoxInput.Text = LastName;
			PasswordBoxInput.Visibility = Visibility.Hidden;
			TextBoxInput.Visibility = Visibility.Visible;
			ButtonPrevious.IsEnabled = true;
			ButtonNext.IsEnabled = true;
			TextBoxInput.Focus();
			break;
		case Step.Email:
			MessageText.Text = "Step 6 is to get some contact information. What is your email (optional)?";
			InputNameText.Content = "Email:";
			TextBoxInput.Text = Email;
			PasswordBoxInput.Visibility = Visibility.Hidden;
			TextBoxInput.Visibility = Visibility.Visible;
			ButtonPrevious.IsEnabled = true;
			ButtonNext.IsEnabled = true;
			TextBoxInput.Focus();
			break;
		case Step.Phone:
			MessageText.Text = "Step 7 is to get some more contact information. What is your phone number (optional)?";
			InputNameText.Content = "Phone Number:";
			TextBoxInput.Text = Phone;
			PasswordBoxInput.Visibility = Visibility.Hidden;
			TextBoxInput.Visibility = Visibility.Visible;
			ButtonPrevious.IsEnabled = true;
			ButtonNext.IsEnabled = true;
			TextBoxInput.Focus();
			break;
		case Step.Keyboard:
		{
			InputLanguage currentInputLanguage = InputLanguage.CurrentInputLanguage;
			// If no input language is found, the null-conditional leaves empty quotes in the text.
			MessageText.Text = "Step 8: You appear to be using a \"" + currentInputLanguage?.LayoutName + "\" keyboard. TechIDManager defaults to a US keyboard.To get the \"Send Both\" or other \"Send...\" buttons to work correctly, you need to go to the Settings tab and click \"Map Keyboard\" button.";
			InputNameText.Content = "";
			PasswordBoxInput.Visibility = Visibility.Hidden;
			TextBoxInput.Visibility = Visibility.Hidden;
			ButtonPrevious.IsEnabled = true;
			ButtonNext.IsEnabled = true;
			ButtonNext.Focus();
			break;
		}
		case Step.SaveKeys:
			MessageText.Text = "The last step is to setup the encryption. A pair of Encryption Keys were " + (Imported ? "imported. Good job keeping them somewhere safe." : "just made. You should go to the Settings page and export these to a safe location. If you lose these, then all your credentials will be lost. Seriously, export them somewhere safe.");
			InputNameText.Content = "";
			PasswordBoxInput.Visibility = Visibility.Hidden;
			TextBoxInput.Visibility = Visibility.Hidden;
			ButtonPrevious.IsEnabled = true;
			ButtonNext.IsEnabled = true;
			ButtonNext.Content = "Finish";
			ButtonNext.Focus();
			break;
		}
	}

	/// <summary>
	/// The result is ignored, so the typed value is stored even if invalid and going back is never
	/// blocked. Previous is disabled on the first screen, which keeps step from dropping below
	/// PassPhrase.
	/// </summary>
	private void ButtonPrevious_Click(object sender, RoutedEventArgs e)
	{
		_ = SaveScreenData();
		step--;
		// Only a layout named exactly "US" skips the keyboard notice; any other layout name shows
		// it.
		if (step == Step.Keyboard && InputLanguage.CurrentInputLanguage?.LayoutName == "US")
		{
			step--;
		}
		SetupScreen();
	}

	/// <summary>
	/// On the SaveKeys screen, validation passes and step becomes 11. SetupScreen then matches
	/// nothing, and the check below sets DialogResult true, which closes a window shown with
	/// ShowDialog.
	/// </summary>
	private void ButtonNext_Click(object sender, RoutedEventArgs e)
	{
		if (SaveScreenData())
		{
			step++;
			if (step == Step.Keyboard && InputLanguage.CurrentInputLanguage?.LayoutName == "US")
			{
				step++;
			}
			SetupScreen();
		}
		// This also runs when validation fails, but then step has not moved past SaveKeys.
		if (step > Step.SaveKeys)
		{
			base.DialogResult = true;
		}
	}

	private void ButtonCancel_Click(object sender, RoutedEventArgs e)
	{
		// Setting DialogResult closes a window shown with ShowDialog.
		base.DialogResult = false;
	}

	/// <summary>
	/// Asks for a file and then its password. The password is checked with CryptoEngine.KeyCheck
	/// before the import is tried. On success every field except PassPhrase is copied, UserName and
	/// TechName both take SetupKeys.TechName, and the current screen is redrawn without changing
	/// step.
	/// </summary>
	private void ButtonImport_Click(object sender, RoutedEventArgs e)
	{
		Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
		{
			InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
			Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*",
			FilterIndex = 2,
			RestoreDirectory = true,
			CheckFileExists = true,
			FileName = "TechClientExport.txt"
		};
		// ShowDialog returns a nullable bool, and closing or cancelling the dialog gives false.
		if (!openFileDialog.ShowDialog().Value)
		{
			return;
		}
		string fileName = openFileDialog.FileName;
		AuthResult authResult = GetPassPhrase.QueryNonAuthPassword("Enter password for the" + Environment.NewLine + "Exported Key File.", "Key File password");
		// Null means the password prompt was cancelled.
		if (authResult == null)
		{
			return;
		}
		if (!CryptoEngine.KeyCheck(authResult.Password, out var result, CryptoEngine.CryptoAlg.Default))
		{
			MessageBox.Show("Bad password: " + result);
		}
		else if (SetupKeys.Import(fileName, authResult.Password, allowOldHash: true))
		{
			ClientGuid = SetupKeys.ClientGuid;
			UserName = SetupKeys.TechName;
			FirstName = SetupKeys.FirstName;
			LastName = SetupKeys.LastName;
			PrivateKey = SetupKeys.PrivateKey;
			PublicKey = SetupKeys.PublicKey;
			Email = SetupKeys.Email;
			Phone = SetupKeys.Phone;
			TechName = SetupKeys.TechName;
			Imported = true;
			SetupScreen();
		}
		else
		{
			MessageBox.Show("Import failed");
		}
	}
}
