/*
 * Declares user32 calls to show, foreground and notify windows, plus the WM_SETFOCUS message
 * number. SendNotifyMessage takes the message as an IntPtr and passes it on without waiting.
 */
using System;
using System.Runtime.InteropServices;

namespace Velderix.OfficeAddin.Helpers {
    public static class WinApiStatics {
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }

    public static class Win32 {
        [DllImport("user32.dll", EntryPoint = "SendNotifyMessage")]
        private static extern bool SendNotifyMessageNative(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Sends the message without waiting for the window to handle it.
        /// </summary>
        public static bool SendNotifyMessage(IntPtr hWnd, IntPtr msg, IntPtr wParam, IntPtr lParam) {
            // The IntPtr is narrowed to the 32-bit message number the native call takes:
            // WM_SETFOCUS, 0x0007, arrives as 7.
            return SendNotifyMessageNative(hWnd, (uint)msg.ToInt64(), wParam, lParam);
        }
    }

    public enum WindowMessages : uint {
        WM_SETFOCUS = 0x0007
    }
}
