/*
 * A WPF dialog for viewing, editing or creating one shared credential. The constructor builds
 * OriginalAccount from the caller's entry and EditedAccount from OriginalAccount, then seeds the
 * bound dependency properties from OriginalAccount; in create mode it also loads the vault and
 * leaf pickers. Edits live in the dependency properties, and the second-factor callback keeps the
 * OTP copy flags current. OK validates the fields and writes them into EditedAccount before
 * returning true, while Cancel and the "nothing changed" path swap in an empty EditedAccount and
 * return false. PreventClosing, set by Cancel, is read by the Closing handler to veto closing the
 * window.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Linq;

using Telreria.Unencrypted;

using static Telreria.Consts;


namespace Telreria.TechClient
{

/// <summary>
/// Interaction logic for editvaultpassword.xaml
/// </summary>
public partial class EditVaultPassword : Window
{

    /// <summary>
    /// True when an existing entry is being changed; false means creation, where OK also demands a
    /// vault choice and records the leaf.
    /// </summary>
    public static readonly DependencyProperty IsEditingProperty =
        DependencyProperty.Register("IsEditing", typeof(bool), typeof(EditVaultPassword), new PropertyMetadata(false));

    public bool IsEditing
    {
        get { return (bool)GetValue(IsEditingProperty); }
        set { SetValue(IsEditingProperty, value); }
    }

    /// <summary>
    /// The new-password field; an empty value means "keep the stored password" both in OK and in
    /// AccountDetailsChanged.
    /// </summary>
    public static readonly DependencyProperty PasswordValueProperty =
        DependencyProperty.Register("PasswordValue", typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));

    public string PasswordValue
    {
        get { return (string)GetValue(PasswordValueProperty); }
        set { SetValue(PasswordValueProperty, value); }
    }

    /// <summary>
    /// The stored password, compared against PasswordValue to decide whether a copy counts as a
    /// usage.
    /// </summary>
    public static readonly DependencyProperty OldPasswordProperty =
        DependencyProperty.Register("OldPassword", typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));

    public string OldPassword
    {
        get { return (string)GetValue(OldPasswordProperty); }
        set { SetValue(OldPasswordProperty, value); }
    }


    /// <summary>
    /// Static initializers run in textual order, so this must stay above SecondFactorValueProperty
    /// or Register would receive a null callback.
    /// </summary>
    private static PropertyChangedCallback SecondFactorChangedCallback = new PropertyChangedCallback(SecondFactorPropertyChanged);

    public static readonly DependencyProperty SecondFactorValueProperty =
        DependencyProperty.Register("SecondFactorValue", typeof(string), typeof(EditVaultPassword), new PropertyMetadata("", SecondFactorChangedCallback));

    /// <summary>
    /// Routes the static property change to the owning instance; any other sender type is ignored
    /// by the null-conditional call.
    /// </summary>
    private static void SecondFactorPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        (sender as EditVaultPassword)?.SecondFactorChanged((string)args.NewValue, (string)args.OldValue);
    }

    public string SecondFactorValue
    {
        get { return (string)GetValue(SecondFactorValueProperty); }
        set { SetValue(SecondFactorValueProperty, value); }
    }

    public static readonly DependencyProperty EntryNameProperty =
        DependencyProperty.Register("EntryName", typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));

    public string EntryName
    {
        get { return (string)GetValue(EntryNameProperty); }
        set { SetValue(EntryNameProperty, value); }
    }

    public static readonly DependencyProperty SiteValueProperty =
        DependencyProperty.Register("SiteValue", typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));

    public string SiteValue
    {
        get { return (string)GetValue(SiteValueProperty); }
        set { SetValue(SiteValueProperty, value); }
    }
    public static readonly DependencyProperty DescriptionValueProperty =
        DependencyProperty.Register("DescriptionValue", typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));

    public string DescriptionValue
    {
        get { return (string)GetValue(DescriptionValueProperty); }
        set { SetValue(DescriptionValueProperty, value); }
    }

    public static readonly DependencyProperty UserNameValueProperty =
        DependencyProperty.Register("UserNameValue", typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));

    public string UserNameValue
    {
        get { return (string)GetValue(UserNameValueProperty); }
        set { SetValue(UserNameValueProperty, value); }
    }

    public static readonly DependencyProperty ErrorTextProperty =
        DependencyProperty.Register("ErrorText", typeof(string), typeof(EditVaultPassword), new PropertyMetadata(""));

    public string ErrorText
    {
        get { return (string)GetValue(ErrorTextProperty); }
        set { SetValue(ErrorTextProperty, value); }
    }

    /// <summary>
    /// Whether the stored secret can produce a code; IsNewOTPCopyable tracks the same for the field
    /// value.
    /// </summary>
    public static readonly DependencyProperty IsOTPCopyableProperty =
        DependencyProperty.Register("IsOTPCopyable", typeof(bool), typeof(EditVaultPassword), new PropertyMetadata(false));

    public bool IsOTPCopyable
    {
        get { return (bool)GetValue(IsOTPCopyableProperty); }
        set { SetValue(IsOTPCopyableProperty, value); }
    }

    public static readonly DependencyProperty IsNewOTPCopyableProperty =
        DependencyProperty.Register("IsNewOTPCopyable", typeof(bool), typeof(EditVaultPassword), new PropertyMetadata(false));

    public bool IsNewOTPCopyable
    {
        get { return (bool)GetValue(IsNewOTPCopyableProperty); }
        set { SetValue(IsNewOTPCopyableProperty, value); }
    }
    
    /// <summary>
    /// Determines whether OTP can be copied based on OriginalAccount.SecondFactor
    /// </summary>
    void CheckOTPCopyable()
    {
        IsOTPCopyable = OTPAuth.ValidateOTPUri(OriginalAccount?.SecondFactor);
    }

    /// <summary>
    /// Determines whether OTP can be copied based on SecondFactorValue
    /// </summary>
    void CheckNewOTPCopyable()
    {
        IsNewOTPCopyable = OTPAuth.ValidateOTPUri(SecondFactorValue);
    }

    public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(EditVaultPassword), new PropertyMetadata(false));

    public bool IsReadOnly
    {
        get { return (bool)GetValue(IsReadOnlyProperty); }
        set { SetValue(IsReadOnlyProperty, value); }
    }


    /// <summary>
    /// Built from the caller's entry, so the caller's own instance is not what this dialog edits;
    /// EditedAccount is the result the caller reads after a true DialogResult.
    /// </summary>
    public UnencryptedVaultPassword OriginalAccount { get; private set; }
    public UnencryptedVaultPassword EditedAccount { get; private set; }

    /// <summary>
    /// Filled only in create mode; otherwise both stay empty.
    /// </summary>
    public List<VaultData> Vaults { get; private set; } = [];
    public List<string> Leafs { get; private set; } = [];

    private MainWindow MainWindow;

    public EditVaultPassword(UnencryptedVaultPassword originalAccount, bool isEditing = true, bool isReadOnly = false)
    {
        MainWindow = (MainWindow)Application.Current.MainWindow;

        IsReadOnly = isReadOnly;
        // A non-shared entry gets blank accounts and a Loaded handler that ends the dialog with
        // false; returning here skips InitializeComponent and the Closing guard.
        if (!originalAccount.IsShared)
        {
            OriginalAccount = new UnencryptedVaultPassword();
            EditedAccount = new UnencryptedVaultPassword();

            Telreria.TechClient.MainWindow.LogMessage("EditVaultPassword: Somehow managed to get into a forbidden state.", BasicLogger.LogLevels.Unspecified);
            this.Loaded += EditVaultPassword_Loaded;

            return;
        }

        this.Closing += EditVaultPassword_Closing;

        this.IsEditing = isEditing;

        this.OriginalAccount = new UnencryptedVaultPassword(originalAccount);

        if (!IsEditing)
        {
            var mainWindow = (MainWindow)(Application.Current.MainWindow!);
            // Only vaults whose key can be decrypted are offered as targets for the new entry.
            this.Vaults = new List<VaultData>(from vault in mainWindow.VaultsData where vault.IsKeyDecryptable select vault);
            this.Leafs = new List<string>(from leaf in mainWindow.AccountLeafsVault select leaf.Path);
        }

        // EditedAccount must exist before SecondFactorValue is set below, because that setter
        // fires SecondFactorChanged, which reads EditedAccount.VaultId.
        this.EditedAccount = new UnencryptedVaultPassword(this.OriginalAccount);

        this.EntryName = this.OriginalAccount.Name;
        this.SiteValue = this.OriginalAccount.Site;
        this.DescriptionValue = this.OriginalAccount.Description;
        // Id 0 marks a new, unsaved entry (the parameterless constructor passes 0), so the secret
        // fields keep their empty defaults.
        if (this.OriginalAccount.VaultPasswordId != 0) //  Copy over actual secrets
        {
            this.UserNameValue = this.OriginalAccount.UserName;
            this.OldPassword = this.OriginalAccount.Password;
            this.SecondFactorValue = this.OriginalAccount.SecondFactor;
        }
        // The change callback only runs when the value differs from the default, e.g. a stored
        // secret of "" fires nothing, so both flags are computed explicitly here.
        this.CheckOTPCopyable();
        this.CheckNewOTPCopyable();

        // Runs after the properties are seeded; PasswordField only exists once InitializeComponent
        // has built the named elements.
        InitializeComponent();

        this.Icon = ((App)Application.Current).IconImage;

        this.PasswordField.Focus();
    }

    /// <summary>
    /// Opens the dialog in create mode for a blank entry; IsShared is true so the constructor's
    /// guard lets it through.
    /// </summary>
    public EditVaultPassword() : this(new UnencryptedVaultPassword() { VaultPasswordId = 0, IsShared = true }, false, false)
    {
    }

    /// <summary>
    /// When Cancel sets PreventClosing, this veto stays in force for every later close attempt
    /// until OK or Cancel clears it again.
    /// </summary>
    private void EditVaultPassword_Closing(object? sender, CancelEventArgs e)
    {
        e.Cancel = PreventClosing;
    }

    private void SecondFactorChanged(string newValue, string oldValue)
    {
        // Every change to the secret, including one typed or captured by QR, is mirrored into
        // EditedAccount so OTPCode for "Copy new code" follows the field. A new entry has no vault
        // key to encrypt with until OK sets its vault, which then stores the field.
        if (this.EditedAccount.VaultId != 0)
            this.EditedAccount.SecondFactor = this.SecondFactorValue;
        this.CheckOTPCopyable();
        this.CheckNewOTPCopyable();
    }


    /// <summary>
    /// Ends the dialog with a false result as soon as it loads.
    /// </summary>
    private void EditVaultPassword_Loaded(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
    }


    private bool PreventClosing = false;

    /// <summary>
    /// Checks run in order: read-only, no changes, password mismatch, invalid OTP, missing vault.
    /// Each early return without DialogResult leaves the window open so the user can correct the
    /// input.
    /// </summary>
    private void OK(object sender, RoutedEventArgs e)
    {
        (sender as Button)?.Focus();

        if (IsReadOnly)
        {
            this.DialogResult = false;
            return;
        }

        // With nothing changed, the outcome matches Cancel: the caller sees false and an empty
        // EditedAccount.
        if (!AccountDetailsChanged())
        {
            PreventClosing = false;
            EditedAccount = new UnencryptedVaultPassword();
            this.DialogResult = false;
            return;
        }

        if (!this.PasswordField.PasswordsMatch)
            return;

        // An empty second factor is allowed and clears it; any other value must parse as an OTP
        // URI or secret.
        if (SecondFactorValue != "" && !OTPAuth.ValidateOTPUri(SecondFactorValue))
        {
            ErrorText = "OTP uri or secret is invalid.";
            return;
        }

        if (!IsEditing)
        {
            // Null both when nothing is selected and when the selected item has no Vault.
            var vaultIndex = (VaultSelected.SelectedItem as VaultData)?.Vault?.VaultId;
            if (vaultIndex == null)
            {
                ErrorText = "Please select a vault for storing this credential.";
                return;
            }
            EditedAccount.VaultId = vaultIndex.Value;
            // No leaf selection stores "".
            EditedAccount.AccountLeaf = LeafSelected?.SelectedValue as string ?? "";
        }
        EditedAccount.Name = this.EntryName;
        EditedAccount.Site = this.SiteValue;
        EditedAccount.Description = this.DescriptionValue;
        EditedAccount.LastChanged = DateTime.Now;

        EditedAccount.UserName = this.UserNameValue;
        if (!string.IsNullOrEmpty(PasswordValue)) //  Only set if new, so we don't clear an existing one.
            EditedAccount.Password = this.PasswordValue;
        else
            EditedAccount.Password = OriginalAccount.Password;
        EditedAccount.SecondFactor = this.SecondFactorValue;

        PreventClosing = false;
        this.DialogResult = true;
    }

    /// <summary>
    /// Returns at the first difference. An empty password field counts as unchanged: with a stored
    /// "abc" and the field "", the password check is skipped.
    /// </summary>
    bool AccountDetailsChanged()
    {
        if (OriginalAccount.UserName != UserNameValue)
            return true;
        if (!string.IsNullOrEmpty(PasswordValue) && OriginalAccount.Password != PasswordValue)
            return true;
        if (OriginalAccount.SecondFactor != SecondFactorValue)
            return true;
        if (OriginalAccount.Name != EntryName)
            return true;
        if (OriginalAccount.Site != SiteValue)
            return true;
        if (OriginalAccount.Description != DescriptionValue)
            return true;

        return false;
    }

    /// <summary>
    /// Prompts only if something changed; answering No sets PreventClosing so a close triggered by
    /// this click is vetoed and the edits stay.
    /// </summary>
    private void Cancel(object sender, RoutedEventArgs e)
    {
        (sender as Button)?.Focus();


        if (AccountDetailsChanged() && MessageBox.Show("Abandon changes to this credential?", "Cancel Edits?", MessageBoxButton.YesNo) == MessageBoxResult.No)
        {
            PreventClosing = true;
            return;
        }

        PreventClosing = false;
        this.EditedAccount = new UnencryptedVaultPassword();
        this.DialogResult = false;
    }


    private void ButtonSuggest_Click(object sender, RoutedEventArgs e)
    {
        // Replaces the field with a fresh suggestion, passing 16; the Plus8 button below appends
        // one made with 8 instead.
        this.PasswordValue = PasswordGenerator.SuggestRandomPassword(16);
    }

    private void ButtonPlus8_Click(object sender, RoutedEventArgs e)
    {
        this.PasswordValue += PasswordGenerator.SuggestRandomPassword(8);
    }


    /// <summary>
    /// The usage is posted on OriginalAccount, but the code comes from EditedAccount, whose secret
    /// follows the field only once it has a vault id.
    /// </summary>
    private void CopyNewOTP(object sender, RoutedEventArgs e)
    {
        OriginalAccount.PostUsage(UsageType.CopyOTP);
        Clipboard.SetDataObject(EditedAccount?.OTPCode);
    }

    private void CopyOldOTP(object sender, RoutedEventArgs e)
    {
        OriginalAccount.PostUsage(UsageType.CopyOTP);
        Clipboard.SetDataObject(OriginalAccount?.OTPCode);
    }

    private void CopyNewSecret(object sender, RoutedEventArgs e)
    {
        // Copying a secret that differs from the stored one is not counted against this entry.
        if (OriginalAccount.SecondFactor == this.SecondFactorValue)
            OriginalAccount.PostUsage(UsageType.CopyOTPSecret);
        Clipboard.SetDataObject(this.SecondFactorValue);
    }

    private void CopyOldSecret(object sender, RoutedEventArgs e)
    {
        OriginalAccount.PostUsage(UsageType.CopyOTPSecret);
        Clipboard.SetDataObject(this.OriginalAccount.SecondFactor);
    }

    private void CopyPassword(object sender, RoutedEventArgs e)
    {
        if (PasswordValue == OldPassword)    //  Don't register a usage if the password was changed.
            OriginalAccount.PostUsage(UsageType.CopyPass);

        Clipboard.SetDataObject(this.PasswordValue);
    }
    private void CopyOld(object sender, RoutedEventArgs e)
    {
        OriginalAccount.PostUsage(UsageType.CopyPass);

        Clipboard.SetDataObject(this.OldPassword);
    }

    /// <summary>
    /// Clearing first makes the captured value differ from the current one unless it is empty, so
    /// SecondFactorChanged runs for it; if GrabQR throws, the field stays empty.
    /// </summary>
    private void CaptureMFAQR(object sender, RoutedEventArgs e)
    {
        SecondFactorValue = "";
        SecondFactorValue = OTPAuth.GrabQR();
    }

    private void ShowablePassword_PasswordViewed(object sender, EventArgs e)
    {
        OriginalAccount.PostUsage(UsageType.ViewPass);
    }

}
}
