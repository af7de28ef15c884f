namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Offsets for Get/SetWindowLong (GWL_*).
    /// </summary>
    internal enum GWL
    {
        STYLE = -16
    }
}
