using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// The property definitions of a property grid. When several definitions apply to one property they are
    /// merged, later definitions winning over earlier ones.
    /// </summary>
    public class PropertyDefinitionCollection : ObservableCollection<PropertyDefinition>
    {
        /// <summary>
        /// Gets the definition that applies to a property of a selected object of the given type, merged from
        /// every applicable definition, or an empty definition when none applies, so the grid's own rules
        /// (e.g. ShowReadOnlyProperties) still apply. Definitions of custom rows are left out.
        /// </summary>
        /// <param name="property">The property.</param>
        /// <param name="targetType">The type of the selected object, or null for a selection of mixed types.</param>
        public PropertyDefinition GetDefinition(PropertyDescriptor property, Type targetType)
        {
            return Merge(property.PropertyType, targetType) ?? new PropertyDefinition();
        }

        /// <summary>
        /// Merges the definition of a custom row with the other definitions that apply to the row's property
        /// type; the row's own definition wins.
        /// </summary>
        public PropertyDefinition MergeApplicableDefinitions(PropertyDefinition definition, PropertyGridProperty property)
        {
            PropertyDefinition merged = Merge(property.PropertyType, definition.SelectedObjectType);
            if (merged == null)
                return definition;
            var result = new PropertyDefinition();
            result.MergeFrom(merged);
            result.MergeFrom(definition);
            return result;
        }

        private PropertyDefinition Merge(Type propertyType, Type targetType)
        {
            PropertyDefinition first = null, result = null;
            foreach (PropertyDefinition definition in this)
            {
                if (definition.PropertyGridPropertyType != null || !definition.AppliesTo(propertyType, targetType))
                    continue;
                if (first == null)
                {
                    first = definition;
                    continue;
                }
                if (result == null)
                {
                    result = new PropertyDefinition();
                    result.MergeFrom(first);
                }
                result.MergeFrom(definition);
            }
            return result ?? first;
        }
    }
}
