using System;
using System.ComponentModel;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Provides the virtualizing rows panel of an <see cref="AdvGrid"/>. The row headers take
    /// part of the width and do not scroll horizontally with the cells.
    /// </summary>
    [DesignTimeVisible(false)]
    public class AdvGridPanel : AdvTabularControlPanel
    {
        /// <summary>
        /// Gets the grid that hosts this panel, or null before the panel is hosted.
        /// </summary>
        private AdvGrid Grid
        {
            get { return Host as AdvGrid; }
        }

        /// <summary>
        /// The width left for the cells: the available width less the row header width when row
        /// headers are shown. A NaN header width, not yet known, takes nothing off.
        /// </summary>
        internal override double AdjustedAvailableWidth
        {
            get
            {
                var grid = Grid;
                if (grid != null && grid.ShowRowHeaders && !double.IsNaN(grid.RowHeaderWidth))
                    return Math.Max(0, AvailableWidth - grid.RowHeaderWidth);
                return AvailableWidth;
            }
        }

        /// <summary>
        /// While row headers are shown the rows stay in place and their cell panels apply the
        /// horizontal offset, so the headers do not scroll away.
        /// </summary>
        protected internal override bool ShouldArrangeUsingHorizontalOffset()
        {
            var grid = Grid;
            if (grid != null && grid.ShowRowHeaders)
                return false;
            return base.ShouldArrangeUsingHorizontalOffset();
        }
    }
}
