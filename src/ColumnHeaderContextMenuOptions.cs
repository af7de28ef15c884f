using System;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies the items shown in the column header context menu.
    /// </summary>
    [Flags]
    public enum ColumnHeaderContextMenuOptions
    {
        /// <summary>
        /// No menu items.
        /// </summary>
        None = 0,
        /// <summary>
        /// The sort items.
        /// </summary>
        Sort = 1,
        /// <summary>
        /// The group by items.
        /// </summary>
        Group = 2,
        /// <summary>
        /// The pin items.
        /// </summary>
        Pin = 4,
        /// <summary>
        /// The hide and show column items.
        /// </summary>
        Hide = 8,
        /// <summary>
        /// All menu items.
        /// </summary>
        All = Sort | Group | Pin | Hide
    }
}
