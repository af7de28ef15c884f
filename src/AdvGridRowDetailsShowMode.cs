namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Defines when the details section of an <see cref="AdvGridRow"/> is shown.
    /// </summary>
    public enum AdvGridRowDetailsShowMode
    {
        /// <summary>
        /// Details are never shown.
        /// </summary>
        ShowNone,
        /// <summary>
        /// Details of every row are shown.
        /// </summary>
        ShowAll,
        /// <summary>
        /// Details are shown while the row is selected.
        /// </summary>
        ShowWhenRowSelected,
        /// <summary>
        /// Details are opened and closed with a toggle button in a fixed column.
        /// </summary>
        ShowWithToggleButton
    }
}
