/*
 * Captures the whole virtual desktop, covering every monitor, as one bitmap and looks for a QR
 * code in it. If the code's text is an otpauth TOTP URI, the label and query parameters are split
 * out, and the secret parameter is kept when present. A separate static check tells whether a
 * string decodes as non-empty Base32.
 */
using OtpNet;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZXing;

namespace TechClient.Classes
{
	class QRGrabber
	{
		public string Label = "";
		public string Secret = "";
		public Dictionary<string, string> RawData = new Dictionary<string, string>();

		public static QRGrabber Grab()
		{
			QRGrabber result = new QRGrabber();
			// VirtualScreen spans all monitors, and Left and Top can be negative when a monitor
			// sits left of or above the primary one, so the copy starts there and lands at bitmap
			// origin 0,0.
			int height = SystemInformation.VirtualScreen.Height;
			int width = SystemInformation.VirtualScreen.Width;
			int top = SystemInformation.VirtualScreen.Top;
			int left = SystemInformation.VirtualScreen.Left;

			using (Bitmap b = new Bitmap(width, height))
			{
				using (Graphics g = Graphics.FromImage(b))
				{
					g.CopyFromScreen(left, top, 0, 0, b.Size);
				}
				// ZXing.Net reads raw pixels: 32 bits a pixel are blue, green, red, alpha in memory.
				var data = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				// Stride times height covers every row as laid out in memory.
				byte[] pixels = new byte[data.Stride * data.Height];
				System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
				b.UnlockBits(data);
				Result qr = new BarcodeReaderGeneric().Decode(new RGBLuminanceSource(pixels, data.Width, data.Height, RGBLuminanceSource.BitmapFormat.BGRA32));
				// Decode returns null when no code is found, which makes this comparison false, so
				// result keeps its empty Label and Secret.
				if (qr?.Text.StartsWith("otpauth://totp/") == true)
				{
					string[] bits = qr.Text.Substring("otpauth://totp/".Length).Split('?');
					result.Label = bits[0];
					// Each pair is split on '=' into a key and a value, giving {secret: ABC,
					// issuer: Example} for the example above.
					result.RawData = bits[1].Split('&').Select(str => str.Split('=')).ToDictionary(s => s[0], s => s[1]);
					if (result.RawData.ContainsKey("secret"))
					{
						result.Secret = result.RawData["secret"];
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Returns true only when value decodes from Base32 to at least one byte, and any decoding
		/// exception counts as invalid.
		/// </summary>
		public static bool ValidateTOTPSecret(string value)
		{
			try
			{
				byte[] bytes = OtpNet.Base32Encoding.ToBytes(value);
				if (bytes.Length < 1)
				{
					return false;
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
