using System;
using System.Runtime.InteropServices;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// The Win32 calls the library makes: window procedure, styles and position for the chromeless
    /// window, DWM glass, monitor and taskbar information, and the cursor position.
    /// </summary>
    internal static class NativeMethods
    {
        private const int GA_ROOT = 2;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr DefWindowProc(IntPtr hWnd, WM msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PostMessage(IntPtr hWnd, WM msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SWP flags);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("dwmapi.dll")]
        public static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margins);

        [DllImport("dwmapi.dll", EntryPoint = "DwmIsCompositionEnabled")]
        private static extern int DwmIsCompositionEnabled([MarshalAs(UnmanagedType.Bool)] out bool enabled);

        /// <summary>
        /// True when desktop composition is on; false also when the call fails.
        /// </summary>
        public static bool DwmIsCompositionEnabled()
        {
            bool enabled;
            return DwmIsCompositionEnabled(out enabled) == 0 && enabled;
        }

        [DllImport("user32.dll")]
        public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, [In, Out] MONITORINFO lpmi);

        /// <summary>
        /// The monitor's full and working area.
        /// </summary>
        public static MONITORINFO GetMonitorInfo(IntPtr hMonitor)
        {
            var info = new MONITORINFO();
            GetMonitorInfo(hMonitor, info);
            return info;
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowInfo")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetWindowInfo(IntPtr hwnd, ref WINDOWINFO pwi);

        /// <summary>
        /// The window's frame and client rectangles in screen pixels.
        /// </summary>
        public static WINDOWINFO GetWindowInfo(IntPtr hwnd)
        {
            var info = new WINDOWINFO { cbSize = (uint)Marshal.SizeOf(typeof(WINDOWINFO)) };
            GetWindowInfo(hwnd, ref info);
            return info;
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hwnd, GWL nIndex);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong32(IntPtr hwnd, GWL nIndex);

        /// <summary>
        /// GetWindowLongPtr on 64-bit; 32-bit user32 has only GetWindowLong.
        /// </summary>
        public static IntPtr GetWindowLongPtr(IntPtr hwnd, GWL nIndex)
        {
            if (IntPtr.Size == 8)
                return GetWindowLongPtr64(hwnd, nIndex);
            return new IntPtr(GetWindowLong32(hwnd, nIndex));
        }

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hwnd, GWL nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong32(IntPtr hwnd, GWL nIndex, int dwNewLong);

        /// <summary>
        /// SetWindowLongPtr on 64-bit; 32-bit user32 has only SetWindowLong.
        /// </summary>
        public static IntPtr SetWindowLongPtr(IntPtr hwnd, GWL nIndex, IntPtr dwNewLong)
        {
            if (IntPtr.Size == 8)
                return SetWindowLongPtr64(hwnd, nIndex, dwNewLong);
            return new IntPtr(SetWindowLong32(hwnd, nIndex, dwNewLong.ToInt32()));
        }

        /// <summary>
        /// Returns a uint (not IntPtr) so callers can pass the result to Convert.ToBoolean.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern uint SHAppBarMessage(int dwMessage, ref APPBARDATA pData);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("user32.dll")]
        public static extern IntPtr WindowFromPoint(POINT point);

        [DllImport("user32.dll", EntryPoint = "GetAncestor")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, int gaFlags);

        /// <summary>
        /// The top-level window that contains hwnd.
        /// </summary>
        public static IntPtr GetRootWindow(IntPtr hwnd)
        {
            return GetAncestor(hwnd, GA_ROOT);
        }
    }
}
