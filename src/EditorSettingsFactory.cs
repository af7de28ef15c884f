using System;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Creates <see cref="EditorSettings"/> for a data type, for columns that carry no settings of
    /// their own.
    /// </summary>
    public static class EditorSettingsFactory
    {
        /// <summary>
        /// Gets new settings for editing values of the given type; the editor style follows the
        /// type through <see cref="EditorSettings.GetEditorStyle"/>.
        /// </summary>
        /// <param name="dataType">The type of the edited values. May be null.</param>
        public static EditorSettings GetSettings(Type dataType)
        {
            return new EditorSettings { PropertyType = dataType };
        }
    }
}
