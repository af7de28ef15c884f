namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents an adorner that draws the lines connecting a row to its parent.
    /// </summary>
    public interface IRootLineAdorner
    {
        /// <summary>
        /// Attaches the adorner to its element.
        /// </summary>
        void Attach();

        /// <summary>
        /// Detaches the adorner from its element.
        /// </summary>
        void Detatch();

        /// <summary>
        /// Redraws the lines.
        /// </summary>
        void Refresh();
    }
}
