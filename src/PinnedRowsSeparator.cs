using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Control used as the separator between the pinned rows and the scrolling rows.
    /// </summary>
    [DesignTimeVisible(false)]
    public class PinnedRowsSeparator : Control
    {
        #region Public dependency properties

        /// <summary>
        /// Identifies <see cref="Pin"/> read-write dependency property.
        /// </summary>
        /// <seealso cref="Pin"/>
        /// <seealso cref="RowPin"/>
        public static readonly DependencyProperty PinProperty =
            DependencyProperty.Register(nameof(Pin), typeof(RowPin), typeof(PinnedRowsSeparator),
                new UIPropertyMetadata(RowPin.Top));

        #endregion

        #region Public CLR properties

        /// <summary>
        /// Gets or sets the pinned row adjacent to this separator.
        /// </summary>
        public AdvRowControl AdjacentPinnedRow { get; set; }

        /// <summary>
        /// Gets or sets the side, top or bottom, of the pinned rows this separator borders.
        /// </summary>
        public RowPin Pin
        {
            get { return (RowPin)GetValue(PinProperty); }
            set { SetCurrentValue(PinProperty, value); }
        }

        #endregion

        static PinnedRowsSeparator()
        {
            // The control will use the default style with the key {x:Type PinnedRowsSeparator}.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PinnedRowsSeparator),
                new FrameworkPropertyMetadata(typeof(PinnedRowsSeparator)));
        }
    }
}
