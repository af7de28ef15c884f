using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Defines the settings an items control passes to the containers of its items.
    /// </summary>
    public interface IItemsControl
    {
        /// <summary>
        /// Gets the style applied to the item containers.
        /// </summary>
        Style ItemContainerStyle { get; }

        /// <summary>
        /// Gets the selector that chooses the style of the item containers.
        /// </summary>
        StyleSelector ItemContainerStyleSelector { get; }

        /// <summary>
        /// Gets the template used to display each item.
        /// </summary>
        DataTemplate ItemTemplate { get; }

        /// <summary>
        /// Gets the selector that chooses the template used to display each item.
        /// </summary>
        DataTemplateSelector ItemTemplateSelector { get; }
    }
}
