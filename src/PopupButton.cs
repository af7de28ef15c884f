using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    ///  PopupButton is a button control with a drop down Popup attached to it.
    /// </summary>
    [DesignTimeVisible(true)]
    [TemplatePart(Name = "Popup", Type = typeof(Popup))]
    public class PopupButton : ButtonBase
    {
        #region Private variables

        public static readonly ComponentResourceKey PopupBorderStyleKey =
            new ComponentResourceKey(typeof(PopupButton), "PopupBorderStyleKey");

        public static readonly ComponentResourceKey GlyphTemplateKey =
            new ComponentResourceKey(typeof(PopupButton), "GlyphTemplateKey");

        /// <summary>
        /// Resolved from the "Popup" template part; it is null until the template is applied or
        /// when the template lacks that part, and every use checks for that.
        /// </summary>
        private Popup _Popup;

        #endregion

        #region PopupClosed/PopupOpenedevents

        /// <summary>
        /// Bubbles so that containers can react to any PopupButton inside them closing.
        /// </summary>
        public static readonly RoutedEvent PopupClosedEvent = EventManager.RegisterRoutedEvent(
            "PopupClosed", RoutingStrategy.Bubble, typeof(RoutedEventHandler),
            typeof(PopupButton));

        public event RoutedEventHandler PopupClosed
        {
            add { AddHandler(PopupClosedEvent, value); }
            remove { RemoveHandler(PopupClosedEvent, value); }
        }

        public static readonly RoutedEvent PopupOpenedEvent = EventManager.RegisterRoutedEvent(
            "PopupOpened", RoutingStrategy.Bubble, typeof(RoutedEventHandler),
            typeof(PopupButton));

        public event RoutedEventHandler PopupOpened
        {
            add { AddHandler(PopupOpenedEvent, value); }
            remove { RemoveHandler(PopupOpenedEvent, value); }
        }

        #endregion

        #region Public Properties

        #region CloseOnClick Property

        /// <summary>
        /// Identifies the <see cref="CloseOnClick"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty CloseOnClickProperty =
            DependencyProperty.Register("CloseOnClick", typeof(bool),
            typeof(PopupButton));
        /// <summary>
        /// Gets or sets whether the drop down should close when a click event
        /// happens within it.
        /// </summary>
        [Description("Determines whether the drop down should close when a click event happens within it.")]
        [Category("PopupButton")]
        [Browsable(true)]
        public bool CloseOnClick
        {
            get { return (bool)GetValue(CloseOnClickProperty); }
            set { SetValue(CloseOnClickProperty, value); }
        }

        #endregion

        #region Header Property

        /// <summary>
        /// Identifies the <see cref="Header"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(object), typeof(PopupButton),
            new PropertyMetadata(null));
        /// <summary>
        /// Gets or sets the content displayed in the Popup. This is a dependency property.
        /// </summary>
        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        #endregion

        #region HeaderTemplate Property

        /// <summary>
        /// Identifies the <see cref="HeaderTemplate"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderTemplateProperty =
            DependencyProperty.Register("HeaderTemplate", typeof(DataTemplate), typeof(PopupButton),
            new PropertyMetadata(null));
        /// <summary>
        /// Gets or sets DataTemplate used to display content of the Popup.
        /// This is a dependency property.
        /// </summary>
        public DataTemplate HeaderTemplate
        {
            get { return (DataTemplate)GetValue(HeaderTemplateProperty); }
            set { SetValue(HeaderTemplateProperty, value); }
        }
        #endregion

        #region PopupBorderThickness Property

        public static readonly DependencyProperty PopupBorderThicknessProperty =
            DependencyProperty.Register("PopupBorderThickness", typeof(Thickness),
            typeof(PopupButton), new PropertyMetadata(new Thickness(1)));
        public Thickness PopupBorderThickness
        {
            get { return (Thickness)GetValue(PopupBorderThicknessProperty); }
            set { SetValue(PopupBorderThicknessProperty, value); }
        }
        #endregion

        #region PopupPadding Property

        /// <summary>
        /// Identifies the <see cref="PopupPadding"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty PopupPaddingProperty =
            DependencyProperty.Register("PopupPadding", typeof(Thickness),
            typeof(PopupButton));
        /// <summary>
        /// Gets or sets the Thickness for the border surrounding the drop down.
        /// </summary>
        [Description("Specifies the padding for the border surrounding the drop down.")]
        [Category("PopupButton")]
        [Browsable(true)]
        public Thickness PopupPadding
        {
            get { return (Thickness)GetValue(PopupPaddingProperty); }
            set { SetValue(PopupPaddingProperty, value); }
        }
        #endregion
        #region PopupPlacement Property

        /// <summary>
        /// Identifies the <see cref="PopupPlacement"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty PopupPlacementProperty =
            DependencyProperty.Register("PopupPlacement", typeof(PlacementMode),
            typeof(PopupButton), new PropertyMetadata(PlacementMode.Bottom));
        /// <summary>
        /// Gets or sets PlacementMode for the Popup which displays the drop down.
        /// </summary>
        [Category("PopupButton")]
        [Description("Placement mode for the Popup which displays the drop down.")]
        [Browsable(true)]
        public PlacementMode PopupPlacement
        {
            get { return (PlacementMode)GetValue(PopupPlacementProperty); }
            set { SetValue(PopupPlacementProperty, value); }
        }
        #endregion

        #region HorizontalPopupAlignment Property

        /// <summary>
        /// Identifies the <see cref="HorizontalPopupAlignment"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HorizontalPopupAlignmentProperty =
            DependencyProperty.Register("HorizontalPopupAlignment",
            typeof(HorizontalAlignment), typeof(PopupButton),
            new UIPropertyMetadata(HorizontalAlignment.Right));
        /// <summary>
        /// Gets or sets the horizontal alignment of the popup in relationship to the button.
        /// Applies when PlacementMode is Bottom or Top.
        /// </summary>
        [Browsable(true)]
        [Category("PopupButton")]
        [Description("Horizontal alignment of the popup in relationship to the button. Applies when PlacementMode is Bottom or Top.")]
        public HorizontalAlignment HorizontalPopupAlignment
        {
            get { return (HorizontalAlignment)GetValue(HorizontalPopupAlignmentProperty); }
            set { SetValue(HorizontalPopupAlignmentProperty, value); }
        }
        #endregion

        #region HorizontalPopupOffset Property

        /// <summary>
        /// Identifies the <see cref="HorizontalPopupOffset"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HorizontalPopupOffsetProperty =
            DependencyProperty.Register("HorizontalPopupOffset", typeof(double),
            typeof(PopupButton), new PropertyMetadata(0.0d));
        /// <summary>
        /// Gets or sets the horizontal offset of the drop down popup.
        /// </summary>
        public double HorizontalPopupOffset
        {
            get { return (double)GetValue(HorizontalPopupOffsetProperty); }
            set { SetValue(HorizontalPopupOffsetProperty, value); }
        }
        #endregion

        #region IsOpen Property

        /// <summary>
        /// Identifies the <see cref="IsOpen"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register("IsOpen", typeof(bool), typeof(PopupButton),
            new PropertyMetadata(false, (s, e) =>
            {
                ((PopupButton)s).HandleIsPopupOpenChanged((bool)e.NewValue);
            }));

        /// <summary>
        /// Gets or sets whether the drop down is currently open.
        /// </summary>
        [Browsable(false)]
        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            // SetCurrentValue keeps bindings and styles on IsOpen intact when the control toggles
            // itself internally.
            set { this.SetCurrentValue(IsOpenProperty, value); }
        }

        #endregion

        #region MaximumPopupHeight Property

        /// <summary>
        /// Identifies the <see cref="MaximumPopupHeight"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty MaximumPopupHeightProperty =
            DependencyProperty.Register("MaximumPopupHeight", typeof(double),
            typeof(PopupButton), new UIPropertyMetadata(double.PositiveInfinity));
        /// <summary>
        /// Gets or sets the maximum height of the drop down popup.
        /// </summary>
        public double MaximumPopupHeight
        {
            get { return (double)GetValue(MaximumPopupHeightProperty); }
            // SetCurrentValue lets the value change without overwriting a binding or local value
            // set by the user.
            set { this.SetCurrentValue(MaximumPopupHeightProperty, value); }
        }
        #endregion
        #region PopupAnimation PropertY

        public static readonly DependencyProperty PopupAnimationProperty =
            DependencyProperty.Register("PopupAnimation", typeof(PopupAnimation),
            typeof(PopupButton), new PropertyMetadata(PopupAnimation.Slide));
        public PopupAnimation PopupAnimation
        {
            get { return (PopupAnimation)GetValue(PopupAnimationProperty); }
            set { SetValue(PopupAnimationProperty, value); }
        }
        #endregion

        #region ShowGlyph Property

        /// <summary>
        /// Identifies the <see cref="ShowGlyph"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowGlyphProperty =
            DependencyProperty.Register("ShowGlyph", typeof(bool), typeof(PopupButton),
            new PropertyMetadata(true));
        /// <summary>
        /// Gets or sets whether to show the glyph.
        /// </summary>
        [Browsable(true)]
        [Category("PopupButton")]
        [Description("Specifies whether to show the glyph.")]
        public bool ShowGlyph
        {
            get { return (bool)GetValue(ShowGlyphProperty); }
            set { SetValue(ShowGlyphProperty, value); }
        }

        #endregion

        #region StaysOpen Property

        /// <summary>
        /// Identifies the <see cref="StaysOpen"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty StaysOpenProperty =
            DependencyProperty.Register("StaysOpen", typeof(bool), typeof(PopupButton),
            new UIPropertyMetadata(false));
        /// <summary>
        /// Gets or sets whether the content displayed in the popup stays open even
        /// when IsOpen is false.
        /// </summary>
        public bool StaysOpen
        {
            get { return (bool)GetValue(StaysOpenProperty); }
            // SetCurrentValue lets the value change without overwriting a binding or local value
            // set by the user.
            set { this.SetCurrentValue(StaysOpenProperty, value); }
        }

        #endregion

        #region ToggleButtonStyle Property

        /// <summary>
        /// Identifies the <see cref="ToggleButtonStyle"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ToggleButtonStyleProperty =
            DependencyProperty.Register("ToggleButtonStyle", typeof(Style), typeof(PopupButton));
        /// <summary>
        /// Gets or sets value of Style that should be applied to the ToggleButton
        /// of this control. This is a dependency property.
        /// </summary>
        [Browsable(true)]
        [Category("PopupButton")]
        [Description("Specifies a Style for the internal ToggleButton.")]
        public Style ToggleButtonStyle
        {
            get { return (Style)GetValue(ToggleButtonStyleProperty); }
            set { SetValue(ToggleButtonStyleProperty, value); }
        }
        #endregion

        #region VerticalPopupAlignment Property

        /// <summary>
        /// Identifies the <see cref="VerticalPopupAlignment"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty VerticalPopupAlignmentProperty =
            DependencyProperty.Register("VerticalPopupAlignment",
            typeof(VerticalAlignment), typeof(PopupButton),
            new PropertyMetadata(VerticalAlignment.Bottom));
        /// <summary>
        /// Gets or sets the vertical alignment of the popup in relationship to the button.
        /// Applies when PlacementMode is Left or Right.
        /// </summary>
        public VerticalAlignment VerticalPopupAlignment
        {
            get { return (VerticalAlignment)GetValue(VerticalPopupAlignmentProperty); }
            set { SetValue(VerticalPopupAlignmentProperty, value); }
        }
        #endregion

        #region VerticalPopupOffset Property

        /// <summary>
        /// Identifies the <see cref="VerticalPopupOffset"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty VerticalPopupOffsetProperty =
            DependencyProperty.Register("VerticalPopupOffset", typeof(double), typeof(PopupButton),
            new PropertyMetadata(0.0d));
        /// <summary>
        /// Gets or sets the vertical offset of the drop down popup.
        /// </summary>
        public double VerticalPopupOffset
        {
            get { return (double)GetValue(VerticalPopupOffsetProperty); }
            set { SetValue(VerticalPopupOffsetProperty, value); }
        }
        #endregion

        #endregion

        #region Static Constructor

        static PopupButton()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(PopupButton), new FrameworkPropertyMetadata(typeof(PopupButton)));
            // Press mode makes the popup open on mouse-down rather than on release, which OnClick
            // and OnPreviewMouseLeftButtonUp rely on.
            ClickModeProperty.OverrideMetadata(
                typeof(PopupButton), new FrameworkPropertyMetadata(ClickMode.Press));
        }

        #endregion

        #region OnApplyTemplate

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Events are hooked on each template application; a template applied twice to the same
            // Popup instance would get duplicate handlers.
            _Popup = GetTemplateChild("Popup") as Popup;
            if (_Popup != null)
            {
                _Popup.Opened += (a,b) =>
                {
                    // Positioning is deferred to ContextIdle so the popup content has been
                    // measured and DesiredSize/ActualWidth hold real values.
                    Dispatcher.BeginInvoke(new Action(SetPopupPosition), DispatcherPriority.ContextIdle);
                    var fe = _Popup.Child as FrameworkElement;
                    // Re-positioning on content size changes keeps the alignment right while the
                    // popup is open; the Closed handler removes this again.
                    if (fe != null) fe.SizeChanged += PopupChild_SizeChanged;
                };

                _Popup.Closed += (a, b) =>
                {
                    // Syncs IsOpen when the Popup closes itself, for example on an outside click
                    // when StaysOpen is false.
                    IsOpen = false;
                    var fe = _Popup.Child as FrameworkElement;
                    if (fe != null) fe.SizeChanged -= PopupChild_SizeChanged;
                };
            }

            // Applies the visual state matching the current IsOpen, since a change made before the
            // template existed found no states.
            GoToOpenState(IsOpen);
        }

        #endregion

        #region OnRenderSizeChanged

        /// <summary />
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            // Button size feeds the MinWidth/MinHeight and offset maths, so an open popup must be
            // re-positioned when the button resizes.
            if (IsOpen)
                SetPopupPosition();
        }

        #endregion

        #region Public Methods

        #region OnClick

        protected override void OnClick()
        {
            base.OnClick();
            if (ClickMode == ClickMode.Press && !StaysOpen && _Popup != null)
            {
                // If this is the Button is in Press Click Mode
                // we need to capture mouse until left mouse 
                // button is released or the user clicks anywhere and 
                // Button loses focus
                CaptureMouse();

                // When StaysOpen is false and Button's Click Mode
                // is Press we need to StaysOpen=true on the Drop 
                // down Popup until user releases the mouse button.
                // If we don't Popup will be automatically 
                // collapsed as soon as this button is clicked
                _Popup.SetCurrentValue(Popup.StaysOpenProperty, true);
            }
            // Just toggle IsOpen property
            IsOpen = !IsOpen;
        }
        #endregion

        #region OnPreviewMouseLeftButtonUp

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);
            if (ClickMode == ClickMode.Press)
            {
                // Ends the capture taken in OnClick; ClearValue returns Popup.StaysOpen to its own
                // value so outside clicks close it again.
                ReleaseMouseCapture();
                if (_Popup != null)
                    _Popup.ClearValue(Popup.StaysOpenProperty);
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Gets the drop down popup.
        /// </summary>
        public Popup Popup { get { return _Popup; } }

        #region Protected Methods
        /// <summary>
        /// Called when the PopupOpened event occurs.
        /// </summary>
        protected virtual void OnPopupOpened()
        {
            var openedEvent = new RoutedEventArgs(PopupOpenedEvent, this);
            RaiseEvent(openedEvent);
        }
        /// <summary>
        /// Called when the PopupClosed event occurs.
        /// </summary>
        protected virtual void OnPopupClosed()
        {
            var closedEvent = new RoutedEventArgs(PopupClosedEvent, this);
            RaiseEvent(closedEvent);
        }
        #endregion

        #region Private Methods

        private void HandleIsPopupOpenChanged(bool isOpen)
        {
            // The property may change before the template is applied; the state is still recorded
            // and applied in OnApplyTemplate.
            if (_Popup != null)
                _Popup.IsOpen = isOpen;

            if (isOpen)
                OnPopupOpened();
            else
                OnPopupClosed();

            GoToOpenState(isOpen);
        }
        /// <summary>
        /// Sets the visual state of the control based on whether the
        /// drop down is open.
        /// </summary>
        /// <param name="isOpen">If true the drop down is currently open</param>
        private void GoToOpenState(bool isOpen)
        {
            // The state names must match those declared in the control template or GoToState finds
            // no state and does nothing.
            VisualStateManager.GoToState(this,
                isOpen ? "MeunItemOpen" : "Closed", true);
        }

        /// <summary>
        /// Adjusts the position of the drop down popup.
        /// </summary>
        private void SetPopupPosition()
        {
            // Get access to the content of the Popup
            // We need to set placement of the Popup based on
            // the position of its content control
            var popupContent = _Popup != null ? _Popup.Child as FrameworkElement : null;
            if (popupContent == null)
                return;
            // Offsets are reset from the user values each time, so the adjustments below do not
            // add up over repeated calls.
            _Popup.HorizontalOffset = HorizontalPopupOffset;
            _Popup.VerticalOffset = VerticalPopupOffset;

            if (PopupPlacement == PlacementMode.Bottom || PopupPlacement == PlacementMode.Top)
            {
                // MinWidth is forced only if the content sets none, so the popup is at least as
                // wide as the button plus the content's right margin.
                if (FrameworkElement.MinWidthProperty.IsUnsetValue(popupContent, true))
                    _Popup.MinWidth = this.ActualWidth + popupContent.Margin.Right;

                if (HorizontalPopupAlignment == HorizontalAlignment.Left)
                {
                    // Left alignment shifts the popup left by how much wider the content is than
                    // the button, so their right edges line up; e.g. content 150, margins 0,
                    // button 100 moves it 50 left.
                    var widthDif = popupContent.DesiredSize.Width -
                        popupContent.Margin.Left - popupContent.Margin.Right - this.ActualWidth;
                    if (widthDif > 0d)
                        _Popup.HorizontalOffset -= widthDif;
                }
                else if (HorizontalPopupAlignment == HorizontalAlignment.Center)
                    _Popup.HorizontalOffset += (this.ActualWidth - popupContent.ActualWidth) / 2d;
            }
            else if (PopupPlacement == PlacementMode.Right || PopupPlacement == PlacementMode.Left)
            {
                if (FrameworkElement.MinHeightProperty.IsUnsetValue(popupContent, true))
                    _Popup.MinHeight = this.ActualHeight;

                if (VerticalPopupAlignment == VerticalAlignment.Top)
                {
                    // Same as the horizontal case, lining up bottom edges when the content is
                    // taller than the button.
                    var heightDif = popupContent.DesiredSize.Height
                        - popupContent.Margin.Top - popupContent.Margin.Bottom - this.ActualHeight;
                    if (heightDif > 0d)
                        _Popup.VerticalOffset -= heightDif;
                }
                else if (VerticalPopupAlignment == VerticalAlignment.Center)
                    _Popup.VerticalOffset += (this.ActualHeight - popupContent.ActualHeight) / 2d;
            }
            else if (PopupPlacement == PlacementMode.Relative)
            {
                // Relative placement applies both the horizontal and the vertical adjustments.
                if (FrameworkElement.MinHeightProperty.IsUnsetValue(popupContent, true))
                    _Popup.MinHeight = this.ActualHeight;
                if (FrameworkElement.MinWidthProperty.IsUnsetValue(popupContent, true))
                    _Popup.MinWidth = this.ActualWidth + popupContent.Margin.Right;

                if (HorizontalPopupAlignment == HorizontalAlignment.Left)
                {
                    var widthDif = popupContent.DesiredSize.Width -
                        popupContent.Margin.Left - popupContent.Margin.Right - this.ActualWidth;
                    if (widthDif > 0d)
                        _Popup.HorizontalOffset -= widthDif;
                }
                else if (HorizontalPopupAlignment == HorizontalAlignment.Center)
                    _Popup.HorizontalOffset += (this.ActualWidth - popupContent.ActualWidth) / 2d;

                if (VerticalPopupAlignment == VerticalAlignment.Top)
                {
                    var heightDif = popupContent.DesiredSize.Height -
                        popupContent.Margin.Top - popupContent.Margin.Bottom - this.ActualHeight;
                    if (heightDif > 0d)
                        _Popup.VerticalOffset -= heightDif;
                }
                else if (VerticalPopupAlignment == VerticalAlignment.Center)
                    _Popup.VerticalOffset += (this.ActualHeight - popupContent.ActualHeight) / 2d;
            }

            // If the content itself cannot take focus, the first focusable descendant gets it, so
            // keyboard input reaches the popup.
            if (!popupContent.IsKeyboardFocusWithin && !popupContent.Focus()) {
                var focusable = popupContent.GetVisuals<FrameworkElement>().FirstOrDefault(e => e.Focusable);
                if (focusable != null) focusable.Focus();
            }
        }

        /// <summary>
        /// Subscribed while the popup is open only; see the Opened and Closed handlers.
        /// </summary>
        private void PopupChild_SizeChanged(object sender, SizeChangedEventArgs e) {
            SetPopupPosition();
        }
        #endregion
    }

    /// <summary>
    /// Kept as an empty subclass so existing markup using the old name still works while compilers
    /// warn about it.
    /// </summary>
    [Obsolete("DropDownButton has been superceded by PopopButton.", false)]
    public class DropDownButton : PopupButton { }
}
