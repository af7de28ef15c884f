using System.Windows;
using System.Windows.Input;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// The window commands that a chromeless window's buttons and menus raise; the window's
    /// ChromelessWindowBehavior carries them out.
    /// </summary>
    public static class WindowCommands
    {
        private static readonly RoutedCommand _CloseCommand = new RoutedCommand("Close", typeof(WindowCommands));
        private static readonly RoutedCommand _MaximizeCommand = new RoutedCommand("Maximize", typeof(WindowCommands));
        private static readonly RoutedCommand _MinimizeCommand = new RoutedCommand("Minimize", typeof(WindowCommands));
        private static readonly RoutedCommand _MoveCommand = new RoutedCommand("Move", typeof(WindowCommands));
        private static readonly RoutedCommand _RestoreCommand = new RoutedCommand("Restore", typeof(WindowCommands));
        private static readonly RoutedCommand _SizeCommand = new RoutedCommand("Size", typeof(WindowCommands));
        private static readonly RoutedCommand _DragMoveCommand = new RoutedCommand("DragMove", typeof(WindowCommands));

        static WindowCommands()
        {
            // A caption press moves the window under the pointer, as a native caption does.
            // MoveCommand's SC_MOVE starts the keyboard move instead, which first puts the
            // pointer on the middle of the window's top edge.
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(_DragMoveCommand, (s, e) =>
            {
                if (Mouse.LeftButton == MouseButtonState.Pressed)
                    ((Window)s).DragMove();
            }));
        }

        public static RoutedCommand CloseCommand { get { return _CloseCommand; } }
        public static RoutedCommand MaximizeCommand { get { return _MaximizeCommand; } }
        public static RoutedCommand MinimizeCommand { get { return _MinimizeCommand; } }
        public static RoutedCommand MoveCommand { get { return _MoveCommand; } }
        public static RoutedCommand RestoreCommand { get { return _RestoreCommand; } }
        public static RoutedCommand SizeCommand { get { return _SizeCommand; } }
        public static RoutedCommand DragMoveCommand { get { return _DragMoveCommand; } }
    }
}
