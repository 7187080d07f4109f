/*
 * A WPF dialog for entering a new account entry or editing an existing one, with every field held
 * in a dependency property. The account constructor copies an existing entry into those properties
 * and marks the dialog as editing; the parameterless constructor starts every field empty. OK
 * rebuilds EditedAccount from the properties, works out whether anything differs from
 * OriginalAccount, and closes the dialog with that answer. Other buttons suggest passwords, copy
 * the new or old password to the clipboard, or scan the screen for a TOTP QR code and take its
 * secret as the second factor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using TechClient.Unencrypted;
using Telreria;
using System.Windows.Forms;
using ZXing;

namespace TechClient
{
    /// <summary>
    /// Interaction logic for EditPassword.xaml
    /// </summary>
    public partial class EditPassword : Window
    {
        /// <summary>
        /// Defaults to false and only the account constructor sets it to true; OK uses it to decide
        /// whether to keep the original id and timestamp.
        /// </summary>
        public static readonly DependencyProperty IsEditingProperty =
            DependencyProperty.Register("IsEditing", typeof(bool), typeof(EditPassword), new PropertyMetadata(default(bool)));
        /// <summary>
        /// The string properties default to "" rather than null, so a new entry starts with empty
        /// fields.
        /// </summary>
        public static readonly DependencyProperty PasswordValueProperty =
            DependencyProperty.Register("PasswordValue", typeof(string), typeof(EditPassword), new PropertyMetadata(""));
        public static readonly DependencyProperty OldPasswordProperty =
            DependencyProperty.Register("OldPassword", typeof(string), typeof(EditPassword), new PropertyMetadata(""));
        public static readonly DependencyProperty SecondFactorValueProperty =
            DependencyProperty.Register("SecondFactorValue", typeof(string), typeof(EditPassword), new PropertyMetadata(""));
        public static readonly DependencyProperty EntryNameProperty =
            DependencyProperty.Register("EntryName", typeof(string), typeof(EditPassword), new PropertyMetadata(""));
        public static readonly DependencyProperty SiteValueProperty =
            DependencyProperty.Register("SiteValue", typeof(string), typeof(EditPassword), new PropertyMetadata(""));
        public static readonly DependencyProperty DescriptionValueProperty =
            DependencyProperty.Register("DescriptionValue", typeof(string), typeof(EditPassword), new PropertyMetadata(""));
        public static readonly DependencyProperty UserNameValueProperty =
            DependencyProperty.Register("UserNameValue", typeof(string), typeof(EditPassword), new PropertyMetadata(""));

        public bool IsEditing {
            get { return (bool)GetValue(IsEditingProperty); }
            set { SetValue(IsEditingProperty, value); }
        }
        public string PasswordValue {
            get { return (string)GetValue(PasswordValueProperty); }
            set { SetValue(PasswordValueProperty, value); }
        }
        public string OldPassword {
            get { return (string)GetValue(OldPasswordProperty); }
            set { SetValue(OldPasswordProperty, value); }
        }
        public string SecondFactorValue {
            get { return (string)GetValue(SecondFactorValueProperty); }
            set { SetValue(SecondFactorValueProperty, value); }
        }
        public string EntryName {
            get { return (string)GetValue(EntryNameProperty); }
            set { SetValue(EntryNameProperty, value); }
        }
        public string SiteValue {
            get { return (string)GetValue(SiteValueProperty); }
            set { SetValue(SiteValueProperty, value); }
        }
        public string DescriptionValue {
            get { return (string)GetValue(DescriptionValueProperty); }
            set { SetValue(DescriptionValueProperty, value); }
        }
        public string UserNameValue {
            get { return (string)GetValue(UserNameValueProperty); }
            set { SetValue(UserNameValueProperty, value); }
        }
        /// <summary>
        /// Stays null when the parameterless constructor is used, which is why OK reads it only
        /// when IsEditing is true.
        /// </summary>
        public UnencryptedTechAccount OriginalAccount { get; private set; }
        public UnencryptedTechAccount EditedAccount { get; private set; }

        public EditPassword(UnencryptedTechAccount utp)
        {
            IsEditing = true;
            // Keep reference to original values
            OriginalAccount = new UnencryptedTechAccount(utp);
            // Setting the DependencyProperty's to have a tracked copy of values in case window is aborted
            EntryName = utp.Name;
            SiteValue = utp.Site;
            DescriptionValue = utp.Description;
            UserNameValue = utp.UserName;
            OldPassword = utp.Password;
            PasswordValue = utp.Password;
            SecondFactorValue = utp.SecondFactor;
            // EditedAccount is built from OriginalAccount so it already holds the starting values
            // before the user presses OK, which replaces it.
            EditedAccount = new UnencryptedTechAccount(OriginalAccount);
            InitializeComponent();
            PasswordField.Focus();
        }
        public EditPassword()
        {
            InitializeComponent();
            EntryNameField.Focus();
        }

        private void OK(object sender, RoutedEventArgs e)
        {
            // If the password fields disagree, the method returns without setting DialogResult, so
            // the window stays open.
            if (!PasswordField.PasswordsMatch) return;

            // A new entry gets id 0 and the current time; an edited entry keeps its original id
            // and LastChanged until the change test below.
            EditedAccount = new UnencryptedTechAccount()
            {
                TechPasswordId = IsEditing ? OriginalAccount.TechPasswordId : 0,
                UserName = UserNameValue,
                Password = PasswordValue,
                SecondFactor = SecondFactorValue,
                Name = EntryName,
                Site = SiteValue,
                Description = DescriptionValue,
                LastChanged = IsEditing ? OriginalAccount.LastChanged : DateTime.Now
            };
            // For example, when editing and only Site differs, Changed is true, LastChanged
            // becomes now and DialogResult is true. When nothing differs, DialogResult is false,
            // the same result Cancel gives, and the original LastChanged is kept.
            EditedAccount.Changed = IsEditing
                ? EditedAccount.UserName != OriginalAccount?.UserName ||
                  EditedAccount.Password != OriginalAccount?.Password ||
                  EditedAccount.SecondFactor != OriginalAccount?.SecondFactor ||
                  EditedAccount.Name != OriginalAccount?.Name ||
                  EditedAccount.Site != OriginalAccount?.Site ||
                  EditedAccount.Description != OriginalAccount?.Description
                : true;
            if (EditedAccount.Changed)
                EditedAccount.LastChanged = DateTime.Now;

            // Setting DialogResult closes a window that was opened with ShowDialog.
            DialogResult = EditedAccount.Changed;
        }
        private void Cancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ButtonSuggest_Click(object sender, RoutedEventArgs e)
        {
            // Replaces the current password with a suggestion requested with length 16.
            PasswordValue = PasswordGenerator.SuggestRandomPassword(16);
        }
        private void ButtonPlus8_Click(object sender, RoutedEventArgs e)
        {
            // Appends a further suggestion requested with 8, extending the current password rather
            // than replacing it.
            PasswordValue += PasswordGenerator.SuggestRandomPassword(8);
        }
        /// <summary>
        /// Captures an mfa qr code shown on the screen.
        /// </summary>
        private void CaptureMFAQR(object sender, RoutedEventArgs e)
        {
            // The virtual screen spans all monitors, and Top or Left can be negative when a
            // monitor sits left of or above the primary one. CopyFromScreen therefore starts at
            // those coordinates and writes into the bitmap at 0,0.
            int screenHeight = SystemInformation.VirtualScreen.Height;
            int screenWidth = SystemInformation.VirtualScreen.Width;
            int screenTop = SystemInformation.VirtualScreen.Top;
            int screenLeft = SystemInformation.VirtualScreen.Left;

            using (Bitmap memoryImage = new Bitmap(screenWidth, screenHeight))
            {
                using (Graphics memoryGraphics = Graphics.FromImage(memoryImage))
                {
                    memoryGraphics.CopyFromScreen(screenLeft, screenTop, 0, 0, memoryImage.Size);
                }

                // ZXing.Net reads raw pixels: 32 bits a pixel are blue, green, red, alpha in memory.
                var data = memoryImage.LockBits(new Rectangle(0, 0, memoryImage.Width, memoryImage.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                // Stride is the byte length of one row, which can include padding, so the buffer
                // takes stride times height bytes.
                byte[] pixels = new byte[data.Stride * data.Height];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                // The bits are unlocked once copied, because the pixel buffer is now independent
                // of the bitmap.
                memoryImage.UnlockBits(data);
                var result = new BarcodeReaderGeneric().Decode(new RGBLuminanceSource(pixels, data.Width, data.Height, RGBLuminanceSource.BitmapFormat.BGRA32));

                // If no barcode is found on screen, the fields are left untouched.
                if (result == null) return;

                // Only otpauth TOTP URIs are handled; any other decoded text is ignored.
                if (result.Text.StartsWith("otpauth://totp/"))
                {
                    string text = result.Text.Substring("otpauth://totp/".Length);
                    string[] userPathAndQueryParams = text.Split('?');
                    string userPath = userPathAndQueryParams[0];
                    // A name the user has already typed is kept; the label from the QR code only
                    // fills an empty or whitespace-only name.
                    if (string.IsNullOrWhiteSpace(EntryName))
                    {
                        EntryName = userPath;
                    }
                    string[] queryParams = userPathAndQueryParams[1].Split('&');
                    // Each parameter is split at '=' into key and value; SecondFactorValue changes
                    // only when a secret key is present.
                    Dictionary<string, string> keyValuePair = queryParams.Select(str => str.Split('=')).ToDictionary(s => s[0], s => s[1]);
                    if (keyValuePair.ContainsKey("secret"))
                    {
                        SecondFactorValue = keyValuePair["secret"];
                    }
                }
            }
        }

        private void CopyPassword(object sender, RoutedEventArgs e)
        {
            // Places the current password on the system clipboard.
            System.Windows.Clipboard.SetDataObject(PasswordValue);
        }

        private void CopyOld(object sender, RoutedEventArgs e)
        {
            // OldPassword holds the password the entry had when the dialog opened; for a new entry
            // it is "".
            System.Windows.Clipboard.SetDataObject(OldPassword);
        }
    }
}
