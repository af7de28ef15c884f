using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Modal window that shows its content above OK and Cancel buttons. OK closes it with a
    /// true <see cref="Window.DialogResult"/>, Cancel with false.
    /// </summary>
    [DesignTimeVisible(false)]
    [TemplatePart(Name = "OkButton", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "CancelButton", Type = typeof(ButtonBase))]
    public class DialogWindow : Window
    {
        /// <summary>
        /// Identifies the <see cref="HasCancelButton"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HasCancelButtonProperty =
            DependencyProperty.Register("HasCancelButton", typeof(bool), typeof(DialogWindow), new PropertyMetadata(true));

        static DialogWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogWindow), new FrameworkPropertyMetadata(typeof(DialogWindow)));
        }

        /// <summary>
        /// Gets or sets whether the Cancel button is shown. Without it the dialog only informs.
        /// </summary>
        public bool HasCancelButton
        {
            get { return (bool)GetValue(HasCancelButtonProperty); }
            set { SetValue(HasCancelButtonProperty, value); }
        }

        /// <summary>
        /// Hooks the OK and Cancel buttons of the template.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            var okButton = GetTemplateChild("OkButton") as ButtonBase;
            if (okButton != null)
                okButton.Click += (s, e) =>
                {
                    // Focusing the button first ends any edit in the content, so LostFocus
                    // bindings push their value before the dialog closes.
                    okButton.Focus();
                    DialogResult = true;
                };

            var cancelButton = GetTemplateChild("CancelButton") as ButtonBase;
            if (cancelButton != null)
                cancelButton.Click += (s, e) => DialogResult = false;
        }
    }
}
