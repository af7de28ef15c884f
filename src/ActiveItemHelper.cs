using System;
using System.Windows;
using System.Windows.Input;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Tracks the active row and cell of a table: the innermost row and cell that hold the keyboard
    /// focus. While ActiveItemShouldNotFollowFocus is set, for example between a mouse press and
    /// its click, focus changes leave the active item as it is; clearing the flag, or a key press,
    /// makes it catch up with the focus.
    /// </summary>
    public class ActiveItemHelper
    {
        private readonly AdvTabularControl _Table;
        private bool _ActiveItemShouldNotFollowFocus;

        /// <summary>
        /// Initializes a new instance of the ActiveItemHelper class.
        /// </summary>
        /// <param name="table">The table whose active item is tracked.</param>
        public ActiveItemHelper(AdvTabularControl table)
        {
            if (table == null)
                throw new ArgumentNullException("table");
            _Table = table;
            table.AddHandler(Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(HandleGotKeyboardFocus), true);
            // Keyboard navigation always moves the active item with the focus.
            table.AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(HandlePreviewKeyDown), true);
        }

        /// <summary>
        /// Gets or sets whether a change of keyboard focus leaves the active item as it is. When
        /// it is set to false, the active item catches up with the element that has the focus.
        /// </summary>
        public bool ActiveItemShouldNotFollowFocus
        {
            get { return _ActiveItemShouldNotFollowFocus; }
            set
            {
                _ActiveItemShouldNotFollowFocus = value;
                if (!value)
                    FollowFocus(Keyboard.FocusedElement as DependencyObject);
            }
        }

        /// <summary>
        /// Gets the active row or null.
        /// </summary>
        public AdvRowControl ActiveRow { get; private set; }

        /// <summary>
        /// Gets the active cell or null.
        /// </summary>
        public AdvCellControl ActiveCell { get; private set; }

        /// <summary>
        /// Makes the row and cell active.
        /// </summary>
        /// <param name="row">The row to make active, or null.</param>
        /// <param name="cell">The cell to make active, or null. A cell makes its row active.</param>
        public void SetActive(AdvRowControl row, AdvCellControl cell)
        {
            if (cell != null && cell.ParentRow != null)
                row = cell.ParentRow;
            ActiveRow = row;
            ActiveCell = cell;
        }

        /// <summary>
        /// Clears the active row and cell.
        /// </summary>
        public void Clear()
        {
            SetActive(null, null);
        }

        private void HandleGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!ActiveItemShouldNotFollowFocus)
                FollowFocus(e.NewFocus as DependencyObject);
        }

        private void FollowFocus(DependencyObject focused)
        {
            if (focused == null)
                return;

            // The closest row and cell around the focused element; nested rows (tree nodes) are
            // resolved to the innermost one.
            AdvCellControl cell = focused as AdvCellControl ?? focused.GetVisualParent<AdvCellControl>();
            AdvRowControl row = focused as AdvRowControl ?? focused.GetVisualParent<AdvRowControl>();
            if (row == null || row.ParentTable != _Table)
                return;
            if (cell != null && cell.ParentRow != row)
                cell = null;
            // Keyboard navigation starts from the focused cell's column.
            if (cell != null && cell.CellDefinition != null)
                cell.CellDefinition.ParentCollection.FocusedColumn = cell.CellDefinition;
            SetActive(row, cell);
        }

        private void HandlePreviewKeyDown(object sender, KeyEventArgs e)
        {
            ActiveItemShouldNotFollowFocus = false;
        }
    }
}
