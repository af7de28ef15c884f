namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Screen edges of an app bar (ABE_*).
    /// </summary>
    internal enum ABE
    {
        ABE_LEFT = 0,
        ABE_TOP = 1,
        ABE_RIGHT = 2,
        ABE_BOTTOM = 3
    }
}
