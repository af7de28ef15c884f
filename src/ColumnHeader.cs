using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A header that raises Click and runs Command according to ClickMode, drags out extended
    /// column selection, and builds its own context menu when none is assigned.
    /// </summary>
    [DesignTimeVisible(false)]
    public class ColumnHeader : ContentControl
    {
        #region Routed Events

        /// <summary>
        /// Identifies the OpeningBuiltInContextMenu routed event.
        /// </summary>
        public static readonly RoutedEvent OpeningBuiltInContextMenuEvent = EventManager.RegisterRoutedEvent("OpeningBuiltInContextMenu", RoutingStrategy.Bubble, typeof(OpeningBuiltInContextMenuEventHandler), typeof(ColumnHeader));

        /// <summary>
        /// Occurs when the built in context menu of the column is opening. Setting e.Handled to true will prevent the default context menu from showing.
        /// </summary>
        public event OpeningBuiltInContextMenuEventHandler OpeningBuiltInContextMenu
        {
            add { AddHandler(OpeningBuiltInContextMenuEvent, value); }
            remove { RemoveHandler(OpeningBuiltInContextMenuEvent, value); }
        }

        /// <summary>
        /// Raised when the header is clicked.
        /// </summary>
        public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent("Click", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ColumnHeader));

        /// <summary>
        /// Occurs when a control is clicked.
        /// </summary>
        public event RoutedEventHandler Click
        {
            add { AddHandler(ClickEvent, value); }
            remove { RemoveHandler(ClickEvent, value); }
        }

        #endregion

        #region Fields

        private Point _MouseDownPosition;
        private ColumnPresenter _ColumnPresenter;
        #endregion

        #region Initialization

        /// <summary>
        /// Static constructor for static initializations.
        /// </summary>
        static ColumnHeader()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ColumnHeader), new FrameworkPropertyMetadata(typeof(ColumnHeader)));
        }

        /// <summary>
        /// Default consructor
        /// </summary>
        public ColumnHeader()
            : base()
        {
            // Lets the header capture the mouse while a drag is tracked, which Press mode needs to
            // extend the selection and Release mode needs to see the button come up.
            DragDrop.SetCapturesMouseOk(this, true);
        }
        #endregion

        #region Interface

        #region ClickMode Property

        /// <summary>
        /// Identifies the ClickMode dependency property.
        /// </summary>
        public static readonly DependencyProperty ClickModeProperty = ButtonBase.ClickModeProperty.AddOwner(typeof(ColumnHeader));

        /// <summary>
        /// Gets or sets a value that indicates when the System.Windows.Controls.Primitives.ButtonBase.Click
        /// event should occur in response to the mouse actions that a user takes 
        /// to interact with a control.
        /// </summary>
        public ClickMode ClickMode
        {
            get { return (ClickMode)GetValue(ClickModeProperty); }
            // SetCurrentValue keeps any binding or style value in place and only changes the
            // current value.
            set { SetCurrentValue(ClickModeProperty, value); }
        }

        #endregion

        #region Command Property

        /// <summary>
        /// Identifies the Command dependency property.
        /// </summary>
        public static readonly DependencyProperty CommandProperty = ButtonBase.CommandProperty.AddOwner(typeof(ColumnHeader));

        /// <summary>
        /// Gets or sets the command to execute when the control is clicked.
        /// </summary>
        public System.Windows.Input.ICommand Command
        {
            get { return (System.Windows.Input.ICommand)GetValue(CommandProperty); }
            set { SetCurrentValue(CommandProperty, value); }
        }

        #endregion

        #region CommandParameter Property

        /// <summary>
        /// Identifies the CommandParameter dependency property.
        /// </summary>
        public static readonly DependencyProperty CommandParameterProperty = ButtonBase.CommandParameterProperty.AddOwner(typeof(ColumnHeader));

        /// <summary>
        /// Gets or sets the parameter to pass to the command. This is a dependency property.
        /// </summary>
        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetCurrentValue(CommandParameterProperty, value); }
        }

        #endregion


        #endregion

        #region Base Class Overrides

        /// <summary>
        /// Locates the parent column presenter and updates the foreground when the template is applied.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Every later handler uses this presenter without a null check, so the header only
            // behaves correctly inside a ColumnPresenter.
            _ColumnPresenter = this.GetVisualParent<ColumnPresenter>();
            if (_ColumnPresenter != null)
            {
                // Brings the foreground into line with the selection the presenter already has,
                // because a template applied after selection would otherwise show the default
                // brush.
                UpdateForeground(GetCommonState(), _ColumnPresenter.GetSelectionState());
            }
        }

        #endregion

        #region Event Handling

        /// <summary>
        /// Raises the Click event and executes the command.
        /// </summary>
        protected virtual void OnClick()
        {
            RoutedEventArgs clickArgs = new RoutedEventArgs(ClickEvent, this);
            // Click handlers run before the command, so a handler can change state that CanExecute
            // then reads.
            RaiseEvent(clickArgs);
            if (Command != null && Command.CanExecute(CommandParameter))
            {
                Command.Execute(CommandParameter);
            }
        }


        /// <summary>
        /// Invoked when an unhandled ContextMenuOpening attached event reaches an element in
        /// its route that is derived from this class. 
        /// </summary>
        /// <param name="e">The event data.</param>
        protected override void OnContextMenuOpening(ContextMenuEventArgs e)
        {
            // A menu assigned from outside wins. The built-in menu clears ContextMenu again when
            // it closes, so it is rebuilt on every opening.
            if (this.ContextMenu != null) return;
            ColumnDefinition def = _ColumnPresenter.ColumnDefinition;
            if (!def.ParentCollection.IsContextMenuEnabled) return;
            // The menu is assigned during this opening event and is shown by the normal opening
            // that follows.
            OpenDefaultContextMenu(def);
        }

        #region Mouse

        /// <summary>
        /// Invoked whenever an unhandled MouseLeftButtonDown routed event reaches this
        /// class in its route. Implement this method to add class handling for this
        /// event.
        /// </summary>
        /// <param name="e">The MouseButtonEventArgs that contains the event data. The
        /// event data reports details about the mouse button that was pressed and the
        /// handled state.</param>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Stored for the drag threshold in OnMouseMove, where a move of more than 4 pixels on
            // either axis starts extended selection.
            _MouseDownPosition = e.GetPosition(this);
            this.GoToCommonState();
            // Focus is taken even when the header is not clickable, so keyboard focus follows any
            // left click on the header.
            this.Focus();
            if (!IsClickable()) return;
            switch (ClickMode)
            {
                case ClickMode.Press:
                    e.Handled = true;
                    this.OnClick();
                    if (ShouldDoExtendedSelection)
                    {
                        // Capture is taken only when a drag can extend the selection. Without it,
                        // moves over other headers would not arrive here.
                        this.CaptureMouse();
                    }
                    break;
                case ClickMode.Release:
                    //override the base class to explicitly capture on mouse down for release mode, and to mark
                    //the event as handled
                    this.CaptureMouse();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Handles any mouse up that occurs anywhere in the application.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            //release mouse because we want to be bullet proof
            ReleaseMouseCapture();
            // The click fires on release even when the pointer has left the header, because no hit
            // test is done here.
            if (ClickMode == ClickMode.Release && IsClickable())
            {
                e.Handled = true;
                OnClick();
            }
            this.GoToCommonState();
            if (!e.Handled) base.OnMouseLeftButtonUp(e);
        }


        /// <summary>
        /// Invoked whenever an unhandled MouseMove routed event reaches this class in
        /// its route. Implement this method to add class handling for this event.
        /// </summary>
        /// <param name="e">The MouseEventArgs that contains the event data.</param>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Passing the move on as a mouse enter keeps the base hover handling running on every
            // move.
            base.OnMouseEnter(e);

            if (IsMouseCaptured && ShouldDoExtendedSelection && e.LeftButton == MouseButtonState.Pressed)
            {
                Point current = e.GetPosition(this);
                double maxDeltaFromDown = Math.Max(Math.Abs(current.X - _MouseDownPosition.X), Math.Abs(current.Y - _MouseDownPosition.Y));
                // A 4 pixel dead zone, so a small jitter after the press does not count as a drag.
                if (maxDeltaFromDown > 4)
                {
                    // The hit test runs in the columns panel's own coordinates, so a header
                    // anywhere in the row can become the end of the selection.
                    ColumnPresenter target = VisualTreeExtensions.HitTestForOne<ColumnPresenter>(_ColumnPresenter.ParentColumns, e.GetPosition(_ColumnPresenter.ParentColumns));
                    if (target != null)
                    {
                        AutoScrollForExtendedSelection(e);
                        // The event is marked handled only when the presenter reports that the
                        // selection changed. When it is not handled, the common state below is
                        // refreshed.
                        e.Handled = _ColumnPresenter.ExtendSelection(target);
                    }
                }
            }

            if (!e.Handled)
                this.GoToCommonState();
        }

        /// <summary>
        /// Invoked whenever an unhandled MouseLeave routed event reaches this class in
        /// its route. Implement this method to add class handling for this event.
        /// </summary>
        /// <param name="e">The MouseEventArgs that contains the event data.</param>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            this.GoToCommonState();
            base.OnMouseLeave(e);
        }

        #endregion

        #endregion

        #region Visual State Stuff

        /// <summary>
        /// Called when the visual state need to reflect selection.
        /// </summary>
        internal void GoToSelectionState(ColumnPresenter.SelectionState selectionState)
        {
            // The visual state name is the enum member name, so the template needs a state named
            // after each SelectionState value.
            VisualStateManager.GoToState(this, Enum.GetName(typeof(ColumnPresenter.SelectionState), selectionState), true);
            UpdateForeground(GetCommonState(), selectionState);
        }
        /// <summary>
        /// Scrolls the table sideways while a selection drag nears either edge. The speed grows
        /// with how deep the pointer is inside the edge band.
        /// </summary>
        private void AutoScrollForExtendedSelection(MouseEventArgs e)
        {
            AdvTabularControl table = _ColumnPresenter.GetParentTable();
            if (table == null) return;
            ScrollViewer sv = table.ScrollViewer;
            if (sv == null) return;
            double mpX = e.GetPosition(sv).X;
            double scroll = 0;
            // Example: a 200 pixel wide header gives a band of 30 pixels, while headers narrower
            // than about 133 pixels get the 20 pixel minimum.
            double autoScrollByPixels = Math.Max(20, this.RenderSize.Width * 0.15);
            // The left band also covers the gap between ViewportWidth and AdjustedViewportWidth,
            // for example space taken by left-pinned columns. It starts at the far edge of that
            // gap.
            if (mpX < autoScrollByPixels + (table.ViewportWidth - table.AdjustedViewportWidth))
            {
                //scroll left
                scroll = -(autoScrollByPixels + (table.ViewportWidth - table.AdjustedViewportWidth)) + mpX;
            }
            else if ((table.ViewportWidth - autoScrollByPixels) < mpX)
            {
                //scroll right
                scroll = mpX - (table.ViewportWidth - autoScrollByPixels);
            }
            if (scroll != 0)
            {
                // The scroll is deferred by 20 ms instead of being applied during the mouse move.
                // The target offset is worked out now from the current HorizontalOffset.
                DispatcherExtensions.SchedualInvoke(this.Dispatcher, TimeSpan.FromMilliseconds(20), new Action<double>(sv.ScrollToHorizontalOffset), new object[] { sv.HorizontalOffset + scroll });
            }
        }

        private void UpdateForeground(string commonState, ColumnPresenter.SelectionState selectionState)
        {
            if (_ColumnPresenter == null) return;
            ColumnHeaderClickBehavior behavior = _ColumnPresenter.ParentColumns.HeaderClickBehavior;
            if (behavior == ColumnHeaderClickBehavior.Nothing) return;
            // Any earlier brush is cleared first, so states that have no key fall back to the
            // inherited or style foreground.
            this.ClearValue(ForegroundProperty);
            ComponentResourceKey resourcekey = null;
            switch (commonState)
            {
                case "Pressed":
                    // Select-column mode uses the same brush for pressed and highlighted, while
                    // the other modes tell the two apart.
                    resourcekey = (behavior != ColumnHeaderClickBehavior.SelectColumn ? ColumnPresenter.HeaderPressedForegroundKey : ColumnPresenter.HeaderSelectHighlightForegroundKey);
                    break;
                case "Highlighted":
                    resourcekey = (behavior != ColumnHeaderClickBehavior.SelectColumn ? ColumnPresenter.HeaderHighlightForegroundKey : ColumnPresenter.HeaderSelectHighlightForegroundKey);
                    break;
                case "Normal":
                    // Selection colours apply only in the Normal state, so hover and press take
                    // priority over them. A Disabled state sets no key.
                    switch (selectionState)
                    {
                        case ColumnPresenter.SelectionState.ColumnSelected:
                            resourcekey = ColumnPresenter.ColumnSelectedHeaderForegroundKey;
                            break;
                        case ColumnPresenter.SelectionState.CellSelectedWithin:
                            resourcekey = ColumnPresenter.CellSelectedHeaderForegroundKey;
                            break;
                        case ColumnPresenter.SelectionState.SelectedInactive:
                            resourcekey = ColumnPresenter.SelectedInactiveHeaderForegroundKey;
                            break;
                    }
                    break;
            }

            if (resourcekey != null)
            {
                // A resource reference, not a fixed brush, so the colour follows theme changes.
                this.SetResourceReference(ForegroundProperty, resourcekey);
            }

        }

        private string GetCommonState()
        {
            string currentStateName = "Normal";
            if (!this.IsEnabled)
            {
                currentStateName = "Disabled";
            }
            else if (this.IsMouseOver && IsClickable())
            {
                // Reads the global button state, so a button held down from outside the header
                // also shows as Pressed when the pointer is over it.
                currentStateName = Mouse.LeftButton == MouseButtonState.Pressed ? "Pressed" : "Highlighted";
            }

            return currentStateName;
        }

        #endregion

        #region Helper Methods
        private bool IsClickable()
        {
            switch (_ColumnPresenter.ParentColumns.HeaderClickBehavior)
            {
                case ColumnHeaderClickBehavior.SelectColumn:
                    return _ColumnPresenter.IsSelectable;
                case ColumnHeaderClickBehavior.SortByColumn:
                    return _ColumnPresenter.ColumnDefinition.ColumnSort == ColumnSort.Unsortable ? false : true;
            }
            // Any other behavior value counts as clickable unless it is Nothing.
            return (_ColumnPresenter.ParentColumns.HeaderClickBehavior == ColumnHeaderClickBehavior.Nothing) == false;
        }
        private void GoToCommonState()
        {
            string name = GetCommonState();
            VisualStateManager.GoToState(this, name, true);
            UpdateForeground(name, _ColumnPresenter.GetSelectionState());
        }

        private bool ShouldDoExtendedSelection
        {
            get
            {
                ColumnDefinition def = _ColumnPresenter.ColumnDefinition;
                // Extended selection needs all four conditions. With Release mode no capture is
                // taken on press, so dragging can never start.
                return def.ParentCollection.SelectionMode == SelectionMode.Extended
                    && def.IsSelectable
                    && def.HeaderClickBehavior == ColumnHeaderClickBehavior.SelectColumn
                    && ClickMode == ClickMode.Press;
            }
        }

        /// <summary>
        /// Builds the built-in menu, lets listeners replace or suppress it through
        /// OpeningBuiltInContextMenu, and then assigns it until it closes.
        /// </summary>
        private void OpenDefaultContextMenu(ColumnDefinition columnDef)
        {
            ColumnHeaderContextMenuOptions options = columnDef.ContextMenuOptions;
            if (options == ColumnHeaderContextMenuOptions.None) return;
            ContextMenu cm = new ContextMenu();
            if ((options & ColumnHeaderContextMenuOptions.Sort) == ColumnHeaderContextMenuOptions.Sort)
            {
                //sort
                if (columnDef.ColumnSort != ColumnSort.Unsortable)
                {
                    cm.Items.Add(new MenuItem() { CommandTarget = this, Command = AdvTabularControl.SortColumnAscendingCommand, CommandParameter = columnDef });
                    cm.Items.Add(new MenuItem() { CommandTarget = this, Command = AdvTabularControl.SortColumnDescendingCommand, CommandParameter = columnDef });

                    if (columnDef.ColumnSort == ColumnSort.Ascending || columnDef.ColumnSort == ColumnSort.Descending)
                    {
                        cm.Items.Add(new MenuItem() { CommandTarget = this, Command = AdvTabularControl.ClearColumnSortCommand, CommandParameter = columnDef });
                    }
                }
            }
            // Clear All Sort depends on the collection's options, not the column's, and appears
            // only when some other column is sorted.
            if ((columnDef.ParentCollection.ContextMenuOptions & ColumnHeaderContextMenuOptions.Sort) == ColumnHeaderContextMenuOptions.Sort &&
                columnDef.ParentCollection.Where(c => c != columnDef && (c.ColumnSort == ColumnSort.Ascending || c.ColumnSort == ColumnSort.Descending)).HasItems())
            {
                // Separators only go between groups, never before the first item.
                if (cm.Items.Count > 0) cm.Items.Add(new Separator());
                cm.Items.Add(new MenuItem() { CommandTarget = this, Command = AdvTabularControl.ClearAllSortCommand });
            }
            if ((options & ColumnHeaderContextMenuOptions.Group) == ColumnHeaderContextMenuOptions.Group)
            {
                //group by
                if (columnDef.CanGroupBy && _ColumnPresenter.ParentColumns.ColumnsOwner.CanGroup)
                {
                    if (cm.Items.Count > 0) cm.Items.Add(new Separator());
                    cm.Items.Add(new MenuItem() { CommandTarget = this, Command = AdvTabularControl.GroupByColumnCommand, CommandParameter = columnDef });
                    cm.Items.Add(new MenuItem() { CommandTarget = this, Command = AdvTabularControl.ClearGroupByColumnCommand, CommandParameter = columnDef });
                }
            }
            if ((options & ColumnHeaderContextMenuOptions.Pin) == ColumnHeaderContextMenuOptions.Pin)
            {
                //move left right
                if (cm.Items.Count > 0) cm.Items.Add(new Separator());
                // The pin items set no CommandTarget and use the column's own PinCommand, with the
                // pin side as the parameter.
                cm.Items.Add(new MenuItem() { Header = "Pin Left", CommandParameter = ColumnPin.Left, Command = columnDef.PinCommand });
                cm.Items.Add(new MenuItem() { Header = "Pin Right", CommandParameter = ColumnPin.Right, Command = columnDef.PinCommand });
                cm.Items.Add(new MenuItem() { Header = "Unpin", CommandParameter = ColumnPin.NotPinned, Command = columnDef.PinCommand });
            }
            Dictionary<ColumnDefinition, object> headersToPutBack = null;
            if ((columnDef.ParentCollection.ContextMenuOptions & ColumnHeaderContextMenuOptions.Hide) == ColumnHeaderContextMenuOptions.Hide)
            {
                ColumnDefinition[] hidden = columnDef.ParentCollection.Where(c => c.Visibility != Visibility.Visible).ToArray();
                bool sep = cm.Items.Count > 0;
                //Hide
                if ((options & ColumnHeaderContextMenuOptions.Hide) == ColumnHeaderContextMenuOptions.Hide && columnDef.ParentCollection.Count - hidden.Length > 1)
                {
                    if (sep)
                    {
                        cm.Items.Add(new Separator());
                        // Resetting the flag keeps Show Hidden from adding a second separator
                        // right after the Hide item.
                        sep = false;
                    }
                    cm.Items.Add(new MenuItem() { CommandTarget = this, Command = AdvTabularControl.HideColumnCommand, CommandParameter = columnDef });
                }
                //Show Hidden
                if (hidden.HasItems())
                {
                    if (sep)
                    {
                        cm.Items.Add(new Separator());
                    }
                    MenuItem mi = new MenuItem() { Header = "Show Hidden Columns" };
                    RelayCommand show = new RelayCommand(p =>
                    {
                        ((ColumnDefinition)p).Visibility = Visibility.Visible;
                    });
                    foreach (ColumnDefinition def in hidden)
                    {
                        object header = def.Header;
                        if (header is UIElement)
                        {
                            // ContextMenus are odd, they will detach existing UI elements from their existing visual
                            // tree and move them to the context menu.  This will nprmally be fine, but, Tabular Controls
                            // are kinda new.  You can have UI Element headers and data, but they will break with context
                            // menus since they are all reused.  To get around this issue, we will temporarily move the
                            // header and all UI elements from the def to the show hidden context menu so as to not break things.
                            if (headersToPutBack == null) headersToPutBack = new Dictionary<ColumnDefinition, object>();
                            headersToPutBack[def] = header;
                            // Header is cleared so the element can join the menu's tree. It is put
                            // back when the menu closes, and while the menu is open the hidden
                            // column has no header.
                            def.Header = null;
                        }
                        mi.Items.Add(new MenuItem() { Header = header, HeaderTemplate = def.HeaderTemplate, HeaderTemplateSelector = def.HeaderTemplateSelector, Command = show, CommandParameter = def });
                    }
                    cm.Items.Add(mi);
                }
            }
            // Shares the header's DataContext, because the menu lives in its own tree and would
            // not inherit it.
            cm.DataContext = this.DataContext;
            OpeningBuiltInContextMenuEventArgs args = new OpeningBuiltInContextMenuEventArgs(cm, this);
            RaiseEvent(args);
            // A handled event keeps the menu from being assigned, so it is not shown. Moved
            // UIElement headers are then put back at once.
            if (args.Handled)
            {
                if (headersToPutBack != null)
                    foreach (var pair in headersToPutBack) pair.Key.Header = pair.Value;
                return;
            }
            //when the menu closes, detach it and put the moved headers back
            RoutedEventHandler closedHandler = null;
            closedHandler = (a, b) =>
            {
                // The handler removes itself and clears ContextMenu, so the next opening builds a
                // fresh menu.
                cm.Closed -= closedHandler;
                this.ContextMenu = null;
                if (headersToPutBack == null) return;
                foreach (ColumnDefinition def in headersToPutBack.Keys)
                {
                    def.Header = headersToPutBack[def];
                }
            };
            cm.Closed += closedHandler;
            this.ContextMenu = cm;

        }

        #endregion

        #region OpeningBuiltInContextMenuEventArgs
        /// <summary>
        /// Provides data for the OpeningBuiltInContextMenu event.
        /// </summary>
        public class OpeningBuiltInContextMenuEventArgs : RoutedEventArgs
        {
            /// <summary>
            /// Initializes a new instance of the OpeningBuiltInContextMenuEventArgs class.
            /// </summary>
            public OpeningBuiltInContextMenuEventArgs(ContextMenu contextMenu, object sender)
                : base(ColumnHeader.OpeningBuiltInContextMenuEvent, sender)
            {
                ContextMenu = contextMenu;
            }
            /// <summary>
            /// Gets or sets the built in context menu instance that will be used to show context menu. Context menu's are pooled so care must be taken when changing the context menu state.
            /// </summary>
            public ContextMenu ContextMenu { get; private set; }
        }
        /// <summary>
        /// Represents the method that will handle the OpeningBuiltInContextMenu routed event.
        /// </summary>
        public delegate void OpeningBuiltInContextMenuEventHandler(object sender, OpeningBuiltInContextMenuEventArgs e);
        #endregion
    }

}
