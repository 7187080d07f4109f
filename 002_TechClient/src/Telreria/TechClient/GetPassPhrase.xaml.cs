/*
 * A modal prompt for a passphrase and second-factor code. The static helpers build the window,
 * show it with ShowDialog and hand back its AuthResult, or null unless the dialog returned true.
 * The OK and Cancel buttons reach OKClicked and CancelClicked through the two bound commands. When
 * RequiresAuth is set, OKClicked checks the entered values against KeysAES before accepting them.
 */
using System.Windows;



namespace Telreria.TechClient
{
/// <summary>
/// Interaction logic for getpassphrase.xaml
/// </summary>
public partial class GetPassPhrase : Window
{


    /// <summary>
    /// No default value is registered; the CLR setter substitutes the default text, but a SetValue
    /// or binding write bypasses it.
    /// </summary>
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register("Message", typeof(string), typeof(GetPassPhrase));

    public string Message
    {
        get { return (string)GetValue(MessageProperty); }
        set { SetValue(MessageProperty, string.IsNullOrEmpty(value) ? AuthControl.MessageDefault : value); }
    }

    public static readonly DependencyProperty PromptProperty =
        DependencyProperty.Register("Prompt", typeof(string), typeof(GetPassPhrase));

    public string Prompt
    {
        get { return (string)GetValue(PromptProperty); }
        set { SetValue(PromptProperty, string.IsNullOrEmpty(value) ? AuthControl.PromptDefault : value); }
    }



    public static AuthResult? ShowGPPPopup(bool requiresAuth = true, bool checkResetMFA = false, string message = null, string prompt = null)
    {
        var newPopup = new GetPassPhrase(requiresAuth, checkResetMFA, message, prompt);
        var result = newPopup.ShowDialog();
        if (!result.HasValue || !result.Value)
            return null;

        return newPopup.AuthResult;
    }

    public static AuthResult? ShowLoginPopup()
    {
        return ShowGPPPopup(true, true);
    }
    /// <summary>
    /// Checks the credentials without the second-factor reset option used by ShowLoginPopup.
    /// </summary>
    public static AuthResult? ShowAuthorizationPopup(string message = null, string prompt = null)
    {
        return ShowGPPPopup(true, false, message, prompt);
    }
    /// <summary>
    /// Accepts whatever is typed without checking it.
    /// </summary>
    public static AuthResult? QueryNonAuthPassword(string message = null, string prompt = null)
    {
        return ShowGPPPopup(false, false, message, prompt);
    }

    public SimpleCommand OKClick { get; set; }
    public SimpleCommand CancelClick { get; set; }

    public AuthResult? AuthResult { get; private set; }
    public bool RequiresAuth { get; private set; } = true;

    public bool CheckResetMFA { get; set; }

    public GetPassPhrase(bool requiresAuth = true, bool checkResetMFA = false, string message = null, string prompt = null)
    {
        Message = message;
        Prompt = prompt;
        RequiresAuth = requiresAuth;
        CheckResetMFA = checkResetMFA;

        OKClick = new SimpleCommand(OKClicked);
        CancelClick = new SimpleCommand(CancelClicked);
        InitializeComponent();
        this.Icon = ((App)Application.Current).IconImage;
    }

    private void OKClicked(object sender)
    {
        // The command parameter must be an AuthResult; CheckAuth is skipped when no auth is
        // required.
        if (sender is AuthResult authResult && (!RequiresAuth || KeysAES.CheckAuth(authResult)))
        {
            // Verified is true only when auth was required and the input said verified; in
            // non-auth mode it is always false.
            this.AuthResult = new AuthResult() { Password = authResult.Password, SecondFactorCode = authResult.SecondFactorCode, Verified = RequiresAuth && authResult.Verified };
            this.DialogResult = true;
        }
        else
        {
            // A failed check also closes the dialog with false, so the caller gets null rather
            // than another try.
            MainWindow.LogMessage($"AuthControl returned AuthResult with unusual state: it doesn't work. Culprit: {sender}.", BasicLogger.LogLevels.Debug);
            this.DialogResult = false;
        }
    }
    private void CancelClicked(object sender)
    {
        this.AuthResult = null;
        this.DialogResult = false;
    }
}
}
