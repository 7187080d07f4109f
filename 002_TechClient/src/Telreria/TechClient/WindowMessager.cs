/*
 * Passes a string between processes with the Windows WM_COPYDATA message. The sender encodes it as
 * UTF-8, copies the bytes and a COPYDATASTRUCT pointing at them into unmanaged memory, and sends
 * the message to each top-level window whose title equals the given name. The receiver hooks its
 * own window's message loop through ListenForMessages, and ReceiveMessage turns the bytes back
 * into a string for MainWindow.OnMessageReceived.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Telreria.TechClient {
    // This class lets a second instance of SDDL connect to the application already running.
    class WindowMessager {
        //found https://stackoverflow.com/questions/3100221/c-sharp-getting-windows-handles-of-all-windows-that-have-a-certain-title
        #region find desktop windows api
        public delegate bool WindowEnumDelegate(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern bool SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int EnumDesktopWindows(IntPtr DeskTopHandle, WindowEnumDelegate x, int y);

        [DllImport("user32.Dll")]
        public static extern void GetWindowText(IntPtr h, System.Text.StringBuilder s, int nMaxCount);
        #endregion

        /// <summary>
        /// Needs a window that already has a handle. Any failure, such as there being no HwndSource
        /// yet, is logged at Debug level and leaves no hook in place.
        /// </summary>
        public static void ListenForMessages(MainWindow listeningWindow) {
            try {
                var helper = new WindowInteropHelper(listeningWindow);
                HwndSource.FromHwnd(helper.Handle).AddHook(new HwndSourceHook(ReceiveMessage));
            } catch(Exception e) {
                MainWindow.LogMessage("Failed to listen: " + e.Message, BasicLogger.LogLevels.Debug);
            }
        }

        private static readonly int WM_COPYDATA = 0x4A;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct COPYDATASTRUCT {
            public IntPtr dwData;          // Any value the sender chooses.  Perhaps its main window handle?
            public int cbData;       // The count of bytes in the message.
            public IntPtr lpData;          // The address of the message.
        }

        /// <summary>
        /// Runs on the window's thread. The data is valid only while the message is being handled,
        /// so it is copied into a string at once. Other messages are left unhandled.
        /// </summary>
        public static IntPtr ReceiveMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            if(msg == WM_COPYDATA) {
                var recvData = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
                // The sender encodes UTF-8 and sends the byte count in cbData.
                var dataAsString = Marshal.PtrToStringUTF8(recvData.lpData, recvData.cbData);
                var mainWindow = Application.Current.MainWindow as MainWindow;
                mainWindow.OnMessageReceived(dataAsString);
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// SendMessage waits until each receiver returns, so both unmanaged buffers stay allocated
        /// until every matching window has read them. They are freed only after the enumeration
        /// ends.
        /// </summary>
        public static void SendMessageToAnotherWindow(string windowName, string message) {
            var bytes = System.Text.Encoding.UTF8.GetBytes(message);
            var len = bytes.Length;
            var ptrSend = Marshal.AllocHGlobal(len);
            Marshal.Copy(bytes, 0, ptrSend, len);
            var cds = new COPYDATASTRUCT();
            cds.dwData = (IntPtr)1;
            cds.cbData = len;
            cds.lpData = ptrSend;

            IntPtr cdsPtr = Marshal.AllocHGlobal(Marshal.SizeOf(cds));
            Marshal.StructureToPtr(cds, cdsPtr, fDeleteOld: false);

            EnumDesktopWindows(IntPtr.Zero, delegate (IntPtr hWnd, IntPtr lParam) {
                // A title longer than this buffer is cut off and will not match.
                System.Text.StringBuilder sb = new System.Text.StringBuilder(1048);
                GetWindowText(hWnd, sb, sb.Capacity);
                if(sb.ToString() == windowName) {
                    SendMessage(hWnd, WM_COPYDATA, IntPtr.Zero, lParam: cdsPtr);
                }
                // Returning true keeps the enumeration going, so every window with that title
                // receives the message.
                return true;
            }, 0);
            Marshal.FreeHGlobal(ptrSend);
            Marshal.FreeHGlobal(cdsPtr);
        }
    }
}
