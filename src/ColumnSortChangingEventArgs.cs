/*
 * Column event arguments with a settable Cancel flag, false by default, that handlers may set.
 */
namespace DevComponents.WPF.Controls {
    public class ColumnSortChangingEventArgs : ColumnEventArgs {
        public ColumnSortChangingEventArgs(ColumnDefinition column)
            : base(column) { }
        public bool Cancel { get; set; }
    }
}
