/*
 * Types a stored username and/or password into whichever window holds the keyboard focus, after a
 * countdown run on a worker thread. SetSendKeys stores the values, reads the countdown length in
 * seconds and starts KeySenderFunction, which reports each stage through the host's SetMessage.
 * ResetSend sets the shared counter to -1 and interrupts the thread. Each typing step checks that
 * the counter is still 0, so a cancel stops whatever remains. The three volatile fields carry all
 * the state shared between the UI thread and the worker.
 */
using Telreria.TechClient;
using System;
using System.Threading;
using System.Windows;
using WindowsInput;
using WindowsInput.Native;

namespace TechClient {
    public class KeySender {
        readonly MainWindow MainWindow;
        readonly PasswordControlInterface HostControl;

        Thread KeySenderThread;
        volatile string UserNameToSend = "";
        volatile string PasswordToSend = "";
        /// <summary>
        /// -1 means idle or cancelled, a positive value counts the seconds left, and 0 means the
        /// countdown has finished and typing may go on.
        /// </summary>
        volatile int CurrentSecondsRemaining = -1;

        public KeySender(PasswordControlInterface hostControl) {
            MainWindow = Application.Current.MainWindow as MainWindow;
            HostControl = hostControl;
        }

        void SetMessage(string message = "") {
            HostControl.SetMessage(message);
        }

        void ResetAllButtonTexts() {HostControl.ResetAllButtonTexts();}

        public void CancelSend() {ResetSend();}
        public void ResetSend() {ResetSendKeys();}

        /// <summary>
        /// With SendDelay 3 and focus elsewhere, the message shows 3, 2 and 1 a second apart, the
        /// counter reaches 0 and typing starts. A SendDelay of 0 types at once, and a negative one
        /// types nothing.
        /// </summary>
        void KeySenderFunction() {
            try {
                var startWaiting = DateTime.Now;
                var waitingMessage = new WaitingMessage();
                while(CurrentSecondsRemaining > 0) {
                    // The countdown holds while this window stays active and the focus-change
                    // option is set. startWaiting is taken when the thread starts, so the 10
                    // second limit counts the whole run, not only this waiting.
                    if(MainWindow.CachedIsActive && MainWindow.StartCountDownOnFocusChange) {
                        SetMessage(waitingMessage.Message);
                        Thread.Sleep(new TimeSpan(0, 0, 0, 0, 150));
                        // if we are too long abort
                        if((DateTime.Now - startWaiting).TotalSeconds > 10.0) {
                            CurrentSecondsRemaining = -1;
                            SetMessage("Aborting");
                        }
                    } else {
                        SetMessage(CurrentSecondsRemaining.ToString());
                        CurrentSecondsRemaining--;
                        Thread.Sleep(new TimeSpan(0, 0, 1));
                    }
                }

                if(CurrentSecondsRemaining == 0) {
                    //abort so if focus errored hitting space bar doesn't active mouse focused button
                    if(MainWindow.CachedIsActive) {
                        SetMessage("Aborting");
                    } else {//send data
                        SetMessage("Sending...");
                        var sim = new InputSimulator();
                        if(CurrentSecondsRemaining == 0 && UserNameToSend.Length > 0) {
                            // A false return from the helper ends the thread at once, skipping the
                            // closing pause, the cleared message and the button reset below.
                            if(!InputSimulatorHelper.SendTextAsKeyStrokes(sim, UserNameToSend, MainWindow)) {
                                SetMessage("Aborted");
                                return;
                            }
                        }
                        // Tab and Enter are sent only when both values are present, so a lone
                        // username or password is typed without them.
                        if(CurrentSecondsRemaining == 0 && (UserNameToSend.Length > 0 && PasswordToSend.Length > 0)) {
                            InputSimulatorHelper.SendKey(sim, VirtualKeyCode.TAB);
                            InputSimulatorHelper.KeyBoardTabDelay(sim);
                        }
                        if(CurrentSecondsRemaining == 0 && PasswordToSend.Length > 0) {
                            if(!InputSimulatorHelper.SendTextAsKeyStrokes(sim, PasswordToSend, MainWindow)) {
                                SetMessage("Aborted");
                                return;
                            }
                        }
                        if(CurrentSecondsRemaining == 0 && (UserNameToSend.Length > 0 && PasswordToSend.Length > 0)) {
                            InputSimulatorHelper.SendKey(sim, VirtualKeyCode.RETURN);
                        }
                        SetMessage("...Sent");
                    }
                }

                Thread.Sleep(new TimeSpan(0, 0, 1));
                SetMessage("");
                ResetAllButtonTexts();
            } catch(Exception e) {
                // Interrupting the thread raises ThreadInterruptedException here, which is logged at
                // Debug level.
                MainWindow.LogMessage("KeySenderFunction encountered an exception: '" + e.Message + "'.", BasicLogger.LogLevels.Debug);
            }
        }

        /// <summary>
        /// This also runs with no thread, just to clear the stored credentials. The counter is set
        /// to -1 first so that the worker, once woken, leaves its loop and skips sending.
        /// </summary>
        void ResetSendKeys() {
            if(KeySenderThread != null) {
                CurrentSecondsRemaining = -1;
                // Interrupt wakes a sleep, and typing in progress stops at its next check of the
                // counter; the join waits at most 250 ms.
                KeySenderThread.Interrupt();
                KeySenderThread.Join(new TimeSpan(0, 0, 0, 0, 250));
                KeySenderThread = null;
                SetMessage("");
            }
            UserNameToSend = "";
            PasswordToSend = "";
            CurrentSecondsRemaining = -1;
        }

        /// <summary>
        /// Expects at least two elements, with the username first and the password second; a
        /// shorter array throws IndexOutOfRangeException.
        /// </summary>
        public void SetSendKeys(string[] credentials) {
            SetSendKeys(credentials[0], credentials[1]);
        }

        public void SetSendKeys(string user, string password) {
            UserNameToSend = user;
            PasswordToSend = password;
            // The delay option is read as whole seconds, one loop pass per second. The keyboard
            // delay is handed to the helper before the thread starts.
            CurrentSecondsRemaining = MainWindow.Options.GetOptionInt("SendDelay");
            InputSimulatorHelper.SetKeyboardDelay(MainWindow.Options.GetOptionInt("KeyboardDelay"));
            KeySenderThread = new Thread(new ThreadStart(KeySenderFunction));
            KeySenderThread.Start();
        }
    }
}
