namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// System commands sent with WM_SYSCOMMAND (SC_*).
    /// </summary>
    internal enum SC
    {
        SIZE = 0xF000,
        MOVE = 0xF010,
        MINIMIZE = 0xF020,
        MAXIMIZE = 0xF030,
        CLOSE = 0xF060,
        RESTORE = 0xF120
    }
}
