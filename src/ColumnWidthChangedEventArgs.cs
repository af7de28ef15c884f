/*
 * Column event arguments holding a column's width before and after a change; both values are set
 * in the constructor and are publicly read-only.
 */
namespace DevComponents.WPF.Controls
{
    public class ColumnWidthChangedEventArgs : ColumnEventArgs
    {
        public ColumnWidthChangedEventArgs(ColumnDefinition column,
            double oldWidth, double newWidth)
            : base(column)
        {
            this.OldWidth = oldWidth;
            this.NewWidth = newWidth;
        }

        public double OldWidth { get; private set; }
        public double NewWidth { get; private set; }
    }
}
