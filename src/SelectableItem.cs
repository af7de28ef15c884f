using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents a specialized selectable item that is selectable and highlightable. Serves as an item for SelectableItemsBox.
    /// </summary>
    [System.ComponentModel.DesignTimeVisible(false)]
    public class SelectableItem : ListBoxItem
    {
        // Using a DependencyProperty as the backing store for ClickMode
        public static readonly DependencyProperty ClickModeProperty
            = DependencyProperty.Register("ClickMode",
                typeof(ClickMode), typeof(SelectableItem),
                new UIPropertyMetadata(ClickMode.Release));

        // Using a DependencyProperty as the backing store for IsHighlighted
        public static readonly DependencyProperty IsHighlightedProperty
            = DependencyProperty.Register("IsHighlighted", typeof(bool), typeof(SelectableItem),
                new PropertyMetadata(false, (s, e) =>
                {
                    ((SelectableItem)s).HandleIsHighlightedChanged((bool)e.NewValue);
                }));

        // Using a DependencyProperty as the backing store for ToggleIsSelectedOnClick
        public static readonly DependencyProperty ToggleIsSelectedOnClickProperty
            = DependencyProperty.Register("ToggleIsSelectedOnClick", typeof(bool),
                typeof(SelectableItem),
                new UIPropertyMetadata(false));

        // Identifies the IsHighlightedChanged routed event
        public static readonly RoutedEvent IsHighlightedChangedEvent =
            EventManager.RegisterRoutedEvent("IsHighlightedChanged", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(SelectableItem));

        private ItemsControl _ParentItemsControl;

        #region Constructors
        static SelectableItem()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SelectableItem),
                new FrameworkPropertyMetadata(typeof(SelectableItem)));
        }

        /// <summary>
        /// On load, a selected item takes focus and the highlight visual state is applied. This is
        /// needed because HandleIsHighlightedChanged ignores changes made before the item is
        /// loaded. ApplicationIdle lets the parent finish loading first.
        /// </summary>
        public SelectableItem()
        {
            this.Loaded += delegate
            {
                if (_ParentItemsControl != null)
                {
                    _ParentItemsControl.RemoveHandler(IsHighlightedChangedEvent, new RoutedEventHandler(HandleSiblingIsHighlightedChanged));
                    _ParentItemsControl.AddHandler(IsHighlightedChangedEvent, new RoutedEventHandler(HandleSiblingIsHighlightedChanged));
                }
                Dispatcher.BeginInvoke(() =>
                {
                    if (IsSelected)
                        Focus();
                    GoToIsHighlightedState(IsHighlighted);
                },
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            };
            this.Unloaded += delegate
            {
                if (_ParentItemsControl != null)
                    _ParentItemsControl.RemoveHandler(IsHighlightedChangedEvent, new RoutedEventHandler(HandleSiblingIsHighlightedChanged));
            };
        }
        #endregion

        #region Event Declarations
        /// <summary>
        /// Occurs when IsHighlighted property has changed.
        /// </summary>
        public event RoutedEventHandler IsHighlightedChanged
        {
            add { AddHandler(IsHighlightedChangedEvent, value); }
            remove { RemoveHandler(IsHighlightedChangedEvent, value); }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets a value whether the click occurs on MouseDown or MouseUp. Control transitions through 
        /// the "Pressed" state when the click event occurs on MouseDown.
        /// </summary>
        public ClickMode ClickMode
        {
            get { return (ClickMode)GetValue(ClickModeProperty); }
            set { SetCurrentValue(ClickModeProperty, value); }
        }
        /// <summary>
        /// Gets or sets whether the control is highlighted.
        /// </summary>
        public bool IsHighlighted
        {
            get { return (bool)GetValue(IsHighlightedProperty); }
            set { SetCurrentValue(IsHighlightedProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the selection is toggled when the user clicks the item.
        /// </summary>
        public bool ToggleIsSelectedOnClick
        {
            get { return (bool)GetValue(ToggleIsSelectedOnClickProperty); }
            set { SetCurrentValue(ToggleIsSelectedOnClickProperty, value); }
        }
        #endregion

        #region Properties applying template

        /// <summary>
        /// Invoked whenever application code or internal processes (such as a rebuilding layout pass) 
        /// call <see cref="M:System.Windows.Controls.Control.ApplyTemplate"/>. 
        /// In simplest terms, this means the method is called just before a UI element 
        /// displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The handler is added to the nearest ItemsControl ancestor, so every item hears its
            // siblings' IsHighlightedChanged events. This keeps at most one item in that control
            // highlighted. The handler on any previous parent is removed before it is added again.
            if (_ParentItemsControl != null)
                _ParentItemsControl.RemoveHandler(
                    IsHighlightedChangedEvent,
                    new RoutedEventHandler(HandleSiblingIsHighlightedChanged));
            _ParentItemsControl = this.GetVisualParent<ItemsControl>();
            if (_ParentItemsControl != null)
                _ParentItemsControl.AddHandler(
                    IsHighlightedChangedEvent,
                    new RoutedEventHandler(HandleSiblingIsHighlightedChanged));
        }

        #endregion

        #region Handle overrides

        /// <summary>
        /// Invoked when an unhandled MouseLeftButtonUp routed event reaches an element in its route that is derived from this class. 
        /// </summary>
        /// <param name="e">The event data for the event.</param>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // In Release mode, a click that selects or toggles marks the event handled so the
            // ListBoxItem base handling does not run again.
            if (ClickMode == ClickMode.Release)
                e.Handled = DoSelect();

            if (!e.Handled)
                base.OnMouseLeftButtonUp(e);

            VisualStateManager.GoToState(this, "MouseOver", true);
        }

        /// <summary>
        /// Invoked when an unhandled MouseLeftButtonDown routed event reaches an element in its route that is derived from this class. 
        /// </summary>
        /// <param name="e">The event data for the event.</param>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // In Release mode the press is always swallowed, so the base ListBoxItem cannot select
            // on mouse down. Selection then waits for the button to be released.
            if (ClickMode == ClickMode.Press)
                e.Handled = DoSelect();
            else if (ClickMode == ClickMode.Release)
                e.Handled = true;
            if (!e.Handled)
                base.OnMouseLeftButtonDown(e);
            VisualStateManager.GoToState(this, "MouseDown", true);
        }

        /// <summary>
        /// Invoked when an unhandled MouseMove attached event reaches an element in its route that is derived from this class. Implement this method to add class handling for this event. 
        /// </summary>
        /// <param name="e">The event data for the event.</param>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Moving the mouse over an item highlights it. Through the sibling handler, this
            // clears the highlight from whichever item had it before.
            if (IsHighlighted == false)
                IsHighlighted = true;
            if (e.LeftButton != MouseButtonState.Pressed)
                VisualStateManager.GoToState(this, "MouseOver", true);
            else
                VisualStateManager.GoToState(this, "MouseDown", true);
        }

        /// <summary>
        /// Invoked before an unhandled Control.MouseLeave event reaches an element
        /// in its route that is derived from this class. Implement this method to
        /// add class handling for this event.
        /// </summary>
        /// <param name="e">The MouseEventArgs that contains the event data.</param>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            IsHighlighted = false;
            VisualStateManager.GoToState(this, "Normal", true);
        }

        /// <summary>
        /// Called before the System.Windows.UIElement.KeyDown event occurs.
        /// </summary>
        /// <param name="e">
        /// The event data.
        /// </param>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Return or Space only selects an item that is not already selected, even when
            // ToggleIsSelectedOnClick is set. Other keys are not passed to the base handler.
            if (!IsSelected)
            {
                if (e.Key == Key.Return || e.Key == Key.Return || e.Key == Key.Space)
                {
                    e.Handled = true;
                    DoSelect();
                }
            }
        }

        /// <summary>
        /// Invoked whenever an unhandled System.Windows.UIElement.GotFocus event reaches
        /// this element in its route. 
        /// </summary>
        /// <param name="e">
        /// The event data for the event.
        /// </param>
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            IsHighlighted = true;
        }

        /// <summary>
        /// Raises the System.Windows.Controls.Primitives.Selector.Selected routed event. If overridden in a derived class, this method allows for class handling of the event.
        /// </summary>
        /// <param name="e">
        /// RoutedEventArgs that contains information about this event and the source elements from which it originated.
        /// </param>
        protected override void OnSelected(RoutedEventArgs e)
        {
            // The highlight is set before the base raises Selected, so a selected item is also the
            // highlighted one. Focus then follows the selection.
            IsHighlighted = true;
            base.OnSelected(e);
            Focus();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the containing item element
        /// </summary>
        protected ItemsControl ParentItemsControl
        {
            get { return _ParentItemsControl; }
        }

        #endregion
        #region Events

        private void HandleIsHighlightedChanged(bool isHighlighted)
        {
            // Before the item is loaded, neither the visual state nor the event is raised. The
            // Loaded handler applies the state later.
            if (!IsLoaded)
                return;
            GoToIsHighlightedState(isHighlighted);
            OnIsHighlightedChanged();
        }
        private void GoToIsHighlightedState(bool isHighlighted)
        {
            string visualState = isHighlighted ? "Highlighted" : "Unhighlighted";
            VisualStateManager.GoToState(this, visualState, true);
        }

        private void HandleSiblingIsHighlightedChanged(object sender, RoutedEventArgs e)
        {
            // Only SelectableItem raises this event, so the cast holds for events from these
            // items.
            SelectableItem sibling = (SelectableItem)e.OriginalSource;
            if (sibling == this)
                return;
            // When a sibling becomes highlighted, this item drops its own highlight, leaving one
            // highlighted item per parent control.
            if (sibling.IsHighlighted && this.IsHighlighted)
                IsHighlighted = false;
        }

        /// <summary>
        /// Raises the IsHighlightedChanged routed event.
        /// </summary>
        protected virtual void OnIsHighlightedChanged()
        {
            RoutedEventArgs newEventArgs = new RoutedEventArgs(IsHighlightedChangedEvent, this);
            RaiseEvent(newEventArgs);
        }

        #endregion

        #region Click Handling

        /// <summary>
        /// Returns true when the selection changed. With ToggleIsSelectedOnClick it flips
        /// IsSelected every time; otherwise it only selects, and clicking an already selected item
        /// returns false and leaves it selected.
        /// </summary>
        private bool DoSelect()
        {
            if (ToggleIsSelectedOnClick)
            {
                SetCurrentValue(IsSelectedProperty, !IsSelected);
                return true;
            }
            if (!IsSelected)
            {
                SetCurrentValue(IsSelectedProperty, true);
                return true;
            }
            return false;
        }

        #endregion
    }
}
