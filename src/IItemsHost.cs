using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Defines an element that hosts an items collection and creates, prepares and clears the containers of its items.
    /// </summary>
    public interface IItemsHost
    {
        /// <summary>
        /// Determines whether the item is its own container.
        /// </summary>
        /// <param name="item">Item to check.</param>
        /// <returns>true if the item is used as its own container.</returns>
        bool IsItemItsOwnContainer(object item);

        /// <summary>
        /// Gets a new container for the item.
        /// </summary>
        /// <param name="item">Item to get the container for.</param>
        /// <returns>The container element.</returns>
        FrameworkElement GetContainerForItem(object item);

        /// <summary>
        /// Prepares the container to display the item.
        /// </summary>
        /// <param name="container">Container element.</param>
        /// <param name="item">Item the container displays.</param>
        void PrepareContainer(FrameworkElement container, object item);

        /// <summary>
        /// Undoes the effects of PrepareContainer.
        /// </summary>
        /// <param name="container">Container element.</param>
        void ClearContainer(FrameworkElement container);

        /// <summary>
        /// Gets whether the host has any items.
        /// </summary>
        bool HasItems { get; }

        /// <summary>
        /// Gets whether the containers are virtualized.
        /// </summary>
        bool IsVirtualizing { get; }

        /// <summary>
        /// Gets the manager of the item containers.
        /// </summary>
        ItemContainerManager ItemContainerManager { get; }

        /// <summary>
        /// Gets the items collection.
        /// </summary>
        ItemsCollection Items { get; }

        /// <summary>
        /// Gets the panel that hosts the item containers.
        /// </summary>
        Panel ItemsHost { get; }
    }
}
