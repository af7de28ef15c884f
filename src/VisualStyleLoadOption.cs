namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Where VisualStyleManager merges the resources of a visual style.
    /// </summary>
    public enum VisualStyleLoadOption
    {
        /// <summary>
        /// Into the resources of the element the style is set on.
        /// </summary>
        ElementLevel = 0,

        /// <summary>
        /// Into the resources of the application.
        /// </summary>
        ApplicationLevel
    }
}
