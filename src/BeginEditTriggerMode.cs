namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies the user action that begins editing.
    /// </summary>
    public enum BeginEditTriggerMode
    {
        /// <summary>
        /// A click begins editing.
        /// </summary>
        Click,
        /// <summary>
        /// A click on a selected item begins editing.
        /// </summary>
        ClickSelected,
        /// <summary>
        /// A click or a key press begins editing.
        /// </summary>
        ClickOrKeyDown,
        /// <summary>
        /// A click or a key press on a selected item begins editing.
        /// </summary>
        ClickOrKeyDownSelected,
        /// <summary>
        /// A double click begins editing.
        /// </summary>
        DoubleClick,
        /// <summary>
        /// A double click on a selected item begins editing.
        /// </summary>
        DoubleClickSelected,
        /// <summary>
        /// A double click or a key press begins editing.
        /// </summary>
        DoubleClickOrKeyDown,
        /// <summary>
        /// A double click or a key press on a selected item begins editing.
        /// </summary>
        DoubleClickOrKeyDownSelected,
        /// <summary>
        /// Receiving keyboard focus begins editing.
        /// </summary>
        GotFocus
    }
}
