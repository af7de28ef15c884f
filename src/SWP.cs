/*
 * Bit flags for a Win32 window-positioning call; members combine with bitwise OR, and the Flags
 * attribute makes ToString name each set member.
 */
using System;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// SetWindowPos flags (SWP_*).
    /// </summary>
    [Flags]
    internal enum SWP : uint
    {
        NOSIZE = 0x0001,
        NOMOVE = 0x0002,
        NOZORDER = 0x0004,
        NOACTIVATE = 0x0010,
        DRAWFRAME = 0x0020,
        NOOWNERZORDER = 0x0200
    }
}
