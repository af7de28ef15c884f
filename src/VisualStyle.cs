namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// The visual styles the library can load through VisualStyleManager.
    /// </summary>
    public enum VisualStyle
    {
        Default,
        Office2010Blue,
        Office2010Silver,
        Office2010Black,
        Office2013White,
        Office2013LightGray,
        Office2013DarkGray,
        VisualStudio2010,
        WindowsExplorer
    }
}
