using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DevComponents.WPF.Controls
{
    // Concepts:
    //   Pinned Columns Separator: the draggable bar that separates the pinned columns from the non-pinned
    //                             columns. This is the bar, not the column.
    //   Pinned columns: these are the columns that are pinned, but are a column, not the bar.
    /// <summary>
    /// Control used as a resizable seperator between frozen and unfrozen columns.
    /// </summary>
    [System.ComponentModel.DesignTimeVisible(false)]
    public class PinnedColumnsSeparator : Control
    {
        #region Constructors

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public PinnedColumnsSeparator()
        {
            // Drags from any Thumb in the template arrive here as a bubbling routed event.
            AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(HandleThumbDragDelta));
        }
        #endregion

        #region Public dependency properties

        /// <summary>
        /// Resizing follows the adjacent column's AllowColumnResize through a binding; without a
        /// column it stays false.
        /// </summary>
        internal static readonly DependencyProperty IsResizeEnabledProperty =
            DependencyProperty.Register(nameof(IsResizeEnabled), typeof(bool), typeof(PinnedColumnsSeparator),
                new UIPropertyMetadata(false));
        /// <summary>
        /// Identifies <see cref="Pin"/> read-write dependency property.
        /// </summary>
        /// <seealso cref="Pin"/>
        /// <seealso cref="ColumnPin"/>
        public static readonly DependencyProperty PinProperty =
            DependencyProperty.Register(nameof(Pin), typeof(ColumnPin), typeof(PinnedColumnsSeparator),
                new UIPropertyMetadata(ColumnPin.Left));

        #endregion

        #region Public resource keys

        /// <summary>
        /// Used as a key for defining the separator's <see cref="Control.Background">background</see> style in a resources section.
        /// </summary>
        public static readonly ComponentResourceKey BackgroundKey;

        /// <summary>
        /// Used as a key for defining the separator's <see cref="Control.BorderBrush">border-brush</see> style in a resources section.
        /// </summary>
        public static readonly ComponentResourceKey BorderBrushKey;

        /// <summary>
        /// Used as a key for defining the separator's <see cref="Control.BorderThickness">border-thickness</see> style in a resources section.
        /// </summary>
        public static readonly ComponentResourceKey BorderThicknessKey;
        #endregion

        #region Public CLR properties

        /// <summary>
        /// Gets or sets the pinned column adjacent to this separator.
        /// </summary>
        internal ColumnDefinition AdjacentPinnedColumn
        {
            get => _AdjacentPinnedColumn;
            set
            {
                if (_AdjacentPinnedColumn != value)
                {
                    _AdjacentPinnedColumn = value;
                    if (_AdjacentPinnedColumn != null)
                    {
                        // The local value is cleared before binding so an earlier false setting
                        // does not block it.
                        ClearValue(IsResizeEnabledProperty);
                        this.Bind(IsResizeEnabledProperty, _AdjacentPinnedColumn, ColumnDefinition.AllowColumnResizeProperty);
                    }
                    else
                        IsResizeEnabled = false;
                }
            }
        }

        internal bool IsResizeEnabled
        {
            get { return (bool)GetValue(IsResizeEnabledProperty); }
            set { SetCurrentValue(IsResizeEnabledProperty, value); }
        }

        /// <summary>
        /// Gets or sets the pinned/frozen location. See <see cref="ColumnPin"/>.
        /// </summary>
        /// <seealso cref="ColumnPin"/>
        public ColumnPin Pin
        {
            get { return (ColumnPin)GetValue(PinProperty); }
            set { SetCurrentValue(PinProperty, value); }
        }

        #endregion

        static PinnedColumnsSeparator()
        {
            // Indicate that the template key that can be used in the TemplateBinding.
            BackgroundKey = new ComponentResourceKey(typeof(PinnedColumnsSeparator),
                nameof(BackgroundKey));
            BorderBrushKey = new ComponentResourceKey(typeof(PinnedColumnsSeparator),
                nameof(BorderBrushKey));
            BorderThicknessKey = new ComponentResourceKey(typeof(PinnedColumnsSeparator),
                nameof(BorderThicknessKey));

            // Override the metadata of the DefaultStyleKey property.  The control will now use the
            // default StaticResource with the key: {x:Type PinnedColumnsSeparator}
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PinnedColumnsSeparator),
                new FrameworkPropertyMetadata(typeof(PinnedColumnsSeparator)));
        }
        private ColumnDefinition _AdjacentPinnedColumn;

        private void HandleThumbDragDelta(object sender, DragDeltaEventArgs e)
        {
            if (AdjacentPinnedColumn == null)
                return;

            var horizontalDelta = e.HorizontalChange;

            if (horizontalDelta == 0)
                return;
            // Right-pinned columns sit on the right, so dragging left widens them; the sign is
            // flipped so positive always means wider.
            if (Pin == ColumnPin.Right)
                horizontalDelta = -horizontalDelta;

            // Let's limit the width to prevent empty column space
            if (horizontalDelta > 0 && AdjacentPinnedColumn.ParentCollection != null && AdjacentPinnedColumn.ParentCollection.Parent is AdvTabularControl tabularControl)
            {
                if (tabularControl.ScrollViewer != null)
                {
                    // A widening that would use up the whole scrolling viewport is capped to the
                    // viewport width. When the viewport is already zero or less, the drag is
                    // ignored.
                    if (tabularControl.ScrollViewer.ViewportWidth - horizontalDelta <= 0)
                    {
                        horizontalDelta = tabularControl.ScrollViewer.ViewportWidth;
                        if (horizontalDelta <= 0)
                            return;
                    }
                }
            }

            // Star-sized pinned columns on the same side share the drag in proportion to their
            // star weights. Example: weights 1 and 3 with a 40 px drag get 10 and 30 px.
            if (AdjacentPinnedColumn.Width.IsStar && AdjacentPinnedColumn.ParentCollection != null)
            {
                // Allow resizing multiple sibling star columns
                var siblings =
                    AdjacentPinnedColumn.ParentCollection.PinOrderedVisibleColumns.Where(c => c.Pin == Pin &&
                                                                                              c.Width.IsStar);
                var totalStarWidth = siblings.Sum(c => c.Width.Value);
                foreach (var siblingColumn in siblings)
                {
                    var columnDelta = horizontalDelta * siblingColumn.Width.Value / totalStarWidth;
                    // Widths are clamped at zero so a long drag cannot make a column negative.
                    siblingColumn.UserSetPixelWidth(Math.Max(0, siblingColumn.PixelWidth + columnDelta));
                }
            }
            else
            {
                var columnWidth = Math.Max(0, AdjacentPinnedColumn.PixelWidth + horizontalDelta);
                AdjacentPinnedColumn.UserSetPixelWidth(columnWidth);
            }
        }
    }
}
