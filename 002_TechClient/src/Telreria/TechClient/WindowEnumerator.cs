/*
 * Collects, in its constructor, the titles of other processes' visible top-level windows through
 * the Win32 EnumWindows callback, so the list is a snapshot taken when the object is built. Each
 * title has its white space made single, empty titles are skipped, and repeats are kept once in
 * first-seen order. ToString joins the titles one per line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Telreria.TechClient
{
    /// <summary>
    /// The titles of the visible top-level windows of other programs, trimmed, with runs of white
    /// space made single, each once.
    /// </summary>
    public class WindowEnumerator
    {
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        public List<string> CanonTitles { get; } = new List<string>();

        public WindowEnumerator(bool logWindowTitles)
        {
            // Windows belonging to this process are skipped by comparing each window's process ID
            // with this one.
            uint self = (uint)Environment.ProcessId;
            EnumWindows((hWnd, _) =>
            {
                GetWindowThreadProcessId(hWnd, out uint pid);
                if (pid != self && IsWindowVisible(hWnd))
                {
                    // A 1024-character buffer holds at most 1023 title characters plus the
                    // terminator; longer titles are cut.
                    var sb = new StringBuilder(1024);
                    GetWindowText(hWnd, sb, sb.Capacity);
                    // Splitting with a null separator splits on any white space, so "  Report
                    // -\tEditor " becomes "Report - Editor".
                    string title = string.Join(' ', sb.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
                    if (title != "" && !CanonTitles.Contains(title))
                    {
                        CanonTitles.Add(title);
                        if (logWindowTitles)
                        {
                            MainWindow.LogMessage("Window: " + title, BasicLogger.LogLevels.Debug);
                        }
                    }
                }
                // Returning true keeps the enumeration going through every window.
                return true;
            }, IntPtr.Zero);
        }

        public override string ToString()
        {
            return string.Join(Environment.NewLine, CanonTitles);
        }
    }
}
