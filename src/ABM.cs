namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// SHAppBarMessage messages (ABM_*).
    /// </summary>
    internal enum ABM
    {
        GETSTATE = 0x00000004,
        GETTASKBARPOS = 0x00000005
    }
}
