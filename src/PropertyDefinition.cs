using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Customizes how the property grid shows the properties it applies to. A definition applies to every
    /// property whose type is TargetPropertyType (or derives from it) on selected objects of SelectedObjectType;
    /// a null type matches anything. A definition with PropertyGridPropertyType adds a custom row of that
    /// type instead.
    /// </summary>
    public class PropertyDefinition : DependencyObject
    {
        private Collection<ValidationRule> _ValidationRules;

        /// <summary>
        /// Identifies the <see cref="ValidationErrorTemplate"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ValidationErrorTemplateProperty =
            DependencyProperty.Register("ValidationErrorTemplate", typeof(ControlTemplate), typeof(PropertyDefinition),
                                        new PropertyMetadata(null));

        /// <summary>
        /// Gets or sets the template used by the editor to show validation errors.
        /// </summary>
        public ControlTemplate ValidationErrorTemplate
        {
            get { return (ControlTemplate)GetValue(ValidationErrorTemplateProperty); }
            set { SetValue(ValidationErrorTemplateProperty, value); }
        }

        /// <summary>
        /// Gets the validation rules applied to the values entered for the property.
        /// </summary>
        public Collection<ValidationRule> ValidationRules
        {
            get { return _ValidationRules ?? (_ValidationRules = new Collection<ValidationRule>()); }
        }

        /// <summary>
        /// Gets or sets whether the property is read-only, overriding the property's own setting. Null keeps it.
        /// </summary>
        public bool? IsReadOnlyOverride { get; set; }

        /// <summary>
        /// Gets or sets whether the property is shown, overriding every other rule. Null keeps the rules.
        /// </summary>
        public bool? ShowPropertyOverride { get; set; }

        /// <summary>
        /// Gets or sets whether the property's sub properties are shown, overriding PropertyGrid.ShowSubProperties. Null keeps it.
        /// </summary>
        public bool? ShowSubPropertiesOverride { get; set; }

        /// <summary>
        /// Gets or sets the type of a custom row, deriving from PropertyGridProperty with a parameterless
        /// constructor, which the property grid adds to the properties of the selected object.
        /// </summary>
        public Type PropertyGridPropertyType { get; set; }

        /// <summary>
        /// Gets or sets the type of the selected object the definition applies to. Null applies to any.
        /// </summary>
        public Type SelectedObjectType { get; set; }

        /// <summary>
        /// Gets or sets the type of the properties the definition applies to. Null applies to any.
        /// </summary>
        public Type TargetPropertyType { get; set; }

        /// <summary>
        /// Returns whether the definition applies to a property of the given type on a selected object of
        /// the given type. A null target type (a selection of mixed types) matches only definitions without
        /// SelectedObjectType.
        /// </summary>
        internal bool AppliesTo(Type propertyType, Type targetType)
        {
            if (TargetPropertyType != null && (propertyType == null || !TargetPropertyType.IsAssignableFrom(propertyType)))
                return false;
            if (SelectedObjectType != null && (targetType == null || !SelectedObjectType.IsAssignableFrom(targetType)))
                return false;
            return true;
        }

        /// <summary>
        /// Copies into this definition every setting the other definition has, so its settings win.
        /// </summary>
        internal void MergeFrom(PropertyDefinition other)
        {
            if (other.ReadLocalValue(ValidationErrorTemplateProperty) != DependencyProperty.UnsetValue)
                ValidationErrorTemplate = other.ValidationErrorTemplate;
            if (other._ValidationRules != null)
            {
                foreach (ValidationRule rule in other._ValidationRules)
                    ValidationRules.Add(rule);
            }
            if (other.IsReadOnlyOverride.HasValue)
                IsReadOnlyOverride = other.IsReadOnlyOverride;
            if (other.ShowPropertyOverride.HasValue)
                ShowPropertyOverride = other.ShowPropertyOverride;
            if (other.ShowSubPropertiesOverride.HasValue)
                ShowSubPropertiesOverride = other.ShowSubPropertiesOverride;
            if (other.PropertyGridPropertyType != null)
                PropertyGridPropertyType = other.PropertyGridPropertyType;
            if (other.SelectedObjectType != null)
                SelectedObjectType = other.SelectedObjectType;
            if (other.TargetPropertyType != null)
                TargetPropertyType = other.TargetPropertyType;
        }
    }
}
