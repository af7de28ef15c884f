namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies how an edit ends.
    /// </summary>
    public enum EditEndingAction
    {
        /// <summary>
        /// The edit is committed.
        /// </summary>
        Commit,
        /// <summary>
        /// The edit is canceled.
        /// </summary>
        Cancel
    }
}
