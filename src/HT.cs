namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Hit-test results of WM_NCHITTEST (HT*).
    /// </summary>
    internal enum HT
    {
        CLIENT = 1,
        LEFT = 10,
        RIGHT = 11,
        TOP = 12,
        TOPLEFT = 13,
        TOPRIGHT = 14,
        BOTTOM = 15,
        BOTTOMLEFT = 16,
        BOTTOMRIGHT = 17
    }
}
