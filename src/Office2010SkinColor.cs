namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// The colour of an Office 2010 visual style; None (also named Default and General) is any
    /// style that is not Office 2010.
    /// </summary>
    public enum Office2010SkinColor
    {
        None = 0,
        Default = None,
        General = None,
        Blue,
        Silver,
        Black
    }
}
