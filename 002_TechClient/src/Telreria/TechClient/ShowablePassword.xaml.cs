using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input; //mouse event handling
using Telreria.Events;

namespace Telreria.TechClient
{
    /// <summary>
    /// Interaction logic for ShowablePassword.xaml
    /// </summary>
    public partial class ShowablePassword : UserControl
    {
        // called when the password is changed on the WPF control
        private static PropertyChangedCallback PasswordPropertyChangedCallback = new PropertyChangedCallback(PasswordPropertyChanged);

        //needed to use a dependency property to get 2way binding, but its an event happening from UI input so no extra infinite binding thing required

        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register("Password", typeof(string), typeof(ShowablePassword), new PropertyMetadata(string.Empty, PasswordPropertyChangedCallback));

        //called each time WE change the passwordbox text, password property gets overwritten with the text box value
        public event EventHandler? PasswordChanged;

        //two way binding for PasswordProperty allowed due to this
        public string Password { get { return (string)GetValue(PasswordProperty); } set { SetValue(PasswordProperty, value); } }

        //called each time the visibility property changes
        public event EventHandler? PasswordViewed;

        //password property changes underneath us
        private bool IsInitializingPasswordProperty = false;


        /// <summary>
        /// True by default. The XAML binds it to the inner PasswordBox's IsEnabled.
        /// </summary>
        public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register("IsEditable", typeof(bool), typeof(ShowablePassword), new PropertyMetadata(true));
        public bool IsEditable { get { return (bool)GetValue(IsEditableProperty); } set { SetValue(IsEditableProperty, value); } }

        /// <summary>
        /// False by default. Bound to the visibility of the read-only TextBox that shows the
        /// Password in plain text.
        /// </summary>
        public static readonly DependencyProperty ShowPasswordProperty = DependencyProperty.Register("ShowPassword", typeof(bool), typeof(ShowablePassword), new PropertyMetadata(false));
        public bool ShowPassword { get { return (bool)GetValue(ShowPasswordProperty); } set { SetValue(ShowPasswordProperty, value); } }


        // called when the Password property is changed on the control instance
        private static void PasswordPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            // using "as" instead of cast has nullable value result, so even if the object sent to this callback was
            // not a password passwordbox, it wont throw an exception
            var passwordBox = sender as ShowablePassword;

            // The callback is static and shared, so it must find the owning instance from the
            // sender.
            if (passwordBox != null)
            {
                passwordBox.InitPassword((string)args.NewValue);
            }
        }
        

        public ShowablePassword()
        {
            InitializeComponent();
        }

        // Used to update the control's password property with a new value. The new value can come in on a passwordProperty.PropertyChanged event
        private void InitPassword(string initialValue)
        {
            // The guard stops a change that came from the PasswordBox from writing the same value
            // back into it.
            if (PasswordEntryBox.Password != initialValue)
            {
                //indicate that the safe password DP is being changed already or the binding could overwrite the new value immediately with this value, causing infinite binding recursion
                IsInitializingPasswordProperty = true;
                // Setting this raises PasswordChanged on the PasswordBox, which calls
                // PasswordValueChanged. The flag makes that handler skip, so no PasswordChanged
                // event is raised for values set from outside.
                PasswordEntryBox.Password = initialValue;
                IsInitializingPasswordProperty = false; //indicate that the Safe password DP is being changed already no more infinite binding
            }
        }

        private void ShowPlainText(object sender, MouseButtonEventArgs e)
        {
            // Raised before the text is shown, so a listener hears of every reveal, even a short
            // one.
            PasswordViewed?.Invoke(this, EventArgs.Empty);
            // Preview events are used so the inner Button's own handling of the click does not
            // hide the press. The password stays visible only while the mouse button is held.
            ShowPassword = true; //press the eye to show the password

        }

        private void HidePlainText(object sender, MouseButtonEventArgs e)
        {
            // If the mouse is released outside the button, this handler may not run and the
            // password stays shown until the next release over the button.
            ShowPassword = false; //let go of the eye and hide the password
        }

        private void PasswordValueChanged(object sender, RoutedEventArgs e)
        {
            if (!IsInitializingPasswordProperty) //if we are just initializing don't do anything
            {
                // Writing Password triggers PasswordPropertyChanged, but InitPassword finds the
                // values equal and does nothing.
                Password = PasswordEntryBox.Password; //update the actual safe binding value with the value in the passwordBox
                PasswordChanged?.Invoke(this, new PasswordChangedEventArgs(Password));
            }
        }
    }
}
