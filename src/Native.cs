/*
 * Wraps the Win32 calls the app uses: registering hotkeys, bringing a window to the front, two
 * process-wide setup calls, and trimming the working set. Program calls Init before it creates any
 * window, because process DPI awareness has to be set before the first window exists.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BravoRia
{
    internal static class Native
    {
        [DllImport("user32.dll")]
        public static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint key);
        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr h, int id);
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr v);
        [DllImport("kernel32.dll")]
        private static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr min, IntPtr max);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(
            [MarshalAs(UnmanagedType.LPWStr)] string id);

        public static void Init()
        {
            // Each call has its own try, so a missing entry point or other failure in one does not
            // skip the other; the return values are ignored.
            try { SetProcessDpiAwarenessContext((IntPtr)(-4)); }
            catch { }
            try { SetCurrentProcessExplicitAppUserModelID("BravoRia"); }
            catch { }
        }

        // 使わなくなったページをWindowsに返す
        public static void Trim()
        {
            try
            {
                // Passing -1 for both sizes asks Windows to remove as many pages as possible from
                // the working set; they are paged back in when used again.
                SetProcessWorkingSetSize(
                    Process.GetCurrentProcess().Handle, (IntPtr)(-1), (IntPtr)(-1));
            }
            catch { }
        }
    }
}
