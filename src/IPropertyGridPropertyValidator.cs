using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Validates a value before the property grid writes it into a property of the selected object(s).
    /// Set an implementation to <see cref="PropertyGrid.PropertyValidator"/>.
    /// </summary>
    public interface IPropertyGridPropertyValidator
    {
        /// <summary>
        /// Validates the value proposed for a property.
        /// </summary>
        /// <param name="property">The property being set.</param>
        /// <param name="value">The proposed value.</param>
        /// <returns>A valid result lets the value be written; an invalid one rejects it with its error content.</returns>
        ValidationResult Validate(PropertyGridProperty property, object value);
    }
}
