using System.Collections;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Defines an item that provides its own child items, used when no ItemsSource is set.
    /// </summary>
    public interface IEnumerableProvider
    {
        /// <summary>
        /// Returns the child items.
        /// </summary>
        /// <returns>The enumerable of child items.</returns>
        IEnumerable GetEnumerable();
    }
}
