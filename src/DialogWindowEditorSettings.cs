using System;
using System.Windows;
using System.Windows.Data;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Editor settings for a value that is edited in a <see cref="DialogWindow"/> opened from the
    /// editor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public class DialogWindowEditorSettings : EditorSettings
    {
        /// <summary>
        /// Creates settings whose dialog size follows its content.
        /// </summary>
        public DialogWindowEditorSettings()
        {
            WindowWidth = double.NaN;
            WindowHeight = double.NaN;
        }

        /// <summary>
        /// Gets or sets whether a new instance of <see cref="EditorSettings.PropertyType"/> is
        /// created for the dialog when the value is null.
        /// </summary>
        public bool CreateNewIfNull { get; set; }

        /// <summary>
        /// Gets or sets the template of the dialog's content.
        /// </summary>
        public DataTemplate DialogWindowContentTemplate { get; set; }

        /// <summary>
        /// Gets or sets the style of the dialog.
        /// </summary>
        public Style DialogWindowStyle { get; set; }

        /// <summary>
        /// Gets or sets the title of the dialog.
        /// </summary>
        public string DialogWindowTitle { get; set; }

        /// <summary>
        /// Gets or sets the minimum size the dialog starts with when no height is given.
        /// </summary>
        public Size InitialWindowMinSize { get; set; }

        /// <summary>
        /// Gets or sets a binding for the dialog's content, used instead of the edited value.
        /// </summary>
        public BindingBase WindowContentBinding { get; set; }

        /// <summary>
        /// Gets or sets the height of the dialog; NaN sizes it to its content.
        /// </summary>
        public double WindowHeight { get; set; }

        /// <summary>
        /// Gets or sets the width of the dialog; NaN sizes it to its content.
        /// </summary>
        public double WindowWidth { get; set; }

        /// <summary>
        /// Called just before the dialog is shown, after it has been set up from these settings.
        /// </summary>
        /// <param name="dialog">The dialog about to open.</param>
        protected internal virtual void OnDialogWindowPreparedToOpen(Window dialog)
        {
            var handler = DialogWindowPreparedToOpen;
            if (handler != null)
                handler(dialog, EventArgs.Empty);
        }

        /// <summary>
        /// Occurs just before the dialog is shown; the sender is the dialog.
        /// </summary>
        public event EventHandler DialogWindowPreparedToOpen;

        /// <summary>
        /// Picks the dialog window editor style.
        /// </summary>
        protected override object GetEditorStyleKey()
        {
            return EditingContentControl.DefaultDialogWindowEditorStyleKey;
        }
    }
}
