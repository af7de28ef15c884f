/*
 * Sequential layout keeps the fields in declaration order, matching the native shell structure.
 */
using System;
using System.Runtime.InteropServices;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Shell APPBARDATA, passed to SHAppBarMessage.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct APPBARDATA
    {
        /// <summary>
        /// Set to the structure's marshaled size before use.
        /// </summary>
        public int cbSize;
        public IntPtr hWnd;
        public uint uCallbackMessage;
        public uint uEdge;
        public RECT rc;
        public IntPtr lParam;
    }
}
