/*
 * Learns the active keyboard layout by typing synthetic keys into the dialog's own text box and
 * recording the single character each key or key combination produced. The results go to
 * InputSimulatorHelper as custom key mappings. Start runs KeySender on a worker thread. For each
 * probe the worker clears the box through the dispatcher, sends the key, waits, then synchronously
 * saves the box into the static text field and reads it. When probing ends, EndThread runs on the
 * UI thread, checks focus and the required characters, and closes the dialog with true. The cancel
 * button stops the worker, reloads the saved mappings and closes with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using WindowsInput;
using WindowsInput.Native;

namespace Telreria.TechClient
{
    /// <summary>
    /// This is a modal dialog that presents the user with start/stop buttons and a progress bar while presenting
    /// a hidden window that is waiting for keystroke timing
    /// </summary>
    public partial class InputMapping : Window
    {

        //Thread
        Thread keySenderThread;
        /// <summary>
        /// Tracks whether this window has focus. Synthetic keys go to whichever window is focused,
        /// so the worker stops probing once this turns false.
        /// </summary>
        private bool Cached_Active = true;
        /// <summary>
        /// Stop flag for the worker. The UI thread clears it; the worker checks it between probes.
        /// </summary>
        bool run = true;

        //Static current string - note there is a dialog per analysis
        static string text = "";

        /// <summary>
        /// Progress counter shared by all runs. It advances once per SaveText and is reset by
        /// Start.
        /// </summary>
        static int current = 0;

        //List of keycodes to check
        List<VirtualKeyCode> keycodes = new List<VirtualKeyCode>() {
            VirtualKeyCode.BACK, VirtualKeyCode.SPACE,
            VirtualKeyCode.VK_0, VirtualKeyCode.VK_1, VirtualKeyCode.VK_2,
            VirtualKeyCode.VK_3, VirtualKeyCode.VK_4, VirtualKeyCode.VK_5, VirtualKeyCode.VK_6,
            VirtualKeyCode.VK_7, VirtualKeyCode.VK_8, VirtualKeyCode.VK_9, VirtualKeyCode.VK_A,
            VirtualKeyCode.VK_B, VirtualKeyCode.VK_C, VirtualKeyCode.VK_D, VirtualKeyCode.VK_E,
            VirtualKeyCode.VK_F, VirtualKeyCode.VK_G, VirtualKeyCode.VK_H,
            VirtualKeyCode.VK_I, VirtualKeyCode.VK_J, VirtualKeyCode.VK_K, VirtualKeyCode.VK_L,
            VirtualKeyCode.VK_M, VirtualKeyCode.VK_N, VirtualKeyCode.VK_O,
            VirtualKeyCode.VK_P, VirtualKeyCode.VK_Q, VirtualKeyCode.VK_R, VirtualKeyCode.VK_S,
            VirtualKeyCode.VK_T, VirtualKeyCode.VK_U, VirtualKeyCode.VK_V, VirtualKeyCode.VK_W,
            VirtualKeyCode.VK_X, VirtualKeyCode.VK_Y, VirtualKeyCode.VK_Z, 
            VirtualKeyCode.MULTIPLY,
            VirtualKeyCode.ADD,
            VirtualKeyCode.SEPARATOR,
            VirtualKeyCode.SUBTRACT,
            VirtualKeyCode.DIVIDE,
            VirtualKeyCode.OEM_1,
            VirtualKeyCode.OEM_2,
            VirtualKeyCode.OEM_3,
            VirtualKeyCode.OEM_4,
            VirtualKeyCode.OEM_5,
            VirtualKeyCode.OEM_6,
            VirtualKeyCode.OEM_7,
            VirtualKeyCode.OEM_8,
            VirtualKeyCode.OEM_102,
            VirtualKeyCode.OEM_PLUS,
            VirtualKeyCode.OEM_COMMA, 
            VirtualKeyCode.OEM_MINUS, 
            VirtualKeyCode.OEM_PERIOD,
            VirtualKeyCode.PROCESSKEY,
            VirtualKeyCode.CRSEL,
            VirtualKeyCode.EXSEL,
            VirtualKeyCode.EREOF,
            VirtualKeyCode.PA1,
            VirtualKeyCode.OEM_CLEAR,
            VirtualKeyCode.NUMPAD0,
            VirtualKeyCode.NUMPAD1,
            VirtualKeyCode.NUMPAD2,
            VirtualKeyCode.NUMPAD3,
            VirtualKeyCode.NUMPAD4,
            VirtualKeyCode.NUMPAD5,
            VirtualKeyCode.NUMPAD6,
            VirtualKeyCode.NUMPAD7,
            VirtualKeyCode.NUMPAD8,
            VirtualKeyCode.NUMPAD9,
            VirtualKeyCode.DECIMAL
        };

        //Constructor
        public InputMapping()
        {
            //Initialize the xaml code
            InitializeComponent();
            // Focus changes feed Cached_Active, which the worker and EndThread both read.
            Activated += InputMapping_Activated;
            Deactivated += InputMapping_Deactivated;
            //IsActivated gets set twice on startup - the first time isn't real
        }

        private void InputMapping_Deactivated(object sender, EventArgs e)
        {
            Cached_Active = false;
        }

        private void InputMapping_Activated(object sender, EventArgs e)
        {
            Cached_Active = true;
        }

        /// <summary>
        /// Each listed key is probed twice, plain and with Shift, and 10 is added on top. With the
        /// 73 listed keys the maximum is 156.
        /// </summary>
        void ButtonStart_Click(object sender, RoutedEventArgs e)
        {
            //Set the Max of the progress bar (always+-)
            ProgressBarKeys.Maximum = keycodes.Count * 2 + 10;
            // Resets the shared counter too, so a second run starts the bar at zero; a run
            // stopped before is allowed to type again.
            ProgressBarKeys.Value = current = 0;
            run = true;
            // A fresh thread is made on every start, because a finished thread cannot be
            // restarted.
            keySenderThread = new Thread(KeySender);
            keySenderThread.Start();
        }

        public void ClearText()
        {
            // Clearing the box means the next probe's output is read alone.
            InputTextBox.Text = "";

            // Focus keeps the next synthetic key landing in this box.
            InputTextBox.Focus();
        }

        public void SaveText()
        {
            // Stores the typed result for the worker to read.
            text = InputTextBox.Text;

            // Postfix increment: the bar shows the count before this save. The first save shows 0
            // and leaves current at 1.
            ProgressBarKeys.Value = current++;
        }

        /// <summary>
        /// Normally queued by KeySender as its last step. By then the worker is finishing, so the
        /// joins below return once it exits.
        /// </summary>
        public void EndThread()
        {
            //Tell the thread to stop
            run = false;
            //Give the thread a moment to stop; it checks run before each key (threads cannot be aborted)
            if (keySenderThread != null)
            {
                // Gives the thread up to a second to see run == false.
                keySenderThread.Join(500);
                // A second 500 ms wait if the worker has not stopped yet.
                if (keySenderThread.ThreadState != ThreadState.Stopped)
                {
                    keySenderThread.Join(500);
                }
                // Dropping the reference makes a later stop skip the join.
                keySenderThread = null;
            }

            // Losing focus means keys may have gone to another window and the mappings are
            // unreliable. The dialog then stays open with no DialogResult set.
            if (!Cached_Active)
            {
                MessageBox.Show("Focus changed during keyboard mapping. Please startup over and don't change focus until the search finishes.");
                return;
            }

            //Load back up any additional keys
            var input_sim = new InputSimulator();
            // The generator's character set defines which characters must be typeable with the
            // learned mappings.
            var pg = new Telreria.PasswordGenerator(16, false, true);
            //Load back up any additional keys that are on our password list
            {
                // A backslash is required too, on top of the generator's characters.
                string commonchars = (pg.AllPossibleCharacters) + "\\";
                var check_chars = commonchars;

                var NotFoundKeys = "";

                // Looks up every required character and collects those with no mapping. For
                // example, if "@" and "~" are missing, the message shows "@~".
                foreach (var cc in check_chars)
                {
                    VirtualKeyCode found_vk;
                    bool found_shift_down, found_control_down, found_alt_down, found_altgr_down, found_space;

                    if (InputSimulatorHelper.GetCustomKeyMapping(input_sim, cc.ToString(), out found_vk, out found_shift_down,
                        out found_control_down, out found_alt_down, out found_altgr_down, out found_space) == false)
                    {
                        NotFoundKeys += cc.ToString();
                    }
                }

                if (NotFoundKeys != "")
                {
                    MessageBox.Show("No key found for \"" + NotFoundKeys + "\" please reset key mapping and contact support@helpdesk.example");
                }
            }

            // Setting DialogResult closes the modal dialog and makes ShowDialog return true. This
            // happens even after the missing-keys message.
            DialogResult = true;
        }

        /// <summary>
        /// Runs on the worker thread. Each step clears the box, types, waits, then saves; the
        /// save waits on the dispatcher, so text is read only after it ran.
        /// </summary>
        public void KeySender()
        {
            // Each probe depends on these waits between clearing, typing and saving.
            var input_sim = new InputSimulator();

            // Clears earlier mappings so that only this run's results are recorded. Cancel
            // restores the saved set.
            InputSimulatorHelper.ResetCustomKeyMappings();

            //Auto map all "simple" keys
            foreach (var keycode in keycodes)
            {
                //Send key code
                if (run == false)
                    break;
                // Focus is checked only before the plain probe of each key.
                if (Cached_Active == false)
                    break;
                // The clear is queued asynchronously. The delay that follows gives the UI thread
                // time to run it before the key is sent.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ClearText();
                }));
                InputSimulatorHelper.KeyBoardDelay(input_sim);
                InputSimulatorHelper.SendKey(input_sim, keycode);
                InputSimulatorHelper.KeyBoardDelay(input_sim);
                // Invoke blocks until SaveText has run on the UI thread, so text holds this
                // probe's result.
                Dispatcher.Invoke(new Action(() =>
                {
                    SaveText();
                }));
                InputSimulatorHelper.KeyBoardDelay(input_sim);
                // Only a single produced character is recorded. Backspace leaves the box empty
                // (length 0), and dead keys or keys that produce nothing leave no mapping.
                if (text.Length == 1)
                {
                    // Records the plain key with no modifiers.
                    InputSimulatorHelper.SetCustomKeyMapping(input_sim, keycode, false, false, false, false, false, text);
                }
                //Send key code with shift
                if (run == false)
                    break;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ClearText();
                }));
                InputSimulatorHelper.KeyBoardDelay(input_sim);
                InputSimulatorHelper.SendShiftKey(input_sim, keycode);
                InputSimulatorHelper.KeyBoardDelay(input_sim);
                Dispatcher.Invoke(new Action(() =>
                {
                    SaveText();
                }));
                InputSimulatorHelper.KeyBoardDelay(input_sim);
                if (text.Length == 1)
                {
                    // Records the same key with the Shift flag set.
                    InputSimulatorHelper.SetCustomKeyMapping(input_sim, keycode, true, false, false, false, false, text);
                }
            }

            //Map Common US characters

            CheckForCharAs(input_sim, VirtualKeyCode.VK_Q, false, true, true, false, false, "@");
            // The first group tries Ctrl+Alt combinations and the second group tries AltGr. Each
            // probe is skipped if its character is already mapped, so the first combination that
            // works wins. For example, if Ctrl+Alt+Q yields "@", the AltGr+2 probe for "@" does
            // nothing.
            CheckForCharAs(input_sim, VirtualKeyCode.OEM_7, false, true, true, false, true, "^");
            CheckForCharAs(input_sim, VirtualKeyCode.OEM_2, false, true, true, false, true, "`");
            CheckForCharAs(input_sim, VirtualKeyCode.VK_8, false, true, true, false, false, "[");
            CheckForCharAs(input_sim, VirtualKeyCode.VK_9, false, true, true, false, false, "]");
            CheckForCharAs(input_sim, VirtualKeyCode.VK_7, false, true, true, false, false, "{");
            CheckForCharAs(input_sim, VirtualKeyCode.VK_0, false, true, true, false, false, "}");
            CheckForCharAs(input_sim, VirtualKeyCode.OEM_1, false, true, true, false, false, "~");
            CheckForCharAs(input_sim, VirtualKeyCode.OEM_PLUS, false, true, true, false, false, "\\");
            CheckForCharAs(input_sim, VirtualKeyCode.OEM_102, false, true, true, false, false, "|");

            CheckForCharAs(input_sim, VirtualKeyCode.VK_2, false, false, false, true, false, "@");
            CheckForCharAs(input_sim, VirtualKeyCode.OEM_4, false, false, false, false, true, "^");
            CheckForCharAs(input_sim, VirtualKeyCode.OEM_102, false, false, false, true, false, "\\");
            CheckForCharAs(input_sim, VirtualKeyCode.OEM_102, true, false, false, true, false, "|");
            CheckForCharAs(input_sim, VirtualKeyCode.OEM_6, false, false, false, true, true, "~");
            CheckForCharAs(input_sim, VirtualKeyCode.OEM_5, false, false, false, true, true, "`");
            CheckForCharAs(input_sim, VirtualKeyCode.OEM_COMMA, false, false, false, true, false, "<");
            CheckForCharAs(input_sim, VirtualKeyCode.OEM_PERIOD, false, false, false, true, false, ">");
            CheckForCharAs(input_sim, VirtualKeyCode.VK_7, false, false, false, true, false, "{");
            CheckForCharAs(input_sim, VirtualKeyCode.VK_8, false, false, false, true, false, "}");
            CheckForCharAs(input_sim, VirtualKeyCode.VK_9, false, false, false, true, false, "[");
            CheckForCharAs(input_sim, VirtualKeyCode.VK_0, false, false, false, true, false, "]");
            CheckForCharAs(input_sim, VirtualKeyCode.OEM_7, false, false, false, true, false, "|");
            CheckForCharAs(input_sim, VirtualKeyCode.OEM_4, false, false, false, true, true, "`");
            CheckForCharAs(input_sim, VirtualKeyCode.OEM_7, false, false, false, true, false, "\\");

            // The end step is queued with BeginInvoke, not Invoke, so this thread can return and
            // EndThread's join can finish.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                EndThread();
            }));
        }

        /// <summary>
        /// Tries one modifier combination for a character that earlier probes did not map. When
        /// space is set, a space follows the combination; on layouts where the combination is a
        /// dead key, that makes it print the character itself. Modifiers are pressed in the order
        /// Shift, Ctrl, Alt, AltGr and released in reverse.
        /// </summary>
        public void CheckForCharAs(InputSimulator input_sim, VirtualKeyCode keycode, bool shift, bool ctrl, bool alt, bool altgr, bool space, string character, bool debug_stop = false)
        {
            //Don't do anything if focus changed or the run was stopped
            if (Cached_Active == false || run == false)
                return;

            VirtualKeyCode found_vk;
            bool found_shift_down, found_control_down, found_alt_down, found_altgr_down, found_space;
            // Does nothing if the character already has a mapping.
            if (InputSimulatorHelper.GetCustomKeyMapping(input_sim, character, out found_vk, out found_shift_down,
                out found_control_down, out found_alt_down, out found_altgr_down, out found_space) == false)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ClearText();
                }));
                InputSimulatorHelper.KeyBoardDelay(input_sim);
                //Do modifiers
                if (shift)
                {
                    InputSimulatorHelper.ShiftDown(input_sim);
                    InputSimulatorHelper.KeyBoardDelay(input_sim);
                }
                if (ctrl)
                {
                    InputSimulatorHelper.CtrlDown(input_sim);
                    InputSimulatorHelper.KeyBoardDelay(input_sim);
                }
                if (alt)
                {
                    InputSimulatorHelper.AltDown(input_sim);
                    InputSimulatorHelper.KeyBoardDelay(input_sim);
                }
                if (altgr)
                {
                    InputSimulatorHelper.AltGrDown(input_sim);
                    InputSimulatorHelper.KeyBoardDelay(input_sim);
                }

                //Send the key
                InputSimulatorHelper.SendKey(input_sim, keycode);
                InputSimulatorHelper.KeyBoardDelay(input_sim);

                //Undo modifiers
                if (altgr)
                {
                    InputSimulatorHelper.AltGrUp(input_sim);
                    InputSimulatorHelper.KeyBoardDelay(input_sim);
                }
                if (alt)
                {
                    InputSimulatorHelper.AltUp(input_sim);
                    InputSimulatorHelper.KeyBoardDelay(input_sim);
                }
                if (ctrl)
                {
                    InputSimulatorHelper.CtrlUp(input_sim);
                    InputSimulatorHelper.KeyBoardDelay(input_sim);
                }
                if (shift)
                {
                    InputSimulatorHelper.ShiftUp(input_sim);
                    InputSimulatorHelper.KeyBoardDelay(input_sim);
                }

                //Set to space if specified
                if (space)
                {
                    // The space goes after the modifiers are released, so it is typed plain.
                    InputSimulatorHelper.SendKey(input_sim, VirtualKeyCode.SPACE);
                    InputSimulatorHelper.KeyBoardDelay(input_sim);
                }

                Dispatcher.Invoke(new Action(() =>
                {
                    SaveText();
                }));

                InputSimulatorHelper.KeyBoardDelay(input_sim);

                //Actions after the send key
                if (debug_stop)
                    debug_stop = false;
                // Unlike the main loop, which accepts any single character, this probe stores a
                // mapping only when exactly the expected character appears.
                if (text.Length == 1 && text == character)
                {
                    InputSimulatorHelper.SetCustomKeyMapping(input_sim, keycode, shift, ctrl, alt, altgr, space, text);
                }
            }
        }

        /// <summary>
        /// Stops the worker the same way EndThread does, then reloads the stored mappings. This
        /// undoes the reset and any partial results before the dialog closes with false.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            //Tell the thread to stop
            run = false;
            //Give the thread a moment to stop; it checks run before each key (threads cannot be aborted)
            if (keySenderThread != null)
            {
                keySenderThread.Join(500);
                if (keySenderThread.ThreadState != ThreadState.Stopped)
                {
                    keySenderThread.Join(500);
                }
                keySenderThread = null;
            }

            //Undo anything done
            InputSimulatorHelper.LoadCustomKeyMapping();

            DialogResult = false;
        }

        private void Window_FocusableChanged(object sender,
            DependencyPropertyChangedEventArgs e)
        {

        }
    }

}
