/*
 * Dialog for changing the TOTP secret of a managed account. It keeps an account built from the one
 * passed in and shows its current secret in the bound field. On OK it sets NewSecondFactor and a
 * true DialogResult only when the value changed and is either empty or valid Base32, while an
 * unchanged value closes the dialog with false. The secret can be typed or captured by scanning
 * the screen for a QR code, and the old or new value can be copied to the clipboard.
 */
using System.Windows;
using TechClient.Classes;
using TechClient.Unencrypted;
using static Telreria.Consts;

namespace TechClient
{
	/// <summary>
	/// Interaction logic for EditManagedTOTP.xaml
	/// </summary>
	public partial class EditManagedTOTP : Window
	{
		/// <summary>
		/// These are dependency properties so the XAML can bind to them, and NewSecondFactorValue
		/// holds the text being edited.
		/// </summary>
		public bool IsEditing
		{
			get { return (bool)GetValue(IsEditingProperty); }
			set { SetValue(IsEditingProperty, value); }
		}
		public string NewSecondFactorValue
		{
			get { return (string)GetValue(NewSecondFactorValueProperty); }
			set { SetValue(NewSecondFactorValueProperty, value); }
		}
		public string UserNameValue
		{
			get { return (string)GetValue(UserNameValueProperty); }
			set { SetValue(UserNameValueProperty, value); }
		}
		public static readonly DependencyProperty IsEditingProperty
			= DependencyProperty.Register("IsEditing", typeof(bool), typeof(EditManagedTOTP), new PropertyMetadata(false));
		public static readonly DependencyProperty NewSecondFactorValueProperty
			= DependencyProperty.Register("NewSecondFactorValue", typeof(string), typeof(EditManagedTOTP), new PropertyMetadata(""));
		public static readonly DependencyProperty UserNameValueProperty
			= DependencyProperty.Register("UserNameValue", typeof(string), typeof(EditManagedTOTP), new PropertyMetadata(""));

		/// <summary>
		/// Cleared at the start of each OK and set when validation fails.
		/// </summary>
		private string ErrorText
		{
			get { return (string)GetValue(ErrorTextProperty);  }
			set { SetValue(ErrorTextProperty, value); }
		}
		private static readonly DependencyProperty ErrorTextProperty
		  = DependencyProperty.Register("ErrorText", typeof(string), typeof(EditManagedTOTP), new PropertyMetadata(""));

		public UnencryptedManagedAccount OriginalAccount { get; private set; }
		/// <summary>
		/// Read by the caller after a true DialogResult, and it may be empty when the field was
		/// emptied.
		/// </summary>
		public string NewSecondFactor { get; private set; } = "";

		public EditManagedTOTP(UnencryptedManagedAccount utp)
		{
			IsEditing = true;
			OriginalAccount = new UnencryptedManagedAccount(utp);
			InitializeComponent();
			NewSecondFactorValue = OriginalAccount.SecondFactor;
			// TOTPField exists only after InitializeComponent has run.
			TOTPField.Focus();
		}

		private void OK(object sender, RoutedEventArgs e)
		{
			ErrorText = "";
			NewSecondFactor = "";
			// An unchanged value returns false even though the user pressed OK.
			if (NewSecondFactorValue == OriginalAccount.SecondFactor)
			{
				DialogResult = false;
				return;
			}
			// An empty value skips validation and is accepted as the new secret.
			if ((NewSecondFactorValue != "") && !QRGrabber.ValidateTOTPSecret(NewSecondFactorValue))
			{
				ErrorText = $"TOTP code must be a valid Base32 string and at least {TOTPByteLengthMin} bytes.";
				// The dialog stays open so the error text can be shown.
				return;
			}

			NewSecondFactor = NewSecondFactorValue;
			// Setting DialogResult closes a window that was shown with ShowDialog.
			DialogResult = true;
		}

		private void Cancel(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}

		private void ButtonSuggest_Click(object sender, RoutedEventArgs e)
		{
		}

		private void CopyPassword(object sender, RoutedEventArgs e)
		{
			Clipboard.SetDataObject(NewSecondFactorValue);
		}

		private void CopyOld(object sender, RoutedEventArgs e)
		{
			Clipboard.SetDataObject(OriginalAccount.SecondFactor);
		}

		private void CaptureMFAQR(object sender, RoutedEventArgs e)
		{
			var p = QRGrabber.Grab();
			// When no TOTP QR code is on screen, Secret is empty, so the field is cleared.
			NewSecondFactorValue = p.Secret;
		}
	}
}
