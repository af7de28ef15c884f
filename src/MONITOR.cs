namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// MonitorFromWindow flags.
    /// </summary>
    internal enum MONITOR : uint
    {
        MONITOR_DEFAULTTONEAREST = 0x00000002
    }
}
