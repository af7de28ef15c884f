using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Presents visualization of a <see cref="ColumnDefinition"/>.
    /// </summary>
    [DesignTimeVisible(false)]
    public class ColumnsPresenter : ItemsControl
    {
        #region Static Variables

        /// <summary>
        /// Identifies ComponentResourceKey for the presenter background brush.
        /// </summary>
        public static readonly ComponentResourceKey HeaderBackgroundKey = new ComponentResourceKey(typeof(ColumnsPresenter), "HeaderBackgroundKey");
        /// <summary>
        /// Identifies ComponentResourceKey for the presenter border brush.
        /// </summary>
        public static readonly ComponentResourceKey BorderBrushKey = new ComponentResourceKey(typeof(ColumnsPresenter), "BorderBrushKey");
        /// <summary>
        /// Identifies ComponentResourceKey for the presenter padding.
        /// </summary>
        public static readonly ComponentResourceKey PaddingKey = new ComponentResourceKey(typeof(ColumnsPresenter), "PaddingKey");

        public static readonly ComponentResourceKey ContextMenuItemStyleKey = new ComponentResourceKey(typeof(ColumnsPresenter), "ContextMenuItemStyleKey");
        #endregion

        #region Private Variables

        /// <summary>
        /// Holds value for the <see cref="ColumnsOwner"/> property.
        /// </summary>
        private IColumnsOwner _ColumnsOwner;

        #endregion

        #region Internal Events

        /// <summary>
        /// This is raised from the HeaderHeight property-changed callback, so it fires only when
        /// the value actually changes.
        /// </summary>
        internal event EventHandler HeaderHeightChanged;

        #endregion

        #region Internal Properties

        /// <summary>
        /// Gets the <see cref="ColumnDefinitionCollection"/> used for columns.
        /// </summary>
        public ColumnDefinitionCollection ColumnDefinitions
        {
            get
            {
                return ColumnsOwner?.ColumnDefinitions;
            }
        }

        /// <summary>
        /// Containers are looked up per item, so items whose containers are not generated are
        /// skipped rather than returned as null.
        /// </summary>
        public IEnumerable<ColumnPresenter> ColumnPresenters
        {
            get
            {
                foreach (object item in Items)
                {
                    // The pattern match filters out items whose container is missing or of another
                    // type.
                    if (ItemContainerGenerator.ContainerFromItem(item) is ColumnPresenter c)
                        yield return c;
                }
            }
        }

        /// <summary>
        /// Gets the ScrollViewer for the columns.
        /// </summary>
        internal ScrollViewer ColumnScroll
        {
            get { return ColumnsOwner?.ScrollViewer; }
        }

        /// <summary>
        /// Gets/sets the object that owns the <see cref="ColumnsPresenter"/>
        /// </summary>
        internal IColumnsOwner ColumnsOwner
        {
            get
            {
                return _ColumnsOwner;
            }
            // The handler moves from the old owner to the new one, so only the current owner can
            // push definition changes here. A null owner detaches the header from all column
            // items.
            set
            {
                // If the value changes
                if (value != _ColumnsOwner)
                {
                    if (_ColumnsOwner != null)
                        _ColumnsOwner.ColumnDefinitionsChanged -= HandleColumnDefinitionsChanged;

                    _ColumnsOwner = value;

                    if (_ColumnsOwner != null)
                    {
                        _ColumnsOwner.ColumnDefinitionsChanged += HandleColumnDefinitionsChanged;
                        // This has no effect until the template is applied. OnApplyTemplate then
                        // binds from the owner's definitions.
                        SetPropertiesFromDefinition(_ColumnsOwner.ColumnDefinitions);
                    }
                    else
                        ClearValue(ItemsSourceProperty);
                }
            }
        }

        /// <summary>
        /// Gets the height of the Label area.
        /// </summary>
        internal double LabelHeight
        {
            get
            {
                // The "Label" template part is optional. Without it, or before the template is
                // applied, the label area counts as 0 height.
                FrameworkElement lbl = GetTemplateChild("Label") as FrameworkElement;
                if (lbl != null)
                    return lbl.ActualHeight;
                return 0;
            }
        }

        /// <summary>
        /// Gets the width of the left pins.
        /// </summary>
        internal double LeftPinSeparatorWidth
        {
            get
            {
                // ItemsHost is set only in OnApplyTemplate, so every pin and viewport value reads
                // as 0 before then. A MaxViewportHeight set before then is dropped.
                if (ItemsHost == null) return 0;
                return ItemsHost.LeftPinSeparatorWidth;
            }
        }

        /// <summary>
        /// Gets the width of the right pins.
        /// </summary>
        internal double RightPinSeparatorWidth
        {
            get
            {
                if (ItemsHost == null) return 0;
                return ItemsHost.RightPinSeparatorWidth;
            }
        }

        /// <summary>
        /// Gets/sets the MaxViewportHeight for the items host panel.
        /// </summary>
        internal double MaxViewportHeight
        {
            get
            {
                if (ItemsHost == null) return 0;
                return ItemsHost.MaxViewportHeight;
            }
            set
            {
                if (ItemsHost != null)
                    ItemsHost.MaxViewportHeight = value;
            }
        }

        #endregion

        #region Public Dependency Properties

        /// <summary>
        /// Identifies the <see cref="AllowColumnReorder"/> property.
        /// </summary>
        public static readonly DependencyProperty AllowColumnReorderProperty =
            ColumnDefinitionCollection.AllowColumnReorderProperty.AddOwner(typeof(ColumnsPresenter));

        /// <summary>
        /// Identifies the <see cref="AllowColumnResize"/> property.
        /// </summary>
        public static readonly DependencyProperty AllowColumnResizeProperty =
            ColumnDefinitionCollection.AllowColumnResizeProperty.AddOwner(typeof(ColumnsPresenter));

        /// <summary>
        /// Identifies the <see cref="GridLineBrush"/> property.
        /// </summary>
        public static readonly DependencyProperty GridLineBrushProperty =
            ColumnDefinitionCollection.GridLineBrushProperty.AddOwner(typeof(ColumnsPresenter));

        /// <summary>
        /// Identifies the <see cref="HeaderBackground"/> property.
        /// </summary>
        public static readonly DependencyProperty HeaderBackgroundProperty =
            ColumnDefinitionCollection.HeaderBackgroundProperty.AddOwner(typeof(ColumnsPresenter));

        /// <summary>
        /// Identifies the <see cref="HeaderBorderThickness"/> property.
        /// </summary>
        public static readonly DependencyProperty HeaderBorderThicknessProperty =
            DependencyProperty.Register("HeaderBorderThickness", typeof(Thickness), typeof(ColumnsPresenter));

        /// <summary>
        /// Identifies the <see cref="HeaderClickBehavior"/> property.
        /// </summary>
        public static readonly DependencyProperty HeaderClickBehaviorProperty =
            ColumnDefinitionCollection.HeaderClickBehaviorProperty.AddOwner(typeof(ColumnsPresenter));

        /// <summary>
        /// Identifies the <see cref="HeaderClickMode"/> property.
        /// </summary>
        public static readonly DependencyProperty HeaderClickModeProperty =
            ColumnDefinitionCollection.HeaderClickModeProperty.AddOwner(typeof(ColumnsPresenter));

        /// <summary>
        /// The property is read-only to the public and set only through the internal HeaderHeight
        /// setter. The callback turns value changes into the HeaderHeightChanged event.
        /// </summary>
        private static readonly DependencyPropertyKey _HeaderHeightPropertyKey =
            DependencyProperty.RegisterReadOnly("HeaderHeight", typeof(double), typeof(ColumnsPresenter),
                new PropertyMetadata((s, e) => ((ColumnsPresenter)s).OnHeaderHeightChanged()));

        /// <summary>
        /// Identifies the <see cref="HeaderHeight"/> property.
        /// </summary>
        public static readonly DependencyProperty HeaderHeightProperty = _HeaderHeightPropertyKey.DependencyProperty;

        /// <summary>
        /// Identifies the <see cref="Label"/> property.
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(object), typeof(ColumnsPresenter), new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="LabelTemplate"/> property.
        /// </summary>
        public static readonly DependencyProperty LabelTemplateProperty =
            DependencyProperty.Register("LabelTemplate", typeof(DataTemplate), typeof(ColumnsPresenter),
            new UIPropertyMetadata(null));

        #endregion

        #region Internal Dependency Properties

        /// <summary>
        /// Identifies the <see cref="ShowGridLines"/> property.
        /// </summary>
        public static readonly DependencyProperty ShowGridLinesProperty =
            ColumnDefinitionCollection.ShowGridLinesProperty.AddOwner(typeof(ColumnsPresenter));

        /// <summary>
        /// Identifies the <see cref="ShowHeader"/> property.
        /// </summary>
        public static readonly DependencyProperty ShowHeaderProperty = ColumnDefinitionCollection.ShowHeaderProperty.AddOwner(typeof(ColumnsPresenter));

        #endregion

        #region Private Variables

        /// <summary>
        /// This stays false until OnApplyTemplate runs. SetPropertiesFromDefinition exits while it
        /// is false, because the items host is not available before then.
        /// </summary>
        private bool _IsTemplateApplied;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a <see cref="ColumnsPresenter"/>.
        /// </summary>
        static ColumnsPresenter()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ColumnsPresenter), new FrameworkPropertyMetadata(typeof(ColumnsPresenter)));
            // Clipping is on by default, so header content scrolled past the edges is not drawn
            // outside the bar.
            ClipToBoundsProperty.OverrideMetadata(typeof(ColumnsPresenter), new FrameworkPropertyMetadata(true));
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets/sets if the end user can reorder columns.
        /// </summary>
        public bool AllowColumnReorder
        {
            get { return (bool)GetValue(AllowColumnReorderProperty); }
            set { SetValue(AllowColumnReorderProperty, value); }
        }

        public bool AllowColumnResize
        {
            get { return (bool)GetValue(AllowColumnResizeProperty); }
            set { SetCurrentValue(AllowColumnResizeProperty, value); }
        }

        /// <summary>
        /// Gets/sets the brush used for grid lines.
        /// </summary>
        public Brush GridLineBrush
        {
            get { return (Brush)GetValue(GridLineBrushProperty); }
            set { SetCurrentValue(GridLineBrushProperty, value); }
        }

        /// <summary>
        /// Gets/sets the background for the column header.
        /// </summary>
        public Brush HeaderBackground
        {
            get { return (Brush)GetValue(HeaderBackgroundProperty); }
            set { SetValue(HeaderBackgroundProperty, value); }
        }

        /// <summary>
        /// Gets/sets the header border thickness.
        /// </summary>
        public Thickness HeaderBorderThickness
        {
            get { return (Thickness)GetValue(HeaderBorderThicknessProperty); }
            set { SetCurrentValue(HeaderBorderThicknessProperty, value); }
        }

        /// <summary>
        /// Gets/sets how mouse clicks are treated over column headers.
        /// </summary>
        public ColumnHeaderClickBehavior HeaderClickBehavior
        {
            get { return (ColumnHeaderClickBehavior)GetValue(HeaderClickBehaviorProperty); }
            set { SetCurrentValue(HeaderClickBehaviorProperty, value); }
        }

        /// <summary>
        /// Gets/sets the click mode used for the headers.
        /// </summary>
        public ClickMode HeaderClickMode
        {
            get { return (ClickMode)GetValue(HeaderClickModeProperty); }
            set { SetCurrentValue(HeaderClickModeProperty, value); }
        }

        /// <summary>
        /// Gets the height of the header.
        /// </summary>
        public double HeaderHeight
        {
            get { return (double)GetValue(HeaderHeightProperty); }
            internal set { SetValue(_HeaderHeightPropertyKey, value); }
        }

        /// <summary>
        /// Gets/sets the label for the column.
        /// </summary>
        public object Label
        {
            get { return GetValue(LabelProperty); }
            set { SetCurrentValue(LabelProperty, value); }
        }

        /// <summary>
        /// Gets/sets the label template for this column.
        /// </summary>
        public DataTemplate LabelTemplate
        {
            get { return (DataTemplate)GetValue(LabelTemplateProperty); }
            set { SetCurrentValue(LabelTemplateProperty, value); }
        }

        #endregion

        #region Internal Properties

        /// <summary>
        /// Gets/sets if grid lines are to be shown.
        /// </summary>
        public bool ShowGridLines
        {
            get { return (bool)GetValue(ShowGridLinesProperty); }
            set { SetValue(ShowGridLinesProperty, value); }
        }

        /// <summary>
        /// Gets/sets if headers are to be shown for the columns.
        /// </summary>
        public bool ShowHeader
        {
            get { return (bool)GetValue(ShowHeaderProperty); }
            set { SetValue(ShowHeaderProperty, value); }
        }

        /// <summary>
        /// Gets the items host.
        /// </summary>
        internal ColumnsPresenterPanel ItemsHost { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Called when the template is applies to gets references to parts.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The flag must be set before SetPropertiesFromDefinition is reached, either through
            // the ColumnsOwner setter below or directly, otherwise both calls return early.
            _IsTemplateApplied = true;

            // Get the columns owner
            if (ColumnsOwner == null)
                ColumnsOwner = this.GetVisualParent<IColumnsOwner>();

            // Get the template child
            ItemsHost = GetTemplateChild("ItemsHost") as ColumnsPresenterPanel ?? this.GetFirstDescendent<ColumnsPresenterPanel>();

            // The panel needs this presenter before it lays out any column containers.
            if (ItemsHost != null)
                ItemsHost.Initialize(this);

            // If the column definitions is not empty, set the properties
            if (ColumnDefinitions != null)
                SetPropertiesFromDefinition(ColumnDefinitions);
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new ColumnPresenter();
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);

            ColumnPresenter pres = element as ColumnPresenter;
            // Each generated container gets a reference back to this presenter before it is shown.
            pres.ParentColumns = this;
        }

        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            // The selection is cleared on release so a recycled container does not appear selected
            // for a different column.
            element.ClearValue(ColumnPresenter.IsSelectedProperty);
            base.ClearContainerForItemOverride(element, item);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Handles the change of the column definition being used.
        /// </summary>
        private void HandleColumnDefinitionsChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            HandleColumnDefinitionsChanged((ColumnDefinitionCollection)e.OldValue, (ColumnDefinitionCollection)e.NewValue);
        }

        /// <summary>
        /// Handles the change of the column definition being used.
        /// </summary>
        private void HandleColumnDefinitionsChanged(ColumnDefinitionCollection oldColumns, ColumnDefinitionCollection newColumns)
        {
            // With the template not yet applied, OnApplyTemplate picks up the new definitions
            // later, so only the panel notification below is skipped.
            if (newColumns == null)
                ClearValue(ItemsSourceProperty);
            else
            {
                // If the template isn't applied, OnApplyTemplate will call the method
                if (_IsTemplateApplied)
                {
                    SetPropertiesFromDefinition(newColumns);

                    // The panel is found through the items host, not the ItemsHost property, so
                    // the panel actually generating the items is notified.
                    var pnl = ItemsControlExtensions.GetItemsHost(this) as ColumnsPresenterPanel;
                    pnl?.NotifyColumnDefinitionsChanged(oldColumns, newColumns);
                }
            }
        }

        /// <summary>
        /// Called when the header height changes.
        /// </summary>
        private void OnHeaderHeightChanged()
        {
            HeaderHeightChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Sets the dependency properties of this class based on the <see cref="ColumnDefinitionCollection"/>.
        /// </summary>
        /// <param name="definitions"></param>
        private void SetPropertiesFromDefinition(ColumnDefinitionCollection definitions)
        {
            // If the template is not applied, we exit early.
            if (!_IsTemplateApplied) return;

            // Set the item source if shown
            if (definitions != null)
            {
                // The header lists the internal column set, which may differ from the public
                // definitions.
                ItemsSource = definitions.InternalColumns;

                SetPropertyFromDefinition(definitions, ColumnDefinitionCollection.ColumnsPresenterStyleProperty, FrameworkElement.StyleProperty);
                SetPropertyFromDefinition(definitions, ColumnDefinitionCollection.ColumnStyleProperty, ItemContainerStyleProperty);
                // TwoWay bindings let a value changed on the header, such as a grid-line toggle,
                // flow back to the shared definitions.
                SetPropertyFromDefinition(definitions, ColumnDefinitionCollection.ShowGridLinesProperty, ShowGridLinesProperty, BindingMode.TwoWay);
                SetPropertyFromDefinition(definitions, ColumnDefinitionCollection.GridLineBrushProperty, GridLineBrushProperty);
                SetPropertyFromDefinition(definitions, ColumnDefinitionCollection.ShowHeaderProperty, ShowHeaderProperty, BindingMode.TwoWay);
                SetPropertyFromDefinition(definitions, ColumnDefinitionCollection.HeaderBackgroundProperty, HeaderBackgroundProperty);
                SetPropertyFromDefinition(definitions, ColumnDefinitionCollection.BorderBrushProperty, BorderBrushProperty);
                SetPropertyFromDefinition(definitions, ColumnDefinitionCollection.BorderThicknessProperty, BorderThicknessProperty);
                SetPropertyFromDefinition(definitions, ColumnDefinitionCollection.PaddingProperty, PaddingProperty);
                SetPropertyFromDefinition(definitions, ColumnDefinitionCollection.MarginProperty, MarginProperty);
                SetPropertyFromDefinition(definitions, ColumnDefinitionCollection.HorizontalContentAlignmentProperty,
                    HorizontalContentAlignmentProperty);
                SetPropertyFromDefinition(definitions, ColumnDefinitionCollection.AllowColumnReorderProperty, AllowColumnReorderProperty, BindingMode.TwoWay);
                SetPropertyFromDefinition(definitions, ColumnDefinitionCollection.AllowColumnResizeProperty, AllowColumnResizeProperty, BindingMode.TwoWay);
                SetPropertyFromDefinition(definitions, ColumnDefinitionCollection.HorizontalAlignmentProperty, HorizontalAlignmentProperty);
                SetPropertyFromDefinition(definitions, ColumnDefinitionCollection.HeaderClickBehaviorProperty, HeaderClickBehaviorProperty, BindingMode.TwoWay);
                SetPropertyFromDefinition(definitions, ColumnDefinitionCollection.HeaderClickModeProperty, HeaderClickModeProperty, BindingMode.TwoWay);

                // A value already set on the header wins. Otherwise the definitions' value is
                // used, and failing that the top border thickness is converted into a bottom line.
                if (HeaderBorderThicknessProperty.IsUnsetValue(this, true))
                {
                    if (!ColumnDefinitionCollection.HeaderBorderThicknessProperty.IsUnsetValue(definitions, true))
                        BindingExtension.Bind(this, HeaderBorderThicknessProperty, definitions, ColumnDefinitionCollection.HeaderBorderThicknessProperty, BindingMode.OneWay);
                    else
                    {
                        if (BorderThickness.Top > 0)
                            BindingExtension.Bind(this, HeaderBorderThicknessProperty, this, "BorderThickness", BindingMode.OneWay, ValueConverterBase<ThicknessToThicknessConverter>.Default, "TopToBottom");
                        else if (ColumnsOwner != null)
                            BindingExtension.Bind(this, HeaderBorderThicknessProperty, ColumnsOwner, "BorderThickness", BindingMode.OneWay, ValueConverterBase<ThicknessToThicknessConverter>.Default, "TopToBottom");
                    }
                }

                // An unset border brush falls back to the owner's brush.
                if (BorderBrush == null && ColumnsOwner != null)
                    BindingExtension.Bind(this, BorderBrushProperty, ColumnsOwner, "BorderBrush", BindingMode.OneWay);
            }
            else
                ClearValue(ItemsSourceProperty);

            // Grid lines follow the border brush when no brush was given by the definitions or set
            // locally.
            if (GridLineBrushProperty.IsUnsetValue(this, true))
                BindingExtension.Bind(this, GridLineBrushProperty, this, "BorderBrush", BindingMode.OneWay);
        }

        /// <summary>
        /// Sets the dependency properties on this object based on the passed in column definition properties.
        /// </summary>
        /// <param name="definitions"><see cref="ColumnDefinitionCollection"/> object.</param>
        /// <param name="definitionProperty">Property to bind from (source).</param>
        /// <param name="propertyToSet">Property to bind to (target) on this object.</param>
        /// <param name="mode">Binding mode. Default is OneWay.</param>
        private void SetPropertyFromDefinition(ColumnDefinitionCollection definitions, DependencyProperty definitionProperty, DependencyProperty propertyToSet, BindingMode mode = BindingMode.OneWay)
        {
            // The binding direction follows whichever side holds a value. A value on the
            // definitions flows into the header; otherwise the header's value flows back into the
            // definitions, so a local setting on the header becomes shared.
            if (!definitionProperty.IsUnsetValue(definitions, true))
                BindingExtension.Bind(this, propertyToSet, definitions, definitionProperty, mode);
            else
                BindingExtension.Bind(definitions, definitionProperty, this, propertyToSet, mode);
        }

        #endregion
    }
}
