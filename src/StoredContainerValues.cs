using System.Collections.Generic;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// This class implments a simple container property storage that is specifically used for item containers.  It uses a
    /// weak key dictionary keyed by item so that there are not memory retention issues.
    /// </summary>
    public class StoredContainerValues
    {
        /// <summary>
        /// Items are held weakly, so stored values disappear when an item is collected.
        /// </summary>
        readonly WeakKeyDictionary<object, Dictionary<DependencyProperty, object>> _StoredValues = new WeakKeyDictionary<object, Dictionary<DependencyProperty, object>>(true);
        /// <summary>
        /// Stores the local values of the passed in properties of the container for the item
        /// </summary>
        /// <param name="item">The item the container is storing values for</param>
        /// <param name="itemContainer">The container the store the values for</param>
        /// <param name="properties">The properties to save</param>
        public void StoreValues(object item, FrameworkElement itemContainer, params DependencyProperty[] properties)
        {
            Dictionary<DependencyProperty, object> dict = null;

            foreach (DependencyProperty property in properties)
            {
                // Only local, unbound values are stored; bound properties would be overwritten by
                // their bindings anyway.
                bool shouldStore = itemContainer.GetBindingExpression(property)==null && !property.IsUnsetValue(itemContainer, false);
                if (shouldStore)
                {
                    if (dict == null)
                        dict = _StoredValues.ContainsKey(item) ? _StoredValues[item] : _StoredValues[item] = new Dictionary<DependencyProperty, object>();
                    dict[property] = itemContainer.GetValue(property);
                }
                else if (dict != null && dict.ContainsKey(property))
                    dict.Remove(property);
                else if (dict == null && _StoredValues.ContainsKey(item))
                    _StoredValues[item].Remove(property);

            }
            // When no property qualified, the whole record for the item is dropped, including
            // values stored by earlier calls.
            if (dict == null)
                _StoredValues.Remove(item);

        }

        /// <summary>
        /// Restores the values that were stored for the item to the container
        /// </summary>
        /// <param name="item">The item the container was storing values for</param>
        /// <param name="container">The container to restore the values to</param>
        public void RestoreValues(object item, FrameworkElement container)
        {
            // A null item is ignored here, as WeakKeyDictionary lookups are not made with null
            // keys.
            if (item == null || !_StoredValues.ContainsKey(item)) return;

            Dictionary<DependencyProperty, object> dict = _StoredValues[item];

            foreach (DependencyProperty property in dict.Keys)
                container.SetValue(property, dict[property]);
        }

        public void RemoveRecord(object item)
        {
            _StoredValues.Remove(item);
        }

    }
}
