using System;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Provides event arguments for column rendering events.
    /// </summary>
    public class ColumnEventArgs:EventArgs
    {
        #region Constructors
        /// <summary>
        /// Creates a new instance of the ColumnEventArgs class.
        /// </summary>
        /// <param name="column">Column to be associated with event arguments.</param>
        public ColumnEventArgs(ColumnDefinition column)
        {
            // Set once at construction; derived argument types share this column.
            Column = column;
        }
        #endregion
        #region Public Properties
        /// <summary>
        /// Gets the column associated with the event.
        /// </summary>
        public ColumnDefinition Column { get; private set; }
        #endregion
    }

    /// <summary>
    /// Provides event arguments for when column rendering data has been invalidated.
    /// </summary>
    public class ColumnRenderDataInvidatedEventArgs : ColumnEventArgs
    {
        #region Constructors
        /// <summary>
        /// Creates a new instance of the ColumnRenderDataInvlidatedEventArgs class.
        /// </summary>
        /// <param name="column">Column to be asssociated with event.</param>
        /// <param name="reason">Reason why renderer has been invalidated.</param>
        /// <param name="originalEventArgs">Original event arguments defintion from DependencyPropertyChangedEventArgs.</param>
        public ColumnRenderDataInvidatedEventArgs(ColumnDefinition column, ColumnRenderDataInvlidatedReason reason,
                                                  object originalEventArgs)
            : base(column)
        {
            // Left as object because the source DependencyPropertyChangedEventArgs is a struct; a
            // handler has to unbox it to read its fields.
            OriginalEventArgs = originalEventArgs;
            // Tells why the renderer was invalidated, so a handler can choose how much to rebuild.
            Reason = reason;
        }
        #endregion
        #region Public Properties
        /// <summary>
        /// Gets the reason why column renderer data was invalidated.
        /// </summary>
        public ColumnRenderDataInvlidatedReason Reason { get; private set; }

        /// <summary>
        /// Gets the original event arguments.
        /// </summary>
        public object OriginalEventArgs { get; private set; }
        #endregion
    }
}
