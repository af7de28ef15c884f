using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    public static class WindowExtensions
    {
        /// <summary>
        /// The application's window under the cursor. For one of its popups, the window that owns
        /// the popup. Null when the cursor is over another application or the desktop.
        /// </summary>
        public static Window GetWindowOrPopupAtMousePosition()
        {
            POINT point;
            if (!NativeMethods.GetCursorPos(out point))
                return null;

            IntPtr hwnd = NativeMethods.WindowFromPoint(point);
            if (hwnd == IntPtr.Zero)
                return null;

            HwndSource source = HwndSource.FromHwnd(NativeMethods.GetRootWindow(hwnd));
            if (source == null || source.RootVisual == null)
                return null;

            Visual root = source.RootVisual;
            return root as Window ?? Window.GetWindow(root) ??
                   root.GetVisuals<FrameworkElement>().Select(Window.GetWindow).FirstOrDefault(w => w != null);
        }
    }
}
