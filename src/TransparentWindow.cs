using System.Windows;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Borderless, fully transparent window used to host the drag preview when a drag crosses
    /// windows or popups. It never takes activation or mouse input: its transparent pixels let
    /// hit tests (and so the OLE drop target search) pass through to the windows below it.
    /// </summary>
    public class TransparentWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the TransparentWindow class.
        /// </summary>
        public TransparentWindow()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            Focusable = false;
            IsHitTestVisible = false;
        }
    }
}
