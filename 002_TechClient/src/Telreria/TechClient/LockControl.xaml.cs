/*
 * Shows a lock screen with a reason and unlocks the main window when an AuthResult arrives through
 * OKClick and is accepted. OKClicked passes the command parameter to KeysAES.CheckAuth. On success
 * it calls UnLockScreen; otherwise it only logs at debug level.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Telreria.TechClient
{
    public partial class LockControl : UserControl
    {
        private readonly MainWindow MainWindow;

        public static readonly DependencyProperty LockReasonProperty = DependencyProperty.Register(nameof(LockReason), typeof(string), typeof(LockControl), new PropertyMetadata(""));
        public string LockReason { get { return (string)GetValue(LockReasonProperty); } set { SetValue(LockReasonProperty, value); } }


        public SimpleCommand OKClick { get; set; }

        public LockControl()
        {
            // Application.Current.MainWindow must already be a MainWindow when this control is
            // built; otherwise the field holds null.
            MainWindow = (System.Windows.Application.Current.MainWindow as MainWindow)!;
            OKClick = new SimpleCommand(OKClicked);
            InitializeComponent();
        }

        /// <summary>
        /// Only sets the reason text; the empty default clears any earlier reason.
        /// </summary>
        public void Show(string Reason = "")
        {
            LockReason = Reason;
        }

        private void OKClicked(Object sender)
        {
            if (sender is AuthResult AuthResult && KeysAES.CheckAuth(AuthResult))
            {
                MainWindow.UnLockScreen();
            }
            else
            {
                MainWindow.LogMessage($"AuthControl returned AuthResult with unusual state: it doesn't work. Culprit: {sender}.", BasicLogger.LogLevels.Debug);
            }
        }
    }
}
