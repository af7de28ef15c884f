/*
 * Mirrors the Win32 WINDOWINFO layout field for field, in sequential order, so GetWindowInfo can
 * fill it through interop.
 */
using System.Runtime.InteropServices;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Win32 WINDOWINFO, filled by GetWindowInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WINDOWINFO
    {
        /// <summary>
        /// Callers set this to the struct's size before calling GetWindowInfo.
        /// </summary>
        public uint cbSize;
        public RECT rcWindow;
        public RECT rcClient;
        public uint dwStyle;
        public uint dwExStyle;
        public uint dwWindowStatus;
        public uint cxWindowBorders;
        public uint cyWindowBorders;
        public ushort atomWindowType;
        public ushort wCreatorVersion;
    }
}
