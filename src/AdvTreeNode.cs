/*
 * Implements one node of a tree control: a row that shows a header or per-column cells, an
 * optional check box, image and pre-header content, and a nested items host for its child nodes. A
 * node becomes live only through Connect, which the parent node or tree calls when it prepares the
 * container. Connect takes style and templates from the parent, wires child items, columns and
 * indent, and Disconnect undoes that work. Child containers come through the IItemsHost members
 * and a lazily created container manager. Expansion, checking, editing, selection boxes and root
 * lines are driven by property callbacks that call the Setup and GoTo helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Data;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents a node/item that display information in an AdvTree control.
    /// </summary>
    [TemplatePart(Name = "CheckBox", Type = typeof(CheckBox))]
    [TemplateVisualState(Name = "Normal", GroupName = "CommonStates")]
    [ContentProperty("Items")]
    [TemplateVisualState(Name = "Unchecked", GroupName = "CheckedStates")]
    [DesignTimeVisible(true)]
    [TemplatePart(Name = "SelectionBorder", Type = typeof(FrameworkElement))]
    [TemplatePart(Name = "Editor", Type = typeof(EditingContentControl))]
    [TemplatePart(Name = "CellPanel", Type = typeof(AdvTreeCellPanel))]
    [TemplatePart(Name = "ItemsHost", Type = typeof(ItemsPresenter))]
    [TemplatePart(Name = "Image", Type = typeof(Image))]
    [TemplatePart(Name = "Expander", Type = typeof(ToggleButton))]
    [TemplateVisualState(Name = "HasCells", GroupName = "HasCellsStates")]
    [TemplateVisualState(Name = "NoCells", GroupName = "HasCellsStates")]
    [TemplateVisualState(GroupName = "HasItemsStates", Name = "HasItems")]
    [TemplateVisualState(GroupName = "HasItemsStates", Name = "NoItems")]
    [TemplateVisualState(GroupName = "FocusStates", Name = "Focused")]
    [TemplateVisualState(GroupName = "FocusStates", Name = "Unfocused")]
    [TemplateVisualState(GroupName = "ColumnStates", Name = "HasColumns")]
    [TemplateVisualState(GroupName = "ColumnStates", Name = "NoColumns")]
    [TemplateVisualState(GroupName = "CheckedStates", Name = "Checked")]
    [TemplatePart(Name = "HighlightBorder", Type = typeof(FrameworkElement))]
    [TemplateVisualState(GroupName = "CheckedStates", Name = "Indeterminant")]
    [TemplateVisualState(GroupName = "CommonStates", Name = "MouseOver")]
    [TemplateVisualState(GroupName = "CommonStates", Name = "Disabled")]
    [TemplateVisualState(GroupName = "SelectionStates", Name = "Selected")]
    [TemplateVisualState(GroupName = "SelectionStates", Name = "CellSelectedWithin")]
    [TemplateVisualState(GroupName = "SelectionStates", Name = "SelectedInactive")]
    [TemplateVisualState(GroupName = "SelectionStates", Name = "CellSelectedInactive")]
    [TemplateVisualState(GroupName = "SelectionStates", Name = "Unselected")]
    [TemplateVisualState(GroupName = "SelectionBoxStates", Name = "FullSelectionBox")]
    [TemplateVisualState(GroupName = "SelectionBoxStates", Name = "ContainedSelectionBox")]
    [TemplateVisualState(GroupName = "SelectionBoxStates", Name = "NoSelectionBox")]
    [TemplateVisualState(GroupName = "SelectionBoxStates", Name = "CellSelect")]
    [TemplateVisualState(GroupName = "HighlightStates", Name = "NotHighlighted")]
    [TemplateVisualState(GroupName = "HighlightStates", Name = "IsHighlighted")]
    [TemplateVisualState(GroupName = "ExpandedStates", Name = "Expanded")]
    [TemplateVisualState(GroupName = "ExpandedStates", Name = "Collapsed")]
    public class AdvTreeNode : AdvRowControl, IItemsControl, IItemsHost, IColumnsOwner
    {
        #region Statics

        /// <summary>
        /// Identifies the Padding resource key.
        /// </summary>
        public static readonly ComponentResourceKey PaddingKey = new ComponentResourceKey(typeof(AdvTreeNode), "PaddingKey");

        /// <summary>
        /// Identifies the Foreground resource key.
        /// </summary>
        public static readonly ComponentResourceKey ForegroundKey = new ComponentResourceKey(typeof(AdvTreeNode), "ForegroundKey");

        /// <summary>
        /// Identifies the SelectedForeground resource key.
        /// </summary>
        public static readonly ComponentResourceKey SelectedForegroundKey = new ComponentResourceKey(typeof(AdvTreeNode), "SelectedForegroundKey");

        /// <summary>
        /// Identifies the HighlightedForeground resource key.
        /// </summary>
        public static readonly ComponentResourceKey HighlightedForegroundKey = new ComponentResourceKey(typeof(AdvTreeNode), "HighlightedForegroundKey");

        /// <summary>
        /// Identifies the ErrorTemplate resource key.
        /// </summary>
        public static readonly ComponentResourceKey ErrorTemplateKey = new ComponentResourceKey(typeof(AdvTreeNode), "ErrorTemplateKey");

        /// <summary>
        /// Identifies the RowErrorTemplate resource key.
        /// </summary>
        public static readonly ComponentResourceKey RowErrorTemplateKey = new ComponentResourceKey(typeof(AdvTreeNode), "RowErrorTemplateKey");

        /// <summary>
        /// Identifies the VerticalRootLinePen resource key.
        /// </summary>
        public static readonly ComponentResourceKey VerticalRootLinePenKey = new ComponentResourceKey(typeof(AdvTreeNode), "VerticalRootLinePenKey");

        /// <summary>
        /// Identifies the HorizontalRootLinePen resource key.
        /// </summary>
        public static readonly ComponentResourceKey HorizontalRootLinePenKey = new ComponentResourceKey(typeof(AdvTreeNode), "HorizontalRootLinePenKey");

        /// <summary>
        /// Identifies the ContainedSelectionBoxBorderStyle resource key.
        /// </summary>
        public static readonly ComponentResourceKey ContainedSelectionBoxBorderStyleKey = new ComponentResourceKey(typeof(AdvTreeNode), "ContainedSelectionBoxBorderStyleKey");

        /// <summary>
        /// Identifies the ContainedHighlightBoxBorderStyle resource key.
        /// </summary>
        public static readonly ComponentResourceKey ContainedHighlightBoxBorderStyleKey = new ComponentResourceKey(typeof(AdvTreeNode), "ContainedHighlightBoxBorderStyleKey");

        /// <summary>
        /// Identifies the ContainedSelectionBoxBorderBrush resource key.
        /// </summary>
        public static readonly ComponentResourceKey ContainedSelectionBoxBorderBrushKey = new ComponentResourceKey(typeof(AdvTreeNode), "ContainedSelectionBoxBorderBrushKey");

        /// <summary>
        /// Identifies the ContainedSelectionBackground resource key.
        /// </summary>
        public static readonly ComponentResourceKey ContainedSelectionBoxBackgroundKey = new ComponentResourceKey(typeof(AdvTreeNode), "ContainedSelectionBoxBackgroundKey");

        /// <summary>
        /// Identifies the ContainedHighlightBoxBorderBrush resource key.
        /// </summary>
        public static readonly ComponentResourceKey ContainedHighlightBoxBorderBrushKey = new ComponentResourceKey(typeof(AdvTreeNode), "ContainedHighlightBoxBorderBrushKey");

        /// <summary>
        /// Identifies the ContainedHighlightBoxBackground resource key.
        /// </summary>
        public static readonly ComponentResourceKey ContainedHighlightBoxBackgroundKey = new ComponentResourceKey(typeof(AdvTreeNode), "ContainedHighlightBoxBackgroundKey");

        /// <summary>
        /// Identifies the FullSelectionBoxBorderStyle resource key.
        /// </summary>
        public static readonly ComponentResourceKey FullSelectionBoxBorderStyleKey = new ComponentResourceKey(typeof(AdvTreeNode), "FullSelectionBoxBorderStyleKey");

        /// <summary>
        /// Identifies the FullHighlightBoxBorderStyle resource key.
        /// </summary>
        public static readonly ComponentResourceKey FullHighlightBoxBorderStyleKey = new ComponentResourceKey(typeof(AdvTreeNode), "FullHighlightBoxBorderStyleKey");

        /// <summary>
        /// Identifies the FullSelectionBoxBorderBrush resource key.
        /// </summary>
        public static readonly ComponentResourceKey FullSelectionBoxBorderBrushKey = new ComponentResourceKey(typeof(AdvTreeNode), "FullSelectionBoxBorderBrushKey");

        /// <summary>
        /// Identifies the FullHighlightBoxBorderBrush resource key.
        /// </summary>
        public static readonly ComponentResourceKey FullHighlightBoxBorderBrushKey = new ComponentResourceKey(typeof(AdvTreeNode), "FullHighlightBoxBorderBrushKey");

        /// <summary>
        /// Identifies the FullSelectionBoxBackground resource key.
        /// </summary>
        public static readonly ComponentResourceKey FullSelectionBoxBackgroundKey = new ComponentResourceKey(typeof(AdvTreeNode), "FullSelectionBackgroundKey");

        /// <summary>
        /// Identifies the FullHighlightBoxBackground resource key.
        /// </summary>
        public static readonly ComponentResourceKey FullHighlightBoxBackgroundKey = new ComponentResourceKey(typeof(AdvTreeNode), "FullHighlightBoxBackgroundKey");

        /// <summary>
        /// Identifies the InactiveSelectionBoxBorderBrush resource key.
        /// </summary>
        public static readonly ComponentResourceKey InactiveSelectionBoxBorderBrushKey = new ComponentResourceKey(typeof(AdvTreeNode), "InactiveSelectionBoxBorderBrushKey");

        /// <summary>
        /// Identifies the InactiveSelectionBoxBackground resource key.
        /// </summary>
        public static readonly ComponentResourceKey InactiveSelectionBoxBackgroundKey = new ComponentResourceKey(typeof(AdvTreeNode), "InactiveSelectionBoxBackgroundKey");

        /// <summary>
        /// Identifies the PlusMinusExpanderToggleButtonStyle resource key.
        /// </summary>
        public static readonly ComponentResourceKey PlusMinusExpanderToggleButtonStyleKey = new ComponentResourceKey(typeof(AdvTreeNode), "PlusMinusExpanderToggleButtonStyleKey");

        /// <summary>
        /// Identifies the TriangleExpanderToggleButtonStyle resource key.
        /// </summary>
        public static readonly ComponentResourceKey TriangleExpanderToggleButtonStyleKey = new ComponentResourceKey(typeof(AdvTreeNode), "TriangleExpanderToggleButtonStyleKey");

        /// <summary>
        /// Identifies the PlusMinusExpanderToggleButtonBackground resource key.
        /// </summary>
        public static readonly ComponentResourceKey PlusMinusExpanderToggleButtonBackgroundKey = new ComponentResourceKey(typeof(AdvTreeNode), "PlusMinusExpanderToggleButtonBackgroundKey");

        /// <summary>
        /// Identifies the ItemsChanged routed event.
        /// </summary>
        public static readonly RoutedEvent ItemsChangedEvent = AdvTabularControl.ItemsChangedEvent.AddOwner(typeof(AdvTreeNode));

        /// <summary>
        /// Identifies the SortByColumnRequested routed event.
        /// </summary>
        public static readonly RoutedEvent SortByColumnRequestedEvent = AdvTabularControl.SortByColumnRequestedEvent.AddOwner(typeof(AdvTreeNode));

        /// <summary>
        /// Defines the Collapsed event.
        /// </summary>
        public static readonly RoutedEvent CollapsedEvent = EventManager.RegisterRoutedEvent("Collapsed", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvTreeNode));

        /// <summary>
        /// Defines the Expanded event.
        /// </summary>
        public static readonly RoutedEvent ExpandedEvent = EventManager.RegisterRoutedEvent("Expanded", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvTreeNode));

        /// <summary>
        /// Defines the Checked event.
        /// </summary>
        public static readonly RoutedEvent CheckedEvent = EventManager.RegisterRoutedEvent("Checked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvTreeNode));

        /// <summary>
        /// Defines the Unchecked event.
        /// </summary>
        public static readonly RoutedEvent UncheckedEvent = EventManager.RegisterRoutedEvent("Unchecked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvTreeNode));

        /// <summary>
        /// Identifies the EditBeginning routed event.
        /// </summary>
        public static readonly RoutedEvent EditBeginningEvent = AdvCellControl.EditBeginningEvent.AddOwner(typeof(AdvTreeNode));

        /// <summary>
        /// Identifies the EditCommitted routed event.
        /// </summary>
        public static readonly RoutedEvent EditCommittedEvent = AdvCellControl.EditCommittedEvent.AddOwner(typeof(AdvTreeNode));

        /// <summary>
        /// Identifies the DeletingSelectedItems routed event.
        /// </summary>
        public static readonly RoutedEvent DeletingSelectedItemsEvent = AdvTabularControl.DeletingSelectedItemsEvent.AddOwner(typeof(AdvTreeNode));

        /// <summary>
        /// Identifies the AlternationCount dependency property.
        /// </summary>
        public static readonly DependencyProperty AlternationCountProperty = AdvTabularControl.AlternationCountProperty.AddOwner(typeof(AdvTreeNode));

        /// <summary>
        /// Identifies the BeginEditTriggerMode dependency property.
        /// </summary>
        public static readonly DependencyProperty BeginEditTriggerModeProperty = AdvCellControl.BeginEditTriggerModeProperty.AddOwner(typeof(AdvTreeNode));

        /// <summary>
        /// Identifies the CanHaveItems dependency property.
        /// </summary>
        public static readonly DependencyProperty CanHaveItemsProperty =
            DependencyProperty.Register("CanHaveItems", typeof(bool), typeof(AdvTreeNode), new UIPropertyMetadata(true));

        /// <summary>
        /// Identifies the CanUserDeleteItem dependency property.
        /// </summary>
        public static readonly DependencyProperty CanUserDeleteItemProperty =
            AdvTabularControl.CanUserDeleteItemProperty.AddOwner(typeof(AdvTreeNode), new UIPropertyMetadata(false, (s, e) =>
            {
                // Turning the flag on adds an input binding that routes the Delete key to the
                // delete-selected command. Turning it off removes the binding with that command
                // and gesture. The property is also linked to the parent's value in
                // EnsureInheritedProperties, so a nested node follows its parent's setting unless
                // something else sets it.
                AdvTreeNode r = ((AdvTreeNode)s);
                if ((bool)e.NewValue)
                    r.InputBindings.Add(new InputBinding(AdvTabularControl.DeleteSelectedCommand, new KeyGesture(Key.Delete)));
                else
                    r.InputBindings.Remove(r.InputBindings.OfType<InputBinding>().FirstOrDefault(b => b.Command == AdvTabularControl.DeleteSelectedCommand && (b.Gesture as KeyGesture)?.Key == Key.Delete));

            }));

        /// <summary>
        /// Identifies the CanUserCollapse dependency property.
        /// </summary>
        public static readonly DependencyProperty CanUserCollapseProperty =
            DependencyProperty.Register("CanUserCollapse", typeof(bool), typeof(AdvTreeNode), new UIPropertyMetadata(true));

        /// <summary>
        /// Identifies the CellSelect dependency property.
        /// </summary>
        public static readonly DependencyProperty CellSelectProperty =
            AdvTree.CellSelectProperty.AddOwner(typeof(AdvTreeNode));

        /// <summary>
        /// Identifies the CheckBox dependency property.
        /// </summary>
        public static readonly DependencyProperty CheckBoxProperty =
            DependencyProperty.Register("CheckBox", typeof(AdvTreeNodeCheckBoxType), typeof(AdvTreeNode), new UIPropertyMetadata(AdvTreeNodeCheckBoxType.None, (s, e) =>
            {
                ((AdvTreeNode)s).SetupCheckBox((AdvTreeNodeCheckBoxType)e.NewValue);
            }));


        /// <summary>
        /// Identifies the ColumnDefinitions dependency property.
        /// </summary>
        public static readonly DependencyProperty ColumnDefinitionsProperty =
            DependencyProperty.Register("ColumnDefinitions", typeof(ColumnDefinitionCollection), typeof(AdvTreeNode),
            new PropertyMetadata((s, e) =>
            {
                ((AdvTreeNode)s).HandleColumnDefinitionsChanged((ColumnDefinitionCollection)e.OldValue, (ColumnDefinitionCollection)e.NewValue);
            }));

        /// <summary>
        /// Identifies the EditorLevelSettings dependency property.
        /// </summary>
        public static readonly DependencyProperty EditorSettingsProperty =
            DependencyProperty.Register("EditorSettings", typeof(EditorSettings), typeof(AdvTreeNode),
            new UIPropertyMetadata(DevComponents.WPF.Controls.EditorSettings.Default,
            (s, e) =>
            {
                ((AdvTreeNode)s).HandleEditorSettingsChanged((EditorSettings)e.NewValue);
            }));

        /// <summary>
        /// Identifies the EditorStyle dependency property.
        /// </summary>
        public static readonly DependencyProperty EditorStyleProperty =
            DependencyProperty.Register("EditorStyle", typeof(Style), typeof(AdvTreeNode), new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the EditTemplate dependency property.
        /// </summary>
        public static readonly DependencyProperty EditTemplateProperty =
            AdvCellControl.EditTemplateProperty.AddOwner(typeof(AdvTreeNode));

        /// <summary>
        /// Identifies the ExpanderButtonStyle dependency property.
        /// </summary>
        public static readonly DependencyProperty ExpanderButtonStyleProperty =
            DependencyProperty.Register("ExpanderButtonStyle", typeof(Style), typeof(AdvTreeNode), new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the ExpanderButtonType dependency property.
        /// </summary>
        public static readonly DependencyProperty ExpanderButtonTypeProperty =
            DependencyProperty.Register("ExpanderButtonType", typeof(AdvTreeNodeExpanderButtonType), typeof(AdvTreeNode), new UIPropertyMetadata(AdvTreeNodeExpanderButtonType.Triangle));

        /// <summary>
        /// Identifies the Filter dependency property.
        /// </summary>
        public static readonly DependencyProperty FilterProperty =
            AdvTabularControl.FilterProperty.AddOwner(typeof(AdvTreeNode), new UIPropertyMetadata(null, (s, e) =>
            {
                ((AdvTreeNode)s).Items.Filter = (System.Predicate<object>)e.NewValue;
            }));

        // The key is private, so only this class writes HasItems, through the private setter.
        // Every change moves the template into the HasItems or NoItems visual state.
        private static readonly DependencyPropertyKey HasItemsPropertyKey =
            DependencyProperty.RegisterReadOnly("HasItems", typeof(bool), typeof(AdvTreeNode),
            new FrameworkPropertyMetadata((s, e) =>
            {
                ((AdvTreeNode)s).GoToHasItemsState();
            }));

        /// <summary>
        /// Identifies the HasItems readonly dependency property.
        /// </summary>
        public static readonly DependencyProperty HasItemsProperty = HasItemsPropertyKey.DependencyProperty;

        /// <summary>
        /// Identifies the Header dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(object), typeof(AdvTreeNode), new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the HeaderTemplate dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderTemplateProperty =
            DependencyProperty.Register("HeaderTemplate", typeof(DataTemplate), typeof(AdvTreeNode), new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the HeaderStringFormat dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderStringFormatProperty =
            DependencyProperty.Register("HeaderStringFormat", typeof(string), typeof(AdvTreeNode), new UIPropertyMetadata(null));

        // Written in Connect and TemporaryConnect. It is 1 for a node directly under the tree and
        // the parent's level plus one below that, so a grandchild of a first-level node is level
        // 3. ExpandToLevel compares against this value.
        private static readonly DependencyPropertyKey _HierarchyLevelPropertyKey =
            DependencyProperty.RegisterReadOnly("HierarchyLevel", typeof(int), typeof(AdvTreeNode), new PropertyMetadata(0));

        /// <summary>
        /// Identifies the HierarchyLevel read-only dependency property.
        /// </summary>
        public static readonly DependencyProperty HierarchyLevelProperty = _HierarchyLevelPropertyKey.DependencyProperty;

        /// <summary>
        /// Identifies the ImageSource dependency property.
        /// </summary>
        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register("ImageSource", typeof(ImageSource), typeof(AdvTreeNode), new UIPropertyMetadata(null,
            (s, e) =>
            {
                ((AdvTreeNode)s).SetupImage((ImageSource)e.NewValue);
            }));

        /// <summary>
        /// Identifies the Indent dependency property.
        /// </summary>
        public static readonly DependencyProperty IndentProperty =
            DependencyProperty.Register("Indent", typeof(double), typeof(AdvTreeNode), new UIPropertyMetadata(double.NaN));

        /// <summary>
        /// Identifies the InheritsColumn dependency property.
        /// </summary>
        public static readonly DependencyProperty InheritsColumnsProperty =
            DependencyProperty.Register("InheritsColumns", typeof(AdvTreeNodeInheritsColumnsMode), typeof(AdvTreeNode), new PropertyMetadata(AdvTreeNodeInheritsColumnsMode.IfColumnDataPresent));

        /// <summary>
        /// Identifies the IsChecked dependency property.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register("IsChecked", typeof(bool?), typeof(AdvTreeNode),
            new UIPropertyMetadata(false, (s, e) =>
            {
                ((AdvTreeNode)s).HandleIsCheckedChanged((bool?)e.NewValue);
            }));

        /// <summary>
        /// Identifies the IsEditable dependency property.
        /// </summary>
        public static readonly DependencyProperty IsEditableProperty =
            AdvCellControl.IsEditableProperty.AddOwner(typeof(AdvTreeNode), new UIPropertyMetadata(false, (s, e) =>
            {
                ((AdvTreeNode)s).SetupEditor();
            }));

        /// <summary>
        /// Identifies the IsExpanded dependency property.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register("IsExpanded", typeof(bool), typeof(AdvTreeNode),
            new UIPropertyMetadata(false, (s, e) =>
            {
                ((AdvTreeNode)s).HandleIsExpandedChanged((bool)e.NewValue);
            }, (s, v) =>
            {
                // Coercion forces IsExpanded to false on a node that is connected, even only
                // temporarily, and has no child items, so a leaf never reports itself expanded.
                // While the node is disconnected the requested value passes through unchanged, and
                // Connect later collapses it if it still has no items.
                AdvTreeNode r = (AdvTreeNode)s;
                if ((r.IsConnected || r.IsConnectedTemporarily) && !r.HasItems)
                    return false;
                return v;
            }));



        /// <summary>
        /// Identifies the ItemsSource dependency property.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            AdvTabularControl.ItemsSourceProperty.AddOwner(typeof(AdvTreeNode),
            new UIPropertyMetadata(null, (s, e) =>
                {
                    ((AdvTreeNode)s).HandleItemsSourceChanged((IEnumerable)e.NewValue);
                }));

        /// <summary>
        /// Identifies the ItemContainerStyle dependency property.
        /// </summary>
        public static readonly DependencyProperty ItemContainerStyleProperty =
            AdvTabularControl.ItemContainerStyleProperty.AddOwner(typeof(AdvTreeNode));

        /// <summary>
        /// Identifies the ItemContainerStyleSelector dependency property.
        /// </summary>
        public static readonly DependencyProperty ItemContainerStyleSelectorProperty =
            AdvTabularControl.ItemContainerStyleSelectorProperty.AddOwner(typeof(AdvTreeNode));

        /// <summary>
        /// Identifies the ItemTemplate dependency property.
        /// </summary>
        public static readonly DependencyProperty ItemTemplateProperty =
            AdvTree.ItemTemplateProperty.AddOwner(typeof(AdvTreeNode));

        /// <summary>
        /// Identifies the ItemTemplateSelector dependency property.
        /// </summary>
        public static readonly DependencyProperty ItemTemplateSelectorProperty =
            AdvTree.ItemTemplateSelectorProperty.AddOwner(typeof(AdvTreeNode));

        /// <summary>
        /// Identifies the PreHeader dependency property.
        /// </summary>
        public static readonly DependencyProperty PreHeaderProperty =
            DependencyProperty.Register("PreHeader", typeof(object), typeof(AdvTreeNode), new FrameworkPropertyMetadata(null, (s, e) =>
            {
                ((AdvTreeNode)s).SetupPreHeader();
            }));

        /// <summary>
        /// Identifies the PreHeaderTemplate dependency property.
        /// </summary>
        public static readonly DependencyProperty PreHeaderTemplateProperty =
            DependencyProperty.Register("PreHeaderTemplate", typeof(DataTemplate), typeof(AdvTreeNode), new FrameworkPropertyMetadata(null, (s, e) =>
            {
                ((AdvTreeNode)s).SetupPreHeader();
            }));

        /// <summary>
        /// Identifies the SelectionBoxType dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectionBoxTypeProperty =
            AdvTree.SelectionBoxTypeProperty.AddOwner(typeof(AdvTreeNode), new FrameworkPropertyMetadata(AdvTreeSelectionBoxType.Contained, (s, e) =>
            {
                ((AdvTreeNode)s).GoToSelectionBoxState();
            }));


        /// <summary>
        /// Identifies the ShowRootLines dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowRootLinesProperty =
            AdvTree.ShowRootLinesProperty.AddOwner(typeof(AdvTreeNode), new FrameworkPropertyMetadata(
                    (s, e) =>
                    {
                        ((AdvTreeNode)s).SetupRootLineAdorner();
                    }));

        // This is the horizontal offset of the node inside the tree, computed near the end of
        // Connect. SetupSelectionBox and SetupBackgroundBorder use its negative as a left margin
        // to stretch those visuals back to the tree's left edge.
        private static readonly DependencyPropertyKey _TreeIndentPropertyKey =
            DependencyProperty.RegisterReadOnly("TreeIndent", typeof(double), typeof(AdvTreeNode), new PropertyMetadata(0.0));

        /// <summary>
        /// Identifies the TreeIndent read-only dependency property.
        /// </summary>
        public static readonly DependencyProperty TreeIndentProperty = _TreeIndentPropertyKey.DependencyProperty;

        // Points the default style key at this type, so the theme style registered for AdvTreeNode
        // is looked up instead of the base class style.
        static AdvTreeNode()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AdvTreeNode), new FrameworkPropertyMetadata(typeof(AdvTreeNode)));
        }

        #endregion

        #region Instance Fields

        // Template Instances
        private FrameworkElement _Highlights;
        // Holds the template part named CheckBox or, when the template has none, a check box
        // created inside OptionalElementPanel. Keyboard navigation also uses it as a stop before
        // the first cell when cells are selectable.
        private CheckBox _CheckBoxInstance;
        // Holds the Image template part, or an image created on demand. When ImageSource becomes
        // null it is hidden, not removed.
        private Image _ImageInstance;
        // SetupPreHeader creates this at most once and appends it to OptionalElementPanel. Nothing
        // removes it afterwards.
        private ContentPresenter _PreHeaderPresenter;
        // Header editor taken from the Editor template part. It stays null until IsEditable is
        // true, the node has no cells and the template holds an Editor part, and while it is null
        // header editing cannot begin.
        private EditingContentControl _Editor;
        // Created lazily by the ItemContainerManager property, and only once the node belongs to a
        // tree.
        private ItemContainerManager _ItemContainerManager;
        // Created on first access through Items, which also subscribes HandleItemsChanged.
        private ItemsCollection _Items = null;
        // Column set whose cells this node's child rows use. While a set is assigned, this node's
        // Items collection is registered in the set's ColumnedItems.
        private ColumnDefinitionCollection _EffectiveColumnDefinitions = null;
        private DispatcherOperation _ColumnedItemsAddOperation;
        // The tree or ancestor node whose ColumnDefinitions supply this node's cells. The
        // ColumnsOwner setter keeps a ColumnDefinitionsChanged subscription on whichever owner is
        // current.
        private IItemsHost _ColumnsOwner;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AdvTreeNode"/> class.
        /// </summary>
        public AdvTreeNode()
        {
            // Root lines require the node to be loaded, so the adorner is created on Loaded and
            // removed on Unloaded by the same check in SetupRootLineAdorner.
            this.Loaded += (a, b) => { SetupRootLineAdorner(); };
            this.Unloaded += (a, b) => { SetupRootLineAdorner(); };
        }

        #endregion

        #region Internal Properties

        /// <summary>
        /// Gets the toggle button used to expand or collapse this node.
        /// </summary>
        protected internal ToggleButton Expander { get; private set; }

        #endregion

        #region Public Properties



        /// <summary>
        /// Gets whether the node hosts virtualized cells.
        /// </summary>
        public bool IsVirtualizing
        {
            get
            {
                // With no tree the node reports itself as virtualizing, which also makes
                // Disconnect skip the recursive disconnect of its realized children.
                return (ParentTree == null || ParentTree.IsVirtualizing);
            }
        }


        /// <summary>
        /// Gets the item container provider.
        /// </summary>
        public ItemContainerManager ItemContainerManager
        {
            get
            {
                // The manager is created on the first access after the node has a tree and is
                // reused from then on. Before that the property returns null.
                if (_ItemContainerManager == null && ParentTree != null)
                    _ItemContainerManager = new AdvTreeNodeItemContainerManager(this);
                return _ItemContainerManager;
            }
        }

        /// <summary>
        /// Determines if specified item is a container for item directly.
        /// Subclasses can override method to filter specific item types as items on their own.
        /// </summary>
        /// <param name="item">Item to check.</param>
        /// <returns>true if item always needs to be wrapped inside a container.</returns>
        protected virtual bool IsItemItsOwnContainerOverride(object item)
        {
            // Only tree nodes serve as their own containers. Any other item, including other UI
            // elements, is wrapped in a new node by GetContainerForItemOverride.
            return item is AdvTreeNode;
        }

        /// <summary>
        /// Gets container for the item when item is not a container based on IsItemItsOwnContainer returning false.
        /// </summary>
        /// <returns>DependencyObject representing container of this item.</returns>
        protected virtual DependencyObject GetContainerForItemOverride()
        {
            // Override this together with IsItemItsOwnContainerOverride when a subclass needs a
            // different container type. The result is later cast to AdvTreeNode in
            // PrepareContainerForItemOverride, so it must derive from this class.
            return new AdvTreeNode();
        }

        /// <summary>
        /// Prepares the specified element to display the specified item.
        /// </summary>
        /// <param name="container">Element used to display the specified item.</param>
        /// <param name="item">Specified item to display.</param>
        /// <remarks>
        /// Called when container is generated for item - after GetContainerForItemInternal is
        /// called and before it is added to visual/logical tree. This gives user opportunity to 
        /// initialize container from item data.
        /// </remarks>
        protected virtual void PrepareContainerForItemOverride(DependencyObject container, object item)
        {
            ((AdvTreeNode)container).Connect(ParentTree, this, item);
        }

        /// <summary>
        /// Undoes the effects of the PrepareContainerForItemOverride method.
        /// </summary>
        /// <param name="container">The container element that was used to display the specified item.</param>
        /// <param name="item">The specified item.</param>
        protected virtual void ClearContainerForItemOverride(DependencyObject container, object item)
        {
            ((AdvTreeNode)container).Disconnect(false);
        }

        // A node added straight into Items was made a logical child of this node by
        // HandleItemsChanged. When such an item is its own container, it is detached from this
        // node's logical children here, but only if its logical parent really is this node.
        bool IItemsHost.IsItemItsOwnContainer(object item)
        {
            if (IsItemItsOwnContainerOverride(item))
            {
                DependencyObject d = item as DependencyObject;
                if (d != null)
                {
                    DependencyObject parent = LogicalTreeHelper.GetParent(d);
                    if (parent == this)
                        RemoveLogicalChild(d);
                }
                return true;
            }
            return false;
        }

        // Any element item is first removed from this node's logical children. A node item is then
        // reused as the container, while other elements and plain data items get a fresh node from
        // GetContainerForItemOverride.
        FrameworkElement IItemsHost.GetContainerForItem(object item)
        {
            FrameworkElement l = item as FrameworkElement;
            if (l != null)
            {
                // Make sure we remove the item from any logical parent it might have...
                RemoveLogicalChild(item);
                AdvTreeNode container = item as AdvTreeNode;
                if (container != null)
                    return container;
            }
            return (FrameworkElement)GetContainerForItemOverride();
        }
        void IItemsHost.PrepareContainer(FrameworkElement container, object item)
        {
            PrepareContainerForItemOverride(container, item);
        }
        void IItemsHost.ClearContainer(FrameworkElement container)
        {
            ClearContainerForItemOverride(container, Item);
        }

        /// <summary>
        /// Gets the ScrollViewer object or null when it is not present.
        /// </summary>
        public ScrollViewer ScrollViewer { get { return null; } }

        /// <summary>
        /// Gets whether table has keyboard focus.
        /// </summary>
        public bool IsSelectionFocusAware
        {
            get
            {
                return ParentTable.IsSelectionFocusAware;
            }
        }


        /// <summary>
        /// Gets whether the column header of the selected cell is highlighted.
        /// </summary>
        public bool HighlightSelectedCellColumnHeader
        {
            get
            {
                return ParentTable.HighlightSelectedCellColumnHeader;
            }
        }
        /// <summary>
        /// Gets whether the row header that is separator for pinned columns should display the separator.
        /// </summary>
        public bool ShowPinnedColumnOrRowSeparator { get { return false; } }

        /// <summary>
        ///  Gets whether the table can be grouped by column values.
        /// </summary>
        public bool CanGroup { get { return false; } }

        /// <summary>
        /// Gets the items collection.
        /// </summary>
        public ItemsCollection Items
        {
            get
            {
                // Lazy creation means a node that never touches Items carries no collection and no
                // handler. CreateItemsCollection subscribes HandleItemsChanged when the collection
                // is created.
                return _Items ?? (_Items = CreateItemsCollection());
            }
        }

        /// <summary>
        /// Gets the tree the node is part of or null.
        /// </summary>
        public AdvTree ParentTree
        {
            get
            {
                return ParentTable as AdvTree;
            }
        }

        /// <summary>
        /// Gets the columns presenter.
        /// </summary>
        public ColumnsPresenter ColumnsPresenter { get; private set; }

        /// <summary>
        /// Gets the columns presenter that should be used to position the cells.
        /// </summary>
        public override ColumnsPresenter CellsColumnsPresenter
        {
            get
            {
                // Cells line up with the columns presenter of whichever owner supplied the column
                // set: the tree's presenter, or an ancestor node's own presenter. With no owner
                // there are no shared columns, and null is returned.
                if (ColumnsOwner == null)
                    return null;
                AdvTree tree = ColumnsOwner as AdvTree;
                if (tree == null)
                    return ((AdvTreeNode)ColumnsOwner).ColumnsPresenter;
                return tree.ColumnsPresenter;
            }
        }

        /// <summary>
        /// Gets the reference to the parent node.
        /// </summary>
        public AdvTreeNode ParentNode { get; internal set; }

        /// <summary>
        /// Gets the reference to the previous node in the hierarchy. The previous node is a node that is at the same level with the same 
        /// parent node.
        /// </summary>
        public AdvTreeNode PreviousSibling
        {
            get
            {
                // Siblings come from the container manager of the parent node, or of the tree for
                // first-level nodes. The index is this node's position in that manager, so the
                // first child, at index 0, gets -1 and has no previous sibling.
                ItemContainerManager q = ParentNode != null ? ParentNode.ItemContainerManager : ParentTree.ItemContainerManager;

                int index = q.IndexFromContainer(this) - 1;
                if (index < 0)
                    return null;

                return (AdvTreeNode)q.ContainerFromIndex(index, true);
            }
        }

        /// <summary>
        /// Gets the reference to the next node in the hierarchy. The next node is a node that is at the same level with the same 
        /// parent node.
        /// </summary>
        public AdvTreeNode NextSibling
        {
            get
            {
                ItemContainerManager q = ParentNode != null ? ParentNode.ItemContainerManager : ParentTree.ItemContainerManager;

                int index = q.IndexFromContainer(this) + 1;
                // For a parent with 3 items, the node at index 2 computes index 3, which equals
                // ItemCount, so null is returned.
                if (index >= q.ItemCount)
                    return null;

                return (AdvTreeNode)q.ContainerFromIndex(index, true);
            }
        }

        /// <summary>
        /// Gets the reference to the previous visible node. Applies to first level nodes only.
        /// </summary>
        public AdvTreeNode PreviousNode
        {
            get
            {
                // The position comes from the tree's own ordering, not from the parent's manager.
                // A step below 0 gives null.
                int index = ParentTree.IndexOf(this);
                index--;
                if (index < 0) return null;
                return ParentTree.GetNodeAt(index, true);
            }
        }

        /// <summary>
        /// Gets the reference to the next visible node. Applies to first level nodes only.
        /// </summary>
        public AdvTreeNode NextNode
        {
            get
            {
                int index = ParentTree.IndexOf(this);
                index++;
                // LogicalExtent bounds the forward step, so the last node in the tree's ordering
                // returns null.
                if (index >= ParentTree.LogicalExtent) return null;
                return ParentTree.GetNodeAt(index, true);
            }
        }

        /// <summary>
        /// Gets the element that represents the view of the node item.
        /// </summary>
        [Browsable(false)]
        public Panel ItemsHost { get; private set; }

        /// <summary>
        /// Gets the reference to the object rendering node relationship lines.
        /// </summary>
        protected internal IRootLineAdorner RootLineAdorner { get; protected set; }

        internal override IItemsHost ItemOwner
        {
            get
            {
                // Rows are owned by the parent node when nested, and by the tree at the first
                // level.
                IItemsHost i = ParentNode;
                if (i == null)
                    i = ParentTree;
                return i;
            }
        }

        /// <summary>
        /// Gets the collection that holds defined column for the node.
        /// </summary>
        internal ColumnDefinitionCollection EffectiveColumnDefinitions
        {
            get
            {
                return _EffectiveColumnDefinitions;
            }
            private set
            {
                // Assigning the same collection again is ignored, so the Items registration is
                // never added twice by this setter.
                if (value == _EffectiveColumnDefinitions) return;

                if (_EffectiveColumnDefinitions != null)
                {
                    // When the node leaves the old column set, its Items are removed from that
                    // set's ColumnedItems straight away.
                    if (_ColumnedItemsAddOperation != null) _ColumnedItemsAddOperation.Abort();
                    _EffectiveColumnDefinitions.ColumnedItems.Remove(this.Items);
                }

                _EffectiveColumnDefinitions = value;
                if (_EffectiveColumnDefinitions != null)
                {
                    // Joining the new set is not done inline. The Items collection is added to
                    // ColumnedItems through the dispatcher at Render priority.
                    _ColumnedItemsAddOperation = this.Dispatcher.BeginInvoke(new Action<ItemsCollection>(_EffectiveColumnDefinitions.ColumnedItems.Add),
                        DispatcherPriority.Render,
                        this.Items);
                }
            }
        }


        #endregion

        #region Events

        /// <summary>
        /// Raised when items of the items collection for this node change.
        /// </summary>
        public event ItemsChangedRoutedEventHandler ItemsChanged
        {
            add { this.AddHandler(ItemsChangedEvent, value); }
            remove { this.RemoveHandler(ItemsChangedEvent, value); }
        }

        /// <summary>
        /// Raised when items in the table needs to be sorted based on request from column header.
        /// </summary>
        public event SortByColumnRequestedEventHandler SortByColumnRequested
        {
            add { this.AddHandler(SortByColumnRequestedEvent, value); }
            remove { this.RemoveHandler(SortByColumnRequestedEvent, value); }
        }

        /// <summary>
        /// Occurs when node has been collapsed.
        /// </summary>
        public event RoutedEventHandler Collapsed
        {
            add { this.AddHandler(CollapsedEvent, value); }
            remove { this.RemoveHandler(CollapsedEvent, value); }
        }

        /// <summary>
        /// Occurs when node has been expanded.
        /// </summary>
        public event RoutedEventHandler Expanded
        {
            add { this.AddHandler(ExpandedEvent, value); }
            remove { this.RemoveHandler(ExpandedEvent, value); }
        }

        /// <summary>
        /// Occurs when node is checked.
        /// </summary>
        public event RoutedEventHandler Checked
        {
            add { this.AddHandler(CheckedEvent, value); }
            remove { this.RemoveHandler(CheckedEvent, value); }
        }

        /// <summary>
        /// Occurs when node is unchecked.
        /// </summary>
        public event RoutedEventHandler Unchecked
        {
            add { this.AddHandler(UncheckedEvent, value); }
            remove { this.RemoveHandler(UncheckedEvent, value); }
        }

        /// <summary>
        /// Occurs after attempt to edit of the node has occurred but before editor is displayed.
        /// Editing can be canceled by setting Handled property on event argument to true in
        /// which case node will not enter the edit mode.
        /// </summary>
        public event RoutedEventHandler EditBeginning
        {
            add { this.AddHandler(EditBeginningEvent, value); }
            remove { this.RemoveHandler(EditBeginningEvent, value); }
        }

        /// <summary>
        /// Occurs after edit has committed.
        /// </summary>
        public event RoutedEventHandler EditCommitted
        {
            add { this.AddHandler(EditCommittedEvent, value); }
            remove { this.RemoveHandler(EditCommittedEvent, value); }
        }

        /// <summary>
        /// Occurs when deleting selected items. Call Handle on the event argument to cancel deleting of the selected items.
        /// </summary>
        public event RoutedEventHandler DeletingSelectedItems
        {
            add { this.AddHandler(DeletingSelectedItemsEvent, value); }
            remove { this.RemoveHandler(DeletingSelectedItemsEvent, value); }
        }

        /// <summary>
        /// Occurs when the ColumnDefinitions property has changed.
        /// </summary>
        public event DependencyPropertyChangedEventHandler ColumnDefinitionsChanged;

        #endregion

        #region Dependency Properties

        /// <summary>
        /// Gets or sets the alternation count for the child nodes.
        /// </summary>
        public int AlternationCount
        {
            get { return (int)GetValue(AlternationCountProperty); }
            set { SetValue(AlternationCountProperty, value); }
        }

        /// <summary>
        /// Gets or sets the trigger that begins editing of the node.
        /// </summary>
        public BeginEditTriggerMode BeginEditTriggerMode
        {
            get { return (BeginEditTriggerMode)GetValue(BeginEditTriggerModeProperty); }
            set { SetValue(BeginEditTriggerModeProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the node can have child items.
        /// </summary>
        public bool CanHaveItems
        {
            get { return (bool)GetValue(CanHaveItemsProperty); }
            // SetCurrentValue changes the value but leaves any binding or style-provided value on
            // the property in place. Setters that use SetValue replace such a binding with a local
            // value.
            set { SetCurrentValue(CanHaveItemsProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the user can delete child items.
        /// </summary>
        public bool CanUserDeleteItem
        {
            get { return (bool)GetValue(CanUserDeleteItemProperty); }
            set { SetCurrentValue(CanUserDeleteItemProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the user can collapse and expand the node.
        /// </summary>
        public bool CanUserCollapse
        {
            get { return (bool)GetValue(CanUserCollapseProperty); }
            set { SetValue(CanUserCollapseProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether individual cells can be selected.
        /// </summary>
        public bool CellSelect
        {
            get { return (bool)GetValue(CellSelectProperty); }
            set { SetValue(CellSelectProperty, value); }
        }

        /// <summary>
        /// Gets or sets the type of check box displayed by the node.
        /// </summary>
        public AdvTreeNodeCheckBoxType CheckBox
        {
            get { return (AdvTreeNodeCheckBoxType)GetValue(CheckBoxProperty); }
            set { SetValue(CheckBoxProperty, value); }
        }

        /// <summary>
        /// Gets or sets the column definitions for the child nodes.
        /// </summary>
        public ColumnDefinitionCollection ColumnDefinitions
        {
            get { return (ColumnDefinitionCollection)GetValue(ColumnDefinitionsProperty); }
            set { SetValue(ColumnDefinitionsProperty, value); }
        }

        /// <summary>
        /// Gets or sets the editor settings for the node.
        /// </summary>
        public EditorSettings EditorSettings
        {
            get { return (EditorSettings)GetValue(EditorSettingsProperty); }
            set { SetCurrentValue(EditorSettingsProperty, value); }
        }

        /// <summary>
        /// Gets or sets the style of the editor.
        /// </summary>
        public Style EditorStyle
        {
            get { return (Style)GetValue(EditorStyleProperty); }
            set { SetCurrentValue(EditorStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the template used while editing.
        /// </summary>
        public ControlTemplate EditTemplate
        {
            get { return (ControlTemplate)GetValue(EditTemplateProperty); }
            set { SetValue(EditTemplateProperty, value); }
        }

        /// <summary>
        /// Gets or sets the style of the expander button.
        /// </summary>
        public Style ExpanderButtonStyle
        {
            get { return (Style)GetValue(ExpanderButtonStyleProperty); }
            set { SetValue(ExpanderButtonStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the type of the expander button.
        /// </summary>
        public AdvTreeNodeExpanderButtonType ExpanderButtonType
        {
            get { return (AdvTreeNodeExpanderButtonType)GetValue(ExpanderButtonTypeProperty); }
            set { SetValue(ExpanderButtonTypeProperty, value); }
        }

        /// <summary>
        /// Gets or sets the filter applied to the child items.
        /// </summary>
        public System.Predicate<object> Filter
        {
            get { return (System.Predicate<object>)GetValue(FilterProperty); }
            set { SetCurrentValue(FilterProperty, value); }
        }

        /// <summary>
        /// Gets whether the node has child items.
        /// </summary>
        public bool HasItems
        {
            get { return (bool)GetValue(HasItemsProperty); }
            // Only this class changes HasItems, copying the items collection's own HasItems in
            // Connect, HandleItemsSourceChanged and HandleItemsChanged.
            private set { SetValue(HasItemsPropertyKey, value); }
        }

        /// <summary>
        /// Gets or sets the header of the node.
        /// </summary>
        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetCurrentValue(HeaderProperty, value); }
        }

        /// <summary>
        /// Gets or sets the template of the header.
        /// </summary>
        public DataTemplate HeaderTemplate
        {
            get { return (DataTemplate)GetValue(HeaderTemplateProperty); }
            set { SetCurrentValue(HeaderTemplateProperty, value); }
        }

        /// <summary>
        /// Gets or sets the format string of the header.
        /// </summary>
        public string HeaderStringFormat
        {
            get { return (string)GetValue(HeaderStringFormatProperty); }
            set { SetCurrentValue(HeaderStringFormatProperty, value); }
        }

        /// <summary>
        /// Gets the level of the node in the hierarchy.
        /// </summary>
        public int HierarchyLevel
        {
            get { return (int)GetValue(HierarchyLevelProperty); }
            internal set { SetValue(_HierarchyLevelPropertyKey, value); }
        }

        /// <summary>
        /// Gets or sets the image displayed by the node.
        /// </summary>
        public ImageSource ImageSource
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        /// <summary>
        /// Gets or sets the indent of the child nodes.
        /// </summary>
        public double Indent
        {
            // Indent is NaN by default. Connect replaces an unset value with the expander width
            // through SetAutoIndent, and child nodes add this value to this node's TreeIndent to
            // get their own offset.
            get { return (double)GetValue(IndentProperty); }
            set { SetValue(IndentProperty, value); }
        }

        /// <summary>
        /// Gets or sets how the node inherits the columns of its parents.
        /// </summary>
        public AdvTreeNodeInheritsColumnsMode InheritsColumns
        {
            get { return (AdvTreeNodeInheritsColumnsMode)GetValue(InheritsColumnsProperty); }
            set { SetValue(InheritsColumnsProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the node is checked.
        /// </summary>
        public bool? IsChecked
        {
            get { return (bool?)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the node can be edited.
        /// </summary>
        public bool IsEditable
        {
            get { return (bool)GetValue(IsEditableProperty); }
            set { SetValue(IsEditableProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the node is expanded.
        /// </summary>
        public bool IsExpanded
        {
            get { return (bool)GetValue(IsExpandedProperty); }
            set { SetValue(IsExpandedProperty, value); }
        }

        /// <summary>
        /// Gets or sets the source of the child items.
        /// </summary>
        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetCurrentValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// Gets or sets the style of the child node containers.
        /// </summary>
        public Style ItemContainerStyle
        {
            get { return (Style)GetValue(ItemContainerStyleProperty); }
            set { SetCurrentValue(ItemContainerStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the style selector of the child node containers.
        /// </summary>
        public StyleSelector ItemContainerStyleSelector
        {
            get { return (StyleSelector)GetValue(ItemContainerStyleSelectorProperty); }
            set { SetCurrentValue(ItemContainerStyleSelectorProperty, value); }
        }

        /// <summary>
        /// Gets or sets the template of the child items.
        /// </summary>
        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetCurrentValue(ItemTemplateProperty, value); }
        }

        /// <summary>
        /// Gets or sets the template selector of the child items.
        /// </summary>
        public DataTemplateSelector ItemTemplateSelector
        {
            get { return (DataTemplateSelector)GetValue(ItemTemplateSelectorProperty); }
            set { SetCurrentValue(ItemTemplateSelectorProperty, value); }
        }

        /// <summary>
        /// Gets or sets the content displayed before the header.
        /// </summary>
        public object PreHeader
        {
            get { return GetValue(PreHeaderProperty); }
            set { SetValue(PreHeaderProperty, value); }
        }

        /// <summary>
        /// Gets or sets the template of the content displayed before the header.
        /// </summary>
        public DataTemplate PreHeaderTemplate
        {
            get { return (DataTemplate)GetValue(PreHeaderTemplateProperty); }
            set { SetValue(PreHeaderTemplateProperty, value); }
        }

        /// <summary>
        /// Gets or sets the type of the selection box.
        /// </summary>
        public AdvTreeSelectionBoxType SelectionBoxType
        {
            get { return (AdvTreeSelectionBoxType)GetValue(SelectionBoxTypeProperty); }
            set { SetCurrentValue(SelectionBoxTypeProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether lines connecting the nodes are displayed.
        /// </summary>
        public bool ShowRootLines
        {
            get { return (bool)GetValue(ShowRootLinesProperty); }
            set { SetValue(ShowRootLinesProperty, value); }
        }

        /// <summary>
        /// Gets the indent of the node within the tree.
        /// </summary>
        public double TreeIndent
        {
            get { return (double)GetValue(TreeIndentProperty); }
            private set { SetValue(_TreeIndentPropertyKey, value); }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Connects node to parent tree and to its parent node for processing.
        /// </summary>
        /// <param name="parentTable">Reference to parent tree node is part of.</param>
        /// <param name="item">The item being connected to tree.</param>
        protected internal override void Connect(AdvTabularControl parentTable, object item)
        {
            // Entry point used by the base class. It treats the node as first-level, with no
            // parent node, and parentTable must be an AdvTree or the cast throws.
            Connect((AdvTree)parentTable, null, item);
        }

        /// <summary>
        /// Disconnects node from parent tree and removes all internal referencees for garbage collection.
        /// </summary>
        protected internal override void Disconnect(bool isConnecting)
        {
            // A node that is neither fully nor temporarily connected has nothing to undo, so a
            // repeated call returns at once.
            if (!this.IsConnected && !IsConnectedTemporarily) return;

            IsConnected = false;
            // A temporary connection made the node a logical child of its parent node or of the
            // tree, and that link is removed here.
            if (IsConnectedTemporarily)
            {
                if (ParentNode != null)
                    ParentNode.RemoveLogicalChild(this);
                else if (ParentTree != null)
                    ParentTree.RemoveLogicalChildInternal(this);
                IsConnectedTemporarily = false;
            }

            OnDisconnecting();

            // When the node is not virtualizing, its realized child nodes are disconnected
            // recursively before its own state is cleared. When it is virtualizing, this step is
            // skipped.
            if (!IsVirtualizing && HasItems)
            {
                foreach (AdvTreeNode node in this.GetChildNodes(false, false))
                {
                    node.Disconnect(false);
                }
            }
            // Setting null also removes this node's Items from the column set's ColumnedItems.
            EffectiveColumnDefinitions = null;
            // Only an external source collection is detached, and the container manager is cleared
            // with it. Items added straight into Items stay in the internal collection.
            if (!Items.UsingInternalCollection)
            {
                Items.ClearSourceCollection();
                ItemContainerManager.Clear(true, true);
            }
            // Values set during Connect are cleared, so a node that is connected again for another
            // item does not keep the previous item's check, expansion, template or child source.
            this.ClearValue(IsCheckedProperty);
            this.ClearValue(IsExpandedProperty);
            this.ClearValue(HasItemsPropertyKey);
            this.ClearValue(TemplateProperty);
            this.ClearValue(ItemsSourceProperty);
            // Clearing ColumnsOwner also unsubscribes from the old owner's
            // ColumnDefinitionsChanged event.
            ColumnsOwner = null;
            // IsConnected is already false at this point, so SetupRootLineAdorner detaches any
            // existing adorner.
            SetupRootLineAdorner();

            // This must be executed last...
            base.Disconnect(isConnecting);
        }

        // Decides whether an implicit DataTemplate lookup is worth doing. If the old item is a
        // string and the new one a Person, the type changed and the new type is neither primitive
        // nor string, so the result is true. For Person followed by Person it is false, and for
        // any new int or string it is false. A null old item counts as a type change.
        private static bool ShouldCheckForInpliedDataTemplate(Object oldItem, Object newItem)
        {
            // check if we should do the work;
            Type newItemType = newItem.GetType();

            bool isNewItemTypeDifferent = (oldItem == null) || (oldItem.GetType() != newItemType);
            if (isNewItemTypeDifferent)
            {
                // don't look for implied data template for primitive data and strings
                isNewItemTypeDifferent = !newItemType.IsPrimitive && newItemType != typeof(String);
            }
            return isNewItemTypeDifferent;
        }

        /// <summary>
        /// Connects node to parent tree and to its parent node for processing.
        /// </summary>
        /// <param name="parentTree">Reference to parent tree instance.</param>
        /// <param name="parentNode">Reference to parent node instance.</param>
        /// <param name="item">The item being connected to tree.</param>
        protected internal virtual void Connect(AdvTree parentTree, AdvTreeNode parentNode, object item)
        {
            // The current item is captured before any reset, so the implicit-template check can
            // compare the previous item's type with the new one.
            object currentItem = Item;
            // A node reused for a new item is disconnected first. Passing true tells Disconnect
            // that a connect follows.
            if (IsConnected)
                Disconnect(true);
            IsConnecting = true;
            bool treeChanged = false;
            // A change of parent node means the inherited properties must be rebuilt, even when
            // the tree stays the same.
            bool parentChanged = (parentNode != ParentNode);
            ParentNode = parentNode;
            // ParentTable is only assigned when it is empty, so treeChanged is true on the first
            // connect. Column definitions set before then were skipped by
            // HandleColumnDefinitionsChanged, which needs a tree, so they are processed now.
            if (ParentTable == null)
            {
                treeChanged = true;
                ParentTable = parentTree;

                if (ColumnDefinitions != null)
                    HandleColumnDefinitionsChanged(null, ColumnDefinitions);
            }

            IItemsControl parentItemControl = parentNode;
            if (parentNode == null)
                parentItemControl = parentTree;

            IItemsControl itemsControl = parentItemControl;

            // Level 1 for first-level nodes, otherwise the parent's level plus one.
            HierarchyLevel = parentNode == null ? 1 : parentNode.HierarchyLevel + 1;
            bool shouldSetInheritableProperties = (treeChanged || parentChanged);
            // On a parent change within the same tree, previously inherited values are cleared
            // here and set again later by EnsureInheritedProperties. On a new tree nothing has
            // been inherited yet, so there is nothing to clear.
            if (shouldSetInheritableProperties && !treeChanged)
                ClearInheritedProperties();

            // A style returned by the parent's ItemContainerStyleSelector wins over
            // ItemContainerStyle, but only when the selector returns non-null.
            Style newStyle = itemsControl.ItemContainerStyle;
            StyleSelector styleSelector = itemsControl.ItemContainerStyleSelector;
            if (styleSelector != null)
            {
                Style style = styleSelector.SelectStyle(item, this);
                if (style != null)
                    newStyle = style;
            }

            // The local style is cleared first, and the container style is applied only if the
            // property then reports no value from another source. Applying a new style also forces
            // the inherited properties to be cleared now and set again later.
            if (newStyle != this.Style)
            {
                ControlTemplate oldTemplate = this.Template;
                this.ClearValue(StyleProperty);
                if (StyleProperty.IsUnsetValue(this, true))
                {
                    if (!treeChanged && !shouldSetInheritableProperties)
                    {
                        shouldSetInheritableProperties = true;
                        ClearInheritedProperties();
                    }
                    this.SetValue(StyleProperty, newStyle);
                }

                // If the new style brings a different template, the template is applied straight
                // away, because the rest of Connect reads template parts.
                if (oldTemplate != this.Template)
                    ApplyTemplate();
            }

            // Make sure any row interface changes are applied...
            if (!_IsTemplateApplied)
                ApplyTemplate();

            // Order for the item template: the parent's selector result first, then the parent's
            // ItemTemplate. If both give null, an implicit DataTemplate resource keyed by the
            // item's type is looked up.
            DataTemplate currentItemTemplate = itemsControl.ItemTemplate;
            DataTemplateSelector templateSelector = itemsControl.ItemTemplateSelector;
            if (templateSelector != null)
            {
                currentItemTemplate = templateSelector.SelectTemplate(item, this);
            }
            if (currentItemTemplate == null)
            {
                // check if the item itself is a DataTemplate;
                if (ShouldCheckForInpliedDataTemplate(currentItem, item))
                {
                    currentItemTemplate = TryFindResource(new DataTemplateKey(item.GetType())) as DataTemplate;
                    if (currentItemTemplate != null)
                        this.ClearValue(ItemTemplateProperty);
                }
                else
                {
                    // An item of the previous item's type takes the template found for that item,
                    // which was kept as HeaderTemplate.
                    currentItemTemplate = HeaderTemplate;
                }
            }
            else if (currentItemTemplate != ItemTemplate)
            {
                this.ClearValue(ItemTemplateProperty);
                if (ItemTemplateProperty.IsUnsetValue(this, true))
                    ItemTemplate = currentItemTemplate;
            }

            if (shouldSetInheritableProperties)
                EnsureInheritedProperties(parentTree, parentNode);

            // The base connect runs only after style and templates are settled.
            base.Connect(parentTree, item);

            // The flags are set back, so the node counts as connecting rather than connected for
            // the rest of this method. IsConnected becomes true only at the very end, after
            // OnConnecting.
            IsConnected = false;
            IsConnecting = true;

            // A hierarchical template supplies the child ItemsSource binding and the child
            // templates, so it is applied before the children are set up.
            HierarchicalDataTemplate hdt = currentItemTemplate as HierarchicalDataTemplate;
            if (hdt != null)
                ApplyHierarchicalDataTemplate(hdt);

            // Setup children...
            if (ItemsSource != null)
            {
                // Children come from ItemsSource when it is set. Otherwise they come from an item
                // that implements IEnumerableProvider. Failing both, an existing child list is
                // cleared when reconnecting within the same tree.
                Items.SetSourceCollection(ItemsSource);
            }
            else
            {
                IEnumerableProvider ep = Item as IEnumerableProvider;
                if (ep != null)
                    Items.SetEnumerationProvider(ep);
                else if (HasItems && !treeChanged)
                    Items.Clear();
            }

            // The columns presenter and the cells are set up only after the template and item are
            // in place.
            EnsureColumnsPresenter();
            ConnectCells();
            // A node with its own cell definitions publishes them as the effective set of its
            // parent node, or of the tree. That registers the parent's Items collection as rows
            // using those columns.
            if (CellDefinitions != null)
            {
                if (ParentNode != null)
                    ParentNode.EffectiveColumnDefinitions = CellDefinitions;
                else
                    ParentTree.EffectiveColumnDefinitions = CellDefinitions;
            }

            // A node that is its own item has no separate data to show. For any other item, and
            // only when there are no cells, the item becomes the Header unless another source
            // already supplies one.
            if (item != this)
            {
                if (!HasCells)
                {
                    if (!treeChanged)
                        this.ClearValue(HeaderProperty);
                    if (HeaderProperty.IsUnsetValue(this, true))
                        Header = item;
                }
            }
            if (HeaderTemplate != currentItemTemplate)
            {
                if (!treeChanged)
                    this.ClearValue(HeaderTemplateProperty);
                if (HeaderTemplateProperty.IsUnsetValue(this, true))
                    HeaderTemplate = currentItemTemplate;
            }

            // HasItems is refreshed from the collection, and a node left with no children is
            // collapsed, matching the IsExpanded coercion.
            HasItems = Items.HasItems;
            if (IsExpanded && !HasItems)
                IsExpanded = false;

            if (!treeChanged)
                this.ClearValue(IndentProperty);
            // Indent falls back to the width of the expander unless another source sets it.
            if (IndentProperty.IsUnsetValue(this, true))
                SetAutoIndent();

            // Example: with tree padding 4 and every node's Indent at 16, a first-level node gets
            // 4, its child 4 + 16 = 20 and a grandchild 20 + 16 = 36. A child whose column owner
            // is its parent node starts again at 0.
            TreeIndent = ParentNode == null ? ParentTree.Padding.Left : (ColumnsOwner == ParentNode ? 0 : ParentNode.TreeIndent + ParentNode.Indent);

            // All visual state groups are synced here, because some callbacks that ran while the
            // node was disconnected, or before its template was applied, skipped their state
            // changes.
            GoToState();

            OnConnecting();

            IsConnected = true;
            IsConnecting = false;
        }

        /// <summary>
        /// Temporarily connects control to logical tree without regenerating visual representation, ideal for scenario where control is used
        /// to measure content size only. This way it is possible to use same control to measure its content without constant rendering.
        /// </summary>
        /// <param name="parentTable">Reference to parent table instance.</param>
        /// <param name="item">The item being temporarily connected to tree.</param>
        /// <param name="addToLogicalTree">Indicates whether item should be added to logical tree.</param>
        /// <remarks>
        /// This method is for internal purposes only and should not be used from user-code.
        /// </remarks>
        protected internal override void TemporaryConnect(AdvTabularControl parentTable, object item, bool addToLogicalTree = true)
        {
            // Measure-only counterpart of Connect for a first-level node, with no parent node.
            TemporaryConnect(parentTable, null, item, addToLogicalTree);
        }

        internal void TemporaryConnect(AdvTabularControl parentTree, AdvTreeNode parentNode, object item, bool addToLogicalTree = true)
        {
            // Reusing a temporarily connected node for another item first clears the values it
            // took from the previous item and drops its old logical link.
            if (IsConnectedTemporarily)
            {
                this.ClearValue(ItemsSourceProperty);
                this.ClearValue(IsCheckedProperty);
                this.ClearValue(IsExpandedProperty);
                this.ClearValue(ItemContainerStyleProperty);
                this.ClearValue(ItemContainerStyleSelectorProperty);
                if (ParentNode != null)
                    ParentNode.RemoveLogicalChild(this);
                else if (ParentTree != null)
                    ParentTree.RemoveLogicalChildInternal(this);
            }
            // The base call is told not to add the node to the logical tree. This method does that
            // itself, under the parent node or the tree.
            base.TemporaryConnect(parentTree, item, false);
            IsConnectedTemporarily = false;
            if (addToLogicalTree)
            {
                if (parentNode != null)
                    parentNode.AddLogicalChild(this);
                else
                    parentTree.AddLogicalChildInternal(this);
            }
            ParentNode = parentNode;

            IItemsControl parentItemControl = parentNode;
            if (parentNode == null)
                parentItemControl = (IItemsControl)parentTree;

            IItemsControl itemsControl = parentItemControl;
            ParentNode = parentNode;
            HierarchyLevel = parentNode == null ? 1 : parentNode.HierarchyLevel + 1;

            // Unlike Connect, the selector is consulted only when ItemContainerStyle is null. The
            // style is only ever assigned here, never cleared, so a previous style stays when no
            // new one is found.
            Style newStyle = itemsControl.ItemContainerStyle;
            if (newStyle == null)
            {
                StyleSelector styleSelector = itemsControl.ItemContainerStyleSelector;
                if (styleSelector != null)
                {
                    Style style = styleSelector.SelectStyle(item, this);
                    if (style != null)
                        newStyle = style;
                }
            }

            if (newStyle != null)
                Style = newStyle;
            // Passes the parent's ItemContainerStyle down to this node when no other value is
            // present, since EnsureInheritedProperties is not run on this path.
            if (itemsControl.ItemContainerStyle != null && ItemContainerStyleProperty.IsUnsetValue(this, true))
                ItemContainerStyle = itemsControl.ItemContainerStyle;

            DataTemplate currentItemTemplate = itemsControl.ItemTemplate;
            DataTemplateSelector templateSelector = itemsControl.ItemTemplateSelector;
            if (templateSelector != null)
            {
                currentItemTemplate = templateSelector.SelectTemplate(item, this);
            }
            // Unlike Connect, the implicit DataTemplate lookup runs for every item type here,
            // including strings and primitives.
            if (currentItemTemplate == null)
            {
                currentItemTemplate = TryFindResource(new DataTemplateKey(item.GetType())) as DataTemplate;
                if (currentItemTemplate != null)
                    this.ClearValue(ItemTemplateProperty);
            }
            else if (currentItemTemplate != ItemTemplate)
            {
                this.ClearValue(ItemTemplateProperty);
                if (ItemTemplateProperty.IsUnsetValue(this, true))
                    ItemTemplate = currentItemTemplate;
            }

            HierarchicalDataTemplate hdt = currentItemTemplate as HierarchicalDataTemplate;
            if (hdt != null)
            {
                ApplyHierarchicalDataTemplate(hdt);
            }

            // An existing Items collection is pointed at ItemsSource, even when that is null, if
            // it uses an external source or the tree recycles containers. Otherwise a source is
            // set only when one exists.
            if (_Items != null && (!_Items.UsingInternalCollection || ParentTree.VirtualizingMode == VirtualizingMode.Recycling))
                _Items.SetSourceCollection(ItemsSource);
            else if (ItemsSource != null)
                Items.SetSourceCollection(ItemsSource);

            if (ItemsSource == null)
            {
                IEnumerableProvider ep = item as IEnumerableProvider;
                if (ep != null)
                    Items.SetEnumerationProvider(ep);
            }

            OnConnecting();
            // The flag is set last, after being set to false earlier in this method. While setup
            // runs, property callbacks that test it therefore do not treat the node as connected.
            IsConnectedTemporarily = true;
        }

        // Copies the hierarchical template's child settings onto this node, so its own children
        // use them. ItemsSource becomes a binding evaluated against this node's data context. Only
        // non-null settings and a positive AlternationCount are copied, and any other existing
        // values stay.
        private void ApplyHierarchicalDataTemplate(HierarchicalDataTemplate hierarchicalDataTemplate)
        {
            if (hierarchicalDataTemplate.ItemsSource != null)
                this.SetBinding(ItemsSourceProperty, hierarchicalDataTemplate.ItemsSource);
            if (hierarchicalDataTemplate.ItemTemplateSelector != null)
                ItemTemplateSelector = hierarchicalDataTemplate.ItemTemplateSelector;
            if (hierarchicalDataTemplate.ItemTemplate != null)
                ItemTemplate = hierarchicalDataTemplate.ItemTemplate;
            if (hierarchicalDataTemplate.ItemContainerStyle != null)
                ItemContainerStyle = hierarchicalDataTemplate.ItemContainerStyle;
            if (hierarchicalDataTemplate.AlternationCount > 0)
                AlternationCount = hierarchicalDataTemplate.AlternationCount;
        }

        // Links each listed property to the same-named property of the parent node, or of the tree
        // for first-level nodes. The grid-line flag is the exception: its name is plural on the
        // tree and singular on a node.
        private void EnsureInheritedProperties(AdvTree parentTree, AdvTreeNode parentNode)
        {
            IItemsControl itemsControl = parentNode;
            if (itemsControl == null)
                itemsControl = parentTree;

            EnsureInheritedProperty(CellSelectProperty, itemsControl, "CellSelect");
            EnsureInheritedProperty(ShowRootLinesProperty, itemsControl, "ShowRootLines");
            EnsureInheritedProperty(ItemContainerStyleProperty, itemsControl, "ItemContainerStyle");
            EnsureInheritedProperty(ItemContainerStyleSelectorProperty, itemsControl, "ItemContainerStyleSelector");
            EnsureInheritedProperty(ItemTemplateSelectorProperty, itemsControl, "ItemTemplateSelector");
            EnsureInheritedProperty(SelectionBoxTypeProperty, itemsControl, "SelectionBoxType");
            EnsureInheritedProperty(CanUserDeleteItemProperty, itemsControl, "CanUserDeleteItem");

            EnsureInheritedProperty(AdvRowControl.ShowHorizontalGridLineProperty, itemsControl, parentNode == null ? "ShowHorizontalGridLines" : "ShowHorizontalGridLine");
            EnsureInheritedProperty(AdvRowControl.HorizontalGridLineHeightProperty, itemsControl, "HorizontalGridLineHeight");
            EnsureInheritedProperty(AdvRowControl.HorizontalGridLineBrushProperty, itemsControl, "HorizontalGridLineBrush");
            base.EnsureInheritedProperties(parentTree);
        }

        // Mirror of EnsureInheritedProperties. A property added to that list must also be cleared
        // here, or a node moved to another parent keeps the old parent's value.
        protected override void ClearInheritedProperties()
        {
            this.ClearValue(CellSelectProperty);
            this.ClearValue(ShowRootLinesProperty);
            this.ClearValue(ItemContainerStyleProperty);
            this.ClearValue(ItemContainerStyleSelectorProperty);
            this.ClearValue(ItemTemplateSelectorProperty);
            this.ClearValue(SelectionBoxTypeProperty);
            this.ClearValue(CanUserDeleteItemProperty);
            this.ClearValue(AdvRowControl.ShowHorizontalGridLineProperty);
            this.ClearValue(AdvRowControl.HorizontalGridLineHeightProperty);
            this.ClearValue(AdvRowControl.HorizontalGridLineBrushProperty);
            base.ClearInheritedProperties();
        }
        // Debug text. The item index comes from the parent's container manager. A node that is its
        // own item is labelled with a fixed string, because formatting it would call this same
        // ToString again without end.
        public override string ToString()
        {
            if (!IsConnected)
                return "Disconnected Node";
            ItemContainerManager manager = ParentNode != null ? ParentNode.ItemContainerManager : ParentTree.ItemContainerManager;
            int itemIndex = manager.IndexFromItem(Item);

            object item = Item;
            if (item == this)
                item = "Item is Node";

            return string.Format("AdvTreeNode: Item Index = {0}, Item = {1}", itemIndex, item);
        }

        /// <summary>
        /// Applies template to the node.
        /// </summary>
        public override void OnApplyTemplate()
        {
            // Template parts are read again and the optional elements rebuilt after the base
            // processing. The Setup helpers do nothing before the template is applied, so property
            // values set earlier take effect here.
            base.OnApplyTemplate();

            ItemsHost = this.GetTemplateChild("ItemsHost") as Panel;
            Expander = this.GetTemplateChild("Expander") as ToggleButton;
            _Highlights = this.GetTemplateChild("Highlights") as FrameworkElement;
            SetupEditor();
            SetupCheckBox(CheckBox);
            SetupImage(ImageSource);
            SetupPreHeader();
        }



        /// <summary>
        /// Creates and returns the object used to represent node cell.
        /// </summary>
        protected internal override AdvCellControl CreateCell(ColumnDefinition column)
        {
            // Every column cell of a node is an AdvTreeCell, whatever the column.
            return new AdvTreeCell();
        }

        // A child of a collapsed node is left out of hit testing, so pointer input in the
        // collapsed area never reaches it.
        protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
        {
            if (ParentNode != null && !ParentNode.IsExpanded)
                return null;
            return base.HitTestCore(hitTestParameters);
        }
        protected override GeometryHitTestResult HitTestCore(GeometryHitTestParameters hitTestParameters)
        {
            if (ParentNode != null && !ParentNode.IsExpanded)
                return null;
            return base.HitTestCore(hitTestParameters);
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            // Only header editing is handled here. Nodes with cells, nodes that cannot edit their
            // header, and nodes already editing leave the event to the base.
            if (HasCells || !IsEditableInternal || IsEditing) return;
            if (!IsMouseSelectMode(e, ParentTable.MouseSelectMode)) return;

            // Presses in the child area below the header row are ignored.
            if (!HitTestRow(e.GetPosition(this))) return;

            AdvRowControl activeRow = ParentTable.GetActiveRow();
            // Pressing on another row, other than a child row inside this node, first commits that
            // row's pending edits. If that row keeps focus while it has errors and still has one,
            // the event is marked handled, so the press goes no further.
            if (activeRow != this && activeRow != null && !activeRow.IsDescendantOf(this))
            {
                // Commit the active row changes since we are leaving the row...
                if (activeRow.IsDirty)
                    activeRow.CommitEdit(DataGridEditingUnit.Row, true);

                // Check if row allows focus change
                if (activeRow.KeepKeyboardFocusWhenHasErrorInternal)
                {
                    if (Validation.GetHasError(activeRow) || activeRow.HasError)
                        e.Handled = true;
                }
            }

            // Tells the active-item helper not to follow the focus change this press causes.
            if (!e.Handled && !SelectOnHandledMouseEvent)
                ParentTable.ActiveItemHelper.ActiveItemShouldNotFollowFocus = true;
        }

        protected override void HandleClick(MouseButtonEventArgs e)
        {
            // The active item follows focus only when the click was not already handled, or when
            // handled clicks still select.
            ParentTable.ActiveItemHelper.ActiveItemShouldNotFollowFocus = (e.Handled && !SelectOnHandledMouseEvent);
            // Multi-clicks go to double-click handling, and only the second click in a sequence is
            // acted on.
            if (e.ClickCount > 1)
            {
                if (e.ClickCount == 2 && !e.Handled)
                    DoMouseDoubleClick(e);
                return;
            }
            // The selection state is captured before the base handling changes it, because
            // CanBeginEdit decides using whether the node was already selected.
            bool wasSelected = IsSelected;
            base.HandleClick(e);
            if (!IsEditableInternal || IsEditing || !AdvCellControl.CanBeginEdit(e.RoutedEvent, this.BeginEditTriggerMode, wasSelected))
                return;
            // With an editor, the click must land inside the editor. Without one, it may land
            // anywhere on the header row.
            if (_Editor != null ? !_Editor.IsPointWithin(e.GetPosition(_Editor)) : !HitTestRow(e.GetPosition(this)))
                return;
            // Mouse capture is released before editing begins.
            if (this.IsMouseCaptured)
                this.ReleaseMouseCapture();
            e.Handled = true;
            BeginEdit();
        }

        private void DoMouseDoubleClick(MouseButtonEventArgs e)
        {
            // Double-clicks are ignored while the header or any cell is being edited.
            if (IsEditing || IsCellEditingWithin)
                return;

            if (!HitTestRow(e.GetPosition(this))) return;

            // Double-clicks on the expander button are left to the button itself.
            if (Expander != null)
            {
                if (Expander.IsPointWithin(e.GetPosition(Expander)))
                    return;
            }

            // Editing is tried first, and starting an edit marks the event handled, which skips
            // the expansion toggle below.
            if (IsEditableInternal && AdvCellControl.CanBeginEdit(e.RoutedEvent, this.BeginEditTriggerMode, IsSelected))
            {
                if (_Editor == null || _Editor.IsPointWithin(e.GetPosition(_Editor)))
                {
                    e.Handled = true;
                    BeginEdit();
                }
            }

            // Expansion toggles only if the tree enables double-click expansion, the node has
            // children, and it is not an expanded node that may not be collapsed.
            if (e.Handled || !ParentTree.DoubleClickExpandsNode || !HasItems || (IsExpanded && !CanUserCollapse)) return;
            // With cell selection on, double-clicks belong to the cells, not to expansion.
            if (CellSelect && IsSelectable) return;

            IsExpanded = !IsExpanded;
            e.Handled = true;
        }

        protected override void EnsureFocused()
        {
            // Focus moves to the node when it is outside the node or sits in a nested child node.
            // A focused inner element that is not a node is traced to its nearest ancestor node
            // for that comparison.
            bool doFocus = !this.IsKeyboardFocusWithin;
            if (!doFocus)
            {
                AdvTreeNode node = Keyboard.FocusedElement as AdvTreeNode;
                // NOTE: Fallback, the node grid can contain focusable elements that are childs but not AdvRowPresenter
                if (node == null && Keyboard.FocusedElement != null)
                    node = ((DependencyObject)Keyboard.FocusedElement).GetVisualParent<AdvTreeNode>(null, true);
                doFocus = (node != this);
            }
            if (doFocus)
            {
                // If Focus fails, for example before the node can take focus, it is tried once
                // more through the dispatcher.
                if (!Focus())
                    this.Dispatcher.BeginInvoke(new Func<bool>(Focus));
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // While the header or a cell is editing, keys go straight to the base handling, so
            // arrows and Enter act inside the editor.
            if (IsEditing || IsCellEditingWithin)
            {
                base.OnKeyDown(e);
                return;
            }

            // Key events bubble from nested child nodes up through their ancestors. Only the node
            // where the key started reacts, so one key press does not expand or collapse a whole
            // chain of ancestors.
            AdvTreeNode rowPresenter = e.OriginalSource as AdvTreeNode;
            if (rowPresenter == null)
                rowPresenter = ((DependencyObject)e.OriginalSource).GetVisualParent<AdvTreeNode>(null, true);

            if (rowPresenter != this) return;

            switch (e.Key)
            {
                case Key.Return:
                    {
                        // In single or extended selection, Enter toggles expansion. In multiple
                        // selection it toggles the node's selection instead.
                        if (CanUserCollapse && HasItems && ParentTree.SelectionMode != SelectionMode.Multiple)
                        {
                            IsExpanded = !IsExpanded;
                            e.Handled = true;
                        }
                        else if (IsSelectableInternal && ParentTable.SelectionMode == SelectionMode.Multiple)
                        {
                            IsSelected = !IsSelected;
                            e.Handled = true;
                        }
                        break;
                    }
                case Key.Space:
                    if (CheckBox != AdvTreeNodeCheckBoxType.None && !AreCellsSelectable)
                    {
                        // Space flips true and false, while an indeterminate value (null) stays
                        // null. When cells are selectable, Space is left to the cells.
                        IsChecked = IsChecked == null ? null : !IsChecked;
                        e.Handled = true;
                    }
                    break;
                case Key.Right:
                    {
                        if (HasItems && !IsExpanded && CanUserCollapse)
                        {
                            // For nodes that have cells with CellSelect on, Right and Left are
                            // left for moving between cells.
                            if (!HasCells || !CellSelect)
                            {
                                IsExpanded = true;
                                e.Handled = true;
                            }
                        }
                        break;
                    }
                case Key.Left:
                    {
                        if (HasItems && IsExpanded && CanUserCollapse)
                        {
                            if (!HasCells || !CellSelect)
                            {
                                IsExpanded = false;
                                e.Handled = true;
                            }
                        }
                        break;
                    }

            }
            if (!e.Handled)
                base.OnKeyDown(e);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            base.OnPreviewTextInput(e);
            // Text typed while editing belongs to the editor.
            if (IsEditing) return;

            AdvTreeNode treeNode = e.OriginalSource as AdvTreeNode;
            if (treeNode == null)
                treeNode = ((DependencyObject)e.OriginalSource).GetVisualParent<AdvTreeNode>(null, true);

            if (treeNode != this)
                return;

            // Typing starts an edit only on an editable node, with non-blank text, and when the
            // trigger mode allows typing to begin editing.
            e.Handled = IsEditable && !string.IsNullOrWhiteSpace(e.Text) && AdvCellControl.CanBeginEdit(e.RoutedEvent, this.BeginEditTriggerMode, IsSelected);
            if (!e.Handled)
                return;
            bool shouldPassControlChar = true;
            string text = e.Text;
            if (string.IsNullOrWhiteSpace(text))
            {
                text = null;
            }
            else
            {
                // The typed text is passed to the editor only if every character is a letter,
                // digit or punctuation mark. For example "a" begins editing with "a", while "+" is
                // a symbol, so no edit starts, though the event stays handled.
                shouldPassControlChar = !text.Any(c => !Char.IsLetterOrDigit(c) && !Char.IsPunctuation(c));
            }

            if (shouldPassControlChar)
                BeginEdit(text);
        }

        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusWithinChanged(e);

            // Focus leaving a node that is editing its header ends the edit: pending changes are
            // committed, otherwise the edit is cancelled.
            if (!this.IsKeyboardFocusWithin && IsEditing && !HasCells)
            {
                if (IsDirty)
                    CommitEdit(true);
                else
                    CancelEdit();
            }
        }
        #endregion

        #region Internal Implementation

        #region AdvRowControl Overrides

        protected internal override bool AreCellsSelectable
        {
            get
            {
                // Cell selection needs a selectable node, CellSelect on and at least one cell
                // definition.
                return IsSelectable && CellSelect && CellDefinitions != null && CellDefinitions.Count > 0;
            }
        }

        protected internal override void NavigateTo(NavigationDirection navigatingDirection, bool updateSelection, bool shouldDoExtendedSelection)
        {
            bool proceed = true;
            // With selectable cells and a check box present, the check box acts as a stop before
            // the first cell. Moving right, or arriving in any direction other than left with no
            // focused column, focuses the check box and clears the focused column. Moving left
            // always goes to the cells.
            if (AreCellsSelectable && CheckBox != AdvTreeNodeCheckBoxType.None && _CheckBoxInstance != null && navigatingDirection != NavigationDirection.Left)
            {
                if (navigatingDirection == NavigationDirection.Right || CellDefinitions.FocusedColumn == null)
                {
                    _CheckBoxInstance.Focus();
                    CellDefinitions.FocusedColumn = null;
                    proceed = false;
                }
            }

            if (proceed)
                base.NavigateTo(navigatingDirection, updateSelection, shouldDoExtendedSelection);
        }

        public override bool NavigateLeft(KeyboardNavigationMode navigationMode, bool updateSelection, bool shouldDoExtendedSelection)
        {
            // Without selectable cells or a check box, the base behavior applies unchanged.
            if (!AreCellsSelectable || CheckBox == AdvTreeNodeCheckBoxType.None || _CheckBoxInstance == null)
                return base.NavigateLeft(navigationMode, updateSelection, shouldDoExtendedSelection);

            if (_CheckBoxInstance.IsFocused)
            {
                // Left from the check box moves to the row above, the same row keyboard navigation
                // Up would reach, and sends it to its left end. At the top, false is returned.
                AdvTreeNode nextRow = (AdvTreeNode)ParentTable.GetNextRowForKeyboardNavigation(this, NavigationDirection.Up, navigationMode);
                if (nextRow == null)
                    return false;

                nextRow.NavigateTo(NavigationDirection.Left, updateSelection, shouldDoExtendedSelection);
                return true;
            }
            else
            {
                // A missing focused column counts as index 0, so left from the first cell, or with
                // no focused column, lands on the check box. Any other cell uses the base
                // behavior.
                int index = CellDefinitions.FocusedColumn != null ? CellDefinitions.IndexOf(CellDefinitions.FocusedColumn) : 0;
                if (index != 0)
                    return base.NavigateLeft(navigationMode, updateSelection, shouldDoExtendedSelection);

                _CheckBoxInstance.Focus();
                CellDefinitions.FocusedColumn = null;
                return true;
            }
        }

        /// <summary>
        /// Starts node editing.
        /// </summary>
        /// <returns>True if edit was started, false if node editing was rejected.</returns>
        public override bool BeginEdit()
        {
            // Nodes without cells edit their header through the editor.
            if (!HasCells)
                return BeginEdit(null);
            return base.BeginEdit();
        }

        /// <summary>
        /// Cancels edit of the active node.
        /// </summary>
        public override void CancelEdit()
        {
            if (HasCells)
                base.CancelEdit();
            else if (_Editor != null)
            {
                // If the editor held focus, focus is returned to the node, so the keyboard stays
                // on this row after the editor closes.
                bool hasFocus = _Editor.IsKeyboardFocusWithin;
                _Editor.EndEdit(EditEndingAction.Cancel);
                if (hasFocus)
                    this.Focus();
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public override void CancelEdit(DataGridEditingUnit editingUnit)
        {
            if (HasCells)
                base.CancelEdit(editingUnit);
            else
                CancelEdit();
        }

        public override bool CommitEdit(bool exitEditingMode)
        {
            if (HasCells)
                return base.CommitEdit(exitEditingMode);
            if (_Editor == null)
                return true;

            // lastError is true when the node had no error before this commit.
            bool lastError = !HasError;

            // A node that was free of errors and now fails validation refuses to commit. A node
            // that already had an error still commits, and is validated again afterwards.
            if (!Validate())
            {
                if (lastError)
                    return false;
            }
            // An editor that is neither dirty nor editing has nothing to write.
            if (_Editor.IsDirty || _Editor.IsEditing)
            {
                if (exitEditingMode)
                    _Editor.EndEdit(EditEndingAction.Commit);
                else
                    _Editor.CommitPendingChanges();
                if (!lastError)
                    return Validate();
            }

            // Otherwise the result is taken from the node's current validation state.
            HasError = Validation.GetHasError(this);
            return !HasError;
        }
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public override bool CommitEdit(DataGridEditingUnit editingUnit, bool exitEditingMode)
        {
            if (!HasCells)
                return CommitEdit(exitEditingMode);
            return base.CommitEdit(editingUnit, exitEditingMode);
        }
        protected internal override bool Validate()
        {
            // Nodes with cells validate their cells instead.
            if (HasCells)
                return base.Validate();

            BindingExpression be;

            // Update the node's Header binding if it is in error
            if (Validation.GetHasError(this))
            {
                // A Header binding already in error is validated again without writing a value to
                // the source.
                be = GetBindingExpression(HeaderProperty);
                if (be != null)
                {
                    be.ValidateWithoutUpdate();
                }
            }

            object value;

            // Update the binding on the content of the editor if one was created...
            if (_Editor != null)
            {
                // The editor's text is turned into its content first, so the rules see the value
                // being typed rather than the last committed one.
                _Editor.UpdateContentFromContentString(true);
                value = _Editor.Content;

                be = _Editor.GetBindingExpression(ContentControl.ContentProperty);
                if (be != null && be.HasError)
                {
                    be.ValidateWithoutUpdate();
                }
            }
            else
            {
                // Without an editor, the current Header is checked against the Header binding.
                value = Header;
                be = GetBindingExpression(HeaderProperty);
            }
            // With no binding there is nothing to validate, so the result is valid.
            if (be == null) return true;

            // Start with no error...
            bool hasError = false;

            // Every rule runs, even after one fails, and each failing rule marks the binding
            // invalid, so several errors can be added at once.
            IList<ValidationRule> validationRules = ValidationRules;
            if (validationRules != null)
            {
                foreach (ValidationRule rule in validationRules)
                {
                    ValidationResult result = rule.Validate(value, System.Globalization.CultureInfo.CurrentUICulture);
                    if (!result.IsValid)
                    {
                        Validation.MarkInvalid(be, new ValidationError(rule, be, result.ErrorContent, null));
                        hasError = true;
                    }
                }
            }

            // If we haven't found any errors checking the custom validation, check the bound object's (IDataErrorInfo) implementation
            if (!hasError)
            {
                // When no rule fails, errors the binding itself reports still count.
                if (be.HasError || Validation.GetHasError(this))
                    hasError = true;
            }

            HasError = hasError;
            return !hasError;
        }


        #endregion

        /// <summary>
        /// Hit tests the node.
        /// </summary>
        /// <param name="point">Point for hit test.</param>
        /// <returns>True if hit test passed, otherwise false.</returns>
        protected internal override bool HitTestRow(Point point)
        {
            // Points below StackingHeight belong to the child area. For example, with a header row
            // 24 high and children below it, a point at Y = 30 is rejected and one at Y = 20 is
            // accepted. Every point is rejected under a collapsed parent.
            if (ParentNode != null && !ParentNode.IsExpanded)
                return false;
            return point.Y <= StackingHeight;
        }

        protected internal override double StackingHeight
        {
            get
            {
                double stackingHeight;
                // With a valid layout, the header row height is the rendered height plus vertical
                // margins minus the items host's height. For example, 120 + 2 + 2 - 96 gives 28.
                if (IsMeasureValid && RenderSize.Height > 2)
                {
                    stackingHeight = RenderSize.Height + Margin.Top + Margin.Bottom;
                    if (ItemsHost != null && ItemsHost.RenderSize.Height > 0)
                        stackingHeight -= ItemsHost.RenderSize.Height;
                }
                else
                {
                    // Without a valid layout, the node is measured at unlimited size. The items
                    // host's desired height, less its top and bottom margins, is then taken off
                    // the desired height: with 120 desired and a host of 96 with no margins, the
                    // result is 24.
                    Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    stackingHeight = DesiredSize.Height;
                    if (ItemsHost != null)
                    {
                        if (ItemsHost.DesiredSize.Height > 0)
                            stackingHeight -= ItemsHost.DesiredSize.Height - ItemsHost.Margin.Top - ItemsHost.Margin.Bottom;
                    }
                }
                return stackingHeight;
            }
        }

        /// <summary>
        /// Creates and returns the object rendering node relationship lines.
        /// </summary>        
        protected virtual IRootLineAdorner CreateRootLineAdorner()
        {
            // Virtual, so a subclass can supply its own line drawing. SetupRootLineAdorner calls
            // it only when lines should show and no adorner exists yet.
            return new RootLineAdorner(this);
        }

        /// <summary>
        /// Called when items are changed when items collection for the node has changed.
        /// </summary>
        protected virtual void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            // Only called while connected. The visual state is updated before the ItemsChanged
            // event bubbles.
            GoToHasItemsState();
            ItemsChangedRoutedEventArgs args = new ItemsChangedRoutedEventArgs(ItemsChangedEvent, e, this);
            this.RaiseEvent(args);
        }

        /// <summary>
        /// Called when node is expanded to fire the Expanded event.
        /// </summary>
        protected virtual void OnExpanded()
        {
            RoutedEventArgs args = new RoutedEventArgs(ExpandedEvent, this);
            this.RaiseEvent(args);
        }

        /// <summary>
        /// Called when node is collapsed to fire the Collapsed event.
        /// </summary>
        protected virtual void OnCollapsed()
        {
            RoutedEventArgs args = new RoutedEventArgs(CollapsedEvent, this);
            this.RaiseEvent(args);
        }

        /// <summary>
        /// Called when node it checked and raises the Checked event.
        /// </summary>
        protected virtual void OnChecked()
        {
            RoutedEventArgs args = new RoutedEventArgs(CheckedEvent, this);
            this.RaiseEvent(args);
        }

        /// <summary>
        /// Called when node is unchecked and raises the Unchecked event.
        /// </summary>
        protected virtual void OnUnchecked()
        {
            RoutedEventArgs args = new RoutedEventArgs(UncheckedEvent, this);
            this.RaiseEvent(args);
        }

        /// <summary>
        /// Called when edit has begun and raises the EditBeginning event.
        /// </summary>
        protected virtual void OnEditBeginning(RoutedEventArgs args)
        {
            this.RaiseEvent(args);
        }

        /// <summary>
        /// Called when edit has committed and raises the EditCommitted event.
        /// </summary>
        protected virtual void OnEditCommitted()
        {
            RoutedEventArgs args = new RoutedEventArgs(EditCommittedEvent, this);
            this.RaiseEvent(args);
        }

        /// <summary>
        /// Called when delete selected items has been called and calls the DeletingSelectedItems event.
        /// </summary>
        protected virtual void OnDeletingSelectedItems(RoutedEventArgs args)
        {
            this.RaiseEvent(args);
        }

        /// <summary>
        /// Removes the specified node from the tree.
        /// </summary>
        /// <param name="item">Item to remove.</param>
        public void Remove(object item)
        {
            // Does nothing when the item is not a child or the collection does not allow removal.
            if (Items.Contains(item) && Items.CanRemove)
                Items.Remove(item);
        }

        /// <summary>
        /// Deletes selected items.
        /// </summary>
        /// <returns>True if there were any items to be deleted, otherwise false.</returns>
        public bool DeleteSelected()
        {
            // Returns false without raising the event when removal is not allowed or the node has
            // no tree.
            if (!Items.CanRemove || ParentTree == null)
                return false;
            RoutedEventArgs args = new RoutedEventArgs(DeletingSelectedItemsEvent, this);
            OnDeletingSelectedItems(args);
            // A handler that marks the event handled cancels the delete.
            if (args.Handled)
                return false;
            bool removed = false;

            // In single selection, only the tree's selected item is checked. It is removed only if
            // it is a direct child of this node.
            if (ParentTree.SelectionMode == SelectionMode.Single)
            {
                object selectedItem = ParentTree.SelectedItem;
                if (selectedItem != null && Items.Contains(selectedItem))
                {
                    Items.Remove(selectedItem);
                    removed = true;
                }
            }
            else
            {
                // The selection is copied to an array first, because removing items can change the
                // live SelectedItems collection while it is being enumerated.
                object[] selectedItems = ParentTree.SelectedItems.ToArray();
                foreach (object selectedItem in selectedItems.Where(selectedItem => Items.Contains(selectedItem)))
                {
                    Items.Remove(selectedItem);
                    removed = true;
                }
            }

            return removed;
        }

        /// <summary>
        /// Sorts rows in visible table based on the selected column.
        /// </summary>
        /// <param name="column">Column to sort by.</param>
        /// <param name="direction">Direction of the sort.</param>
        /// <param name="clear">Whether sorting should clear current sort columns.</param>
        public virtual void SortByColumn(ColumnDefinition column, ListSortDirection direction, bool clear = false)
        {
            // Throws when the node has no column definitions. Otherwise it only sets the column's
            // sort direction and a sort priority of 1.
            if (ColumnDefinitions == null)
                throw new InvalidOperationException("Cannot sort by column, there are no column definitions.");

            column.ColumnSort = direction == ListSortDirection.Ascending ? ColumnSort.Ascending : ColumnSort.Descending;
            column.SortPriorityLevel = 1;
        }

        /// <summary>
        /// Gets a stock of children or only those that are in view.
        /// </summary>
        /// <param name="includeDescendents">Indicates whether to include descendent children.</param>
        /// <param name="includeUnRealized">Indicates whether to include items not currently realized.</param>
        /// <returns>Enumeration of child nodes.</returns>
        public IEnumerable<AdvTreeNode> GetChildNodes(bool includeDescendents, bool includeUnRealized)
        {
            // Lazy, depth-first enumeration: each child is yielded before its own descendants.
            // Nothing is yielded while the template has no items host. includeUnRealized picks all
            // containers instead of only the visible ones.
            if (ItemsHost != null)
            {
                IEnumerable coll = includeUnRealized ? ItemContainerManager.AllContainers : ItemContainerManager.VisibleContainers;
                foreach (AdvTreeNode item in coll)
                {
                    yield return item;
                    if (includeDescendents)
                    {
                        IEnumerable<AdvTreeNode> childIterator = item.GetChildNodes(true, includeUnRealized);
                        foreach (AdvTreeNode childItem in childIterator)
                        {
                            yield return childItem;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Explicitely starts editing of node cell even if node is not configured to allow edit explicitly. The editor will still validate EditorSettings.IsEditable property.
        /// </summary>
        /// <param name="initialValue">Optional initial value to assign initially to editor.</param>
        /// <returns>True if edit mode has been started successfully or false if control did not start editing.</returns>
        public bool BeginEdit(string initialValue)
        {
            // Fails when the node cannot edit, has no editor or is already editing. A handled
            // EditBeginning event cancels the edit.
            if (!IsEditable || _Editor == null || IsEditing)
                return false;
            RoutedEventArgs args = new RoutedEventArgs(EditBeginningEvent, this);
            OnEditBeginning(args);
            if (args.Handled)
                return false;
            // The editor's template is reset before each edit, so an EditTemplate removed since
            // the last edit no longer applies.
            _Editor.ClearValue(EditingContentControl.EditingTemplateProperty);
            if (EditTemplate != null)
                _Editor.EditingTemplate = EditTemplate;
            _Editor.BeginEdit(initialValue);
            return true;
        }

        /// <summary>
        /// Expands the node and all of its parents to make its content visible.
        /// </summary>
        public void ExpandToLevel(int level = 0)
        {
            // Level 0 means there is no limit. Because && binds tighter than ||, the call returns
            // for a leaf, or for a node deeper than a positive level. Example with level 2: a
            // level-1 node expands and recurses into its children that have items; a level-2 child
            // expands and stops there.
            if (!HasItems || HierarchyLevel > level && level > 0)
                return;

            IsExpanded = true;
            if (HierarchyLevel == level)
                return;

            AdvTreeNodeItemContainerManager itemContainerManager = ItemContainerManager as AdvTreeNodeItemContainerManager;
            if (itemContainerManager == null)
                return;

            // Expand all children now...
            foreach (AdvTreeNode child in itemContainerManager.AllContainersTemporary.Where(node => node.HasItems))
            {
                child.ExpandToLevel(level);
            }
        }

        public void Collapse(bool deep)
        {
            // A deep collapse first collapses every expanded descendant found by the tree's
            // container manager, recursing through each of them, then collapses this node.
            if (deep)
            {
                AdvTreeItemContainerManager itemContainerManager = ParentTree.ItemContainerManager as AdvTreeItemContainerManager;
                if (itemContainerManager != null)
                {
                    foreach (AdvTreeNode node in itemContainerManager.GetExpandedNodes(this, true))
                    {
                        node.Collapse(true);
                    }
                }
            }
            IsExpanded = false;
        }

        /// <summary>
        /// Gets the node that owns the columns this node is parented to either AdvTree or AdvTreeNode.
        /// </summary>
        internal IItemsHost ColumnsOwner
        {
            get { return _ColumnsOwner; }
            // Switching owner moves the ColumnDefinitionsChanged subscription from the old owner
            // to the new one. That way the node's cells are reconnected whenever the owner's
            // column set is replaced. Setting null leaves no subscription.
            set
            {
                if (value == _ColumnsOwner)
                    return;
                AdvTree tree;
                if (_ColumnsOwner != null)
                {
                    if ((tree = _ColumnsOwner as AdvTree) != null)
                        tree.ColumnDefinitionsChanged -= HandleColumnsOwnerColumnsChanged;
                    else
                        ((AdvTreeNode)_ColumnsOwner).ColumnDefinitionsChanged -= HandleColumnsOwnerColumnsChanged;
                }
                _ColumnsOwner = value;
                if (_ColumnsOwner == null)
                    return;

                if ((tree = _ColumnsOwner as AdvTree) != null)
                    tree.ColumnDefinitionsChanged += HandleColumnsOwnerColumnsChanged;
                else
                    ((AdvTreeNode)_ColumnsOwner).ColumnDefinitionsChanged += HandleColumnsOwnerColumnsChanged;
            }
        }

        internal FrameworkElement SelectionBoxContainer { get { return _Highlights; } }

        // Only child nodes realized in the items host are updated here. Other nodes pick up the
        // state when connected, since Connect calls GoToState.
        internal void InvalidateSelectionBoxState()
        {
            GoToSelectionBoxState();
            if (!HasItems)
                return;
            Panel host = ItemsHost;
            if (host == null)
                return;

            foreach (AdvTreeNode child in host.Children.OfType<AdvTreeNode>())
            {
                child.InvalidateSelectionBoxState();
            }
        }

        protected internal override ColumnDefinitionCollection GetEffectiveCellDefinitions()
        {
            ColumnDefinitionCollection columns = null;
            // Unless inheritance is off, the nearest ancestor node with ColumnDefinitions wins,
            // and becomes ColumnsOwner as a side effect. Failing that, the tree's columns are
            // used, with the tree as owner.
            if (InheritsColumns != AdvTreeNodeInheritsColumnsMode.Never)
            {
                AdvTreeNode pn = ParentNode;
                while (columns == null && pn != null)
                {
                    columns = pn.ColumnDefinitions;
                    if (columns == null)
                        pn = pn.ParentNode;
                    else
                        ColumnsOwner = pn;
                }

                if (columns == null && ParentTree != null)
                {
                    columns = ParentTree.ColumnDefinitions;
                    ColumnsOwner = ParentTree;
                }

                // In IfColumnDataPresent mode, inherited columns are dropped when this node's data
                // has nothing for any of them.
                if (columns != null && InheritsColumns == AdvTreeNodeInheritsColumnsMode.IfColumnDataPresent)
                {
                    if (!VerifyHasCellData(columns))
                        columns = null;
                }
            }

            // The cell panel is shown only for a non-empty column set. With no columns or an empty
            // set, the panel is collapsed and ColumnsOwner is cleared, which also ends its
            // subscription.
            if (columns != null && columns.Count > 0)
            {
                if (CellPanel != null)
                    CellPanel.Visibility = Visibility.Visible;
            }
            else
            {
                if (CellPanel != null)
                    CellPanel.Visibility = Visibility.Collapsed;
                ColumnsOwner = null;
            }

            return columns;
        }

        private void HandleColumnsOwnerColumnsChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (CellPanel == null)
                return;
            // Cells are detached from the old column set before ConnectCells builds them for the
            // owner's new one.
            if (e.OldValue != null)
                CellPanel.Disconnect((ColumnDefinitionCollection)e.OldValue);
            ConnectCells();
        }

        /// <summary>
        /// Gets the reference to the ColumnsPresenter that should be used to layout elements inside this node.
        /// </summary>
        internal ColumnsPresenter GetEffectiveColumnsPresenter()
        {
            // Same lookup as CellsColumnsPresenter: no owner gives null, the tree as owner gives
            // the tree's presenter, and an ancestor node gives that node's own presenter.
            if (ColumnsOwner == null)
                return null;

            AdvTreeNode an = ColumnsOwner as AdvTreeNode;
            if (an == null)
                return ParentTree.ColumnsPresenter;
            return an.ColumnsPresenter;
        }

        /// <summary>
        /// Verifies whether data for the present columns is available on this node.
        /// </summary>
        internal bool VerifyHasCellData(ColumnDefinitionCollection cellDefinitions)
        {
            // A null data context has no cell data, so the result is false.
            object itemData = this.DataContext;
            if (itemData == null) return false;

            DataRowView drv = itemData as DataRowView;

            // True as soon as any column has data. A column with no resolvable path counts as
            // present. A DataRowView is checked against its table's column names and any other
            // object against its properties. An empty column set returns false.
            foreach (ColumnDefinition cd in cellDefinitions)
            {
                string bindingPath = cd.BindingMemberPath;
                // With no member path, the column's binding path is used, but only for a binding
                // without a RelativeSource whose source is unset or is this node's data context.
                if (string.IsNullOrEmpty(bindingPath) && cd.Binding != null && cd.Binding.Path != null && cd.Binding.RelativeSource == null)
                {
                    if (cd.Binding.Source == null || cd.Binding.Source == this.DataContext) // should also make sure it is data related binding
                        bindingPath = cd.Binding.Path.Path;
                }

                if (!string.IsNullOrEmpty(bindingPath))
                {
                    if (drv != null)
                    {
                        if (drv.DataView.Table.Columns[bindingPath] != null)
                            return true;
                    }
                    else
                    {
                        if (itemData.HasProperty(bindingPath))
                            return true;
                    }
                }
                else
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the value for the alternation count.
        /// </summary>
        /// <param name="alternationRoot">Node instance that contains the alternation count value.</param>
        /// <returns>Alternation count value.</returns>
        protected internal int GetEffectiveAlternationCount(out AdvTreeNode alternationRoot)
        {
            // A value set on the node itself wins, with the node as root. Otherwise the nearest
            // ancestor with its own value supplies it. For example, a parent set to 3 gives 3 with
            // that parent as root, and if nothing is set the tree's count is returned with a null
            // root.
            if (!AlternationCountProperty.IsUnsetValue(this, true))
            {
                alternationRoot = this;
                return AlternationCount;
            }

            if (ParentNode != null)
                return ParentNode.GetEffectiveAlternationCount(out alternationRoot);

            alternationRoot = null;
            return ParentTree.AlternationCount;
        }

        private void HandleValidationErrorEvent(object sender, ValidationErrorEventArgs e)
        {
            // Only errors raised by the editor itself are mirrored.
            if (e.OriginalSource != _Editor)
                return;

            BindingExpression bindingExpression = GetBindingExpression(HeaderProperty);
            if (bindingExpression == null)
                return;

            // A new editor error marks the Header binding invalid. A removed one makes the Header
            // binding validate again without writing to the source.
            if (e.Action == ValidationErrorEventAction.Added)
                Validation.MarkInvalid(bindingExpression, e.Error);
            else
                bindingExpression.ValidateWithoutUpdate();
        }

        private void SetAutoIndent()
        {
            // A missing or collapsed expander gives an Indent of 0. Otherwise the Indent is the
            // expander's desired width, so a 16-wide expander gives 16, with the expander measured
            // first if its layout is not valid.
            if (Expander == null || Expander.Visibility == Visibility.Collapsed)
            {
                Indent = 0;
                return;
            }
            if (!Expander.IsMeasureValid)
                Expander.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Indent = Expander.DesiredSize.Width;
        }

        private void SetupRootLineAdorner()
        {
            bool isConnectedAndExpanded = IsConnected && IsExpanded;
            // Lines exist only while ShowRootLines is on and the node is connected, expanded and
            // loaded. An existing adorner is refreshed, not recreated. When any condition fails,
            // it is detached and dropped.
            bool shouldExist = (ShowRootLines && isConnectedAndExpanded) && this.IsLoaded;
            if (shouldExist)
            {
                if (RootLineAdorner == null)
                {
                    RootLineAdorner = CreateRootLineAdorner();
                }
                else
                {
                    RootLineAdorner.Refresh();
                }
            }
            else
            {
                if (RootLineAdorner != null)
                {
                    RootLineAdorner.Detatch();
                    RootLineAdorner = null;
                }
            }
        }

        private void GoToState()
        {
            // Applies every visual state group from current values at once, for use after Connect.
            GoToSelectionBoxState();
            GoToExpandedState();
            GoToHasItemsState();
            GoToIsCheckedState();
            GoToHasCellsState();
        }

        // Header editing needs IsEditable, no cells, and a Header value from some source.
        private bool IsEditableInternal { get { return IsEditable && !HasCells && !HeaderProperty.IsUnsetValue(this, true); } }

        #region ImageSource Property

        private void SetupImage(ImageSource imageSource)
        {
            // Template elements do not exist yet, so this returns until the template is applied.
            // OnApplyTemplate calls it again.
            if (!_IsTemplateApplied)
                return;
            if (imageSource != null)
            {
                if (_ImageInstance == null)
                {
                    _ImageInstance = this.GetTemplateChild("Image") as Image;
                    if (_ImageInstance == null)
                    {
                        // Without an Image part, an image is created into OptionalElementPanel,
                        // bound to ImageSource and to VerticalContentAlignment, with the node's
                        // padding as its margin except on the right.
                        Panel optionalPanel = this.GetTemplateChild("OptionalElementPanel") as Panel;
                        if (optionalPanel != null)
                        {
                            _ImageInstance = new Image()
                            {
                                Margin = new Thickness(Padding.Left, Padding.Top, 0, Padding.Bottom),
                                Stretch = System.Windows.Media.Stretch.None
                            };
                            _ImageInstance.Bind(VerticalAlignmentProperty, this, "VerticalContentAlignment");
                            _ImageInstance.Bind(Image.SourceProperty, this, "ImageSource");

                            // The image goes right after an existing check box, or first if there
                            // is none. A check box created later is inserted at index 0, so the
                            // order stays check box, image, then pre-header.
                            int insertIndex = _CheckBoxInstance == null ? 0 : 1;
                            optionalPanel.Children.Insert(insertIndex, _ImageInstance);
                        }
                    }

                }
                if (_ImageInstance != null)
                    _ImageInstance.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                if (_ImageInstance != null)
                    _ImageInstance.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        #endregion

        #region CheckBox Property

        private void SetupCheckBox(AdvTreeNodeCheckBoxType checkBoxType)
        {
            // Nothing is built before the template is applied. OnApplyTemplate calls this again
            // with the current CheckBox value.
            if (_IsTemplateApplied)
            {
                if (checkBoxType != AdvTreeNodeCheckBoxType.None)
                {
                    if (_CheckBoxInstance == null)
                    {
                        _CheckBoxInstance = this.GetTemplateChild("CheckBox") as CheckBox;
                        if (_CheckBoxInstance == null)
                        {
                            Panel optionalPanel = this.GetTemplateChild("OptionalElementPanel") as Panel;
                            if (optionalPanel != null)
                            {
                                _CheckBoxInstance = new CheckBox();
                                _CheckBoxInstance.Bind(VerticalAlignmentProperty, this, "VerticalContentAlignment");
                                // The two-way binding keeps the node's IsChecked and the box in
                                // step, so clicking the box raises the node's Checked and
                                // Unchecked events through HandleIsCheckedChanged.
                                _CheckBoxInstance.Bind(ToggleButton.IsCheckedProperty, this, "IsChecked", BindingMode.TwoWay);
                                _CheckBoxInstance.Margin = new Thickness(Padding.Left, Padding.Top, 0, Padding.Bottom);
                                optionalPanel.Children.Insert(0, _CheckBoxInstance);
                            }
                        }
                    }

                    if (_CheckBoxInstance != null)
                    {
                        _CheckBoxInstance.Visibility = System.Windows.Visibility.Visible;
                        // Only the ThreeState type lets the box cycle through the null state.
                        _CheckBoxInstance.IsThreeState = checkBoxType == AdvTreeNodeCheckBoxType.ThreeState;
                    }
                }
                else
                {
                    if (_CheckBoxInstance != null)
                        _CheckBoxInstance.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        #endregion

        #region PreHeader Property

        private void SetupPreHeader()
        {
            // The presenter is built once and never rebuilt. Its bindings carry later changes to
            // PreHeader and PreHeaderTemplate.
            if (!_IsTemplateApplied || _PreHeaderPresenter!=null) return;
            // Nothing is created until there is content or a template to show.
            if (PreHeader == null && PreHeaderTemplate == null)
                return;

            Panel optionalPanel = this.GetTemplateChild("OptionalElementPanel") as Panel;
            if (optionalPanel == null)
                return;

            _PreHeaderPresenter = new ContentPresenter();
            _PreHeaderPresenter.Bind(ContentPresenter.ContentProperty, this, "PreHeader");
            _PreHeaderPresenter.Bind(ContentPresenter.ContentTemplateProperty, this, "PreHeaderTemplate");
            _PreHeaderPresenter.Bind(VerticalAlignmentProperty, this, "VerticalContentAlignment");
            optionalPanel.Children.Add(_PreHeaderPresenter);
        }

        #endregion

        #region ColumnDefinitions handling

        private void HandleColumnDefinitionsChanged(ColumnDefinitionCollection oldCollection, ColumnDefinitionCollection newCollection)
        {
            // Changes made before the node has a tree are ignored here. Connect replays the
            // current collection once the tree is set.
            if (this.ParentTree == null)
                return;
            if (oldCollection != null)
            {
                oldCollection.CollectionChanged -= HandleColumnDefinitionsCollectionChanged;
                oldCollection.ColumnedItems.Remove(Items);
            }
            if (newCollection != null)
            {
                // A collection with no logical parent is parented to the tree and takes the tree's
                // data context, so bindings inside the column definitions can resolve.
                if (newCollection.Parent == null)
                {
                    this.ParentTree.AddLogicalChildInternal(newCollection);
                    newCollection.Bind(DataContextProperty, this.ParentTree, DataContextProperty);
                }
                newCollection.CollectionChanged += HandleColumnDefinitionsCollectionChanged;
                // The node's own columns become the effective set for its children, replacing any
                // set a child published.
                EffectiveColumnDefinitions = newCollection;
            }
            else if (EffectiveColumnDefinitions == oldCollection)
                EffectiveColumnDefinitions = null;

            // Descendant nodes that took their columns from this node listen here and rebuild
            // their cells.
            var handler = ColumnDefinitionsChanged;
            if (handler != null)
                handler(this, new DependencyPropertyChangedEventArgs(ColumnDefinitionsProperty, oldCollection, newCollection));

            EnsureColumnsPresenter();
        }

        private void HandleColumnDefinitionsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Column edits before the template or a connection are picked up later by Connect or
            // OnApplyTemplate.
            if (!_IsTemplateApplied || !IsConnected)
                return;
            EnsureColumnsPresenter();
        }

        private void EnsureColumnsPresenter()
        {
            // The presenter is wired only when the node is expanded. HandleIsExpandedChanged calls
            // this again on expansion.
            if (!_IsTemplateApplied || !IsExpanded)
                return;
            if (ColumnDefinitions != null)
            {
                if (ColumnsPresenter == null)
                {
                    ColumnsPresenter = this.GetTemplateChild("ColumnsPresenter") as ColumnsPresenter;
                    if (ColumnsPresenter == null)
                        return;
                    // The presenter's visibility follows the items host, so column headers hide
                    // along with the children.
                    ColumnsPresenter.ColumnsOwner = this;
                    ColumnsPresenter.Bind(VisibilityProperty, ItemsHost, "Visibility");
                    ColumnsPresenter.HeaderHeightChanged += HandleColumnsPresenterHeaderHeightChanged;
                    // Header height decides how far the children are pushed down, so the host is
                    // laid out now only once the height is known, and again on every height
                    // change.
                    if (ColumnsPresenter.HeaderHeight > 0)
                        SetupItemsHostForColumnsPresenter(ColumnsPresenter);
                }
                else
                    ColumnsPresenter.Bind(VisibilityProperty, ItemsHost, "Visibility");
            }
            else if (ColumnsPresenter != null)
            {
                // With no columns left, the host's layout values are cleared by the helper below
                // and the presenter is hidden.
                SetupItemsHostForColumnsPresenter(ColumnsPresenter);
                ColumnsPresenter.Visibility = Visibility.Collapsed;
            }
        }

        private void HandleColumnsPresenterHeaderHeightChanged(object sender, EventArgs e)
        {
            ColumnsPresenter columnsPresenter = (ColumnsPresenter)sender;
            SetupItemsHostForColumnsPresenter(columnsPresenter);
        }

        private void SetupItemsHostForColumnsPresenter(ColumnsPresenter columnsPresenter)
        {
            Panel host = ItemsHost;
            if (host == null)
                return;

            if (ColumnDefinitions != null)
            {
                Thickness m = columnsPresenter.Margin;
                // The children start below the column header. For example, a presenter margin of
                // 0, header height 24, label height 0 and border 1 give the host a top margin of
                // 25 and left, right and bottom margins of 1.
                m.Top += columnsPresenter.HeaderHeight + columnsPresenter.LabelHeight + columnsPresenter.BorderThickness.Top;
                m.Left += columnsPresenter.BorderThickness.Left;
                m.Bottom += columnsPresenter.BorderThickness.Bottom;
                m.Right += columnsPresenter.BorderThickness.Right;
                host.Margin = m;
                host.ClipToBounds = true;
                host.Bind(HorizontalAlignmentProperty, columnsPresenter, "HorizontalAlignment");
                // The host width follows the presenter's items panel, or the presenter itself, and
                // clipping keeps child rows within the columns.
                DependencyObject itemsHost = columnsPresenter.ItemsHost ?? columnsPresenter as DependencyObject;
                host.Bind(WidthProperty, itemsHost, "ActualWidth");
            }
            else
            {
                // Without columns, every value set above is cleared.
                host.ClearValue(MarginProperty);
                host.ClearValue(WidthProperty);
                host.ClearValue(HorizontalAlignmentProperty);
                host.ClearValue(ClipToBoundsProperty);
            }
        }

        #endregion

        private void SetupEditor()
        {
            // Only an editable node without cells gets a header editor, and it is wired only once.
            if (!IsEditable || HasCells) return;
            if (_Editor != null) return;

            _Editor = this.GetTemplateChild("Editor") as EditingContentControl;
            if (_Editor == null)
                return;
            // When focus leaves the editor, the edit is committed. If the node keeps focus on
            // errors, it must validate first, and on failure the edit stays open.
            _Editor.IsKeyboardFocusWithinChanged += (a, b) =>
            {
                if (!_Editor.IsKeyboardFocusWithin)
                {
                    bool canProceed = true;
                    if (KeepKeyboardFocusWhenHasErrorInternal)
                        canProceed = Validate();

                    if (canProceed)
                        CommitEdit(true);
                }
            };
            // The node's IsEditing and IsDirty follow the editor's state, which CommitEdit and the
            // focus handling rely on.
            _Editor.IsEditingChanged += (a, b) =>
            {
                IsEditing = _Editor.IsEditing;
            };
            _Editor.IsDirtyChanged += (a, b) =>
            {
                IsDirty = _Editor.IsDirty;
            };
            _Editor.EditCommitted += (a, b) => { OnEditCommitted(); };

            // Validation errors bubbling from the editor are mirrored onto the Header binding.
            this.AddHandler(Validation.ErrorEvent, new EventHandler<ValidationErrorEventArgs>(HandleValidationErrorEvent));
        }

        #region ItemsSource Property

        private void HandleItemsSourceChanged(IEnumerable newList)
        {
            // While the node is disconnected, the new source is only recorded, and Connect applies
            // it later. HasItems is refreshed either way.
            if (IsConnected)
                Items.SetSourceCollection(newList);
            HasItems = Items.HasItems;
        }

        #endregion

        #region Items Handling

        private void HandleItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Make sure our Items are added as child of this presenter
            // Fix for https://connect.microsoft.com/VisualStudio/feedback/details/754241/v4-0-bindingexpressionuntyped-commits-by-view-models-property-setter-on-context-change
            if (Items.UsingInternalCollection && e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (FrameworkElement item in e.NewItems.OfType<FrameworkElement>())
                    if (LogicalTreeHelper.GetParent(item) == null)
                        AddLogicalChild(item);
            }
            if (e.OldItems != null && e.Action != NotifyCollectionChangedAction.Move)
            {
                foreach (FrameworkElement item in e.OldItems.OfType<FrameworkElement>())
                    RemoveLogicalChild(item);
            }
            // HasItems follows every change, but ItemsChanged is raised only while the node is
            // connected.
            HasItems = Items.HasItems;
            if (IsConnected)
                OnItemsChanged(e);
            if (this.RootLineAdorner != null)
            {
                // Root lines are refreshed once the application is idle, when layout has settled.
                // The adorner is checked again because it may have been dropped in the meantime,
                // and the realized descendants' lines are refreshed as well.
                this.Dispatcher.BeginInvoke(() =>
                {
                    if (this.RootLineAdorner != null)
                        this.RootLineAdorner.Refresh();
                    foreach (AdvTreeNode childNode in this.GetChildNodes(true, false))
                    {
                        if (childNode.RootLineAdorner != null)
                            childNode.RootLineAdorner.Refresh();
                    }
                }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        private ItemsCollection CreateItemsCollection()
        {
            ItemsCollection items = new ItemsCollection(this);
            ((INotifyCollectionChanged)items).CollectionChanged += HandleItemsChanged;
            return items;
        }
        #endregion

        #region EditorSettings property

        private void HandleEditorSettingsChanged(EditorSettings newSettings)
        {
            // A new EditorSettings value recalculates EditorStyle, unless another source supplies
            // the style once the local value is cleared.
            ClearValue(EditorStyleProperty);
            if (EditorStyleProperty.IsUnsetValue(this, true))
                EditorStyle = newSettings.GetEditorStyle(this);
        }

        #endregion

        #region IsExpanded Property

        private void HandleIsExpandedChanged(bool newIsExpanded)
        {
            // Events, root lines and layout react only while the node is connected, even
            // temporarily. The visual state updates in every case.
            if (IsConnected || IsConnectedTemporarily)
            {
                if (newIsExpanded)
                {
                    // The columns presenter is wired only on expansion, so it is set up before the
                    // Expanded event is raised.
                    EnsureColumnsPresenter();
                    OnExpanded();
                }
                else
                    OnCollapsed();
                SetupRootLineAdorner();
                InvalidateMeasure();
            }
            GoToExpandedState();
        }

        #endregion

        #region IsChecked Property

        private void HandleIsCheckedChanged(bool? newIsChecked)
        {
            // A disconnected node raises no events and changes no state here. Connect applies the
            // checked state through GoToState.
            if (!IsConnected && !IsConnectedTemporarily)
                return;
            // A change to null raises neither Checked nor Unchecked, but the visual state still
            // moves to Indeterminant.
            if (newIsChecked.HasValue)
            {
                if (newIsChecked.Value)
                    OnChecked();
                else
                    OnUnchecked();
            }
            GoToIsCheckedState();
        }

        #endregion

        #region Goto State methods

        private void GoToExpandedState()
        {
            VisualStateManager.GoToState(this, IsExpanded ? "Expanded" : "Collapsed", true);
        }

        private void GoToSelectionBoxState()
        {
            // The state follows the tree's SelectionBoxType, not this node's own property.
            if (ParentTree == null)
                return;
            AdvTreeSelectionBoxType selectionBoxType = ParentTree.SelectionBoxType;

            string stateName;
            if (selectionBoxType == AdvTreeSelectionBoxType.None)
                stateName = "NoSelectionBox";
            else if (selectionBoxType == AdvTreeSelectionBoxType.Contained)
                stateName = "ContainedSelectionBox";
            else
                stateName = "FullSelectionBox";

            VisualStateManager.GoToState(this, stateName, false);
            SetupSelectionBox();
        }



        private void GoToHasItemsState()
        {
            // Skipped before the template is applied, since the state groups are defined in the
            // template.
            if (!_IsTemplateApplied)
                return;
            VisualStateManager.GoToState(this, HasItems ? "HasItems" : "NoItems", false);
        }

        private void GoToHasCellsState()
        {
            VisualStateManager.GoToState(this, HasCells ? "HasCells" : "NoCells", false);
        }
        private void GoToIsCheckedState()
        {
            bool? isChecked = this.IsChecked;
            if (isChecked.HasValue)
                VisualStateManager.GoToState(this, IsChecked.Value ? "Checked" : "Unchecked", true);
            else
                VisualStateManager.GoToState(this, "Indeterminant", true); // when value is unset 
        }

        private void SetupBackgroundBorder()
        {
            Border backgroundBorder = this.GetTemplateChild("BackgroundBorder") as Border;
            if (backgroundBorder == null)
                return;

            // A negative TreeIndent margin stretches the background to the tree's left edge. For
            // example, a TreeIndent of 36 gives a left margin of -36. NaN is treated as 0.
            double indent = -TreeIndent;
            if (double.IsNaN(indent))
                indent = 0;
            backgroundBorder.Margin = new Thickness(indent, 0, 0, 0);
        }
        private void SetupSelectionBox()
        {
            SetupBackgroundBorder();
            if (_Highlights == null)
                return;

            double indent = 0;
            double paddingRight = 0;
            // Only a full selection box extends left to the tree's edge. A contained box keeps a
            // left margin of 0.
            if (ParentTree.SelectionBoxType == AdvTreeSelectionBoxType.Full)
            {
                indent = -TreeIndent;
                if (double.IsNaN(indent))
                    indent = 0;
            }

            ColumnDefinitionCollection cells = CellDefinitions;
            // Visible grid lines leave 1 unit on the right, so the highlight does not cover the
            // vertical line.
            if (cells != null && cells.ShowGridLines)
                paddingRight = 1;

            _Highlights.Margin = new Thickness(indent, 0, paddingRight, 0);
        }

        #endregion
        #endregion
    }
}
