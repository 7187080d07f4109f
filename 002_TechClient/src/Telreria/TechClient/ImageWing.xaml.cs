/*
 * Loads a bitmap into WingImage whenever ImageString changes. The static callback turns the string
 * into a URI and builds a BitmapImage from it, and any exception is logged at Debug level rather
 * than thrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Telreria.TechClient
{
    /// <summary>
    /// A small image named by a string: a pack URI, or a path taken from the application's root.
    /// </summary>
    public partial class ImageWing : UserControl
    {
        public static readonly DependencyProperty ImageStringProperty = DependencyProperty.Register(nameof(ImageString), typeof(string), typeof(ImageWing), new PropertyMetadata("", ImageStringChanged));
        public string ImageString { get { return (string)GetValue(ImageStringProperty); } set { SetValue(ImageStringProperty, value); } }

        public ImageWing()
        {
            InitializeComponent();
        }

        private static void ImageStringChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            // The empty default, or a change back to empty, does nothing, so the image loaded last
            // stays as it is.
            if (sender is ImageWing wing && args.NewValue is string s && s != "")
            {
                try
                {
                    // An absolute string is used as it is. Any other string, such as
                    // Resources/icon.png, is joined to the application's pack root, so it names a
                    // resource built into the application.
                    Uri uri = Uri.TryCreate(s, UriKind.Absolute, out Uri? absolute) ? absolute : new Uri(new Uri("pack://application:,,,/"), s);
                    wing.WingImage.Source = new BitmapImage(uri);
                }
                catch (Exception e)
                {
                    MainWindow.LogMessage($"Image '{s}' not loaded: {e.Message}", BasicLogger.LogLevels.Debug);
                }
            }
        }
    }
}
