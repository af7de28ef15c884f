using System.Windows;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    public static class MousePositionExtension
    {
        /// <summary>
        /// The cursor position relative to the visual, read from Win32. Unlike Mouse.GetPosition
        /// it stays right during an OLE drag, when WPF does not update the mouse position.
        /// </summary>
        public static Point TrueCursorPosition(this Visual relativeTo)
        {
            POINT point;
            NativeMethods.GetCursorPos(out point);
            return relativeTo.PointFromScreen(new Point(point.x, point.y));
        }
    }
}
