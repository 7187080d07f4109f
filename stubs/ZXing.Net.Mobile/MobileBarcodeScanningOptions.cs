// Stand-in for MobileBarcodeScanningOptions of the ZXing.Net.Mobile package (not served): the
// settings the older mobile client hands its scanner view.
using System.Collections.Generic;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public bool? AutoRotate { get; set; }
        public bool? UseFrontCameraIfAvailable { get; set; }
        public bool UseNativeScanning { get; set; }
        public List<BarcodeFormat> PossibleFormats { get; set; } = new List<BarcodeFormat>();
    }
}
