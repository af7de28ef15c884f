using System.Windows;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Describes an editor which edits the value in a dialog window, opened with the editor's button.
    /// </summary>
    public class DialogWindowEditorDescriptor : EditorDescriptor
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DialogWindowEditorDescriptor"/> class.
        /// </summary>
        public DialogWindowEditorDescriptor()
            : base(PropertyGridEditor.DefaultDialogWindowEditorStyleKey)
        {
            WindowWidth = double.NaN;
            WindowHeight = double.NaN;
        }

        /// <summary>
        /// Gets or sets the Style applied to the dialog window.
        /// </summary>
        public Style DialogWindowStyle { get; set; }

        /// <summary>
        /// Gets or sets the title of the dialog window.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the width of the dialog window. NaN sizes the window to its content.
        /// </summary>
        public double WindowWidth { get; set; }

        /// <summary>
        /// Gets or sets the height of the dialog window. NaN sizes the window to its content.
        /// </summary>
        public double WindowHeight { get; set; }

        /// <summary>
        /// Gets or sets the icon of the dialog window.
        /// </summary>
        public ImageSource WindowIcon { get; set; }
    }
}
