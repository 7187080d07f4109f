/*
 * Puts text on the clipboard and, for a positive number of seconds, removes it again once that
 * time has passed, showing the seconds left through SetMessage. A one-shot System.Threading.Timer
 * fires on a pool thread each second and re-arms itself until ClearAtTime is past. The final clear
 * is dispatched to the host's UI thread, and it happens only if the clipboard still holds the
 * copied text.
 */
using System;
using System.Threading;
using System.Windows;

namespace Telreria.TechClient {
    public class ClearingClipboard {
        System.Windows.Controls.UserControl HostControl;
        Action<string> SetMessage;

        Timer ClipboardClear;
        DateTime ClearAtTime;
        Telreria.Consts.GetWhat CopiedWhat;
        public ClearingClipboard(PasswordControlInterface hostControl) : this(hostControl, hostControl.SetMessage) { }
        /// <summary> For a host that is no PasswordControlInterface, such as the older generation's controls. </summary>
        public ClearingClipboard(System.Windows.Controls.UserControl hostControl, Action<string> setMessage) {
            HostControl = hostControl;
            SetMessage = setMessage;
        }

        /// <summary>
        /// Stops and drops the timer, then clears the clipboard only when its text equals
        /// newContents, so any text the user copied since is kept. Clipboard errors are logged.
        /// </summary>
        void ClearClipboardFinally(object newContents) {
            if(ClipboardClear != null) {
                ClipboardClear.Change(-1, -1);
                ClipboardClear.Dispose();
                ClipboardClear = null;
            }
            try {
                if(Clipboard.ContainsText() && (Clipboard.GetText() == (string)newContents)) {
                    Clipboard.Clear();
                }
            } catch(Exception e) {
                MainWindow.LogMessage("Exception encountered in ClearClipboardFinally: '" + e.Message + "'.");
            }
        }

        public void CancelTimer() {
            // Ends the countdown now: the callback fires at once and clears the clipboard.
            ClearAtTime = DateTime.MinValue;
            ClipboardClear?.Change(0, -1);
        }

        void ClearClipboardWithAccess(object newContents) {
            if(ClearAtTime < DateTime.Now) {
                PasswordControlInterface.CallDispatched(HostControl.Dispatcher, () => ClearClipboardFinally(newContents));
                SetMessage("");
                return;
            }

            var waitTime = ClearAtTime.Subtract(DateTime.Now);
            // With 10 seconds, the first tick, one second after copying, shows "(Cleared in 9s)".
            // The text is removed at the first tick after the deadline.
            SetMessage((CopiedWhat == Telreria.Consts.GetWhat.OTP ? "OTP" : "Password") + " Copied\n(Cleared in " + waitTime.TotalSeconds.ToString("0") + "s)");
            // The UI thread swaps the timer under this lock, so a disposed one is never re-armed.
            lock(this) {
                if(ClipboardClear == null) {
                    ClipboardClear = new Timer(ClearClipboardWithAccess, newContents, 1000, -1);
                } else {
                    ClipboardClear.Change(1000, -1);
                }
            }
        }

        /// <summary>
        /// Seconds of 0 or less leave the text on the clipboard.
        /// </summary>
        public void SetClipboardWithAutoclear(string newContents, int seconds = 0, Telreria.Consts.GetWhat what = Telreria.Consts.GetWhat.Password) {
            // Any pending timer is stopped and the clipboard cleared before the new text is set.
            // WPF's Clipboard needs an STA thread, so call this from the UI thread.
            lock(this) {
                if(ClipboardClear != null) {
                    ClipboardClear.Change(-1, -1);
                    ClipboardClear.Dispose();
                    ClipboardClear = null;
                    Clipboard.Clear();
                }
                if(seconds > 0) {
                    CopiedWhat = what;
                    ClearAtTime = DateTime.Now.AddSeconds(seconds);
                    ClipboardClear = new Timer(ClearClipboardWithAccess, newContents, 1000, -1);
                }
            }
            Clipboard.SetDataObject(newContents);
        }
    }
}
