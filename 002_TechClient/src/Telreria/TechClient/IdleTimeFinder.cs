/*
 * Reports how long the session has had no keyboard or mouse input, using GetLastInputInfo. Both
 * that tick and Environment.TickCount count milliseconds since boot, so their difference is the
 * idle time.
 */
using System;
using System.Runtime.InteropServices;

namespace Telreria.TechClient
{
    public class IdleTimeFinder
    {
        [DllImport("User32.dll", EntryPoint = "GetLastInputInfo", SetLastError = true)]
        static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [DllImport("Kernel32.dll", EntryPoint = "GetLastError")]
        static extern uint GetLastError();

        public static uint GetIdleTime()
        {
            LASTINPUTINFO lastTickInputInfo = new LASTINPUTINFO();
            // GetLastInputInfo needs cbSize set to the struct size before the call.
            lastTickInputInfo.cbSize = (uint)Marshal.SizeOf(lastTickInputInfo);
            GetLastInputInfo(ref lastTickInputInfo);
            // Unsigned subtraction still gives the right gap after the tick counter wraps. For
            // example, TickCount 125000 minus dwTime 5000 gives 120000 ms.
            return (uint)Environment.TickCount - lastTickInputInfo.dwTime;
        }

        public static uint GetIdleMinutes()
        {
            // Integer division truncates, so 179999 ms gives 2 minutes.
            return GetIdleTime() /1000 / 60;
        }

        public static long GetLastInputTime()
        {
            LASTINPUTINFO lastTickInputInfo = new LASTINPUTINFO();
            lastTickInputInfo.cbSize = (uint)Marshal.SizeOf(lastTickInputInfo);
            // Unlike GetIdleTime, a failed call here throws, with the Win32 error code as the
            // message.
            if (!GetLastInputInfo(ref lastTickInputInfo))
            {
                throw new Exception(Marshal.GetLastWin32Error().ToString());
            }
            return lastTickInputInfo.dwTime;
        }
    }
}
