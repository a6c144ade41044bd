using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using QuickSearchCore;

namespace QuickSearchRuntime.Services
{
    internal sealed class WindowPlacementService : IWindowPlacementService
    {
        /// <summary>
        /// -1 is HWND_TOPMOST. As insertAfter, it keeps the window above all non-topmost windows.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        public IntPtr TopmostHandle => HWND_TOPMOST;

        /// <summary>
        /// The quick-search windows never take the focus, so they are moved without activation.
        /// </summary>
        public bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy)
        {
            // SWP_NOACTIVATE is the only flag, so both position and size are always applied. A cx
            // and cy of 0 leave a 0 by 0 window.
            return NativeMethods.SetWindowPos(hWnd, insertAfter, x, y, cx, cy, NativeMethods.SWP_NOACTIVATE);
        }

        public WindowPlacementInfo GetPlacementInfo(Window window, IntPtr hwnd)
        {
            // If GetMonitorInfo fails, the working-area fields stay 0.
            var monitor = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf(typeof(NativeMethods.MONITORINFO)) };
            NativeMethods.GetMonitorInfo(NativeMethods.MonitorFromWindow(hwnd, NativeMethods.MONITOR_DEFAULTTONEAREST), ref monitor);
            // WPF's DPI for this window's visual. Callers use it to convert between
            // device-independent units and pixels.
            var dpi = VisualTreeHelper.GetDpi(window);
            return new WindowPlacementInfo
            {
                WorkingAreaLeft = monitor.rcWork.Left,
                WorkingAreaRight = monitor.rcWork.Right,
                WorkingAreaTop = monitor.rcWork.Top,
                WorkingAreaBottom = monitor.rcWork.Bottom,
                DpiScaleX = dpi.DpiScaleX,
                DpiScaleY = dpi.DpiScaleY
            };
        }

        /// <summary>
        /// Turns a point in the window's device-independent units into screen pixels.
        /// </summary>
        public System.Drawing.Point ConvertToScreen(IntPtr hwnd, int x, int y)
        {
            // Falls back to identity when the handle has no HwndSource or composition target, so
            // the point passes through unscaled.
            var toDevice = HwndSource.FromHwnd(hwnd)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
            var point = toDevice.Transform(new Point(x, y));
            // The casts truncate, so 100.7 becomes 100.
            return new System.Drawing.Point((int)point.X, (int)point.Y);
        }
    }
}
