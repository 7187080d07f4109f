/*
 * Shows a window for viewing, editing or creating one shared vault credential, and returns the
 * result through DialogResult and EditedAccount. The constructor fills the bound fields from
 * OriginalAccount. The OK and Cancel handlers compare those fields against OriginalAccount to
 * decide whether anything changed. Edits are written into EditedAccount only when OK passes
 * validation. The copy handlers and the password-viewed handler each report a signed usage record
 * for the credential before or while exposing its secret. PreventClosing links Cancel to the
 * Closing handler so a declined cancel keeps the window open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telreria.TechClient;
using Telreria;
using TechClient.Unencrypted;

namespace TechClient
{
    public partial class EditVaultPassword : Window
    {
        public static readonly DependencyProperty IsEditingProperty =
            DependencyProperty.Register("IsEditing", typeof(bool), typeof(EditVaultPassword), new PropertyMetadata(false));
        public bool IsEditing
        {
            get { return (bool)GetValue(IsEditingProperty); }
            set { SetValue(IsEditingProperty, value); }
        }

        public static readonly DependencyProperty PasswordValueProperty =
            DependencyProperty.Register(nameof(PasswordValue), typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));
        public string PasswordValue
        {
            get { return (string)GetValue(PasswordValueProperty); }
            set {SetValue(PasswordValueProperty, value); }
        }

        public static readonly DependencyProperty OldPasswordProperty =
            DependencyProperty.Register(nameof(OldPassword), typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));
        public string OldPassword
        {
            get { return (string)GetValue(OldPasswordProperty); }
            set { SetValue(OldPasswordProperty, value); }
        }

        /// <summary>
        /// Kept in a static field so the callback delegate exists before SecondFactorValueProperty
        /// is registered on the next statement.
        /// </summary>
        static PropertyChangedCallback SecondFactorChangedCallback = new PropertyChangedCallback(SecondFactorPropertyChanged);

        public static readonly DependencyProperty SecondFactorValueProperty =
            DependencyProperty.Register(nameof(SecondFactorValue), typeof(string), typeof(EditVaultPassword), new PropertyMetadata("", SecondFactorChangedCallback));
        public string SecondFactorValue
        {
            get { return (string)GetValue(SecondFactorValueProperty); }
            set { SetValue(SecondFactorValueProperty, value); }
        }

        /// <summary>
        /// Forwards every change of SecondFactorValue to the instance so that EditedAccount and
        /// IsOTPCopyable follow the field, whether it changed through a binding, a QR capture or
        /// the constructor.
        /// </summary>
        private static void SecondFactorPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            EditVaultPassword editWindow = sender as EditVaultPassword;
            editWindow.SecondFactorChanged((string)args.NewValue, (string)args.OldValue);
        }

        public static readonly DependencyProperty EntryNameProperty =
            DependencyProperty.Register(nameof(EntryName), typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));
        public string EntryName
        {
            get { return (string)GetValue(EntryNameProperty); }
            set { SetValue(EntryNameProperty, value); }
        }

        public static readonly DependencyProperty SiteValueProperty =
            DependencyProperty.Register(nameof(SiteValue), typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));
        public string SiteValue
        {
            get { return (string)GetValue(SiteValueProperty); }
            set { SetValue(SiteValueProperty, value); }
        }

        public static readonly DependencyProperty DescriptionValueProperty =
            DependencyProperty.Register(nameof(DescriptionValue), typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));
        public string DescriptionValue
        {
            get { return (string)GetValue(DescriptionValueProperty); }
            set { SetValue(DescriptionValueProperty, value); }
        }

        public static readonly DependencyProperty UserNameValueProperty =
            DependencyProperty.Register(nameof(UserNameValue), typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));
        public string UserNameValue
        {
            get { return (string)GetValue(UserNameValueProperty); }
            set { SetValue(UserNameValueProperty, value); }
        }

        public static readonly DependencyProperty ErrorTextProperty =
            DependencyProperty.Register(nameof(ErrorText), typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));
        public string ErrorText
        {
            get { return (string)GetValue(ErrorTextProperty); }
            set { SetValue(ErrorTextProperty, value); }
        }

        public static readonly DependencyProperty IsOTPCopyableProperty =
            DependencyProperty.Register(nameof(IsOTPCopyable), typeof(bool), typeof(EditVaultPassword), new PropertyMetadata(false));
        public bool IsOTPCopyable
        {
            get { return (bool)GetValue(IsOTPCopyableProperty); }
            set { SetValue(IsOTPCopyableProperty, value); }
        }

        /// <summary>
        /// Filled only when creating a new entry, with just the vaults whose key can be decrypted;
        /// these are the choices for the vault selector that OK reads.
        /// </summary>
        public List<Telreria.Unencrypted.VaultData> Vaults { get; private set; }
        /// <summary>
        /// Paths of the account leafs, also filled only when creating a new entry; OK takes the
        /// chosen one as a string and may store null if none is picked.
        /// </summary>
        public List<string> Leafs { get; private set; }

        /// <summary>
        /// True only after the user declines to abandon changes in Cancel; the Closing handler
        /// reads it to cancel that close.
        /// </summary>
        bool PreventClosing = false;

        MainWindow MainWindow;

        /// <summary>
        /// Recomputed after each change to the second factor, so the OTP copy option follows the
        /// current value rather than the one stored on the server.
        /// </summary>
        void CheckOTPCopyable()
        {
            IsOTPCopyable = OTPAuth.ValidateOTPUri(EditedAccount?.SecondFactor);
        }

        public UnencryptedVaultPassword OriginalAccount { get; private set; }
        public UnencryptedVaultPassword EditedAccount { get; private set; }
        /// <summary>
        /// A credential that is not shared only registers the Loaded handler, which closes the
        /// window with DialogResult false as soon as it loads.
        /// </summary>
        public EditVaultPassword(UnencryptedVaultPassword originalAccount, bool isEditing = true)
        {
            if (!originalAccount.IsShared)
            {
                MainWindow.LogMessage($"{nameof(EditVaultPassword)}: Somehow managed to get into a forbidden state.", BasicLogger.LogLevels.Unspecified);
                Loaded += EditVaultPassword_Loaded;
                return;
            }
            Closing += EditVaultPassword_Closing;

            MainWindow = Application.Current.MainWindow as MainWindow;

            IsEditing = isEditing;

            OriginalAccount = new(originalAccount);

            if (!IsEditing)
            {
                MainWindow mw = Application.Current.MainWindow as MainWindow;
                Vaults = [.. mw.VaultsData.Where((vault) => vault.IsKeyDecryptable)];
                Leafs = [.. mw.AccountLeafsVault.Select((leaf) => leaf.Path)];
            }

            // EditedAccount must exist before SecondFactorValue is set below, because that set
            // raises SecondFactorChanged, which writes into EditedAccount.
            EditedAccount = new(OriginalAccount);

            EntryName = OriginalAccount.Name;
            SiteValue = OriginalAccount.Site;
            DescriptionValue = OriginalAccount.Description;
            // VaultPasswordId 0 marks a new entry (the parameterless constructor passes 0), so the
            // user name, password and second factor fields keep their empty defaults.
            if (OriginalAccount.VaultPasswordId != 0)
            {
                UserNameValue = OriginalAccount.UserName;
                OldPassword = OriginalAccount.Password;
                SecondFactorValue = OriginalAccount.SecondFactor;
            }

            CheckOTPCopyable();

            InitializeComponent();

            PasswordField.Focus();
        }

        private void EditVaultPassword_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = PreventClosing;
        }

        /// <summary>
        /// Opens the window in create mode with a blank shared credential, which makes the
        /// constructor load the vault and leaf choices.
        /// </summary>
        public EditVaultPassword() : this(new UnencryptedVaultPassword() { VaultPasswordId = 0, IsShared = true }, false) { }

        void SecondFactorChanged(string newValue, string oldValue)
        {
            EditedAccount.SecondFactor = SecondFactorValue;
            CheckOTPCopyable();
        }

        private void EditVaultPassword_Loaded(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Moving focus to the clicked button lets a text box whose binding updates on lost focus
        /// push its pending text before the checks below read the bound properties.
        /// </summary>
        void OK(object sender, RoutedEventArgs e)
        {
            (sender as Button)?.Focus();

            // With nothing changed the dialog ends like Cancel, with EditedAccount cleared, so the
            // caller saves nothing.
            if (!AccountDetailsChanged())
            {
                PreventClosing = false;
                EditedAccount = null;
                DialogResult = false;
                return;
            }

            // Returns without setting ErrorText and leaves the window open.
            if (!PasswordField.PasswordsMatch)
            {
                return;
            }

            // An empty second factor is accepted; any other value must validate as an OTP URI or
            // secret.
            if (SecondFactorValue != "" && !OTPAuth.ValidateOTPUri(SecondFactorValue))
            {
                ErrorText = "OTP uri or secret is invalid.";
                return;
            }

            // Only new entries take a vault and leaf here; an edited credential keeps the VaultId
            // and AccountLeaf it already had.
            if (!IsEditing)
            {
                int? vaultId = null;
                if (VaultSelected.SelectedItem is Telreria.Unencrypted.VaultData vault)
                {
                    vaultId = vault.Vault.VaultId;
                }
                if (vaultId == null)
                {
                    ErrorText = "Please select a vault for storing this credential.";
                    return;
                }

                EditedAccount.VaultId = vaultId.Value;
                EditedAccount.AccountLeaf = LeafSelected.SelectedValue as string;
            }
            EditedAccount.Name = EntryName;
            EditedAccount.Site = SiteValue;
            EditedAccount.Description = DescriptionValue;
            EditedAccount.LastChanged = DateTime.Now;
            EditedAccount.UserName = UserNameValue;
            // An empty password field means the password is kept; for example, changing only the
            // site leaves Password equal to OriginalAccount.Password.
            if (!string.IsNullOrEmpty(PasswordValue))
            {
                EditedAccount.Password = PasswordValue;
            }
            else
            {
                EditedAccount.Password = OriginalAccount.Password;
            }
            EditedAccount.SecondFactor = SecondFactorValue;

            PreventClosing = false;
            DialogResult = true;
        }

        /// <summary>
        /// Returns true at the first field that differs. Vault and leaf choices are not compared,
        /// so choosing only a vault counts as no change. An empty password field never counts as a
        /// change.
        /// </summary>
        bool AccountDetailsChanged()
        {
            if (OriginalAccount.UserName != UserNameValue)
            {
                return true;
            }
            if (!string.IsNullOrEmpty(PasswordValue) && OriginalAccount.Password != PasswordValue)
            {
                return true;
            }
            if (OriginalAccount.SecondFactor != SecondFactorValue)
            {
                return true;
            }
            if (OriginalAccount.Name != EntryName)
            {
                return true;
            }
            if (OriginalAccount.Site != SiteValue)
            {
                return true;
            }
            if (OriginalAccount.Description != DescriptionValue)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Asks for confirmation only when a field differs; answering No leaves DialogResult unset
        /// and sets PreventClosing.
        /// </summary>
        void Cancel(object sender, RoutedEventArgs e)
        {
            (sender as Button)?.Focus();

            if (AccountDetailsChanged())
            {
                if (MessageBox.Show("Abandon changes to this credential?", "Cancel Edits?", MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    PreventClosing = true;
                    return;
                }
            }
            PreventClosing = false;
            EditedAccount = null;
            DialogResult = false;
        }

        private void ButtonSuggest_Click(object sender, RoutedEventArgs e)
        {
            // Replaces whatever is in the password field with a new suggestion.
            PasswordValue = PasswordGenerator.SuggestRandomPassword(16);
        }

        private void ButtonPlus8_Click(object sender, RoutedEventArgs e)
        {
            // Appends to the current value instead of replacing it, so repeated clicks keep
            // lengthening the password.
            PasswordValue += PasswordGenerator.SuggestRandomPassword(8);
        }

        /// <summary>
        /// Reports the copy against the stored credential id, then copies the code that
        /// EditedAccount produces from its current second factor.
        /// </summary>
        void CopyOTP(object sender, RoutedEventArgs e)
        {
            MainWindow.CentralHost.tech.PostVaultPasswordUsageSigned(OriginalAccount.VaultPasswordId, Telreria.Consts.UsageType.CopyOTP, MainWindow.Keys.RSAWrapper);
            Clipboard.SetDataObject(EditedAccount?.OTPCode);
        }

        void CopyPassword(object sender, RoutedEventArgs e)
        {
            // Usage is reported only when the copied text equals the stored password; copying a
            // newly typed password posts nothing.
            if (PasswordValue == OldPassword)
            {
                MainWindow.CentralHost.tech.PostVaultPasswordUsageSigned(OriginalAccount.VaultPasswordId, Telreria.Consts.UsageType.CopyPass, MainWindow.Keys.RSAWrapper);
            }
            Clipboard.SetDataObject(PasswordValue);
        }

        void CopyOld(object sender, RoutedEventArgs e)
        {
            MainWindow.CentralHost.tech.PostVaultPasswordUsageSigned(OriginalAccount.VaultPasswordId, Telreria.Consts.UsageType.CopyPass, MainWindow.Keys.RSAWrapper);
            Clipboard.SetDataObject(OldPassword);
        }

        /// <summary>
        /// Setting the property raises SecondFactorChanged, which updates EditedAccount and
        /// IsOTPCopyable.
        /// </summary>
        private void CaptureMFAQR(object sender, RoutedEventArgs e)
        {
            SecondFactorValue = OTPAuth.GrabQR();
        }

        private void ShowablePassword_PasswordViewed(object sender, EventArgs e)
        {
            MainWindow.CentralHost.tech.PostVaultPasswordUsageSigned(OriginalAccount.VaultPasswordId, Telreria.Consts.UsageType.ViewPass, MainWindow.Keys.RSAWrapper);
        }
    }
}
