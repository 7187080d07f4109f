/*
 * Turns text into simulated key presses for another window, one character at a time, with a pause
 * after each. For each character, SendTextAsKeyStrokes first looks in the custom mapping, which
 * LoadCustomKeyMapping fills from keymapping.json and SetCustomKeyMapping extends. If that fails
 * it tries a fixed US layout table, and if that fails too it sends the character as Unicode text.
 * The mapping, the delays and the file are static state shared by every caller, so a change made
 * for one text applies to every later one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using WindowsInput;
using WindowsInput.Native;

namespace Telreria.TechClient
{
    /// <summary>
    /// One key (with its modifiers) that gives a character on the target's keyboard layout.
    /// </summary>
    public class KeyMapping
    {
        public VirtualKeyCode Key { get; set; }
        public bool Shift { get; set; }
        public bool Ctrl { get; set; }
        public bool Alt { get; set; }
        public bool AltGr { get; set; }
        /// <summary>
        /// Space follows the key, which turns a dead key into its character.
        /// </summary>
        public bool Space { get; set; }
    }

    /// <summary>
    /// Types text as key strokes. Characters go through the custom key mapping made by InputMapping
    /// when there is one, else through a US keyboard layout; characters neither knows are typed as
    /// Unicode characters.
    /// </summary>
    public static class InputSimulatorHelper
    {
        /// <summary>
        /// Null means no custom mapping. The keys are one-character strings, as built from each
        /// typed char.
        /// </summary>
        public static Dictionary<string, KeyMapping>? CustomKeyMapping;
        /// <summary>
        /// Milliseconds slept after every typed character. keyboard_tab_delay is slept only where
        /// KeyBoardTabDelay is called.
        /// </summary>
        public static int keyboard_delay = 50;
        public static int keyboard_tab_delay = 50;

        private static string KeyMappingPath => Path.Combine(Consts.TelreriaSoftwarePath, "keymapping.json");

        /// <summary>
        /// The three tables line up by position: the character at index i in USUnshifted or
        /// USShifted is made by USKeys[i], with Shift for the second table. For example, '5' is
        /// index 5, giving VK_5, and '?' is index 20, giving OEM_2 with Shift.
        /// </summary>
        private const string USUnshifted = "`1234567890-=[]\\;',./";
        private const string USShifted = "~!@#$%^&*()_+{}|:\"<>?";
        private static readonly VirtualKeyCode[] USKeys = {
            VirtualKeyCode.OEM_3, VirtualKeyCode.VK_1, VirtualKeyCode.VK_2, VirtualKeyCode.VK_3, VirtualKeyCode.VK_4, VirtualKeyCode.VK_5,
            VirtualKeyCode.VK_6, VirtualKeyCode.VK_7, VirtualKeyCode.VK_8, VirtualKeyCode.VK_9, VirtualKeyCode.VK_0, VirtualKeyCode.OEM_MINUS,
            VirtualKeyCode.OEM_PLUS, VirtualKeyCode.OEM_4, VirtualKeyCode.OEM_6, VirtualKeyCode.OEM_5, VirtualKeyCode.OEM_1, VirtualKeyCode.OEM_7,
            VirtualKeyCode.OEM_COMMA, VirtualKeyCode.OEM_PERIOD, VirtualKeyCode.OEM_2 };

        /// <summary>
        /// No saved mapping leaves CustomKeyMapping null.
        /// </summary>
        public static void LoadCustomKeyMapping()
        {
            // Loading replaces the mapping in memory, so entries added with SetCustomKeyMapping
            // and not saved are lost.
            CustomKeyMapping = File.Exists(KeyMappingPath) ? JSON.TryDeserialize<Dictionary<string, KeyMapping>>(File.ReadAllText(KeyMappingPath)) : null;
        }

        public static void SaveCustomKeyMapping()
        {
            if (CustomKeyMapping == null)
            {
                // A null mapping is saved by removing the file, so the next LoadCustomKeyMapping
                // also finds none.
                File.Delete(KeyMappingPath);
                return;
            }
            KeysAES.CreateTelreriaDirectory();
            File.WriteAllText(KeyMappingPath, JSON.Serialize(CustomKeyMapping));
        }

        /// <summary>
        /// Forgets the mapping in memory; the saved one stays until SaveCustomKeyMapping.
        /// </summary>
        public static void ResetCustomKeyMappings()
        {
            CustomKeyMapping = null;
        }

        public static bool GetCustomKeyMapping(InputSimulator sim, string character, out VirtualKeyCode key, out bool shift, out bool ctrl, out bool alt, out bool altgr, out bool space)
        {
            KeyMapping? m = null;
            // The == true comparison turns a null mapping, where TryGetValue is never called, into
            // false.
            bool found = CustomKeyMapping?.TryGetValue(character, out m) == true;
            // When nothing is found, the outputs are the default key with every modifier off, so
            // callers check the return value before using them.
            key = m?.Key ?? default;
            shift = m?.Shift ?? false;
            ctrl = m?.Ctrl ?? false;
            alt = m?.Alt ?? false;
            altgr = m?.AltGr ?? false;
            space = m?.Space ?? false;
            return found;
        }

        /// <summary>
        /// The first key found for a character is kept.
        /// </summary>
        public static void SetCustomKeyMapping(InputSimulator sim, VirtualKeyCode key, bool shift, bool ctrl, bool alt, bool altgr, bool space, string character)
        {
            CustomKeyMapping ??= new Dictionary<string, KeyMapping>();
            CustomKeyMapping.TryAdd(character, new KeyMapping { Key = key, Shift = shift, Ctrl = ctrl, Alt = alt, AltGr = altgr, Space = space });
        }

        /// <summary>
        /// A delay of 0 or less keeps the default of 50 ms.
        /// </summary>
        public static void SetKeyboardDelay(int delay)
        {
            keyboard_delay = delay > 0 ? delay : 50;
        }

        public static void KeyBoardDelay(InputSimulator sim) => Thread.Sleep(keyboard_delay);
        public static void KeyBoardTabDelay(InputSimulator sim) => Thread.Sleep(keyboard_tab_delay);

        public static void SendKey(InputSimulator sim, VirtualKeyCode key) => sim.KeyPress(key);

        public static void SendShiftKey(InputSimulator sim, VirtualKeyCode key)
        {
            ShiftDown(sim);
            sim.KeyPress(key);
            ShiftUp(sim);
        }

        public static void ShiftDown(InputSimulator sim) => sim.KeyDown(VirtualKeyCode.SHIFT);
        public static void ShiftUp(InputSimulator sim) => sim.KeyUp(VirtualKeyCode.SHIFT);
        public static void CtrlDown(InputSimulator sim) => sim.KeyDown(VirtualKeyCode.CONTROL);
        public static void CtrlUp(InputSimulator sim) => sim.KeyUp(VirtualKeyCode.CONTROL);
        public static void AltDown(InputSimulator sim) => sim.KeyDown(VirtualKeyCode.MENU);
        public static void AltUp(InputSimulator sim) => sim.KeyUp(VirtualKeyCode.MENU);
        public static void AltGrDown(InputSimulator sim) => sim.KeyDown(VirtualKeyCode.RMENU);
        public static void AltGrUp(InputSimulator sim) => sim.KeyUp(VirtualKeyCode.RMENU);

        /// <summary>
        /// Stops, returning false, as soon as this program's window is active again, so no key
        /// lands in it.
        /// </summary>
        public static bool SendTextAsKeyStrokes(InputSimulator sim, string text, MainWindow mainWindow)
        {
            foreach (char c in text)
            {
                // This is checked before each character, so any characters already typed stay
                // typed when the loop stops partway.
                if (mainWindow.CachedIsActive)
                {
                    return false;
                }
                if (GetCustomKeyMapping(sim, c.ToString(), out VirtualKeyCode key, out bool shift, out bool ctrl, out bool alt, out bool altgr, out bool space))
                {
                    // Modifiers go down in the order Shift, Ctrl, Alt, AltGr and come up in
                    // reverse order, so the key is pressed while all of them are held.
                    if (shift) ShiftDown(sim);
                    if (ctrl) CtrlDown(sim);
                    if (alt) AltDown(sim);
                    if (altgr) AltGrDown(sim);
                    SendKey(sim, key);
                    if (altgr) AltGrUp(sim);
                    if (alt) AltUp(sim);
                    if (ctrl) CtrlUp(sim);
                    if (shift) ShiftUp(sim);
                    // The space is sent after every modifier is released, so it is a plain space;
                    // after a dead key it produces that key's own character.
                    if (space) SendKey(sim, VirtualKeyCode.SPACE);
                }
                else if (GetUSKey(c, out key, out shift))
                {
                    if (shift) SendShiftKey(sim, key); else SendKey(sim, key);
                }
                else
                {
                    // Neither table knows the character, for example é or a tab, so it is sent as
                    // Unicode text whatever the layout.
                    sim.TextEntry(c.ToString());
                }
                // The pause follows every character, whichever path sent it.
                KeyBoardDelay(sim);
            }
            return true;
        }

        private static bool GetUSKey(char c, out VirtualKeyCode key, out bool shift)
        {
            // Shift is worked out before the key, from upper-case ASCII letters and the shifted
            // table; for a lower-case letter or a digit it is false.
            shift = char.IsAsciiLetterUpper(c) || USShifted.Contains(c);
            if (char.IsAsciiLetter(c))
            {
                // Virtual key codes for letters run in alphabetical order. So 'c' becomes 'C', 'C'
                // - 'A' is 2, and the key is VK_A + 2, which is VK_C.
                key = (VirtualKeyCode)((int)VirtualKeyCode.VK_A + char.ToUpperInvariant(c) - 'A');
                return true;
            }
            if (c == ' ')
            {
                key = VirtualKeyCode.SPACE;
                return true;
            }
            // Only the table for the current shift state is searched. A character in neither table
            // gives index -1 and false.
            int i = shift ? USShifted.IndexOf(c) : USUnshifted.IndexOf(c);
            key = i >= 0 ? USKeys[i] : default;
            return i >= 0;
        }
    }
}
