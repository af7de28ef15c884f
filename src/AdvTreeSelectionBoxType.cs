namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies how a selected or highlighted node is marked.
    /// </summary>
    public enum AdvTreeSelectionBoxType
    {
        /// <summary>
        /// No selection box is shown.
        /// </summary>
        None,

        /// <summary>
        /// The selection box is contained in the node's header.
        /// </summary>
        Contained,

        /// <summary>
        /// The selection box spans the full width of the tree.
        /// </summary>
        Full
    }
}
