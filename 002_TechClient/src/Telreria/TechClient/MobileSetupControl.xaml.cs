using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using QRCoder;
using Telreria;

namespace Telreria.TechClient
{
    /// <summary>
    /// The Mobile Setup Control will show keys as QR codes for the user to scan with their Android phone
    /// This class handles the UI and Click events
    /// </summary>
    public partial class MobileSetupControl : UserControl
    {
        //Reference back to main program
        readonly MainWindow MainWindow;

        //Constructor
        public MobileSetupControl()
        {
            MainWindow = Application.Current.MainWindow as MainWindow;
            InitializeComponent();
            QRCodeLabel.Visibility = Visibility.Collapsed;
            NextButton.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Leaves the keys for the phone on the central host and shows the one QR code the mobile
        /// app scans to fetch them.
        /// </summary>
        public void Showing()
        {
            QrCode.Source = null;
            QRCodeLabel.Visibility = Visibility.Collapsed;
            NextButton.Visibility = Visibility.Collapsed;
            RESTData.MobileShareRequestKey? msrk = null;
            try
            {
                msrk = MainWindow.CentralHost.PutMobileShare(MainWindow.Keys);
            }
            catch (Exception ex)
            {
                MainWindow.LogMessage("Leaving the keys for the phone failed: " + ex.Message);
            }
            if (msrk == null)
            {
                DirectionsLabel.Content = "The central host did not take the keys for the phone. Try again later.";
                return;
            }
            DirectionsLabel.Content = "In the mobile app, tap \"Scan Setup QR Code\" and scan this code.";
            ShowQRCode(JSON.Serialize(msrk));
            QrCode.ToolTip = null;
            QrCode.Visibility = Visibility.Visible;
        }
        //Click events

        //Show a new batch of QR codes
        private void Button_Click_Show(object sender, RoutedEventArgs e)
        {
            KeyParts.Clear();
            // The serialized pairing data includes the private key; it is split into chunks
            // because one QR code holds limited text.
            var prev_keys = JSON.Serialize(new Dictionary<string, string> 
            { 
                { "PrivateKey", MainWindow.Keys.PrivateKey }, 
                { "ClientGuid", MainWindow.Keys.ClientGuid },
                { "Host", Consts.CentralHostAddress }
            });
            // Chunks of KeyPartSize characters; a 650-character string gives parts of 300, 300 and
            // 50.
            for (int index = 0; index < prev_keys.Length; index += KeyPartSize)
            {
                // Calculate the remaining length to avoid index out of bounds
                int remainingLength = prev_keys.Length - index;

                // Check if the remaining length is greater than the specified length
                int lengthToCopy = remainingLength > KeyPartSize ? KeyPartSize : remainingLength;

                // Extract the part of the string using Substring
                string part = prev_keys.Substring(index, lengthToCopy);
                KeyParts.Add(part);
            }
            // Set to -1 so the Next call below moves to index 0 and shows the first code.
            CurrentIndex = -1;
            Button_Click_Next(null, null);
        }

        //Next QR code in the set
        private void Button_Click_Next(object sender, RoutedEventArgs e)
        {
            CurrentIndex++;

            //All done with keys - shut everything off
            if (CurrentIndex >= KeyParts.Count)
            {
                QRCodeLabel.Visibility = Visibility.Hidden;
                QrCode.Visibility = Visibility.Hidden;
                NextButton.Visibility = Visibility.Hidden;

                return;
            }

            //Update QR code based on next key
            QRCodeLabel.Content = "QR Code (" + (CurrentIndex + 1) + " of " + KeyParts.Count + ")";

            string key = KeyParts[CurrentIndex];
            // Every part but the last gets the tbc marker so the scanner knows more parts follow.
            if (CurrentIndex + 1 < KeyParts.Count)
                key += tbc;

            ShowQRCode(key);
            QrCode.ToolTip = key;

            QRCodeLabel.Visibility = Visibility.Visible;
            QrCode.Visibility = Visibility.Visible;
            NextButton.Visibility = Visibility.Visible;
            return;
        }

        void ShowQRCode(string key)
        {
            // ECC level Q trades capacity for error correction; larger parts could exceed it.
            using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(key, QRCodeGenerator.ECCLevel.Q))
            using (QRCode qrCode = new QRCode(qrCodeData))
            {
                // Generate a QR Code as a Bitmap
                using Bitmap qrCodeImage = qrCode.GetGraphic(20);

                // Convert the Bitmap to BitmapImage for WPF
                using (MemoryStream memory = new MemoryStream())
                {
                    qrCodeImage.Save(memory, ImageFormat.Bmp);
                    memory.Position = 0;

                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = memory;
                    // OnLoad reads the whole stream during EndInit, so the image stays valid after
                    // the MemoryStream is disposed.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();
                    QrCode.Source = bitmapImage;
                }
            }
        }
        //Private

        //Create a QR Generator once for the scope of this class
        readonly QRCodeGenerator qrGenerator = new QRCodeGenerator();

        //To be continued flag
        const string tbc = "TOBECONTINUED...";

        //List of key parts split across length for QR code
        List<string> KeyParts = new List<string>();

        //Index into the QR code list
        int CurrentIndex = -1;
        /// <summary>
        /// Characters per QR code; the marker adds 16 more to every part but the last.
        /// </summary>
        int KeyPartSize = 300;
    }
}
