using System.Windows;
using System.Windows.Controls;
using Telreria.TechClient;

namespace TechClient
{
    /// <summary>
    /// This code runs the "lock" that can be placed over the rest of the application to stop everyday users
    /// from going places they aren't supposed to. 
    /// </summary>
    public partial class LockControl : UserControl
    {
        //Reference back to main program
        readonly MainWindow MainWindow;

        //A dummy set of keys used to check the auth result
        private KeysAES TestKeys;

        //Used to bind to things in the global scope
        static public SimpleCommand OKClick { get; set; }

        //Reason to display when locked
        public string LockReason
        {
            get { return (string)GetValue(LockReasonProperty); }
            set { SetValue(LockReasonProperty, value); }
        }
        public static readonly DependencyProperty LockReasonProperty =
            DependencyProperty.Register("LockReason", typeof(string), typeof(LockControl), new PropertyMetadata(""));

        //Constructor
        public LockControl()
        {
            MainWindow = Application.Current.MainWindow as MainWindow;
            //Create the ok button click binding
            OKClick = new SimpleCommand(OKClicked);
            // Temporary keys used only to check the AuthResult passed to OKClicked.
            TestKeys = KeysAES.CreateTempKeys("", "");
            InitializeComponent();
        }

        //Show the lock control with optional reason/status string
        public void Show(string Reason = "")
        {
            LockReason = Reason;
        }

        //An AuthControl couldn't be displayed so run the event here
        void OKClicked(object sender)
        {
            // Check for a valid authresult and unlock the screen
            var authResult = sender as AuthResult;
            // Unlocks only for an AuthResult that these keys accept; anything else is logged at
            // debug level.
            if (authResult != null && KeysAES.CheckAuth(authResult))
            {
                MainWindow.UnLockScreen();
            }
            //Shouldn't happen
            else
                MainWindow.LogMessage(string.Format("AuthControl returned AuthResult with unusual state: it doesn't work. Culprit: {0}.", sender), BasicLogger.LogLevels.Debug);
        }
    }
}
