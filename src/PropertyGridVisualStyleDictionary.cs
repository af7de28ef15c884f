using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents visual style resource dictionary for the PropertyGrid control.
    /// </summary>
    public abstract class PropertyGridVisualStyleDictionary : ResourceDictionary
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyGridVisualStyleDictionary"/> class.
        /// </summary>
        protected PropertyGridVisualStyleDictionary()
        {
        }
    }
}
