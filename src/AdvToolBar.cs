using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents a Advanced control that groups a set of commands or controls in a horizontal or vertical area, typically in a ToolBarTray.
    /// </summary>
    [System.ComponentModel.DesignTimeVisible(true)]
    public class AdvToolBar : System.Windows.Controls.ToolBar
    {

        #region Custom Property Definitions
        #region CornerRadiusKey
        ///<summary>Identifies the CornerRadius dependency property</summary>
        public static readonly System.Windows.DependencyProperty CornerRadiusProperty = System.Windows.DependencyProperty.Register("CornerRadius", typeof(System.Windows.CornerRadius), typeof(AdvToolBar));

        /// <summary>Gets or sets how rounded the corners of a Advanced control are.</summary>
        /// <returns>A CornerRadius value that represents the degree to which the corners of Controls are rounded. The default is a value of 0.0 (square corners).</returns>
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Description("The CornerRadius for the border of this control.")]
        [System.ComponentModel.Category("AdvToolBar")]
        public System.Windows.CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }
        #endregion

        #region CustomObject
        ///<summary>Identifies the CustomObject dependency property</summary>
        public static readonly System.Windows.DependencyProperty CustomObjectProperty = System.Windows.DependencyProperty.Register("CustomObject", typeof(object), typeof(AdvToolBar), new PropertyMetadata(null));

        /// <summary>Gets or sets custom content shown in the overflow panel of a Advanced control.</summary>
        /// <returns>The custom object to show with the Control. The default is null.</returns>
        [System.ComponentModel.Browsable(true)]
		[System.ComponentModel.Category("AdvToolBar")]
        [System.ComponentModel.Description("Custom content for the overflow panel.")]
        public object CustomObject
        {
            get { return GetValue(CustomObjectProperty); }
            set { SetValue(CustomObjectProperty, value); }
        }
        #endregion

        #region CustomObjectTemplate
        ///<summary>Identifies the CustomObjectTemplate dependency property</summary>
        public static readonly System.Windows.DependencyProperty CustomObjectTemplateProperty = System.Windows.DependencyProperty.Register("CustomObjectTemplate", typeof(System.Windows.DataTemplate), typeof(AdvToolBar), new PropertyMetadata(null));
        /// <summary>Gets or sets the value that specifies how to render CustomObject.</summary>
        /// <returns>A template that specifies how to render CustomObject. The default is null.</returns>
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Category("AdvToolBar")]
        [System.ComponentModel.Description("A data template showing how to render CustomObject.")]
        public System.Windows.DataTemplate CustomObjectTemplate
        {
            get { return (System.Windows.DataTemplate)GetValue(CustomObjectTemplateProperty); }
            set { SetValue(CustomObjectTemplateProperty, value); }
        }
        #endregion

        #region AlwaysShowOverflowButton
        ///<summary>Identifies the AlwaysShowOverflowButton dependency property</summary>
        public static readonly System.Windows.DependencyProperty AlwaysShowOverflowButtonProperty = System.Windows.DependencyProperty.Register("AlwaysShowOverflowButton", typeof(bool), typeof(AdvToolBar), new PropertyMetadata(false));

        /// <summary>
        /// Gets or sets whether to show the overflow button even if no commands are on it.
        /// </summary>
		[System.ComponentModel.Category("AdvToolBar")]
        [System.ComponentModel.Description("Determines whether the overflow button is shown when there is no overflow content or custom object to show.")]
        [System.ComponentModel.Browsable(true)]
        public bool AlwaysShowOverflowButton
        {
            get { return (bool)GetValue(AlwaysShowOverflowButtonProperty); }
            set { SetValue(AlwaysShowOverflowButtonProperty, value); }
        }
        #endregion

        #endregion

        #region Custom Resource Keys
        /// <summary>Gets resource key for style to use for commands of type DropDownButtonExt</summary>
        public static readonly System.Windows.ComponentResourceKey DropDownButtonStyleKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "DropDownButtonStyleKey");

        /// <summary>Gets resource key for color for the separator color</summary>
        public static readonly System.Windows.ComponentResourceKey SeparatorBrushKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "SeparatorBrushKey");
        /// <summary>Gets resource key for margin for horizontal separators</summary>
        public static readonly System.Windows.ComponentResourceKey HorizontalSeparatorMarginKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "HorizontalSeparatorMarginKey");
        /// <summary>Gets resource key for margin for vertical separators</summary>
        public static readonly System.Windows.ComponentResourceKey VerticalSeparatorMarginKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "VerticalSeparatorMarginKey");
        /// <summary>Gets resource key for padding within buttons</summary>
        public static readonly System.Windows.ComponentResourceKey ButtonPaddingKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "ButtonPaddingKey");
        /// <summary>Gets resource key for corner radius on buttons</summary>
        public static readonly System.Windows.ComponentResourceKey ButtonCornerRadiusKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "ButtonBaseStyleKey");

        /// <summary>Gets resource key for background color on buttons</summary>
        public static readonly System.Windows.ComponentResourceKey ButtonBackgroundKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "ButtonBackgroundKey");
        /// <summary>Gets resource key for border brush on buttons</summary>
        public static readonly System.Windows.ComponentResourceKey ButtonBorderBrushKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "ButtonBorderBrushKey");

        /// <summary>Gets resource key for background when mouse is over buttons</summary>
        public static readonly System.Windows.ComponentResourceKey ButtonHoverBackgroundKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "ButtonHoverBackgroundKey");
        /// <summary>Gets resource key for brush shown around border of button when mouse is over it</summary>
        public static readonly System.Windows.ComponentResourceKey ButtonHoverBorderBrushKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "ButtonHoverBorderBrushKey");
        /// <summary>Gets resource key for brush shown as inner border of button when mouse is over it</summary>
        public static readonly System.Windows.ComponentResourceKey ButtonHoverInnerBorderBrushKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "ButtonHoverInnerBorderBrushKey");

        /// <summary>Gets resource key for background of button when mouse is down (pressed)</summary>
        public static readonly System.Windows.ComponentResourceKey ButtonPressedBackgroundKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "ButtonPressedBackgroundKey");
        /// <summary>Gets resource key for border brush of button when mouse is down (pressed)</summary>
        public static readonly System.Windows.ComponentResourceKey ButtonPressedBorderBrushKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "ButtonPressedBorderBrushKey");

        /// <summary>Gets resource key for button background when it is checked</summary>
        public static readonly System.Windows.ComponentResourceKey ButtonCheckedBackgroundKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "ButtonCheckedBackgroundKey");
        /// <summary>Gets resource key for button border brush when it is checked</summary>
        public static readonly System.Windows.ComponentResourceKey ButtonCheckedBorderBrushKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "ButtonCheckedBorderBrushKey");

        /// <summary>Gets resource key for toolbar background when it is not active, has no focus</summary>
        public static readonly System.Windows.ComponentResourceKey BackgroundKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "BackgroundKey");
        /// <summary>Gets resource key for toolbar border</summary>
        public static readonly System.Windows.ComponentResourceKey BorderBrushKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "BorderBrushKey");

        /// <summary>Gets resource key for thumb stroke of ToolBars</summary>
        public static readonly System.Windows.ComponentResourceKey ThumbGlyphStrokeKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "ThumbGlyphStrokeKey");

        /// <summary>Gets resource key for control border when not focused</summary>
        public static readonly System.Windows.ComponentResourceKey ControlBorderBrushKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "ControlBorderBrushKey");
        /// <summary>Gets resource key for control background when not focused</summary>
        public static readonly System.Windows.ComponentResourceKey ControlBackgroundKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "ControlBackgroundKey");

        /// <summary>Gets resource key for control border when focused</summary>
        public static readonly System.Windows.ComponentResourceKey ControlHighlightBorderBrushKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "ControlHighlightBorderBrushKey");
        /// <summary>Gets resource key for control background when focused</summary>
        public static readonly System.Windows.ComponentResourceKey ControlHighlightBackgroundKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "ControlHighlightBackgroundKey");

        /// <summary>Gets resource key for toggle button (for more)</summary>
        public static readonly System.Windows.ComponentResourceKey OverflowToggleButtonStyleKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "OverflowToggleButtonStyleKey");
        /// <summary>Gets resource key for background drawn behind toggle button</summary>
        public static readonly System.Windows.ComponentResourceKey OverflowToggleButtonBackgroundKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "OverflowToggleButtonBackgroundKey");

        /// <summary>Gets resource key for background when overflow panel is shown</summary>
        public static readonly System.Windows.ComponentResourceKey OverflowPanelBackgroundKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "OverflowPanelBackgroundKey");
        /// <summary>Gets resource key for border for overflow panel when shown</summary>
        public static readonly System.Windows.ComponentResourceKey OverflowPanelBorderBrushKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "OverflowPanelBorderBrushKey");

        /// <summary>Gets resource key for background behind toolbar tray</summary>
        public static readonly System.Windows.ComponentResourceKey ToolBarTrayBackgroundKey = new System.Windows.ComponentResourceKey(typeof(AdvToolBar), "ToolBarTrayBackgroundKey");
        #endregion

        private System.Windows.Controls.Primitives.ToggleButton _OverflowButton;
        static AdvToolBar()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(AdvToolBar), new FrameworkPropertyMetadata(typeof(AdvToolBar)));
        }

        /// <summary>
        /// Runs each time a template is applied, so the overflow button reference is fetched again
        /// and its visibility is recalculated for the new template.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            ToolBarTray visual = this.GetVisualParent<ToolBarTray>();
            // A toolbar outside a ToolBarTray is locked, so it cannot be dragged or repositioned
            // as it would be inside a tray.
            if (visual == null)
            {
                ToolBarTray.SetIsLocked(this, true);
            }

            _OverflowButton = this.GetTemplateChild("OverflowButton") as ToggleButton;
            SetOverflowButtonVisibility();
        }
        /// <summary>
        /// Only HasOverflowItems is watched here. Changes to CustomObject or
        /// AlwaysShowOverflowButton do not refresh the button until the template is applied again
        /// or HasOverflowItems changes.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == System.Windows.Controls.ToolBar.HasOverflowItemsProperty)
            {
                // HasOverflowItems changes while the toolbar is measuring, so the button update is
                // queued rather than run inside that layout pass.
                this.Dispatcher.BeginInvoke(
                    new Action(this.SetOverflowButtonVisibility),
                    System.Windows.Threading.DispatcherPriority.Background,
                    new object[0]
                );
            }
        }
        /// <summary>
        /// PopupButton containers get the DropDownButtonStyleKey style as a dynamic resource
        /// reference, so a theme change restyles them.
        /// </summary>
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);

            ComponentResourceKey key = null;
            Type t = element.GetType();

            if (element is PopupButton)
            {
                key = DropDownButtonStyleKey;
            }

            if (key != null)
            {
                FrameworkElement fe = element as FrameworkElement;
                // An explicitly set Style is left in place; the resource style is only applied
                // when Style is unset.
                if (DependencyExtensions.IsUnsetValue(FrameworkElement.StyleProperty, fe, true))
                {
                    fe.SetResourceReference(FrameworkElement.StyleProperty, key);
                }
            }
        }

        /// <summary>
        /// The overflow button is only shown and enabled when there are overflow items or a
        /// CustomObject. With neither, it is disabled and collapsed unless AlwaysShowOverflowButton
        /// is true, in which case it stays visible but disabled.
        /// </summary>
        private void SetOverflowButtonVisibility()
        {
            // Before the template is applied, or when the template has no part named
            // "OverflowButton", there is nothing to update.
            if (_OverflowButton == null)
                return;

            bool overflowButtonVisible = true;
            bool overflowButtonEnabled = true;
            if (!this.HasOverflowItems && this.CustomObject == null)
            {
                overflowButtonEnabled = false;
                overflowButtonVisible = AlwaysShowOverflowButton;
            }

            _OverflowButton.Visibility = overflowButtonVisible ? Visibility.Visible : Visibility.Collapsed;
            _OverflowButton.IsEnabled = overflowButtonEnabled;

            // Changing the button's visibility alters the toolbar's size, so measure is redone
            // afterwards at Background priority, after the current layout pass has finished.
            this.Dispatcher.BeginInvoke(
                () =>
                        {
                            this.InvalidateMeasure();
                            this.UpdateLayout();
                        },
                System.Windows.Threading.DispatcherPriority.Background,
                new object[0]
            );
        }
    }
}
