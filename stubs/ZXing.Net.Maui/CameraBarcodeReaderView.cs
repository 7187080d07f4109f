// Stand-in for the ZXing.Net.Maui package (camera barcode reader view), which no registry here
// serves. It holds only the members the mobile client uses. There is no camera: the program that
// hosts the app hands the view the text a camera would have read, and the view reports it as a
// detected QR code while it is detecting.
using ZXing.Net.Maui;

namespace ZXing.Net.Maui
{
    public class BarcodeReaderOptions
    {
        public bool AutoRotate { get; set; }
        public bool TryHarder { get; set; }
        public bool Multiple { get; set; }
    }

    public class BarcodeResult
    {
        public BarcodeResult(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public class BarcodeDetectionEventArgs : EventArgs
    {
        public BarcodeDetectionEventArgs(BarcodeResult[] results)
        {
            Results = results;
        }

        public BarcodeResult[] Results { get; }
    }

    public static class CameraViewExtensions
    {
        /// <summary>
        /// The real package registers its camera handlers here; the stand-in has none.
        /// </summary>
        public static MauiAppBuilder UseBarcodeReader(this MauiAppBuilder builder) => builder;
    }
}

namespace ZXing.Net.Maui.Controls
{
    public class CameraBarcodeReaderView : View
    {
        public static readonly BindableProperty OptionsProperty =
            BindableProperty.Create(nameof(Options), typeof(BarcodeReaderOptions), typeof(CameraBarcodeReaderView));

        public static readonly BindableProperty IsDetectingProperty =
            BindableProperty.Create(nameof(IsDetecting), typeof(bool), typeof(CameraBarcodeReaderView), true);

        public BarcodeReaderOptions? Options
        {
            get => (BarcodeReaderOptions?)GetValue(OptionsProperty);
            set => SetValue(OptionsProperty, value);
        }

        public bool IsDetecting
        {
            get => (bool)GetValue(IsDetectingProperty);
            set => SetValue(IsDetectingProperty, value);
        }

        public event EventHandler<BarcodeDetectionEventArgs>? BarcodesDetected;

        /// <summary>
        /// What the camera read: raises BarcodesDetected with the text while the view is detecting.
        /// </summary>
        public void Detect(string text)
        {
            if (IsDetecting)
            {
                BarcodesDetected?.Invoke(this, new BarcodeDetectionEventArgs(new[] { new BarcodeResult(text) }));
            }
        }
    }
}
