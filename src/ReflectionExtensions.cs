using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Data;

namespace DevComponents.WPF.Controls
{
    public static class ReflectionExtensions
    {
        /// <summary>
        /// Reads a property path such as "Address.City" from obj. Properties are found the way
        /// bindings find them (through TypeDescriptor, so a DataRowView's columns count). Returns
        /// null when a step is missing or a value on the way is null.
        /// </summary>
        public static object GetPropertyValue(this object obj, string propertyPath)
        {
            object current = obj;
            foreach (var name in propertyPath.Split('.'))
            {
                if (current == null)
                    return null;

                var descriptor = TypeDescriptor.GetProperties(current).Find(name, false);
                if (descriptor == null)
                    return null;

                current = descriptor.GetValue(current);
            }
            return current;
        }

        /// <summary>
        /// True when every step of the property path exists. Past a null value the remaining steps
        /// are looked up on the declared property type.
        /// </summary>
        public static bool HasProperty(this object obj, string propertyPath)
        {
            object current = obj;
            Type currentType = obj.GetType();
            foreach (var name in propertyPath.Split('.'))
            {
                var properties = current != null ? TypeDescriptor.GetProperties(current) : TypeDescriptor.GetProperties(currentType);
                var descriptor = properties.Find(name, false);
                if (descriptor == null)
                    return false;

                currentType = descriptor.PropertyType;
                current = current != null ? descriptor.GetValue(current) : null;
            }
            return true;
        }

        /// <summary>
        /// The CLR property that the binding's last path step resolves to, or null when the binding
        /// has not resolved a source yet.
        /// </summary>
        public static PropertyInfo GetBoundPropertyInfo(this BindingExpression bindingExpression)
        {
            var source = bindingExpression.ResolvedSource;
            var name = bindingExpression.ResolvedSourcePropertyName;
            if (source == null || string.IsNullOrEmpty(name))
                return null;

            return source.GetType().GetProperty(name);
        }
    }
}
