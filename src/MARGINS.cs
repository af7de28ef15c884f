using System.Runtime.InteropServices;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// DWM MARGINS (cxLeftWidth, cxRightWidth, cyTopHeight, cyBottomHeight).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MARGINS
    {
        public int Left;
        public int Right;
        public int Top;
        public int Bottom;
    }
}
