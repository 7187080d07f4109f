using ZXing;

namespace Telreria.TechClient
{
    /// <summary>
    /// The screen capture half of OTPAuth: it needs Windows Forms, so it lives with the desktop.
    /// </summary>
    public static class OTPAuthScreenCapture
    {
        extension(OTPAuth)
        {
            public static string GrabQR()
            {
                // VirtualScreen covers all monitors. Top and Left can be negative when a monitor sits
                // left of or above the primary one, so they are passed as the copy origin.
                int screenHeight = System.Windows.Forms.SystemInformation.VirtualScreen.Height;
                int screenWidth = System.Windows.Forms.SystemInformation.VirtualScreen.Width;
                int screenTop = System.Windows.Forms.SystemInformation.VirtualScreen.Top;
                int screenLeft = System.Windows.Forms.SystemInformation.VirtualScreen.Left;
                // Create a bitmap of the appropriate size to receive the screenshot.  
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(screenWidth, screenHeight))
                {
                    // Draw the screenshot into our bitmap.
                    using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
                    {
                        g.CopyFromScreen(screenLeft, screenTop, 0, 0, bmp.Size);
                    }
                    // ZXing.Net reads raw pixels: 32 bits a pixel are blue, green, red, alpha in memory.
                    var rect = new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height);
                    var data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    byte[] pixels = new byte[data.Stride * bmp.Height];
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                    bmp.UnlockBits(data);
                    Result res = new BarcodeReaderGeneric().Decode(new RGBLuminanceSource(pixels, bmp.Width, bmp.Height, RGBLuminanceSource.BitmapFormat.BGRA32));
                    if (res != null)
                    {
                        if (res.Text.StartsWith(OTPAuth.OTPHeader))
                        {
                            return res.Text;
                        }
                        else
                        {
                            MainWindow.LogMessage($"QR data doesn't start with recognized otp header: '{res.Text}'.", BasicLogger.LogLevels.Error);
                        }
                    }
                }
                return "";
            }

        }
    }
}
