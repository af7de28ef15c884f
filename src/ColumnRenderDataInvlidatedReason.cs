namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies why the rendering data of a columns collection has been invalidated.
    /// </summary>
    public enum ColumnRenderDataInvlidatedReason
    {
        /// <summary>
        /// No reason.
        /// </summary>
        None,
        /// <summary>
        /// The columns collection has changed.
        /// </summary>
        CollectionChanged,
        /// <summary>
        /// A column filter has changed.
        /// </summary>
        ColumnFilter,
        /// <summary>
        /// A column group by level has changed.
        /// </summary>
        ColumnGroupByLevel,
        /// <summary>
        /// A column index has changed.
        /// </summary>
        ColumnIndex,
        /// <summary>
        /// A column IsColumnVirtualized value has changed.
        /// </summary>
        ColumnIsVirtualizedChanged,
        /// <summary>
        /// A column pin has changed.
        /// </summary>
        ColumnPinChanged,
        /// <summary>
        /// A column pixel width has changed.
        /// </summary>
        ColumnPixelWidthChanged,
        /// <summary>
        /// A column sort has changed.
        /// </summary>
        ColumnSort,
        /// <summary>
        /// A column sort priority level has changed.
        /// </summary>
        ColumnSortPriorityLevel,
        /// <summary>
        /// A column visibility has changed.
        /// </summary>
        ColumnVisibility
    }
}
