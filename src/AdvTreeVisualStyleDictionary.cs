using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Markup;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents visual style resource dictionary.
    /// </summary>
    public abstract class AdvTreeVisualStyleDictionary : ResourceDictionary
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AdvTreeVisualStyleDictionary"/> class.
        /// </summary>
        protected AdvTreeVisualStyleDictionary()
        {
        }
    }
}
