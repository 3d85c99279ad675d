/*
 * Renames the buttons of standard Windows message boxes shown on a thread that called Register. A
 * thread-local hook sees each message after its window procedure has run. When a window of dialog
 * class #32770 has handled WM_INITDIALOG, each standard button id it contains gets the text from
 * the matching field. Call Register and Unregister on the thread that shows the message boxes,
 * because the hook handle is kept per thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CyroTo.UI.Utils
{
    /// <summary>
    /// Gives the buttons of the Windows message box the texts set here (e.g. translated): while
    /// registered, a hook on the registering thread renames the buttons of each message box
    /// dialog as it is created.
    /// </summary>
    public static class MessageBoxManager
    {
        /// <summary>
        /// These are read again at each dialog init, so changing a field affects the next message
        /// box; the ampersand makes the following letter the access key.
        /// </summary>
        public static string OK = "&OK";
        public static string Cancel = "&Cancel";
        public static string Abort = "&Abort";
        public static string Retry = "&Retry";
        public static string Ignore = "&Ignore";
        public static string Yes = "&Yes";
        public static string No = "&No";

        /// <summary>
        /// This hook type runs after the window procedure returns, so the buttons already exist
        /// when WM_INITDIALOG is seen.
        /// </summary>
        private const int WH_CALLWNDPROCRET = 12;
        private const int WM_INITDIALOG = 0x0110;
        private const int IDOK = 1, IDCANCEL = 2, IDABORT = 3, IDRETRY = 4, IDIGNORE = 5, IDYES = 6, IDNO = 7;

        private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Kept in a static field so the delegate handed to native code is not garbage-collected
        /// while a hook uses it.
        /// </summary>
        private static readonly HookProc hookProc = MessageBoxHookProc;

        [ThreadStatic]
        private static IntPtr hHook;

        public static void Register()
        {
            // Repeated calls on one thread keep the first hook instead of stacking more hooks.
            if (hHook == IntPtr.Zero)
                hHook = SetWindowsHookEx(WH_CALLWNDPROCRET, hookProc, IntPtr.Zero, GetCurrentThreadId());
        }

        public static void Unregister()
        {
            if (hHook != IntPtr.Zero)
            {
                UnhookWindowsHookEx(hHook);
                hHook = IntPtr.Zero;
            }
        }

        private static IntPtr MessageBoxHookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // For a negative code the message is only passed on.
            if (nCode >= 0)
            {
                var msg = (CWPRETSTRUCT)Marshal.PtrToStructure(lParam, typeof(CWPRETSTRUCT));
                // Ten characters are enough for "#32770"; a longer class name is cut short and
                // cannot match.
                var className = new StringBuilder(10);
                if (msg.message == WM_INITDIALOG && GetClassName(msg.hwnd, className, className.Capacity) > 0 && className.ToString() == "#32770")
                {
                    SetButtonText(msg.hwnd, IDOK, OK);
                    SetButtonText(msg.hwnd, IDCANCEL, Cancel);
                    SetButtonText(msg.hwnd, IDABORT, Abort);
                    SetButtonText(msg.hwnd, IDRETRY, Retry);
                    SetButtonText(msg.hwnd, IDIGNORE, Ignore);
                    SetButtonText(msg.hwnd, IDYES, Yes);
                    SetButtonText(msg.hwnd, IDNO, No);
                }
            }

            // Every message, handled or not, goes on to the next hook in the chain.
            return CallNextHookEx(hHook, nCode, wParam, lParam);
        }

        private static void SetButtonText(IntPtr dialog, int id, string text)
        {
            var button = GetDlgItem(dialog, id);
            if (button != IntPtr.Zero)
                SetWindowText(button, text);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CWPRETSTRUCT
        {
            public IntPtr lResult;
            public IntPtr lParam;
            public IntPtr wParam;
            public uint message;
            public IntPtr hwnd;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hInstance, int threadId);

        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr idHook);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr idHook, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDlgItem(IntPtr hDlg, int nIDDlgItem);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetWindowText(IntPtr hWnd, string lpString);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("kernel32.dll")]
        private static extern int GetCurrentThreadId();
    }
}
