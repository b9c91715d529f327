/*
 * Gives the process a user32 PostMessage binding and a message number registered under a fixed
 * name, so every instance that registers the same name gets the same number and they can signal
 * each other by broadcast.
 */
using System;
using System.Runtime.InteropServices;

namespace DirectPrintUI
{
    internal class NativeMethods
    {
        public const int HWND_BROADCAST = 0xffff;

        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);
        [DllImport("user32")]
        public static extern int RegisterWindowMessage(string message);

        /// <summary>
        /// Computed once, when the class is first used; it is -1 when registration isn't possible.
        /// </summary>
        internal readonly static int WM_ALVEZA_DIRECT_PRINT_UI = RegisterWindowMessageOrNone("WM_ALVEZA_DIRECT_PRINT_UI");

        /// <summary>
        /// Where user32 has no such entry (Mono off Windows) no message is registered; -1 matches
        /// no window message.
        /// </summary>
        static int RegisterWindowMessageOrNone(string message)
        {
            try
            {
                return RegisterWindowMessage(message);
            }
            catch (EntryPointNotFoundException)
            {
                return -1;
            }
            catch (DllNotFoundException)
            {
                return -1;
            }
        }
    }
}
