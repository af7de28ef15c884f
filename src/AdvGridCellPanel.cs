/*
 * Adapts the row cell panel to the grid. It gives the panel a hit-testable transparent background
 * and a layout clip one pixel larger than its slot. Under grouping it indents the first cell, and
 * it sets the right-pinned boundary from the items host's width less the row header width.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DevComponents.WPF.Controls;
#region Using directives

#endregion

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents a Panel that manages and arranges the cells of a AdvGridCell.
    /// </summary>
    [DesignTimeVisible(false)]
    public class AdvGridCellPanel : AdvCellPanel
    {
        #region Public Constructor
        /// <summary>
        /// Initializes a new instance of the AdvGridCellPanel class.
        /// </summary>
        public AdvGridCellPanel()
        {
            // A transparent background, unlike a null one, lets WPF hit-test the empty parts of
            // the panel.
            this.Background = Brushes.Transparent;
        }
        #endregion

        #region Protected Methods

        protected override Geometry GetLayoutClip(Size layoutSlotSize)
        {
            // A slot of 300×20 becomes (-1, -1, 302, 22); once scrolled horizontally, X moves to 0
            // and the width stays 302.
            Rect r = new Rect(layoutSlotSize);
            r.Inflate(1, 1);

            double horizontalOffset = ParentRow.ParentTable.ScrollViewer != null ? ParentRow.ParentTable.ScrollViewer.HorizontalOffset : 0;

            if (horizontalOffset > 0)
                r.X += 1;

            return new RectangleGeometry(r);
        }

        protected override Size MeasureCell(AdvCellControl cell, double measureHeight, int visibleIndex)
        {
            // Cleared on every measure, so only the current first cell keeps an offset.
            cell.ClearValue(AdvGridCell.InnerOffsetWidthProperty);

            // Applies only to the first visible cell of the first column (the first left-pinned
            // one, else the first unpinned one), while grouping and with no row headers. The
            // offset is the negated IsGroupingHorizontalOffset less the left padding, floored at
            // 0: -20 and 4 give 16.
            if (visibleIndex == 0 && ParentRow.ParentTable.IsGrouping && cell.CellDefinition == GetFirstColumnDefinition())
            {
                AdvGridRow gridrow = (AdvGridRow)ParentRow;
                if (!gridrow.ParentGrid.ShowRowHeaders)
                    cell.SetValue(AdvGridCell.InnerOffsetWidthProperty, Math.Max(0, -gridrow.IsGroupingHorizontalOffset - cell.Padding.Left));
            }

            return base.MeasureCell(cell, measureHeight, visibleIndex);
        }

        private ColumnDefinition GetFirstColumnDefinition()
        {
            ColumnDefinition cd = ParentRow.CellDefinitions.FirstOrDefault(c => c.Pin == ColumnPin.Left);
            if (cd == null)
                cd = ParentRow.CellDefinitions.FirstOrDefault(c => c.Pin == ColumnPin.NotPinned);
            return cd;
        }

        internal override double GetRightBoundary()
        {
            AdvTabularControlPanel p = ParentRow.ParentTable.ItemsHost as AdvTabularControlPanel;

            if (p == null)
                return base.GetRightBoundary();

            // AvailableWidth 800, margin 10, and row headers of 30 give 780.
            double widhth = p.AvailableWidth + p.Margin.Left;
            AdvGrid grid = (AdvGrid) ParentRow.ParentTable;
            if (grid.ShowRowHeaders)
                widhth -= grid.RowHeaderWidth;

            return widhth;
        }
        #endregion
    }
}
