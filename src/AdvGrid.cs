using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents the tabular control.
    /// </summary>
    [DesignTimeVisible(true)]
    public class AdvGrid : AdvTabularControl
    {
        #region Constructors

        /// <summary>
        /// Initializes the static members of the AdvGrid control.
        /// </summary>
        static AdvGrid()
        {
            DataInitializingMessageStringKey = new ComponentResourceKey(typeof(AdvTabularControl), "DataInitializingMessageStringKey");
            DefaultGroupItemStyleKey = new ComponentResourceKey(typeof(AdvGrid), "DefaultGroupItemStyleKey");
            ColumnGroupingPanelItemTemplateKey = new ComponentResourceKey(typeof(AdvGrid), "ColumnGroupingPanelItemTemplateKey");
            ColumnGroupingPanelStyleKey = new ComponentResourceKey(typeof(AdvGrid), "ColumnGroupingPanelStyleKey");
            RowDetailsExpandButtonColumnDefinitionKey = new ComponentResourceKey(typeof(AdvGrid), "RowDetailsExpandButtonColumnDefinitionKey");
            RowDetailsExpandButtonStyleKey = new ComponentResourceKey(typeof(AdvGrid), "RowDetailsExpandButtonStyleKey");
            BorderBrushKey = new ComponentResourceKey(typeof(AdvGrid), "BorderBrushKey");
            BackgroundKey = new ComponentResourceKey(typeof(AdvGrid), "BackgroundKey");
            PaddingKey = new ComponentResourceKey(typeof(AdvGrid), "PaddingKey");
            ScrollViewerStyleKey = new ComponentResourceKey(typeof(AdvGrid), "ScrollViewerStyleKey");
            ColumnHeaderDropAdornerTemplateKey = new ComponentResourceKey(typeof(AdvGrid), "ColumnHeaderDropAdornerTemplateKey");
            ColumnHeaderDragAdornerTemplateKey = new ComponentResourceKey(typeof(AdvGrid), "ColumnHeaderDragAdornerTemplateKey");
            GridLineBrushKey = new ComponentResourceKey(typeof(AdvGrid), "GridLineBrushKey");
            HeaderCornerBackgroundKey = new ComponentResourceKey(typeof(AdvGrid), "HeaderCornerBackgroundKey");
            HeaderCornerGlyphBrushKey = new ComponentResourceKey(typeof(AdvGrid), "HeaderCornerGlyphBrushKey");
            AutoGeneratingColumnEvent = EventManager.RegisterRoutedEvent("AutoGeneratingColumn", RoutingStrategy.Bubble, typeof(AutoGeneratingColumnEventHandler), typeof(AdvGrid));
            HeaderCornerClickEvent = EventManager.RegisterRoutedEvent("HeaderCornerClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvGrid));
            AllowColumnReorderProperty = ColumnDefinitionCollection.AllowColumnReorderProperty.AddOwner(typeof(AdvGrid));
            AllowColumnResizeProperty = ColumnDefinitionCollection.AllowColumnResizeProperty.AddOwner(typeof(AdvGrid));
            AutoGenerateColumnsProperty = DependencyProperty.Register("AutoGenerateColumns", typeof(bool), typeof(AdvGrid), new UIPropertyMetadata(true));

            AutoSetRowHeaderWidthProperty = DependencyProperty.Register("AutoSetRowHeaderWidth", typeof(bool), typeof(AdvGrid), new UIPropertyMetadata(true));

            CanUserAddRowProperty = DependencyProperty.Register("CanUserAddRow", typeof(bool), typeof(AdvGrid), new UIPropertyMetadata(false, (s, e) =>
                {
                    // The new-row placeholder is kept at the end of the items while adding rows is
                    // allowed, and removed otherwise.
                    if ((bool)e.NewValue)
                        ((AdvGrid)s).Items.NewItemPlaceholderPosition = NewItemPlaceholderPosition.AtEnd;

                    else
                        ((AdvGrid)s).Items.NewItemPlaceholderPosition = NewItemPlaceholderPosition.None;
                }));

            ColumnAlternationCountProperty = DependencyProperty.Register("ColumnAlternationCount", typeof(int), typeof(AdvGrid), new UIPropertyMetadata(0));

            ColumnHeaderClickBehaviorProperty = DependencyProperty.Register("ColumnHeaderClickBehavior", typeof(ColumnHeaderClickBehavior), typeof(AdvGrid), new UIPropertyMetadata(ColumnHeaderClickBehavior.SelectColumn,
                (s, e) => ((AdvGrid)s).UpdateColumnHeaderCanClick()));

            ColumnHeaderClickModeProperty = DependencyProperty.Register("ColumnHeaderClickMode", typeof(ClickMode), typeof(AdvGrid), new UIPropertyMetadata(ClickMode.Press));

            FirstRowNumberProperty = DependencyProperty.Register("FirstRowNumber", typeof(int), typeof(AdvGrid), new UIPropertyMetadata(1,
                (s, e) => ((AdvGrid)s).UpdateRowNumbers()));

            HeaderCornerClickBehaviorProperty = DependencyProperty.Register("HeaderCornerClickBehavior", typeof(AdvGridHeaderCornerClickBehavior), typeof(AdvGrid), new PropertyMetadata(AdvGridHeaderCornerClickBehavior.Auto,
                (s, e) => ((AdvGrid)s).UpdateColumnHeaderCanClick()));

            HighlightSelectedCellRowHeaderProperty = DependencyProperty.Register("HighlightSelectedCellRowHeader", typeof(bool), typeof(AdvGrid));

            IsContextMenuEnabledProperty = ColumnDefinitionCollection.IsContextMenuEnabledProperty.AddOwner(typeof(AdvGrid));

            LockRowHeaderWidthProperty = DependencyProperty.Register("LockRowHeaderWidth", typeof(bool), typeof(AdvGrid), new UIPropertyMetadata(false));

            LockRowHeightsProperty = DependencyProperty.Register("LockRowHeights", typeof(bool), typeof(AdvGrid), new UIPropertyMetadata(false));

            RowDetailsTemplateProperty = DependencyProperty.Register("RowDetailsTemplate", typeof(DataTemplate), typeof(AdvGrid), new UIPropertyMetadata(null));

            RowDetailsShowModeProperty = DependencyProperty.Register("RowDetailsShowMode", typeof(AdvGridRowDetailsShowMode), typeof(AdvGrid), new UIPropertyMetadata(AdvGridRowDetailsShowMode.ShowWhenRowSelected,
                    (s, e) => ((AdvGrid)s).HandleRowDetailsShowModeChanged((AdvGridRowDetailsShowMode)e.OldValue, (AdvGridRowDetailsShowMode)e.NewValue)));

            RowHeaderWidthProperty = DependencyProperty.Register("RowHeaderWidth", typeof(double), typeof(AdvGrid), new UIPropertyMetadata(double.NaN,
                (s, e) =>
                {
                    var grid = (AdvGrid)s;
                    var panel = grid.ItemsHost as AdvTabularControlPanel;
                    if (panel != null)
                        panel.UpdateHorizontalScrollData(false);
                }));

            // Changing the selection unit clears the selection so rows and cells chosen under the
            // old rule do not remain.
            SelectionUnitProperty = DependencyProperty.Register("SelectionUnit", typeof(AdvGridSelectionUnit), typeof(AdvGrid), new PropertyMetadata(AdvGridSelectionUnit.CellOrRowHeader,
                (s, e) => ((AdvGrid)s).ClearSelection()));

            ShowColumnGroupingPanelProperty = DependencyProperty.Register("ShowColumnGroupingPanel", typeof(bool), typeof(AdvGrid), new UIPropertyMetadata(false));

            ShowColumnHeaderProperty = DependencyProperty.Register("ShowColumnHeader", typeof(bool), typeof(AdvGrid), new UIPropertyMetadata(true));

            ShowRowDetailsRootLineProperty = DependencyProperty.Register("ShowRowDetailsRootLine", typeof(bool), typeof(AdvGrid), new UIPropertyMetadata(false,
                (s, e) => ((AdvGrid)s).HandleShowRowDetailsRootLineChanged()));

            ShowRowHeadersProperty = DependencyProperty.Register("ShowRowHeaders", typeof(bool), typeof(AdvGrid), new UIPropertyMetadata(true,
                (s, e) =>
                {
                    var grid = (AdvGrid)s;
                    var panel = grid.ItemsHost as AdvGridPanel;
                    if (panel != null)
                        panel.InvalidateHorizontalScrollData(false);
                }));

            ShowRowNumbersProperty = DependencyProperty.Register("ShowRowNumbers", typeof(bool), typeof(AdvGrid), new UIPropertyMetadata(true,
                (s, e) => ((AdvGrid)s).UpdateRowNumbers()));

            ShowVerticalGridLinesProperty = DependencyProperty.Register("ShowVerticalGridLines", typeof(bool), typeof(AdvGrid), new UIPropertyMetadata(true));

            VerticalGridLineBrushProperty = DependencyProperty.Register("VerticalGridLineBrush", typeof(Brush), typeof(AdvGrid), new UIPropertyMetadata(null));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(AdvGrid), new FrameworkPropertyMetadata(typeof(AdvGrid)));
            AdvTabularControl.ShowHorizontalGridLinesProperty.OverrideMetadata(typeof(AdvGrid), new UIPropertyMetadata(true));
        }

        /// <summary>
        /// Creates an instance of the AdvGrid control.
        /// </summary>
        public AdvGrid()
        {
            ShowLoadingMessageForAsynchronousData = true;
        }
        #endregion

        #region Internal Properties

        /// <summary>
        /// The id of the fixed column holding the row details expand buttons.
        /// </summary>
        internal const string RowDetailsExpanderColumnId = "RowDetailsExpanderButtonColumn";

        /// <summary>
        /// Indicates whether cell selection should occur.
        /// </summary>
        protected internal override bool CellSelectInternal
        {
            get { return SelectionUnit == AdvGridSelectionUnit.CellOrRowHeader || SelectionUnit == AdvGridSelectionUnit.Cell; }
        }
        #endregion

        #region Private Fields

        AdvGridItemContainerManager _ItemContainerManager;
        private ObservableCollection<GroupItemDescriptor> _GroupDescriptors;
        #endregion

        #region Public Properties

        /// <summary>
        /// Determines whether built in grouping is enabled for this control.
        /// </summary>
        public override bool CanGroup
        {
            get
            {
                // Grouping is off while virtualizing, even if the item view could group.
                return !IsVirtualizing && Items.CanGroup;
            }
        }

        /// <summary>
        /// Gets the group descriptions for the items.
        /// </summary>
        public ObservableCollection<GroupItemDescriptor> GroupDescriptors
        {
            get { return _GroupDescriptors ?? (_GroupDescriptors = new ObservableCollection<GroupItemDescriptor>()); }
        }

        /// <summary>
        /// Gets the header corner.
        /// </summary>
        public AdvGridHeaderCorner HeaderCorner
        { get; private set; }

        /// <summary>
        /// Gets the item container manager for this control.
        /// </summary>
        public override ItemContainerManager ItemContainerManager
        {
            get { return _ItemContainerManager ?? (_ItemContainerManager = new AdvGridItemContainerManager(this)); }
        }

        /// <summary>
        /// Determines whether to show a message when data synchronization occurs asynchronously.
        /// </summary>
        public bool ShowLoadingMessageForAsynchronousData { get; set; }
        #endregion

        #region Framework Overrides

        /// <summary>
        /// Returns a new row instance to be used as a container for an item.
        /// </summary>
        /// <returns>An AdvGridRow instance.</returns>
        protected override AdvRowControl GetContainerForItemOverride()
        {
            return new AdvGridRow();
        }

        /// <summary>
        /// Applies default values to the container.
        /// </summary>
        /// <param name="container">The container to be prepared.</param>
        /// <param name="item">The item that needs to be contained.</param>
        protected override void PrepareContainerForItemOverride(FrameworkElement container, object item)
        {
            base.PrepareContainerForItemOverride(container, item);

            var groupItem = container as    AdvGroupItem;
            if (groupItem == null) return;
            int level = groupItem.Level;

            if (_GroupDescriptors != null && _GroupDescriptors.Count > 0)
            {
                // A group nested deeper than the descriptor list reuses the last descriptor, so
                // one descriptor can cover every level. Example: three descriptors and a group at
                // level 5 uses the descriptor at index 2.
                var desc = _GroupDescriptors.Count > level ? _GroupDescriptors[level] : _GroupDescriptors[_GroupDescriptors.Count - 1];
                desc.PrepareGroupItem(groupItem);
            }
            // A style already set by the descriptor or the item is kept; the default group style
            // is only a fallback.
            if (groupItem.Style != null)
                return;

            var s = TryFindResource(DefaultGroupItemStyleKey) as Style;
            if (s != null)
                groupItem.SetValue(StyleProperty, s);
        }

        /// <summary>
        /// Called when the render size changes.
        /// </summary>
        /// <param name="sizeInfo">Size changed info.</param>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            // Items exist but the panel has no children yet, so the container manager is asked to
            // lay out from offset zero; without this, a resize before the first layout could leave
            // the grid empty.
            if (HasItems && ItemsHost != null && ItemsHost.Children.Count == 0)
                ((AdvGridItemContainerManager)ItemContainerManager).UpdateLayout(0d);
        }
        #endregion

        #region Events

        /// <summary>
        /// Identifies the AutoGeneratingColumn routed event.
        /// </summary>
        public static readonly RoutedEvent AutoGeneratingColumnEvent;

        /// <summary>
        /// Occurs when columns are automatically generated.
        /// </summary>
        public event AutoGeneratingColumnEventHandler AutoGeneratingColumn
        {
            add { AddHandler(AutoGeneratingColumnEvent, value); }
            remove { RemoveHandler(AutoGeneratingColumnEvent, value); }
        }

        /// <summary>
        /// Identifies the HeaderCornerClick routed event.
        /// </summary>
        public static readonly RoutedEvent HeaderCornerClickEvent;

        /// <summary>
        /// Occurs when the headre comer is clicked.
        /// </summary>
        public event RoutedEventHandler HeaderCornerClick
        {
            add { AddHandler(HeaderCornerClickEvent, value); }
            remove { RemoveHandler(HeaderCornerClickEvent, value); }
        }
        #endregion

        #region Dependency Properties

        /// <summary>
        /// Identifies the AllowColumnReorder dependency property.
        /// </summary>
        public static readonly DependencyProperty AllowColumnReorderProperty;

        /// <summary>
        /// Gets or sets whether the user is able to reorder columns using drag and drop.
        /// </summary>
        [Browsable(true), Category("Behavior"), Description("Determines whether the user is able to reorder columns using drag and drop.")]
        public bool AllowColumnReorder
        {
            get { return (bool)GetValue(AllowColumnReorderProperty); }
            set { SetCurrentValue(AllowColumnReorderProperty, value); }
        }

        /// <summary>
        /// Identifies the AllowColumnResize dependency property.
        /// </summary>
        public static readonly DependencyProperty AllowColumnResizeProperty;

        /// <summary>
        /// Gets or sets whether the user is able to resize the columns using the mouse.
        /// </summary>
        [Browsable(true), Category("Behavior"), Description("Determines whether the user is able to resize the columns using the mouse.")]
        public bool AllowColumnResize
        {
            get { return (bool)GetValue(AllowColumnResizeProperty); }
            set { SetCurrentValue(AllowColumnResizeProperty, value); }
        }

        /// <summary>
        /// Identifies the AutoGenerateColumns dependency property.
        /// </summary>
        public static readonly DependencyProperty AutoGenerateColumnsProperty;

        /// <summary>
        /// Gets or sets whether columns are automatically generated from the data. 
        /// Applies only when ColumnDefinitions is null.
        /// </summary>
        [Browsable(true), Category("Behavior"), Description("Determines whether columns are automatically generated from the data. Applies only when ColumnDefinitions is null.")]
        public bool AutoGenerateColumns
        {
            get { return (bool)GetValue(AutoGenerateColumnsProperty); }
            set { SetValue(AutoGenerateColumnsProperty, value); }
        }

        /// <summary>
        /// Identifies the AutoSetRowHeaderWidth dependency property.
        /// </summary>
        public static readonly DependencyProperty AutoSetRowHeaderWidthProperty;

        /// <summary>
        /// Gets or sets a value indicating whether the RowHeaderWidth should be set automatically. 
        /// </summary>
        public bool AutoSetRowHeaderWidth
        {
            get { return (bool)GetValue(AutoSetRowHeaderWidthProperty); }
            set { SetCurrentValue(AutoSetRowHeaderWidthProperty, value); }
        }

        /// <summary>
        /// Identifies the CanUserAddRow dependency property.
        /// </summary>
        public static readonly DependencyProperty CanUserAddRowProperty;

        /// <summary>
        /// Gets or sets whether the new item row is displayed.
        /// </summary>
        public bool CanUserAddRow
        {
            get { return (bool)GetValue(CanUserAddRowProperty); }
            set { SetCurrentValue(CanUserAddRowProperty, value); }
        }

        /// <summary>
        /// Identifies the ColumnAlternationCount dependency property.
        /// </summary>
        public static readonly DependencyProperty ColumnAlternationCountProperty;

        /// <summary>
        /// Gets or sets the number of columns until the column apperance is alternated.
        /// </summary>
        [Browsable(true), Category("Behavior"), Description("Used to enable alternating column backgrounds.")]
        public int ColumnAlternationCount
        {
            get { return (int)GetValue(ColumnAlternationCountProperty); }
            set { SetCurrentValue(ColumnAlternationCountProperty, value); }
        }

        /// <summary>
        /// Identifies the ColumnHeaderClickBehavior dependency property.
        /// </summary>
        public static readonly DependencyProperty ColumnHeaderClickBehaviorProperty;

        /// <summary>
        /// Gets or sets the ColumnHeaderClickBehavior dependency property.
        /// </summary>
        [Browsable(true), Category("Behavior"), Description("Determines what happens when a column header is clicked.")]
        public ColumnHeaderClickBehavior ColumnHeaderClickBehavior
        {
            get { return (ColumnHeaderClickBehavior)GetValue(ColumnHeaderClickBehaviorProperty); }
            set { SetCurrentValue(ColumnHeaderClickBehaviorProperty, value); }
        }

        /// <summary>
        /// Identifies the ColumnHeaderClickMode dependency property.
        /// </summary>
        public static readonly DependencyProperty ColumnHeaderClickModeProperty;

        /// <summary>
        /// Gets or sets whether click event is raised on mouse press or release.
        /// </summary>
        [Browsable(true), Category("Behavior"), Description("Determines whether click event is raised on mouse press or release.")]
        public ClickMode ColumnHeaderClickMode
        {
            get { return (ClickMode)GetValue(ColumnHeaderClickModeProperty); }
            set { SetCurrentValue(ColumnHeaderClickModeProperty, value); }
        }

        /// <summary>
        /// Identifies the FirstRowNumber dependency property.
        /// </summary>
        public static readonly DependencyProperty FirstRowNumberProperty;

        /// <summary>
        /// Gets or sets the number displayed in the row header for the first row.
        /// </summary>
        [Browsable(true), Category("View"), Description("The number displayed in the row header for the first row.")]
        public int FirstRowNumber
        {
            get { return (int)GetValue(FirstRowNumberProperty); }
            set { SetCurrentValue(FirstRowNumberProperty, value); }
        }

        /// <summary>
        /// Identifies the HeaderCornerClickBehavior dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderCornerClickBehaviorProperty;

        /// <summary>
        /// Gets or sets whether the header corner button should behave as clickable.  
        /// </summary>
        public AdvGridHeaderCornerClickBehavior HeaderCornerClickBehavior
        {
            get { return (AdvGridHeaderCornerClickBehavior)GetValue(HeaderCornerClickBehaviorProperty); }
            set { SetCurrentValue(HeaderCornerClickBehaviorProperty, value); }
        }

        /// <summary>
        /// Identifies the HighlightSelectedCellRowHeader dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightSelectedCellRowHeaderProperty;

        /// <summary>
        /// Gets or sets whether the header of a row containing a selected cell should be highlighted.
        /// </summary>
        [Browsable(true), Category("View"), Description("Determines whether the header of a row containing a selected cell should be highlighted.")]
        public bool HighlightSelectedCellRowHeader
        {
            get { return (bool)GetValue(HighlightSelectedCellRowHeaderProperty); }
            set { SetCurrentValue(HighlightSelectedCellRowHeaderProperty, value); }
        }

        /// <summary>
        /// Identifies the IsContextMenuEnabled dependency property.
        /// </summary>
        public static readonly DependencyProperty IsContextMenuEnabledProperty;

        /// <summary>
        /// Gets or sets whether the built-in column header context menu is enabled.
        /// </summary>
        [Browsable(true), Category("Behavior"), Description("Determines whether the built-in column header context menu is enabled.")]
        public bool IsContextMenuEnabled
        {
            get { return (bool)GetValue(IsContextMenuEnabledProperty); }
            set { SetCurrentValue(IsContextMenuEnabledProperty, value); }
        }

        /// <summary>
        ///  Identifies the LockRowHeaderWidth dependency property.
        /// </summary>
        public static readonly DependencyProperty LockRowHeaderWidthProperty;

        /// <summary>
        /// Gets or sets whether the user can change the width of the row headers.
        /// </summary>
        [Browsable(true), Category("Behavior"), Description("Determines whether the user can change the width of the row headers.")]
        public bool LockRowHeaderWidth
        {
            get { return (bool)GetValue(LockRowHeaderWidthProperty); }
            set { SetCurrentValue(LockRowHeaderWidthProperty, value); }
        }

        /// <summary>
        /// Identifies the LockRowHeights dependency property.
        /// </summary>
        public static readonly DependencyProperty LockRowHeightsProperty;

        /// <summary>
        /// Gets or sets whether the user can change row heights.
        /// </summary>
        [Category("Behavior"), Description("Determines whether the user can change row heights."), Browsable(true)]
        public bool LockRowHeights
        {
            get { return (bool)GetValue(LockRowHeightsProperty); }
            set { SetCurrentValue(LockRowHeightsProperty, value); }
        }

        /// <summary>
        /// Identifies the RowDetailsTemplate dependency property.
        /// </summary>
        public static readonly DependencyProperty RowDetailsTemplateProperty;

        /// <summary>
        /// Gets or sets the DataTemplate used to display the details for the row.
        /// </summary>
        public DataTemplate RowDetailsTemplate
        {
            get { return (DataTemplate)GetValue(RowDetailsTemplateProperty); }
            set { SetCurrentValue(RowDetailsTemplateProperty, value); }
        }

        /// <summary>
        /// Identifies the RowDetailsShowMode dependency property.
        /// </summary>
        public static readonly DependencyProperty RowDetailsShowModeProperty;

        /// <summary>
        /// Gets or sets the RowDetailsShowMode property. Specifies the visibility of the row details section.
        /// </summary>
        public AdvGridRowDetailsShowMode RowDetailsShowMode
        {
            get { return (AdvGridRowDetailsShowMode)GetValue(RowDetailsShowModeProperty); }
            set { SetCurrentValue(RowDetailsShowModeProperty, value); }
        }

        /// <summary>
        /// Identifies the RowHeaderWidth dependency property.
        /// </summary>
        public static readonly DependencyProperty RowHeaderWidthProperty;
        
        /// <summary>
        /// Gets or sets a value specifying the width of the row header section.
        /// </summary>
        [Browsable(true), Category("View"), Description("Specifies the width of the row headers. The default vaule of NaN results in auto-sizing.")]
        public double RowHeaderWidth
        {
            get { return (double)GetValue(RowHeaderWidthProperty); }
            set { SetCurrentValue(RowHeaderWidthProperty, value); }
        }

        /// <summary>
        /// Identifies the SelectionUnit dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectionUnitProperty;

        /// <summary>
        /// Gets or sets the SelectionUnit property.
        /// </summary>
        [Browsable(true), Category("Behavior"), Description("Determines whether cells or rows or both are selectable.")]
        public AdvGridSelectionUnit SelectionUnit
        {
            get { return (AdvGridSelectionUnit)GetValue(SelectionUnitProperty); }
            set { SetValue(SelectionUnitProperty, value); }
        }

        /// <summary>
        /// Identifies the ShowColumnGroupingPanel dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowColumnGroupingPanelProperty;

        /// <summary>
        /// Gets or sets whether the column grouping panel is shown.
        /// </summary>
        public bool ShowColumnGroupingPanel
        {
            get { return (bool)GetValue(ShowColumnGroupingPanelProperty); }
            set { SetCurrentValue(ShowColumnGroupingPanelProperty, value); }
        }

        /// <summary>
        /// Identifies the ShowColumnHeader dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowColumnHeaderProperty;
        
        /// <summary>
        /// Gets or sets whether column headers are shown.
        /// </summary>
        [Browsable(true), Category("View"), Description("Determines whether colum headers are shown.")]
        public bool ShowColumnHeader
        {
            get { return (bool)GetValue(ShowColumnHeaderProperty); }
            set { SetCurrentValue(ShowColumnHeaderProperty, value); }
        }

        /// <summary>
        ///  Identifies the ShowRowDetailsRootLine dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowRowDetailsRootLineProperty;

        /// <summary>
        /// Gets or sets whether the root adorner should be shown next to the details.
        /// </summary>
        public bool ShowRowDetailsRootLine
        {
            get { return (bool)GetValue(ShowRowDetailsRootLineProperty); }
            set { SetCurrentValue(ShowRowDetailsRootLineProperty, value); }
        }

        /// <summary>
        ///  Identifies the ShowRowHeaders dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowRowHeadersProperty;

        /// <summary>
        /// Gets or sets whether the row headers are shown.
        /// </summary>
        [Browsable(true), Category("View"), Description("Determines whether the row headers are shown.")]
        public bool ShowRowHeaders
        {
            get { return (bool)GetValue(ShowRowHeadersProperty); }
            set { SetCurrentValue(ShowRowHeadersProperty, value); }
        }

        /// <summary>
        /// Identifies the ShowRowNumbers dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowRowNumbersProperty;

        /// <summary>
        /// Gets or sets whether default row header content should contain the row's index.
        /// </summary>
        [Browsable(true), Category("View"), Description("Determines whether default row header content should contain the row's index.")]
        public bool ShowRowNumbers
        {
            get { return (bool)GetValue(ShowRowNumbersProperty); }
            set { SetCurrentValue(ShowRowNumbersProperty, value); }
        }

        /// <summary>
        ///  Identifies the ShowVerticalGridLines dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowVerticalGridLinesProperty;

        /// <summary>
        /// Gets or sets whether vertical grid lines are shown.
        /// </summary>
        [Browsable(true), Category("View"), Description("Determines whether vertical grid lines are shown.")]
        public bool ShowVerticalGridLines
        {
            get { return (bool)GetValue(ShowVerticalGridLinesProperty); }
            set { SetCurrentValue(ShowVerticalGridLinesProperty, value); }
        }

        /// <summary>
        /// Identifies the VerticalGridLineBrush dependency property.
        /// </summary>
        public static readonly DependencyProperty VerticalGridLineBrushProperty;

        /// <summary>
        /// Gets or sets the brush for the vertical grid lines.
        /// </summary>
        [Browsable(true), Category("View"), Description("Specifies the brush used to draw vertical grid lines.")]
        public Brush VerticalGridLineBrush
        {
            get { return (Brush)GetValue(VerticalGridLineBrushProperty); }
            set { SetCurrentValue(VerticalGridLineBrushProperty, value); }
        }
        #endregion

        #region Resource Keys

        /// <summary>
        /// Identifies the 'DataInitializingMessageStringKey' resource key.
        /// </summary>
        public static readonly ComponentResourceKey DataInitializingMessageStringKey;

        /// <summary>
        /// Identifies the 'DefaultGroupItemStyleKey' resource key.
        /// </summary>
        public static ComponentResourceKey DefaultGroupItemStyleKey;

        /// <summary>
        /// Identifies the 'ColumnGroupingPanelItemTemplateKey' resource key.
        /// </summary>
        public static ComponentResourceKey ColumnGroupingPanelItemTemplateKey;

        /// <summary>
        /// Identifies the 'ColumnGroupingPanelStyleKey' resource key.
        /// </summary>
        public static ComponentResourceKey ColumnGroupingPanelStyleKey;

        /// <summary>
        /// Identifies the 'RowDetailsExpandButtonColumnDefinitionKey' resource key.
        /// </summary>
        public static ComponentResourceKey RowDetailsExpandButtonColumnDefinitionKey;

        /// <summary>
        /// Identifies the 'RowDetailsExpandButtonStyleKey' resource key.
        /// </summary>
        public static ComponentResourceKey RowDetailsExpandButtonStyleKey;

        /// <summary>
        /// Identifies the 'BorderBrushKey' resource key.
        /// </summary>
        public static ComponentResourceKey BorderBrushKey;

        /// <summary>
        /// Identifies the 'BackgroundKey' resource key.
        /// </summary>
        public static ComponentResourceKey BackgroundKey;

        /// <summary>
        /// Identifies the 'PaddingKey' resource key.
        /// </summary>
        public static ComponentResourceKey PaddingKey;

        /// <summary>
        /// Identifies the 'ScrollViewerStyleKey' resource key.
        /// </summary>
        public static readonly ComponentResourceKey ScrollViewerStyleKey;

        /// <summary>
        /// Identifies the 'ColumnHeaderDropAdornerTemplateKey' resource key.
        /// </summary>
        public static readonly ComponentResourceKey ColumnHeaderDropAdornerTemplateKey;

        /// <summary>
        /// Identifies the 'ColumnHeaderDragAdornerTemplateKey' resource key.
        /// </summary>
        public static readonly ComponentResourceKey ColumnHeaderDragAdornerTemplateKey;

        /// <summary>
        /// Identifies the 'GridLineBrushKey' resource key.
        /// </summary>
        public static readonly ComponentResourceKey GridLineBrushKey;

        /// <summary>
        /// Identifies the 'HeaderCornerBackgroundKey' resource key.
        /// </summary>
        public static readonly ComponentResourceKey HeaderCornerBackgroundKey;

        /// <summary>
        /// Identifies the 'HeaderCornerGlyphBrushKey' resource key.
        /// </summary>
        public static readonly ComponentResourceKey HeaderCornerGlyphBrushKey;
        #endregion

        #region Protected Methods

        /// <summary>
        /// Called when columns are automatically generated.
        /// </summary>
        /// <param name="args">An AutoGeneratingColumnEventArgs instance.</param>
        protected virtual void OnAutoGeneratingColumn(AutoGeneratingColumnEventArgs args)
        {
            RaiseEvent(args);
        }

        /// <summary>
        /// Called when the header corner is clicked.
        /// </summary>
        protected virtual void OnHeaderCornerClick()
        {
            RaiseEvent(new RoutedEventArgs(HeaderCornerClickEvent, this));
        }

        /// <summary>
        /// Called when the control's template is applied.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            
            HeaderCorner = (GetTemplateChild("HeaderCorner") as AdvGridHeaderCorner) ?? this.GetFirstDescendent<AdvGridHeaderCorner>();
            if (HeaderCorner != null)
            {
                HeaderCorner.Grid = this;
                HeaderCorner.Click += (s, e) => 
                {
                    e.Handled = true;
                    OnHeaderCornerClick();
                };
            }

            // Explicit column definitions always win: auto generation is switched off so later
            // item or source changes do not replace them.
            if (ColumnDefinitions != null)
                AutoGenerateColumns = false;
            else if (HasItems && AutoGenerateColumns)
                GenerateColumnsFromData();

            // When AutoSetRowHeaderWidth was not given, it follows whether RowHeaderWidth was
            // given: an explicit width turns auto sizing off, a NaN default leaves it on.
            if (DependencyExtensions.IsUnsetValue(AutoSetRowHeaderWidthProperty, this))
                AutoSetRowHeaderWidth = DependencyExtensions.IsUnsetValue(RowHeaderWidthProperty, this);

            // With no rows there is nothing to measure, so the header corner's width is used as
            // the starting row header width.
            if (AutoSetRowHeaderWidth && ShowRowHeaders && HeaderCorner != null && !HasItems)
            {
                // Deferred so the header corner has been measured and ActualWidth holds a real
                // value.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Checked again inside the callback because items or an explicit width may
                    // have arrived before it runs.
                    if (!HasItems && DependencyExtensions.IsUnsetValue(RowHeaderWidthProperty, this))
                        RowHeaderWidth = HeaderCorner.ActualWidth;
                }));
            }

            UpdateColumnHeaderCanClick();

            // The trial watermark is a nearly transparent label that ignores hit testing, so it
            // never takes mouse input from the cells.
            var l = new TextBlock { Text = "Trial Version", Opacity = 0.05, IsHitTestVisible = false };
            var display = new Viewbox { Stretch = Stretch.Uniform, Child = l, MaxHeight = 50, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom };
            // The span of five is meant to cover the whole template grid so the watermark sits
            // across all of it.
            Grid.SetRowSpan(display, 5); Grid.SetColumnSpan(display, 5);
            var grid = this.GetFirstDescendent<Grid>();
            grid.Children.Add(display);
        }

        /// <summary>
        /// Called when properties change.
        /// </summary>
        /// <param name="e">Property changed args.</param>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == AdvTabularControl.ItemsSourceProperty)
            {
                // Columns are regenerated only after the template is applied; before that,
                // OnApplyTemplate does the generation.
                if (_IsTemplateApplied && AutoGenerateColumns)
                    GenerateColumnsFromData();
            }
            else if (e.Property == AdvTabularControl.ColumnDefinitionsProperty)
                AutoGenerateColumns = false;
        }

        /// <summary>
        /// Called when new column definitions are set.
        /// </summary>
        /// <param name="oldCollection">The old collection being replaced. May be null.</param>
        /// <param name="newCollection">The new collection being added. May be null</param>
        protected override void PrepareColumnDefinitions(ColumnDefinitionCollection oldCollection, ColumnDefinitionCollection newCollection)
        {
            base.PrepareColumnDefinitions(oldCollection, newCollection);

            // The old collection stops tracking this grid's items so it no longer updates rows it
            // does not own.
            if (oldCollection != null)
                oldCollection.ColumnedItems.Remove(Items);

            if (newCollection == null)
                return;

            // Defaults are bound before the fixed columns are added and before the items are
            // attached, so the collection has its settings when rows first use it.
            EnsureDefaultValues(newCollection);
            EnsureFixedColumns(newCollection);
            newCollection.ColumnedItems.Add(Items);
        }

        /// <summary>
        /// Called when items change.
        /// </summary>
        /// <param name="args">ItemsChanged routed event args.</param>
        protected override void OnItemsChanged(ItemsChangedRoutedEventArgs args)
        {
            // Row numbers depend on item indexes, so they are refreshed before the base class
            // reacts to the change; skipped until loaded because no rows are realized yet.
            if (IsLoaded)
                UpdateRowNumbers();

            base.OnItemsChanged(args);
        }

        /// <summary>
        /// Called when the user interface needs updating.
        /// </summary>
        protected override void OnHasItemsChanged()
        {
            // Columns are generated when the first items arrive, if the template is ready and no
            // definitions exist; the first item gives the property list.
            if (_IsTemplateApplied && HasItems && ColumnDefinitions == null && AutoGenerateColumns)
                GenerateColumnsFromData();

            base.OnHasItemsChanged();
        }

        /// <summary>
        /// Determines whether the row passed in can be added to the current selection.
        /// </summary>
        /// <param name="selectedRow">The row to add.</param>
        /// <returns>True if the row can be added, otherwise false.</returns>
        protected override bool CanAddtoCurrentSelection(AdvRowControl selectedRow)
        {
            // Row selection is allowed in Row mode, and in CellOrRowHeader mode only while no
            // cells are selected, so rows and cells are never selected together.
            if (SelectionUnit == AdvGridSelectionUnit.Row)
                return true;

            return SelectionUnit == AdvGridSelectionUnit.CellOrRowHeader && SelectedCells.Count == 0;
        }

        /// <summary>
        /// Determines whether the row passed in can be added to the current selection.
        /// </summary>
        /// <param name="selectedCell">The cell to add.</param>
        /// <returns>True if the cell can be added, otherwise false.</returns>
        protected override bool CanAddtoCurrentSelection(AdvCellControl selectedCell)
        {
            // The mirror of the row rule: in CellOrRowHeader mode a cell can join the selection
            // only while no rows are selected.
            if (SelectionUnit == AdvGridSelectionUnit.Cell)
                return true;

            return SelectionUnit == AdvGridSelectionUnit.CellOrRowHeader && SelectedItems.Count == 0;
        }
        #endregion

        #region Internal Methods

        /// <summary>
        /// Registers the header width.
        /// </summary>
        /// <param name="headerWidth">The header width.</param>
        internal void RegisterRowHeaderWidth(double headerWidth)
        {
            // The row header width only grows while auto sizing is on, so the widest header seen
            // so far wins. Example: widths 20, 35 and 28 registered in turn leave 35.
            if (AutoSetRowHeaderWidth)
            {
                // NaN means no width has been set yet, so the first registered width is always
                // taken.
                if (double.IsNaN(RowHeaderWidth) || headerWidth > RowHeaderWidth)
                    RowHeaderWidth = headerWidth;
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Keeps the header corner's clickability in step with both click behaviors; called when
        /// either property changes and after the template is applied.
        /// </summary>
        private void UpdateColumnHeaderCanClick()
        {
            if (HeaderCorner == null) 
                return;

            switch (HeaderCornerClickBehavior)
            {
                case AdvGridHeaderCornerClickBehavior.NotClickable:
                    HeaderCorner.CanClick = false;
                    break;
                case AdvGridHeaderCornerClickBehavior.Auto:
                    // In Auto mode the corner is clickable only when clicking a column header
                    // selects the column.
                    HeaderCorner.CanClick = (this.ColumnHeaderClickBehavior == ColumnHeaderClickBehavior.SelectColumn);
                    break;

                default:
                    HeaderCorner.CanClick = true;
                    break;
            }
        }

        /// <summary>
        /// Switching to or from toggle button mode adds or removes the fixed expander column; other
        /// mode changes leave the columns alone.
        /// </summary>
        private void HandleRowDetailsShowModeChanged(AdvGridRowDetailsShowMode oldMode, AdvGridRowDetailsShowMode newMode)
        {
            if (oldMode == AdvGridRowDetailsShowMode.ShowWithToggleButton || newMode == AdvGridRowDetailsShowMode.ShowWithToggleButton)
                EnsureFixedColumns();

            if (newMode == AdvGridRowDetailsShowMode.ShowAll)
            {
                // Only rows with a details template are opened, and each waits for the dispatcher
                // to go idle, so opening many rows runs one layout pass per row.
                foreach (AdvGridRow row in ExistingRows)
                {
                    if (row.DetailsTemplate != null)
                    {
                        row.IsDetailsSectionOpen = true;
                        // Force a layout pass so that the new section is drawn in before we start looking for other rows.
                        DispatcherHelper.WaitForPriority(DispatcherPriority.ApplicationIdle);
                    }
                }
            }
            else if (newMode == AdvGridRowDetailsShowMode.ShowNone)
            {
                foreach (AdvGridRow row in ExistingRows)
                {
                    if (row.IsDetailsSectionOpen)
                        row.IsDetailsSectionOpen = false;
                }
            }
        }

        private void HandleShowRowDetailsRootLineChanged()
        {
            // The root line only applies in toggle button mode, and only rows with open details
            // are updated.
            if (RowDetailsShowMode != AdvGridRowDetailsShowMode.ShowWithToggleButton) 
                return;

            foreach (AdvGridRow row in ExistingRows)
            {
                if (row.IsDetailsSectionOpen)
                    row.SetupRootLineAdorner(true);
            }
        }

        /// <summary>
        /// Adds the fixed expander column in toggle button mode and removes it in other modes; with
        /// no collection at all nothing happens.
        /// </summary>
        private void EnsureFixedColumns(ColumnDefinitionCollection columnDefinitions = null)
        {
            // Will default to the actual column definitions if one not passed in.
            if (columnDefinitions == null && (columnDefinitions = ColumnDefinitions) == null)
                return;

            // SingleOrDefault assumes the expander id appears at most once among the fixed
            // columns; a second match would throw.
            var rowDetailsExpanderColumn = columnDefinitions.HasFixedColumns ? columnDefinitions.FixedColumns.SingleOrDefault(c => c.Id == RowDetailsExpanderColumnId) : null;

            if (RowDetailsShowMode == AdvGridRowDetailsShowMode.ShowWithToggleButton)
            {
                // Expander column already added, nothing needs to be done.
                if (rowDetailsExpanderColumn != null) return;

                // Else add in the expander button column
                rowDetailsExpanderColumn = this.FindResource(RowDetailsExpandButtonColumnDefinitionKey) as ColumnDefinition;
                // If the resource is not a ColumnDefinition the expander column is not added and
                // no error is raised.
                if (rowDetailsExpanderColumn == null) return;

                // The id is set here so later calls can find this column and do not add it twice.
                rowDetailsExpanderColumn.Id = RowDetailsExpanderColumnId;
                columnDefinitions.FixedColumns.Add(rowDetailsExpanderColumn);
            }
            else
            {
                // Expander column isn't there no need to remove
                if (rowDetailsExpanderColumn == null) return;

                // Remove the expander since it's not needed
                columnDefinitions.FixedColumns.Remove(rowDetailsExpanderColumn);
            }
        }

        /// <summary>
        /// A DataView is read from its table schema, so columns exist even with no rows; any other
        /// source is read from the first item's type.
        /// </summary>
        private void GenerateColumnsFromData()
        {
            var dv = ItemsSource as DataView;
            if (dv != null)
                GenerateColumnsFromDataView(dv);
            else if(Items.HasItems)
                GenerateColumnsFromFirstRowData(Items[0]);
            // Restored after setting ColumnDefinitions, which turns it off, so later source
            // changes regenerate the columns.
            AutoGenerateColumns = true;
        }

        private void GenerateColumnsFromFirstRowData(object firstItem)
        {
            // If the first item is itself a row, its DataContext describes the data; a row with no
            // DataContext gives no columns.
            if (firstItem is AdvGridRow)
            {
                firstItem = ((AdvGridRow)firstItem).DataContext;
                if (firstItem == null) return;
            }
            var columnDefinitions = new ColumnDefinitionCollection();
            // Add columns for all public properties
            foreach (var prop in firstItem.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                var name = GetDisplayName(prop);
                // GetDisplayName never returns null for a property, but a DisplayName attribute
                // with a null value skips that property.
                if (name == null) continue;

                // A column is editable when by-row editing is on, or when the property carries
                // EditorSettings, which makes it editable regardless.
                var isEditable = IsByRowEditingEnabled;
                var editor = (EditorSettings)prop.GetCustomAttributes(typeof(EditorSettings), true).FirstOrDefault();
                if (editor != null && editor.PropertyType == null) editor.PropertyType = prop.PropertyType;

                if (editor != null)
                    isEditable = true;

                var col = new ColumnDefinition { Header = name, BindingMemberPath = prop.Name, CellIsEditable = isEditable, EditorSettings = editor };

                var args = new AutoGeneratingColumnEventArgs(AutoGeneratingColumnEvent, col, prop, this);
                OnAutoGeneratingColumn(args);
                // A handler that marks the event handled leaves the column out.
                if (!args.Handled)
                    columnDefinitions.Add(args.ColumnDefinition);
            }

            // When every column is left out or no properties exist, the existing definitions are
            // kept rather than replaced with an empty set.
            if (columnDefinitions.Count > 0)
                ColumnDefinitions = columnDefinitions;
        }

        private static string GetDisplayName(PropertyInfo property)
        {
            var attribute = property.GetCustomAttributes(typeof(System.ComponentModel.DisplayNameAttribute), true).FirstOrDefault() as System.ComponentModel.DisplayNameAttribute;
            if (attribute != null) return attribute.DisplayName;

            return property.Name;
        }

        private void GenerateColumnsFromDataView(DataView dataView)
        {
            var columnDefinitions = new ColumnDefinitionCollection();
            if (dataView.Table != null)
            {
                foreach (DataColumn column in dataView.Table.Columns)
                {
                    // Header uses the column caption while binding uses the column name; the
                    // editor comes from the column's data type.
                    var col = new ColumnDefinition { Header = column.Caption, BindingMemberPath = column.ColumnName, EditorSettings = EditorSettingsFactory.GetSettings(column.DataType), CellIsEditable = IsByRowEditingEnabled };
                    var args = new AutoGeneratingColumnEventArgs(AutoGeneratingColumnEvent, col, column, this);
                    OnAutoGeneratingColumn(args);
                    if (!args.Handled)
                        columnDefinitions.Add(args.ColumnDefinition);
                }
            }

            // As with item properties, an empty result leaves the current definitions untouched.
            if (columnDefinitions.Count > 0)
                ColumnDefinitions = columnDefinitions;
        }

        /// <summary>
        /// Only realized rows are numbered; others get their number when they are realized.
        /// Example: FirstRowNumber 1 and an item at index 4 shows 5.
        /// </summary>
        private void UpdateRowNumbers()
        {
            if (!_IsTemplateApplied)
                return;

            var first = FirstRowNumber;

            // Get the realized rows and find their number by looking up their index in the collection + the firstRowNumber
            foreach (var row in ItemContainerManager.RealizedContainers.OfType<AdvGridRow>())
                row.RowNumber = (Items.IndexOf(row.Item) + first);
        }

        /// <summary>
        /// For each shared setting, a value set on the collection is pushed to the grid, otherwise
        /// the grid's value drives the collection, so the two never disagree.
        /// </summary>
        private void EnsureDefaultValues(ColumnDefinitionCollection newCollection)
        {
            // Remember that if the default value is being used it is considered Unset 

            // Set up collection to use the default AlternationCount if not set, otherwise set AdvGrid's ColumnAlternationCount
            if (DependencyExtensions.IsUnsetValue(ColumnDefinitionCollection.AlternationCountProperty, newCollection))
                newCollection.Bind(ColumnDefinitionCollection.AlternationCountProperty, this, ColumnAlternationCountProperty);
            else
                this.Bind(ColumnAlternationCountProperty, newCollection, ColumnDefinitionCollection.AlternationCountProperty);

            // Set up collection to use the default ShowHeader if not set, otherwise set AdvGrid's ShowColumnHeader
            if (DependencyExtensions.IsUnsetValue(ColumnDefinitionCollection.ShowHeaderProperty, newCollection))
                newCollection.Bind(ColumnDefinitionCollection.ShowHeaderProperty, this, ShowColumnHeaderProperty);
            else
                this.Bind(ShowColumnHeaderProperty, newCollection, ColumnDefinitionCollection.ShowHeaderProperty);

            // Set up collection to use the default ShowVerticalGridLines if not set, otherwise set AdvGrid's ShowVerticalGridLines
            if (DependencyExtensions.IsUnsetValue(ColumnDefinitionCollection.ShowGridLinesProperty, newCollection))
                newCollection.Bind(ColumnDefinitionCollection.ShowGridLinesProperty, this, ShowVerticalGridLinesProperty);
            else
                this.Bind(ShowVerticalGridLinesProperty, newCollection, ColumnDefinitionCollection.ShowGridLinesProperty);

            // Set up collection to use the default VerticalGridLineBrush if not set, otherwise set AdvGrid's VerticalGridLineBrush
            if (DependencyExtensions.IsUnsetValue(ColumnDefinitionCollection.GridLineBrushProperty, newCollection))
                newCollection.Bind(ColumnDefinitionCollection.GridLineBrushProperty, this, VerticalGridLineBrushProperty);
            else
                this.Bind(VerticalGridLineBrushProperty, newCollection, ColumnDefinitionCollection.GridLineBrushProperty);

            // Set up collection to use the default ColumnHeaderClickBehavior if not set, otherwise set AdvGrid's ColumnHeaderClickBehavior
            if (DependencyExtensions.IsUnsetValue(ColumnDefinitionCollection.HeaderClickBehaviorProperty, newCollection))
                newCollection.Bind(ColumnDefinitionCollection.HeaderClickBehaviorProperty, this, ColumnHeaderClickBehaviorProperty);
            else
                this.Bind(ColumnHeaderClickBehaviorProperty, newCollection, ColumnDefinitionCollection.HeaderClickBehaviorProperty);

            // Set up collection to use the default ColumnHeaderClickMode if not set, otherwise set AdvGrid's ColumnHeaderClickMode
            if (DependencyExtensions.IsUnsetValue(ColumnDefinitionCollection.HeaderClickModeProperty, newCollection))
                newCollection.Bind(ColumnDefinitionCollection.HeaderClickModeProperty, this, ColumnHeaderClickModeProperty);
            else
                this.Bind(ColumnHeaderClickModeProperty, newCollection, ColumnDefinitionCollection.HeaderClickModeProperty);

            // Set up collection to use the default AllowColumnReorder if not set, otherwise set AdvGrid's AllowColumnReorder
            if (DependencyExtensions.IsUnsetValue(ColumnDefinitionCollection.AllowColumnReorderProperty, newCollection))
                newCollection.Bind(ColumnDefinitionCollection.AllowColumnReorderProperty, this, AllowColumnReorderProperty);
            else
                this.Bind(AllowColumnReorderProperty, newCollection, ColumnDefinitionCollection.AllowColumnReorderProperty);

            // Set up collection to use the default AllowColumnResize if not set, otherwise set AdvGrid's AllowColumnResize
            if (DependencyExtensions.IsUnsetValue(ColumnDefinitionCollection.AllowColumnResizeProperty, newCollection))
                newCollection.Bind(ColumnDefinitionCollection.AllowColumnResizeProperty, this, AllowColumnResizeProperty);
            else
                this.Bind(AllowColumnResizeProperty, newCollection, ColumnDefinitionCollection.AllowColumnResizeProperty);

            // Set up collection to use the default IsContextMenuEnabled if not set, otherwise set AdvGrid's IsContextMenuEnabled
            if (DependencyExtensions.IsUnsetValue(ColumnDefinitionCollection.IsContextMenuEnabledProperty, newCollection))
                newCollection.Bind(ColumnDefinitionCollection.IsContextMenuEnabledProperty, this, IsContextMenuEnabledProperty);
            else
                this.Bind(IsContextMenuEnabledProperty, newCollection, ColumnDefinitionCollection.IsContextMenuEnabledProperty);
        }
        #endregion
    }
}
