/*
 * Window style bits with their Win32 values; Flags lets callers combine and test them bitwise.
 */
using System;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Window styles (WS_*).
    /// </summary>
    [Flags]
    internal enum WS : uint
    {
        OVERLAPPED = 0x00000000,
        THICKFRAME = 0x00040000,
        TILEDWINDOW = 0x00CF0000,
        VISIBLE = 0x10000000
    }
}
