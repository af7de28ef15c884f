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

        public static RoutedCommand CloseCommand { get { return _CloseCommand; } }
        public static RoutedCommand MaximizeCommand { get { return _MaximizeCommand; } }
        public static RoutedCommand MinimizeCommand { get { return _MinimizeCommand; } }
        public static RoutedCommand MoveCommand { get { return _MoveCommand; } }
        public static RoutedCommand RestoreCommand { get { return _RestoreCommand; } }
        public static RoutedCommand SizeCommand { get { return _SizeCommand; } }
    }
}
