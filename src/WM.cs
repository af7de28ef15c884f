/*
 * Names the window messages the library handles or sends, with values that must match the Win32
 * identifiers exactly.
 */
namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Window message identifiers (WM_*).
    /// </summary>
    internal enum WM : uint
    {
        SETTEXT = 0x000C,
        GETMINMAXINFO = 0x0024,
        SETICON = 0x0080,
        NCCALCSIZE = 0x0083,
        NCHITTEST = 0x0084,
        NCACTIVATE = 0x0086,
        NCLBUTTONDOWN = 0x00A1,
        SYSCOMMAND = 0x0112,
        DWMCOMPOSITIONCHANGED = 0x031E
    }
}
