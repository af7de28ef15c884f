using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Maps property types to the editor descriptors the property grid uses for them. A new set holds
    /// the default editors: boolean, enum, numeric, color, brush and the static member types.
    /// Enum types are found under typeof(Enum).
    /// </summary>
    public class EditorDescriptorSet : Dictionary<Type, EditorDescriptor>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EditorDescriptorSet"/> class with the default editors.
        /// </summary>
        public EditorDescriptorSet()
        {
            Add(typeof(bool), new EditorDescriptor(PropertyGridEditor.DefaultBooleanEditorStyleKey) { CommitOnValueChanged = true });
            Add(typeof(Enum), new EditorDescriptor(PropertyGridEditor.DefaultEnumEditorStyleKey) { CommitOnValueChanged = true });

            var numeric = new EditorDescriptor(PropertyGridEditor.DefaultNumericEditorStyleKey);
            foreach (Type type in new[] { typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
                                          typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) })
                Add(type, numeric);

            Add(typeof(Color), new EditorDescriptor(PropertyGridEditor.DefaultColorEditorStyleKey) { CommitOnValueChanged = true });
            Add(typeof(Brush), new EditorDescriptor(PropertyGridEditor.DefaultBrushEditorStyleKey) { CommitOnValueChanged = true });

            var staticMember = new EditorDescriptor(PropertyGridEditor.DefaultStaticMemberEditorStyleKey) { CommitOnValueChanged = true };
            Add(typeof(FontStyle), staticMember);
            Add(typeof(FontWeight), staticMember);
            Add(typeof(FontStretch), staticMember);
        }

        /// <summary>
        /// Gets the descriptor for a property type: the one registered for the type itself, else for the
        /// underlying type of a nullable, typeof(Enum) for enums, or the nearest base type. Returns null when
        /// none applies.
        /// </summary>
        public EditorDescriptor GetDescriptor(Type propertyType)
        {
            if (propertyType == null)
                return null;
            Type type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
            EditorDescriptor descriptor;
            if (TryGetValue(propertyType, out descriptor) || TryGetValue(type, out descriptor))
                return descriptor;
            if (type.IsEnum && TryGetValue(typeof(Enum), out descriptor))
                return descriptor;
            for (Type baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
            {
                if (TryGetValue(baseType, out descriptor))
                    return descriptor;
            }
            return null;
        }
    }
}
