/*
 * Wraps the Win32 calls the quick-search runtime needs: a low-level mouse hook, window lookup and
 * placement, monitor info, simulated key presses and clipboard text. The private imports are
 * reached only through the helper methods at the end, which open and always close the clipboard
 * and pair each key press with its release. The structs mirror the Win32 layouts field for field,
 * so their field order must not change.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace QuickSearchRuntime.Services
{
    /// <summary>
    /// The user32 and kernel32 calls the quick-search runtime makes.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// A low-level mouse hook receives every mouse event in the session and runs on the message
        /// loop of the thread that installed it.
        /// </summary>
        public const int WH_MOUSE_LL = 14;
        public const int WM_LBUTTONDOWN = 0x0201;
        public const int WM_LBUTTONUP = 0x0202;
        /// <summary>
        /// Moves or sizes a window without activating it.
        /// </summary>
        public const uint SWP_NOACTIVATE = 0x0010;
        /// <summary>
        /// With this flag MonitorFromWindow returns the nearest monitor even for a window lying off
        /// every screen.
        /// </summary>
        public const uint MONITOR_DEFAULTTONEAREST = 2;
        /// <summary>
        /// GetAncestor with this flag follows parent links up to the top-level window.
        /// </summary>
        public const uint GA_ROOT = 2;
        /// <summary>
        /// Clipboard text as UTF-16 ending in a null character.
        /// </summary>
        private const uint CF_UNICODETEXT = 13;
        /// <summary>
        /// Clipboard data must live in movable global memory, which GlobalLock turns into a
        /// pointer.
        /// </summary>
        private const uint GMEM_MOVEABLE = 0x0002;
        private const uint KEYEVENTF_KEYUP = 0x0002;
        private const byte VK_CONTROL = 0x11;

        public delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// The structure that lParam points to for low-level mouse events; pt is in screen
        /// coordinates.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MSLLHOOKSTRUCT
        {
            public POINT pt;
            public uint mouseData;
            public uint flags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        /// <summary>
        /// cbSize must hold the struct's size (Marshal.SizeOf) before GetMonitorInfo is called, or
        /// the call fails; rcWork is the monitor minus areas such as the taskbar.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a hook was refused when this
        /// returns zero.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetWindowsHookEx(int idHook, HookProc callback, IntPtr hInstance, uint threadId);

        [DllImport("user32.dll")]
        public static extern bool UnhookWindowsHookEx(IntPtr hHook);

        [DllImport("user32.dll")]
        public static extern IntPtr CallNextHookEx(IntPtr hHook, int code, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetModuleHandle(string moduleName);

        [DllImport("user32.dll")]
        public static extern uint GetDoubleClickTime();

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out POINT point);

        [DllImport("user32.dll")]
        public static extern IntPtr WindowFromPoint(POINT point);

        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        public static extern IntPtr MonitorFromWindow(IntPtr hWnd, uint flags);

        [DllImport("user32.dll")]
        public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO info);

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extraInfo);

        /// <summary>
        /// The number changes each time the clipboard content changes, so comparing it before and
        /// after a copy tells whether new data arrived.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint GetClipboardSequenceNumber();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll")]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll")]
        private static extern bool EmptyClipboard();

        [DllImport("user32.dll")]
        private static extern IntPtr GetClipboardData(uint format);

        [DllImport("user32.dll")]
        private static extern IntPtr SetClipboardData(uint format, IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr hMem);

        /// <summary>
        /// Read once when the class is first used; IsOwnWindow compares each window's owning
        /// process against it.
        /// </summary>
        private static readonly uint OwnProcessId = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;

        /// <summary>
        /// A window of this program (the icon, the popup, the main window).
        /// </summary>
        public static bool IsOwnWindow(IntPtr hWnd)
        {
            GetWindowThreadProcessId(hWnd, out var processId);
            return processId == OwnProcessId;
        }

        public static string GetWindowTitle(IntPtr hWnd)
        {
            // GetWindowText counts the terminating null within maxCount, so longer titles are cut
            // to 511 characters.
            var text = new StringBuilder(512);
            GetWindowText(hWnd, text, text.Capacity);
            return text.ToString();
        }

        /// <summary>
        /// Presses Ctrl with the key, in the foreground window.
        /// </summary>
        public static void SendCtrlChord(byte virtualKey)
        {
            // Ctrl goes down first and up last, so the target sees Ctrl held while the key is
            // pressed; the events go to the window that has keyboard focus when they are
            // processed.
            keybd_event(VK_CONTROL, 0, 0, UIntPtr.Zero);
            keybd_event(virtualKey, 0, 0, UIntPtr.Zero);
            keybd_event(virtualKey, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            keybd_event(VK_CONTROL, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        }

        /// <summary>
        /// The clipboard is opened through the Win32 calls, which work on any thread.
        /// </summary>
        private static bool OpenClipboardWithRetry()
        {
            // Another process may hold the clipboard open; ten tries 20 ms apart wait about 200 ms
            // before giving up.
            for (int i = 0; i < 10; i++)
            {
                if (OpenClipboard(IntPtr.Zero))
                {
                    return true;
                }
                Thread.Sleep(20);
            }
            return false;
        }

        public static string GetClipboardText()
        {
            // Null when the clipboard stays busy or holds no Unicode text.
            if (!OpenClipboardWithRetry())
            {
                return null;
            }
            try
            {
                var handle = GetClipboardData(CF_UNICODETEXT);
                if (handle == IntPtr.Zero)
                {
                    return null;
                }
                // The handle stays owned by the clipboard, so it is unlocked but never freed; the
                // string is copied out before the unlock and before CloseClipboard.
                var pointer = GlobalLock(handle);
                try
                {
                    return Marshal.PtrToStringUni(pointer);
                }
                finally
                {
                    GlobalUnlock(handle);
                }
            }
            finally
            {
                CloseClipboard();
            }
        }

        public static bool SetClipboardText(string text)
        {
            if (!OpenClipboardWithRetry())
            {
                return false;
            }
            try
            {
                // Removes every format already on the clipboard, not only text.
                EmptyClipboard();
                // Two bytes per UTF-16 char plus the null terminator: "abc" needs (3 + 1) * 2 = 8
                // bytes. A null text throws here, and the finally still closes the clipboard.
                var bytes = (text.Length + 1) * 2;
                var handle = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)bytes);
                var pointer = GlobalLock(handle);
                Marshal.Copy((text + "\0").ToCharArray(), 0, pointer, text.Length + 1);
                GlobalUnlock(handle);
                // Once SetClipboardData succeeds the system owns the memory, so it is not freed
                // here.
                return SetClipboardData(CF_UNICODETEXT, handle) != IntPtr.Zero;
            }
            finally
            {
                CloseClipboard();
            }
        }
    }
}
