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
			// VirtualScreen covers every monitor, and Left or Top can be negative when a monitor
			// sits left of or above the primary one.
			int height = SystemInformation.VirtualScreen.Height;
			int width = SystemInformation.VirtualScreen.Width;
			int top = SystemInformation.VirtualScreen.Top;
			int left = SystemInformation.VirtualScreen.Left;

			using (Bitmap b = new Bitmap(width, height))
			{
				using (Graphics g = Graphics.FromImage((Image)b))
				{
					g.CopyFromScreen(left, top, 0, 0, b.Size);
				}
				BarcodeReader reader = new BarcodeReader();
				// Decode returns null when no barcode is found, which the null-conditional below
				// handles.
				Result qr = reader.Decode(b);
				if (qr?.Text.StartsWith("otpauth://totp/") == true)
				{
					string[] bits = qr.Text.Substring("otpauth://totp/".Length).Split('?');
					result.Label = bits[0];
					result.RawData = bits[1].Split('&').Select(str => str.Split('=')).ToDictionary(s => s[0], s => s[1]);
					if (result.RawData.ContainsKey("secret"))
					{
						result.Secret = result.RawData["secret"];
					}
				}
				return result;
			}
		}

		public static bool ValidateTOTPSecret(string value)
		{
			try
			{
				// ToBytes throws on characters outside Base32, and the catch turns that into
				// false.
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
