/*
 * A dialog, owned by the main window, that shares one credential with another user. The
 * constructor stores the caller's own user name, password and second factor together with the
 * credential's identity. ButtonShare_Click checks the typed user name, posts the share to the
 * central host with those values, and reports success or failure in ResultText.
 */
using System;
using System.Windows;

namespace Telreria.TechClient
{
    /// <summary>
    /// Shares one credential once with another user through the central host. What the host
    /// returns for the share (a link or code) is copied to the clipboard.
    /// </summary>
    public partial class OneTimeShareControl : Window
    {
        public static readonly DependencyProperty CredentialNameProperty = DependencyProperty.Register(nameof(CredentialName), typeof(string), typeof(OneTimeShareControl), new PropertyMetadata(""));
        public string CredentialName { get { return (string)GetValue(CredentialNameProperty); } set { SetValue(CredentialNameProperty, value); } }

        public static readonly DependencyProperty CredentialDescriptionProperty = DependencyProperty.Register(nameof(CredentialDescription), typeof(string), typeof(OneTimeShareControl), new PropertyMetadata(""));
        public string CredentialDescription { get { return (string)GetValue(CredentialDescriptionProperty); } set { SetValue(CredentialDescriptionProperty, value); } }

        public static readonly DependencyProperty ResultTextProperty = DependencyProperty.Register(nameof(ResultText), typeof(string), typeof(OneTimeShareControl), new PropertyMetadata(""));
        public string ResultText { get { return (string)GetValue(ResultTextProperty); } set { SetValue(ResultTextProperty, value); } }

        /// <summary>
        /// Set once by the constructor and kept for the life of the window, so every share attempt
        /// sends the same sign-in values.
        /// </summary>
        private readonly MainWindow MainWindow;
        private readonly ClearingClipboard ClearingClipboard;
        private readonly string UserName;
        private readonly string Password;
        private readonly string SecondFactor;
        private readonly Guid CredentialGuid;
        private readonly string CredentialType;

        public OneTimeShareControl(MainWindow mainWindow, ClearingClipboard clearingClipboard, string userName, string password, string secondFactor, string name, string description, Guid guid, string credentialType)
        {
            MainWindow = mainWindow;
            ClearingClipboard = clearingClipboard;
            UserName = userName;
            Password = password;
            SecondFactor = secondFactor;
            CredentialGuid = guid;
            CredentialType = credentialType;
            // Set before InitializeComponent, so the name and description are already in place
            // when the XAML bindings attach.
            CredentialName = name;
            CredentialDescription = description;
            InitializeComponent();
            Owner = mainWindow;
            Icon = ((App)Application.Current).IconImage;
            ShareToUserNameBox.Focus();
        }

        private void ButtonShare_Click(object sender, RoutedEventArgs e)
        {
            // After trimming, only letters, digits and dots pass. " j.doe " is accepted as j.doe,
            // while an empty box or DOMAIN\jdoe stops here without calling the host.
            string shareTo = ShareToUserNameBox.Text.Trim();
            if (!ActiveDirectoryUtility.IsValidActiveDirectoryName(shareTo))
            {
                ResultText = "Enter the user name to share with.";
                return;
            }
            try
            {
                RESTData.SimpleReturn sr = MainWindow.CentralHost.tech.PostOneTimeShare(MainWindow.Keys.RSAWrapper, UserName, Password, SecondFactor, shareTo, CredentialType, CredentialName, CredentialGuid);
                if (!sr.Success)
                {
                    // A null Message shows as "unknown error". The window stays open, so another
                    // name can be tried.
                    ResultText = "Not shared: " + (sr.Message ?? "unknown error");
                    return;
                }
                ResultText = "Shared once with " + shareTo + ".";
                // Only non-empty returned data goes to the auto-clearing clipboard, with
                // Consts.ClipboardClearSeconds, 30 by default, as its clear time.
                if (!string.IsNullOrEmpty(sr.Data))
                {
                    ClearingClipboard.SetClipboardWithAutoclear(sr.Data, Consts.ClipboardClearSeconds);
                    ResultText += Environment.NewLine + "The share was copied to the clipboard.";
                }
            }
            catch (Exception ex)
            {
                // Any exception, from the host call or from the clipboard, is logged and shown in
                // ResultText, and the window stays open.
                MainWindow.LogMessage("One-time share failed: " + ex.Message, BasicLogger.LogLevels.Error);
                ResultText = "Not shared: " + ex.Message;
            }
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
