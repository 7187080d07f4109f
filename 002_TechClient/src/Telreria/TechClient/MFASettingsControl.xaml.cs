/*
 * Lets the user turn time-based one-time-password sign-in on or off for this client, and shows a
 * QR code to enroll an authenticator app. The dependency properties mirror the stored key state:
 * RefreshOnLoad copies TOTPSecret, TOTPRemovalCode and TOTPRequired from MainWindow.Keys. Enable
 * generates a secret and QR code. Confirm checks a code from the app before saving that secret
 * with a fresh removal code, and Disable removes it. Each button handler leaves at most one of
 * ShowEnable, ShowDisable and ShowCode true. Afterwards Confirm and Disable call
 * MainWindow.IsMFAForced so the main window can react to the new state.
 */
using Telreria;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;

using OtpNet; // Import OtpNet library for TOTP
using QRCoder; // Import QRCoder library for QR code generation

namespace Telreria.TechClient
{
    public partial class MFASettingsControl : UserControl
    {
        /// <summary>
        /// One generator is reused for every Enable click; the QR data and image made from it on
        /// each click are disposed inside the handler.
        /// </summary>
        private readonly QRCodeGenerator qrGenerator = new QRCodeGenerator();
        /// <summary>
        /// Looks up the application's main window on every access. The `as` cast yields null if
        /// that window is not a MainWindow, and every method here dereferences the result.
        /// </summary>
        public MainWindow MainWindow
        {
            get { return Application.Current.MainWindow as MainWindow; }
        }

        // Define DependencyProperties
        public static readonly DependencyProperty ShowEnableProperty = DependencyProperty.Register(nameof(ShowEnable), typeof(bool), typeof(MFASettingsControl), new PropertyMetadata(true));
        /// <summary>
        /// Set to the opposite of TOTPRequired by RefreshOnLoad, so it is true while this client
        /// has no TOTP requirement.
        /// </summary>
        public bool ShowEnable
        {
            get { return (bool)GetValue(ShowEnableProperty); }
            set { SetValue(ShowEnableProperty, value); }
        }

        public static readonly DependencyProperty ShowDisableProperty = DependencyProperty.Register(nameof(ShowDisable), typeof(bool), typeof(MFASettingsControl), new PropertyMetadata(false));
        public bool ShowDisable
        {
            get { return (bool)GetValue(ShowDisableProperty); }
            set { SetValue(ShowDisableProperty, value); }
        }

        /// <summary>
        /// True only from an Enable click until a successful Confirm or a Disable; RefreshOnLoad
        /// never changes it.
        /// </summary>
        public static readonly DependencyProperty ShowCodeProperty = DependencyProperty.Register(nameof(ShowCode), typeof(bool), typeof(MFASettingsControl), new PropertyMetadata(false));
        public bool ShowCode
        {
            get { return (bool)GetValue(ShowCodeProperty); }
            set { SetValue(ShowCodeProperty, value); }
        }

        public static readonly DependencyProperty TOTPRequiredProperty = DependencyProperty.Register(nameof(TOTPRequired), typeof(bool), typeof(MFASettingsControl), new PropertyMetadata(false));
        public bool TOTPRequired
        {
            get { return (bool)GetValue(TOTPRequiredProperty); }
            set { SetValue(TOTPRequiredProperty, value); }
        }

        /// <summary>
        /// Base32 text of the shared secret. Confirm decodes it back to bytes, so it must hold a
        /// value Enable produced or one loaded from Keys.
        /// </summary>
        public static readonly DependencyProperty TOTPSecretProperty = DependencyProperty.Register(nameof(TOTPSecret), typeof(string), typeof(MFASettingsControl), new PropertyMetadata(""));
        public string TOTPSecret
        {
            get { return (string)GetValue(TOTPSecretProperty); }
            set { SetValue(TOTPSecretProperty, value); }
        }

        public static readonly DependencyProperty TOTPRemovalCodeProperty = DependencyProperty.Register(nameof(TOTPRemovalCode), typeof(string), typeof(MFASettingsControl), new PropertyMetadata(""));
        public string TOTPRemovalCode
        {
            get { return (string)GetValue(TOTPRemovalCodeProperty); }
            set { SetValue(TOTPRemovalCodeProperty, value); }
        }

        /// <summary>
        /// The lowercase default matches the text the fallback branch of RefreshOnLoad sets.
        /// </summary>
        public static readonly DependencyProperty MFAForceTextProperty = DependencyProperty.Register(nameof(MFAForceText), typeof(string), typeof(MFASettingsControl), new PropertyMetadata("suggests"));
        public string MFAForceText
        {
            get { return (string)GetValue(MFAForceTextProperty); }
            set { SetValue(MFAForceTextProperty, value); }
        }

        public static readonly DependencyProperty MFAForceBrushProperty = DependencyProperty.Register(nameof(MFAForceBrush), typeof(Brush), typeof(MFASettingsControl), new PropertyMetadata(Brushes.Gray));
        public Brush MFAForceBrush
        {
            get { return (Brush)GetValue(MFAForceBrushProperty); }
            set { SetValue(MFAForceBrushProperty, value); }
        }

        /// <summary>
        /// RefreshOnLoad runs before InitializeComponent, so it only sets dependency properties and
        /// touches no named element. The Loaded handler repeats it each time the control is shown.
        /// </summary>
        public MFASettingsControl()
        {
            RefreshOnLoad();
            this.InitializeComponent();
        }

        private void RefreshOnLoad()
        {
            TOTPSecret = MainWindow.Keys.TOTPSecret;
            TOTPRemovalCode = MainWindow.Keys.TOTPRemovalCode;
            TOTPRequired = MainWindow.Keys.TOTPRequired;
            ShowEnable = !TOTPRequired;
            ShowDisable = TOTPRequired;

            // "force" and "suggest" both give red text and differ only in wording. Any other
            // option value falls back to lowercase text in the theme's default foreground, and the
            // brush is null if that resource is missing or not a SolidColorBrush.
            if (this.MainWindow.Options.IsOptionEqual("CentralHost.ForceMFA", "force"))
            {
                MFAForceText = "REQUIRES";
                MFAForceBrush = Brushes.Red;
            }
            else if (this.MainWindow.Options.IsOptionEqual("CentralHost.ForceMFA", "suggest"))
            {
                MFAForceText = "SUGGESTS";
                MFAForceBrush = Brushes.Red;
            }
            else
            {
                MFAForceText = "suggests";
                MFAForceBrush = Application.Current.TryFindResource("MainContentControl.Default.Foreground") as SolidColorBrush;
            }
        }
        private void Button_Click_Enable(object sender, RoutedEventArgs e)
        {
            // A stored secret of "" or "none" counts as no MFA; any other value blocks a new
            // enrollment until Disable clears it.
            if (MainWindow.Keys.TOTPSecret != "" && MainWindow.Keys.TOTPSecret != "none")
            {
                MessageBox.Show("MFA already enabled for this instance");
                return;
            }
            ShowEnable = false;
            ShowDisable = false;
            ShowCode = true;

            // Secret length comes from Consts.OTPByteLengthDefault. Base32 text is the form the
            // otpauth URI carries.
            TOTPSecret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(Consts.OTPByteLengthDefault));

            // The account label is this machine's name. Machine name and issuer are URI-escaped,
            // while the Base32 secret holds only letters and digits and goes in as is.
            string qrCodeText = "otpauth://totp/" +
                Uri.EscapeDataString(Environment.MachineName) +
                "?secret=" + TOTPSecret +
                "&issuer=" + Uri.EscapeDataString("TechIDManager");

            using (QRCoder.QRCodeData qrCodeData = qrGenerator.CreateQrCode(qrCodeText, QRCodeGenerator.ECCLevel.Q))
            using (QRCoder.QRCode qrCode = new QRCoder.QRCode(qrCodeData))
            {
                // Get the bitmap
                using Bitmap qrBitmap = qrCode.GetGraphic(20); // 20 pixels per module
                                                         // Convert to BitmapSource for WPF Image
                                                         // Save Bitmap to memory stream
                using (var ms = new MemoryStream())
                {
                    // WPF's Image can't show a System.Drawing bitmap, so it is written to a stream
                    // as BMP and read back into a BitmapImage. Position is reset to 0 so decoding
                    // starts at the beginning. OnLoad decodes during EndInit, which lets the
                    // stream be disposed when the using block ends.
                    qrBitmap.Save(ms, ImageFormat.Bmp);
                    ms.Position = 0;
                    var bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = ms;
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();
                    QrCode.Source = bitmapImage;
                }
            }
            // The tooltip exposes the full URI, secret included.
            QrCode.ToolTip = qrCodeText;

        }

        /// <summary>
        /// Clears the stored TOTP through Keys and returns the panels to the enable stage.
        /// TOTPSecret itself is left unchanged here; the next Enable click checks Keys, not this
        /// property.
        /// </summary>
        private void Button_Click_Disable(object sender, RoutedEventArgs e)
        {
            MainWindow.Keys.RemoveTOTP();
            TOTPRemovalCode = "";
            TOTPRequired = false;
            ShowCode = false;
            ShowEnable = true;
            ShowDisable = false;

            MessageBox.Show("OTP Disabled for this instance of TechIDManager.");
            // isReturningFromSetup is false on this path and true on the Confirm path.
            MainWindow.IsMFAForced(false, isReturningFromSetup: false);
        }

        private void Button_Click_Confirm(object sender, RoutedEventArgs e)
        {
            {
                // With previous: 1 and future: 1, a code from the current time step or from one
                // step on either side is accepted, so a small clock difference between this
                // computer and the device still matches.
                var totp = new Totp(OtpNet.Base32Encoding.ToBytes(TOTPSecret));
                long matchedTimeStepTime;
                var verificationWindow = new VerificationWindow(previous: 1, future: 1);
                if (totp.VerifyTotp(ConfirmTextBox.Text, out matchedTimeStepTime, verificationWindow))
                {
                    // The removal code is 12 characters of lowercase letters and digits (upper
                    // case is off), and it is lowercased again afterwards. The message below tells
                    // the user to enter it in place of an MFA code to remove MFA.
                    Telreria.PasswordGenerator generator = new Telreria.PasswordGenerator(new RESTData.PasswordCriteria()
                    {
                        Length = 12,
                        IncludeDashes = false,
                        IncludeLowerCase = true,
                        IncludeNumbers = true,
                        IncludeSimilarCharacters = false,
                        IncludeSymbols = false,
                        IncludeUpperCase = false
                    });
                    TOTPRemovalCode = generator.CreatePassword().ToLower();

                    // TOTPRequired is set before saving. SavePP's result only gates the
                    // central-host call, so the panels switch and the message shows whatever
                    // SavePP returns.
                    TOTPRequired = true;
                    if (MainWindow.Keys.SavePP(true, TOTPSecret, TOTPRemovalCode))
                    {
                        // The new code uses up a manager's approved reset, so the next login asks
                        // for it. A host that can't be reached keeps the approval.
                        try
                        {
                            MainWindow.CentralHost.tech.PostMFASet(MainWindow.Keys.RSAWrapper);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    ShowCode = false;
                    ShowEnable = false;
                    ShowDisable = true;
                    MessageBox.Show("OTP Enabled for this instance of TechIDManager. The authentication code will be required ANY time you start or need to unlock TechClient." + Environment.NewLine + TOTPRemovalCode + " is the removal code to disable MFA on this instance of TechClient. You should write it down somewhere safe. Enter " + TOTPRemovalCode + " as the MFA code to remove MFA.");
                }
                else
                {
                    MessageBox.Show("WRONG!!! MFA NOT ENABLED!" + Environment.NewLine + Environment.NewLine + "Check the times on this computer and the MFA device.");
                }

                // Runs after both a matching and a rejected code.
                MainWindow.IsMFAForced(false, isReturningFromSetup: true);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshOnLoad();
        }
    }
}
