using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Defines an element that owns a column definitions collection shown by a ColumnsPresenter.
    /// </summary>
    public interface IColumnsOwner
    {
        /// <summary>
        /// Gets whether the items can be grouped by column values.
        /// </summary>
        bool CanGroup { get; }

        /// <summary>
        /// Gets the column definitions.
        /// </summary>
        ColumnDefinitionCollection ColumnDefinitions { get; }

        /// <summary>
        /// Occurs when the ColumnDefinitions property has changed.
        /// </summary>
        event DependencyPropertyChangedEventHandler ColumnDefinitionsChanged;

        /// <summary>
        /// Gets whether the column header of the selected cell is highlighted.
        /// </summary>
        bool HighlightSelectedCellColumnHeader { get; }

        /// <summary>
        /// Gets whether the selection look depends on keyboard focus.
        /// </summary>
        bool IsSelectionFocusAware { get; }

        /// <summary>
        /// Gets the ScrollViewer object or null when it is not present.
        /// </summary>
        ScrollViewer ScrollViewer { get; }

        /// <summary>
        /// Gets whether the separator between pinned and unpinned columns is shown.
        /// </summary>
        bool ShowPinnedColumnOrRowSeparator { get; }
    }
}
