using System;
using System.Diagnostics;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;

using Telreria;
using Telreria.Unencrypted;

namespace Telreria.TechClient
{
    public partial class App : Application
    {

        public string Version => Consts.Version;

        /// <summary>
        /// Fixed names make every copy of the app open the same system-wide mutex and event, which
        /// is how a second copy finds the first.
        /// </summary>
        private const string UniqueEventName = "3c33b811-4860-425d-9558-777d698eea43";
        private const string UniqueMutexName = "786be631-5283-481b-a6fe-cfc8cc856e3a";
        private EventWaitHandle eventWaitHandle;
        private Mutex mutex;
        private string passedURI;

        /// <summary>
        /// Reading clears the stored value, so each passed link is handed out once; a second read
        /// returns null.
        /// </summary>
        public string PassedURI
        {
           get
            {
                string rv = passedURI;
                passedURI = null;
                return rv;
            }
            set
            {
                passedURI = value;
            }
        }

        public bool IsUnique { get; private set; } = true;

        public ImageSource BannerImage { get; set; }
        public ImageSource IconImage { get; set; }

        /// <summary>
        /// Reads the whole file at once and closes it, so the file can be replaced later.
        /// </summary>
        public static ImageSource LoadImageFromFile(string path)
        {
            var image = new BitmapImage();
            using (var stream = System.IO.File.OpenRead(path))
            {
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }
            return image;
        }

        /// <summary>
        /// A path inside the program's resources, such as "Resources/icon.png".
        /// </summary>
        public static ImageSource LoadImageFromResource(string res)
        {
            return new BitmapImage(new Uri("pack://application:,,,/" + res));
        }

        private static void TopLevelExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // The cast gives null if a non-Exception object was thrown, and the message lines
            // below then throw.
            Exception exc = args.ExceptionObject as System.Exception;
            var message = $"TopLevelExceptionHandler caught (Sender: {sender.GetType()}): " +
                $"{exc.Message}" +
                $"{Environment.NewLine}" +
                $"{exc.StackTrace}" +
                $"{Environment.NewLine}" +
                $"{exc.InnerException}" +
                $"{Environment.NewLine}" +
                $"{exc.Source}" +
                $"{Environment.NewLine}" +
                $"{exc.TargetSite}" +
                $"{Environment.NewLine}" +
                $"{exc.Data}" +
                $".";
            // A message box is shown only when the runtime is about to end; other unhandled
            // exceptions are passed over silently.
            if (args.IsTerminating) MessageBox.Show(message);
        }

        private void AppOnStartup(object sender, StartupEventArgs e)
        {
            // Something within the app is very volatile, with symptoms predominantly manifesting in my home work environment. First attempt to track it down...
            AppDomain.CurrentDomain.UnhandledException
                += new UnhandledExceptionEventHandler(TopLevelExceptionHandler);
            KeysAES.AlertUser = (msg) => MessageBox.Show(msg);

            // createdNew is false when another copy already holds the mutex.
            mutex = new Mutex(true, UniqueMutexName, out bool createdNew);
            eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, UniqueEventName);
            // Holding a reference to the mutex in a field keeps the first copy as its owner for as
            // long as it runs.
            GC.KeepAlive(mutex);  // Not sure if this is needed, but it makes sure the Mutex object is not garbage collected and then, for some reason, release the mutex.

            IsUnique = createdNew; // Returns true if a mutex was created, false if a mutex already existed

            // IsUnique determines if we should really fire up the app, or exit after sending a message to the running app:
            if (createdNew == false)
            {
                string techirURI = null;
                if (e.Args.Length > 0)
                {
                    // If the user passed in a techir:// address, we should send that address to the already running app so it can be made to figure out what to show.
                    techirURI = e.Args.FirstOrDefault(arg => TechClientURI.IsTechIDManagerURI(arg));

                    // The app is not unique, so we're going to exit; but before that we'll send the URI to the already running app to handle, so we can exit.
                    if (techirURI != null)
                        WindowMessager.SendMessageToAnotherWindow(Consts.MainWindowTitle, techirURI); // Sends the URI
                }

                // We use a named event to signal the previous run that a new run was requested, so it comes to the foreground.
                eventWaitHandle.Set();

                //  Always exit here, since the mutual-exclusion logic takes over from here.
                Environment.Exit(0);
            }

            // At this point, the app needs to be unique ... so it'll listen for the unique event, so it can bring itself to the foreground when a new instance tries to run:


            new Thread(() =>
            {
                // The event is auto-reset, so each Set from a second copy wakes this loop once and
                // brings the window forward once.
                while (eventWaitHandle.WaitOne())
                {
                    // The main window belongs to the UI thread, so this waits thread has to go
                    // through the dispatcher.
                    Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        // eventWaitHandle.WaitOne will block until a new instance signals; then, bring forward the current instance
                        ((MainWindow)Current.MainWindow).BringToForeground();
                    }));
                }
            })
            { IsBackground = true }.Start();

            // host and loglevel use up the next argument; if that argument is missing or empty, it
            // is skipped.
            for (var i = 0; i < e.Args.Length; i++)
            {
                switch (e.Args[i].ToLower())
                {
                    // The ToLower match makes option names case-insensitive, while their values
                    // keep their case.
                    case "host":
                        i++;
                        if (i < e.Args.Length && !string.IsNullOrEmpty(e.Args[i]))
                        {
                            Consts.CommandLineSetCentralHost = true;
                            Consts.CentralHostAddress = e.Args[i];
                        }

                        break;
                    case "loglevel":
                        i++;
                        if (i < e.Args.Length && !string.IsNullOrEmpty(e.Args[i]))
                        {
                            // Default will be set early in the main window ctor, but in case we're debugging something
                            // affected by the main window ctor, we'll set it here as well.
                            BasicLogger.DefaultLogLevel = BasicLogger.DefaultLogLevel = BasicLogger.LogLevelFromString(e.Args[i]);
                        }
                        break;
                    default:

                        // Any other argument must be a link; anything else ends the app before the
                        // window opens.
                        if (TechClientURI.IsTechIDManagerURI(e.Args[i]))
                        {
                            PassedURI = e.Args[i];
                        }
                        else
                        {
                            MessageBox.Show($"Unknown commandline {e.Args[i]}");
                            Environment.Exit(0);
                        }

                        break;
                }
            }

        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                if (UnencryptedAccount.IsURIValid(e.Uri.OriginalString))
                {
                    var uri = new UriBuilder(e.Uri.OriginalString);
                    // UriBuilder adds a scheme when the text has none, so a bare host name opens
                    // as a web address.
                    Process.Start(new ProcessStartInfo(uri.Uri.AbsoluteUri));
                }
            }
            catch (Exception) { } //likely an invalid uri format

            // The event is marked handled even when the link is invalid or fails to open, so no
            // other navigation handler runs.
            e.Handled = true;
        }
    }
}  
