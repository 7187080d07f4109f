using ZXing;
using ZXing.Windows.Compatibility;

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
                    Result res = new ZXing.BarcodeReader().Decode(bmp);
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
