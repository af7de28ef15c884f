namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies how a column sorts the items.
    /// </summary>
    public enum ColumnSort
    {
        /// <summary>
        /// The column is not sorted.
        /// </summary>
        None,
        /// <summary>
        /// The column is sorted in ascending order.
        /// </summary>
        Ascending,
        /// <summary>
        /// The column is sorted in descending order.
        /// </summary>
        Descending,
        /// <summary>
        /// The column cannot be sorted.
        /// </summary>
        Unsortable
    }
}
