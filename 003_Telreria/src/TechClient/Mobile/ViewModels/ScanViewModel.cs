/*
 * Drives a QR scanner that rebuilds a key payload split across several codes. Each distinct
 * scanned text is recorded; a text ending in the continuation marker keeps the scanner running,
 * and the first text without it stops scanning. The recorded pieces are joined into one JSON
 * object, and its private key is tested with an encrypt-then-decrypt round trip. If the test
 * passes, the key, client GUID and host are handed to the managed-account data store. An alert
 * then shows the outcome and the page is popped.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Input;

using Xamarin.Forms;
using ZXing;
using ZXing.Net.Mobile.Forms;

using Newtonsoft.Json;

using TechClient.Mobile.Services;
using ZXingMobile = ZXing.Mobile;

namespace TechClient.Mobile.ViewModels
{
    public class ScanViewModel : BaseViewModel
    {

        private bool isScanning;
        public bool IsScanning
        {
            get => isScanning;
            set => SetProperty(ref isScanning, value);
        }
        
        private bool isAnalyzing;
        public bool IsAnalyzing
        {
            get => isAnalyzing;
            set => SetProperty(ref isAnalyzing, value);
        }

        string message;
        public string Message
        {
            get => message;
            set => SetProperty(ref message, value);
        }

        string infoText;
        public string InfoText
        {
            get => infoText;
            set => SetProperty(ref infoText, value);
        }

        /// <summary>
        /// Suffix that marks a piece with more pieces after it; it is stripped before the pieces
        /// are joined.
        /// </summary>
        private const string CONST_TBC_TEXT = "TOBECONTINUED...";

        /// <summary>
        /// Limits decoding to QR codes from the rear camera, using native scanning.
        /// </summary>
        private readonly ZXingMobile.MobileBarcodeScanningOptions scanOptions = new ZXingMobile.MobileBarcodeScanningOptions
        {
            AutoRotate = false,
            UseFrontCameraIfAvailable = false,
            UseNativeScanning = true,
            PossibleFormats = new List<BarcodeFormat> {
                BarcodeFormat.QR_CODE
            }
        };
        public ZXingMobile.MobileBarcodeScanningOptions ScanOptions { get { return scanOptions; } }

        /// <summary>
        /// Raw texts of the scanned codes, kept in scan order; used for duplicate detection and
        /// reassembly, and cleared after the result alert closes.
        /// </summary>
        private List<string> ScannedQRs = new List<string>();

        /// <summary>
        /// A new command instance is built on every read, and each one forwards to OnScanResult.
        /// </summary>
        public Command<Result> ScanResultCommand
        {
            get 
            {
                return new Command<Result>(
                     (result) => OnScanResult(result)
                );
            }
        }

        public ScanViewModel()
        {
            ScannedQRs.Clear();
        }

        internal override void OnAppearing()
        {
            IsAnalyzing = true;
            IsScanning = true;
        }
        internal override void OnDisappearing()
        {
            IsAnalyzing = false;
            IsScanning = false;
        }

        List<string> scanned = new List<string>();

        void OnScanResult(ZXing.Result result)
        {
            // Scanning an identical code again only updates InfoText, so holding the camera over
            // one code cannot add it twice.
            if (ScannedQRs.Contains(result.Text))
            {
                InfoText = "This code has already been scanned.";
                return;
            }

            ScannedQRs.Add(result.Text);

            // Example: scanning "part1TOBECONTINUED..." and then "part2" stores both texts; the
            // first scan resumes scanning and the second ends it and starts parsing.
            var toBeContinued = result.Text.EndsWith(CONST_TBC_TEXT);
            if (toBeContinued)
            {
                InfoText = $"Advance to next QR Code in TechClient";
            }

            if (!toBeContinued)
            {
                IsScanning = IsAnalyzing = false;
                InfoText = $"Scanned all codes; parsing...";
                var success = LoadQRData();

                // The alert and the page pop are posted to the main thread, and ScannedQRs is
                // cleared only after the alert is dismissed.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () => {
                    await Shell.Current.DisplayAlert(success ? "Success" : "Error", 
                                                     success ? "Key read successfully." : "Key is not valid.", 
                                                     "OK");
                    ScannedQRs.Clear();
                    await Shell.Current.Navigation.PopAsync();
                });
            }
            else
            {
                IsAnalyzing = true;
                IsScanning = true;
            }
        }

        /// <summary>
        /// Concatenates the continuation pieces in list order, appends the final piece, and
        /// deserializes the result as a flat string-to-string JSON object.
        /// </summary>
        private Dictionary<string, string> JsonToDictionary(List<string> pieces, string finalPiece)
        {
            var parts = string.Join("", pieces);
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(parts + finalPiece);
        }

        /// <summary>
        /// The final piece is the first stored text without the marker. The other pieces keep scan
        /// order, so the codes must be scanned in sequence for the JSON to be valid. Malformed JSON
        /// yields null.
        /// </summary>
        private Dictionary<string, string> TryParseJSON()
        {
            var finalPiece = ScannedQRs.Where(s => !s.EndsWith(CONST_TBC_TEXT)).Take(1).FirstOrDefault();
            var parts = ScannedQRs.Where(s => s.EndsWith(CONST_TBC_TEXT))
                                  .Select(t => t.Replace(CONST_TBC_TEXT, ""))
                                  .ToList();

            try
            {
                return JsonToDictionary(parts, finalPiece);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A null parse result throws on ContainsKey and is caught here, so malformed data and a
        /// failed key check both return false.
        /// </summary>
        private bool LoadQRData()
        {
            try
            {
                var parsed = TryParseJSON();
                var privKey = parsed.ContainsKey("PrivateKey") ? parsed["PrivateKey"] : "";
                var clientGuid = parsed.ContainsKey("ClientGuid") ? parsed["ClientGuid"] : "";
                // A missing PrivateKey or ClientGuid becomes an empty string; a missing Host falls
                // back to the central host address constant.
                var techHost = parsed.ContainsKey("Host") ? parsed["Host"] : Telreria.Consts.CentralHostAddress;

                var rsa = new Telreria.RSA { PrivateKey = privKey };
                // The public key is derived from the private one so that the round trip below uses
                // both halves of the pair.
                rsa.PublicKey = rsa.PublicKeyFromPrivateKey();

                // Encrypting and then decrypting a fixed string checks that the key pair works; a
                // mismatch rejects the key before anything is stored.
                var testingString = "This is a test string";
                var encrypted = rsa.EncryptS(testingString);
                var decrypted = rsa.DecryptS(encrypted, false);
                if (decrypted != testingString) {
                    return false;
                }

                // The credentials reach the data store only after the round trip succeeds.
                var bootstrapper = DependencyService.Get<ManagedAccountDataStore>();
                bootstrapper.PrivateKey = privKey;
                bootstrapper.ClientGuid = clientGuid;
                bootstrapper.Host = techHost;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
