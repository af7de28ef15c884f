/*
 * Hosts a tree whose nodes are AdvTreeNode containers created and tracked by a lazily built
 * AdvTreeItemContainerManager, which maps items, flattened row indexes and the vertical extent
 * onto each other. Most public queries, such as indexes, visible ranges, node lookup and extent,
 * forward to that manager and assume it is the tree-specific kind. Selection checks run in
 * CanAddtoCurrentSelection against the hierarchy level and parent item that OnSelectedItemChanged
 * or OnSelectedCellChanged recorded for the current selection, so those two fields must be updated
 * before any later selection is tested. Expanding to a node, computing its flattened index and
 * bringing it into view all expand collapsed ancestors first, and they refresh the extent when
 * they do so that indexes stay valid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using DevComponents.WPF.Controls;

namespace DevComponents.WPF.Controls
{

    /// <summary>
    /// AdvTree is a multi-column hierarchical tree control that supports rich content, multi-column/multi-cell layout, and more.
    /// </summary>
    [ContentProperty("Items")]
    [DesignTimeVisible(true)]
    public class AdvTree : AdvTabularControl, IItemsControl, IItemsHost
    {
        #region Static Resource Keys

        /// <summary>
        /// Identifies the BorderThickness value to use for styling the border.
        /// </summary>
        public static readonly ComponentResourceKey BorderThicknessKey = new ComponentResourceKey(typeof(AdvTree), "BorderThicknessKey");

        /// <summary>
        /// Identifies the BorderBrush value to use for styling the border.
        /// </summary>
        public static readonly ComponentResourceKey BorderBrushKey = new ComponentResourceKey(typeof(AdvTree), "BorderBrushKey");

        /// <summary>
        /// Identifies the default Background brush value to use for styling the AdvTree.
        /// </summary>
        public static readonly ComponentResourceKey BackgroundKey = new ComponentResourceKey(typeof(AdvTree), "BackgroundKey");

        /// <summary>
        /// Identifies the Padding value to use for styling the AdvTree.
        /// </summary>
        public static readonly ComponentResourceKey PaddingKey = new ComponentResourceKey(typeof(AdvTree), "PaddingKey");

        /// <summary>
        /// Identifies the Style that gets applied to the AdvTree's ScrollViewer component.
        /// </summary>
        public static readonly ComponentResourceKey ScrollViewerStyleKey = new ComponentResourceKey(typeof(AdvTree), "ScrollViewerStyleKey");

        #region Columns

        /// <summary>
        /// Identifies the DataTemplate used for the Drop Adorner on Column Headers.
        /// </summary>
        public static readonly ComponentResourceKey ColumnHeaderDropAdornerTemplateKey = new ComponentResourceKey(typeof(AdvTree), "ColumnHeaderDropAdornerTemplateKey");

        /// <summary>
        /// Identifies the DataTemplate used for the Drag Adorner on Column Headers.
        /// </summary>
        public static readonly ComponentResourceKey ColumnHeaderDragAdornerTemplateKey = new ComponentResourceKey(typeof(AdvTree), "ColumnHeaderDragAdornerTemplateKey");

        /// <summary>
        /// Identifies the Brush to use for the Column Header background.
        /// </summary>
        public static readonly ComponentResourceKey ColumnHeaderBackgroundKey = new ComponentResourceKey(typeof(AdvTree), "ColumnHeaderBackgroundKey");

        /// <summary>
        /// Identifies the Padding value used for Column Header elements.
        /// </summary>
        public static readonly ComponentResourceKey ColumnPaddingKey = new ComponentResourceKey(typeof(AdvTree), "ColumnPaddingKey");

        /// <summary>
        /// Identifies the Brush used for column header text.
        /// </summary>
        public static readonly ComponentResourceKey ColumnForegroundKey = new ComponentResourceKey(typeof(AdvTree), "ColumnForegroundKey");

        /// <summary>
        /// Identifies the Brush used to draw grid lines inside cells.
        /// </summary>
        public static readonly ComponentResourceKey GridLineBrushKey = new ComponentResourceKey(typeof(AdvTree), "GridLineBrushKey");

        #endregion

        #endregion

        /// <summary>
        /// Registers the default style key so the theme style for AdvTree is looked up, and changes
        /// the inherited HighlightSelectedCellColumnHeader default for this type only.
        /// </summary>
        static AdvTree()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(AdvTree), new FrameworkPropertyMetadata(typeof(AdvTree)));
            // Only the default changes here; any explicit setting or style on an instance still
            // overrides false.
            HighlightSelectedCellColumnHeaderProperty.OverrideMetadata(typeof(AdvTree), new FrameworkPropertyMetadata(false));
        }

        public AdvTree()
        {
            // Selected items are not kept in the order they were picked; the base class reads this
            // flag when it builds its selected item list.
            this.MaintainOrderOfSelectedItems = false;
        }

        #region Overriden Properties

        /// <summary>
        /// Gets whether grouping is supported by the control.
        /// </summary>
        public override bool CanGroup
        {
            // Always false, so the grouping support of the base tabular control is never offered
            // by the tree.
            get { return false; }
        }

        /// <summary>
        /// Gets a object that provides logical collection of items.
        /// </summary>
        public override ItemContainerManager ItemContainerManager
        {
            // Created on first access and then reused for the life of the control, so every cast
            // to AdvTreeItemContainerManager elsewhere in this class depends on this getter, or an
            // override of it, returning that type.
            get { return _ItemContainerManager ?? (_ItemContainerManager = new AdvTreeItemContainerManager(this)); }
        }

        #endregion

        #region Overriden Methods

        /// <summary>
        /// Creates or identifies the element that is used to display the given item.
        /// </summary>
        /// <returns>
        /// The element that is used to display the given item.
        ///   </returns>
        protected override AdvRowControl GetContainerForItemOverride()
        {
            // Every row container the base class generates is an AdvTreeNode, which is why other
            // methods can cast AdvRowControl to AdvTreeNode without checks.
            return new AdvTreeNode();
        }

        #region Properties

        internal VirtualizingTreePanel TreePanel
        {
            get
            {
                // Null when the template's items host is not a VirtualizingTreePanel;
                // GetNodeAt(int, bool) uses this to decide whether index lookup is possible.
                return ItemsHost as VirtualizingTreePanel;
            }
        }

        /// <summary>
        /// Gets or sets the number of tree nodes ahead of time kept in memory when control get cleaned
        /// to speed up creation of new tree nodes. Used only in virtualized scenarios when VirtualizingPanel.CleanUpVirtualizedItem
        /// attached property is set to false.
        /// </summary>
        public int VirtualizingCacheSize
        {
            // Stored on the container manager instead of a dependency property, so it cannot be
            // bound or styled and is not kept if the manager is replaced.
            get { return ((AdvTreeItemContainerManager)this.ItemContainerManager).VirtualizedNodeCacheSize; }
            set { ((AdvTreeItemContainerManager)this.ItemContainerManager).VirtualizedNodeCacheSize = value;}
        }

        /// <summary>
        /// Gets an <see cref="AdvTreeNode"/> enumeration that contains all nodes that currently exist. Nodes that are only realized but not generated will not be included in the enumeration.
        /// </summary>
        public IEnumerable<AdvTreeNode> ExistingNodes
        {
            get
            {
                // An empty tree returns an empty sequence without asking the container manager.
                if (HasItems == false) return Enumerable.Empty<AdvTreeNode>();
                return ((AdvTreeItemContainerManager)this.ItemContainerManager).ExistingTreeNodes;
            }
        }

        /// <summary>
        /// The index of the first visible node while scrolling (OffsetY)
        /// </summary>
        [Browsable(false)]
        public int FirstVisibleNodeIndex
        {
            get
            {
                // -1 means there are no items at all; it is returned before the manager is
                // consulted.
                if (HasItems == false) return -1;
                return ((AdvTreeItemContainerManager)this.ItemContainerManager).FirstVisibleTreeIndex;
            }
        }

        /// <summary>
        /// The index of the last visible node while scrolling (OffsetY)
        /// </summary>
        [Browsable(false)]
        public int LastVisibleNodeIndex
        {
            get
            {
                if (HasItems == false) return -1;
                return ((AdvTreeItemContainerManager)this.ItemContainerManager).LastVisibleTreeIndex;
            }
        }

        #region CalculateFullExtentOnLoad

        /// <summary>
        /// Identifies the CalculateFullExtentOnLoad dependency property.
        /// </summary>
        public static readonly DependencyProperty CalculateFullExtentOnLoadProperty =
            DependencyProperty.Register("CalculateFullExtentOnLoad", typeof(bool), typeof(AdvTree), new UIPropertyMetadata(true));
        /// <summary>
        /// Gets or sets whether the full vertical extent should be calculated when the tree loads data.
        /// </summary>
        [Description("Get or set whether the full vertical extent should be calculated when the tree loads data."), Category("Behavior"), Browsable(true)]
        public bool CalculateFullExtentOnLoad
        {
            // SetCurrentValue changes the effective value without removing a binding or style
            // setter that targets this property.
            get { return (bool)GetValue(CalculateFullExtentOnLoadProperty); }
            set { SetCurrentValue(CalculateFullExtentOnLoadProperty, value); }
        }

        #endregion

        #region LogicalExtent

        /// <summary>
        /// Gets the total logical extent (vertical) of the control.
        /// </summary>
        public override int LogicalExtent
        {
            get
            {
                // Zero for an empty tree; otherwise the manager computes the count of rows the
                // tree currently spans.
                if (HasItems == false) return 0;
                return ((AdvTreeItemContainerManager)this.ItemContainerManager).GetLogicalExtent();
            }
        }

        #endregion

        #region CellSelect

        /// <summary>
        /// Identifies the CellSelect dependency property.
        /// </summary>
        public static readonly DependencyProperty CellSelectProperty =
            DependencyProperty.Register("CellSelect", typeof(bool), typeof(AdvTree), new UIPropertyMetadata(false,
                delegate(DependencyObject s, DependencyPropertyChangedEventArgs e)
                {
                    ((AdvTree)s).HandleCellSelectChanged();
                }));
        /// <summary>
        /// Gets or Set whether cell selection is enabled. Ignored if no CellDefinitions are defined.
        /// </summary>
        [Browsable(true), Category("Behavior"), Description("Get or Set whether cell selection is enabled. Ignored if no CellDefinitions are defined.")]
        public bool CellSelect
        {
            // Changing this value clears the whole selection through HandleCellSelectChanged,
            // because selected rows and selected cells are tracked separately.
            get { return (bool)GetValue(CellSelectProperty); }
            set { SetValue(CellSelectProperty, value); }
        }
        #endregion

        #region DoubleClickExpandsNode

        /// <summary>
        /// Identifies the DoubleClickExpandsNode dependency property.
        /// </summary>
        public static readonly DependencyProperty DoubleClickExpandsNodeProperty =
            DependencyProperty.Register("DoubleClickExpandsNode", typeof(bool), typeof(AdvTree), new UIPropertyMetadata(true));
        /// <summary>
        /// Determines whether double clicking on a node toggles its IsExpanded state.
        /// </summary>
        [Description("Determines whether double clicking on a node toggles its IsExpanded state."), Category("Behavior"), Browsable(true)]
        public bool DoubleClickExpandsNode
        {
            get { return (bool)GetValue(DoubleClickExpandsNodeProperty); }
            set { SetValue(DoubleClickExpandsNodeProperty, value); }
        }
        #endregion

        #region EffectiveColumnDefinitions
        /// <summary>
        /// Column set whose ColumnedItems list includes this tree's root Items; the getter and
        /// setter keep that membership in step.
        /// </summary>
        private ColumnDefinitionCollection _EffectiveColumnDefinitions;
        private DispatcherOperation _ColumnedItemsAddOperation;
        internal ColumnDefinitionCollection EffectiveColumnDefinitions
        {
            get
            {
                return _EffectiveColumnDefinitions;
            }
            set
            {
                // Guards against assigning the same collection, which would otherwise remove and
                // re-add Items for no change.
                if (value == _EffectiveColumnDefinitions) return;
                if (_EffectiveColumnDefinitions != null)
                {
                    // The root Items are taken out of the old collection at once, so the old
                    // definitions stop laying out this tree before the new ones start.
                    if (_ColumnedItemsAddOperation != null) _ColumnedItemsAddOperation.Abort();
                    _EffectiveColumnDefinitions.ColumnedItems.Remove(this.Items);
                }
                _EffectiveColumnDefinitions = value;
                if (_EffectiveColumnDefinitions != null)
                {
                    // Adding to the new collection is queued at ContextIdle, so it runs after
                    // pending layout and input work; for that short time Items belongs to neither
                    // collection.
                    _ColumnedItemsAddOperation = this.Dispatcher.BeginInvoke(new Action<ItemsCollection>(_EffectiveColumnDefinitions.ColumnedItems.Add), DispatcherPriority.ContextIdle, this.Items);
                }
            }
        }
        #endregion

        #region ItemTemplate

        /// <summary>
        /// Identifies the ItemTemplate dependency property.
        /// </summary>
        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(AdvTree), new UIPropertyMetadata(null));
        /// <summary>
        /// Gets or sets the DataTemplate used to display an AdvTreeNode's content when using the Items property.
        /// </summary>
        [Browsable(true), Category("View"), Description("DataTemplate for")]
        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            // Uses SetCurrentValue, so a template bound in markup is not replaced when code
            // assigns a value.
            set { SetCurrentValue(ItemTemplateProperty, value); }
        }

        #endregion

        #region ItemTemplateSelector

        /// <summary>
        /// Identifies the ItemTemplateSelector dependency property.
        /// </summary>
        public static readonly DependencyProperty ItemTemplateSelectorProperty =
            DependencyProperty.Register("ItemTemplateSelector", typeof(System.Windows.Controls.DataTemplateSelector), typeof(AdvTree), new UIPropertyMetadata(null));
        /// <summary>
        /// Gets or sets the DataTemplateSelector that be used to identify the DataTemplate to display given an item and container.
        /// </summary>
        [Browsable(false)]
        public System.Windows.Controls.DataTemplateSelector ItemTemplateSelector
        {
            get { return (System.Windows.Controls.DataTemplateSelector)GetValue(ItemTemplateSelectorProperty); }
            set { SetCurrentValue(ItemTemplateSelectorProperty, value); }
        }

        #endregion

        #region MultiSelectRule

        /// <summary>
        /// Identifies the MultiSelectRule dependency property.
        /// </summary>
        public static readonly DependencyProperty MultiSelectRuleProperty =
            DependencyProperty.Register("MultiSelectRule", typeof(AdvTreeMultiSelectRule), typeof(AdvTree), new UIPropertyMetadata(AdvTreeMultiSelectRule.AnyNode, 
                delegate(DependencyObject s, DependencyPropertyChangedEventArgs e)
                {
                    ((AdvTree)s).HandleMultiSelectRuleChanged();
                }));
        /// <summary>
        /// Gets or sets the value that determines what nodes can be selected together when SelectionMode is either Multiple or Extended.
        /// </summary>
        [Browsable(true), Category("AdvTree"), Description("Determines what nodes can be selected together when SelectionMode is either Multiple or Extended")]
        public AdvTreeMultiSelectRule MultiSelectRule
        {
            get { return (AdvTreeMultiSelectRule)GetValue(MultiSelectRuleProperty); }
            set { SetValue(MultiSelectRuleProperty, value); }
        }

        #endregion

        #region SelectionBoxType

        /// <summary>
        /// Identifies the SelectionBoxType dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectionBoxTypeProperty =
            DependencyProperty.RegisterAttached("SelectionBoxType", typeof(AdvTreeSelectionBoxType), typeof(AdvTree),
            new FrameworkPropertyMetadata(AdvTreeSelectionBoxType.Contained));
        /// <summary>
        /// Gets or sets the value that determines how selected items are highlighted.
        /// </summary>
        [Browsable(true), Category("AdvTree"), Description("Determines how selected items are highlighted.")]
        public AdvTreeSelectionBoxType SelectionBoxType
        {
            get { return (AdvTreeSelectionBoxType)GetValue(SelectionBoxTypeProperty); }
            set { SetValue(SelectionBoxTypeProperty, value); }
        }

        #endregion

        #region ShowRootLine

        /// <summary>
        /// Identifies the ShowRootLines dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowRootLinesProperty =
            DependencyProperty.Register("ShowRootLines", typeof(bool), typeof(AdvTree), new FrameworkPropertyMetadata(false));
        /// <summary>
        /// Determines whether connecting lines between parent and child nodes are drawn.
        /// </summary>
        [Browsable(true), Category("AdvTree"), Description("Determines whether connecting lines between parent and child nodes are drawn.")]
        public bool ShowRootLines
        {
            get { return (bool)GetValue(ShowRootLinesProperty); }
            set { SetValue(ShowRootLinesProperty, value); }
        }

        #endregion

        #endregion

        #region Methods

        /// <summary>
        /// Builds the visual tree for the AdvTree when a new template is applied.
        /// </summary>
        public override void OnApplyTemplate()
        {
            // The template parts, such as ScrollViewer and ColumnsPresenter, are resolved by the
            // base class first, so they can be used below.
            base.OnApplyTemplate();
            // Handle the Items changed event in order to clear SelectedItems
            // This could be done in each node but this is easier
            this.AddHandler(AdvTreeNode.ItemsChangedEvent, new ItemsChangedRoutedEventHandler(HandleChildNodeItemsChanged));

            // Column headers are shown only when both the presenter part and column definitions
            // exist; PrepareColumnDefinitions handles later changes to the definitions.
            if (ColumnsPresenter != null && ColumnDefinitions != null)
            {
                ColumnsPresenter.Visibility = System.Windows.Visibility.Visible;
            }


            // A faint text at 5 percent opacity that is ignored by hit testing, so clicks go
            // through to the nodes beneath it.
            var temp = new TextBlock() { Text = "Trial Version", Opacity = 0.05, IsHitTestVisible = false };
            var viewBox = new Viewbox()
            {
                Stretch = Stretch.Uniform,
                Child = temp,
                MaxHeight = 50,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            // Spanning five rows and columns lets the Viewbox cover the whole grid area; the
            // Viewbox scales the text uniformly up to a height of 50 at the bottom center.
            Grid.SetRowSpan(viewBox, 5);
            Grid.SetColumnSpan(viewBox, 5);
            // The overlay is placed into the first Grid found among the template's descendants.
            var border = this.GetFirstDescendent<Grid>(null);
            border.Children.Add(viewBox);
        }

        /// <summary>
        /// Is called before the KeyDown event occurs. This event allows the class to implement default handling for its keys. Derived classes should call the base class's OnPreviewKeyDown method when overriding this method.
        /// </summary>
        /// <param name="e">The event data for the System.Windows.Input.Keyboard.KeyDown event.</param>
        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // Paging needs the template's ScrollViewer; without one no keys are handled here and
            // the base class does not see them either.
            if (ScrollViewer == null) return;
            // Page Down moves by one viewport but keeps the last visible row on screen, which
            // becomes the first row of the new view.
            if (e.Key == Key.Next)
            {
                e.Handled = true;
                // Example: offset 10 and a viewport of 20 rows give 30 here, which the adjustment
                // below turns into 29.
                double offset = ScrollViewer.VerticalOffset + ScrollViewer.ViewportHeight;

                // With content scrolling the offsets are counted in rows, so stepping back one
                // unit keeps exactly one row of overlap.
                if (ScrollViewer.CanContentScroll)
                {
                    offset--;
                }
                else
                {
                    // In pixel scrolling one row's height is estimated by dividing the pixel
                    // extent by the full extent count from the manager; for example, 2000 pixels
                    // over 100 rows gives 20 pixels.
                    double pixelPerRow = ScrollViewer.ExtentHeight / ((AdvTreeItemContainerManager)this.ItemContainerManager).GetFullExtent(null);
                    offset -= pixelPerRow;
                }
                // Bound to max value
                if (offset > ScrollViewer.ExtentHeight - ScrollViewer.ViewportHeight)
                    offset = ScrollViewer.ExtentHeight - ScrollViewer.ViewportHeight;
                // After the clamp above, the offset never passes the last full page.
                ScrollViewer.ScrollToVerticalOffset(offset);
            }
            else if (e.Key == Key.Prior)
            {
                // Page Up mirrors Page Down: it moves up one viewport and then back one row, so
                // the old top row stays visible at the bottom.
                e.Handled = true;
                double offset = ScrollViewer.VerticalOffset - ScrollViewer.ViewportHeight;
                // Example in row units: offset 30 and viewport 20 give 10, then 11 after adding
                // one row.
                if (ScrollViewer.CanContentScroll)
                {
                    // Remap
                    offset++;
                }
                else
                {
                    // Uses the same per-row pixel estimate as Page Down, and assumes the full
                    // extent is not zero.
                    double pixelPerRow = ScrollViewer.ExtentHeight / ((AdvTreeItemContainerManager)this.ItemContainerManager).GetFullExtent(null);
                    offset += pixelPerRow;
                }
                // Clamped at the top, so paging up near the start lands exactly at offset 0.
                if (offset < 0) offset = 0;
                ScrollViewer.ScrollToVerticalOffset(offset);
            }
            else if (e.Key == Key.Home && ModifierKeys.Control == Keyboard.Modifiers)
            {
                e.Handled = true;
                ScrollViewer.ScrollToHome();
                // The lookup is queued at ContextIdle so the scroll is processed and the first row
                // can be realized before node 0 is fetched, selected and focused.
                this.Dispatcher.BeginInvoke(delegate()
                {
                    AdvTreeNode node = GetNodeAt(0, false);
                    if (node == null) return;
                    node.IsSelected = true;
                    node.Focus();
                }, DispatcherPriority.ContextIdle);
            }
            else if (e.Key == Key.End && ModifierKeys.Control == Keyboard.Modifiers)
            {
                e.Handled = true;
                ScrollViewer.ScrollToEnd();
                // Like Ctrl+Home, selection is deferred until after the scroll to the end has been
                // processed.
                this.Dispatcher.BeginInvoke(delegate()
                {
                    // With content scrolling the extent height is a row count, so extent minus one
                    // is the flattened index of the last row; in pixel scrolling the row count
                    // comes from the manager's full extent.
                    int rowCount = ScrollViewer.CanContentScroll ? (int)ScrollViewer.ExtentHeight : ((AdvTreeItemContainerManager)this.ItemContainerManager).GetFullExtent(null);
                    AdvTreeNode node = GetNodeAt(rowCount - 1, false);
                    if (node == null) return;
                    node.IsSelected = true;
                    node.Focus();
                }, DispatcherPriority.ContextIdle);
            }

            // Keys not handled above, including Home and End without Control, go to the base
            // control's own navigation.
            if (!e.Handled)
                base.OnKeyDown(e);
        }

        /// <summary>
        /// Retrieves the index of an item including items that have not been realized.
        /// </summary>
        /// <param name="item">Item to retrieve index for. Item can be both regular item, or AdvTreeNode if it has no item.</param>
        /// <returns>Index or -1 if index could not be obtained.</returns>
        public override int IndexFromItem(object item)
        {
            // The container is created for the item if it is not realized yet, which lets items
            // that are not on screen still report an index.
            AdvTreeNode node = (this.ItemContainerManager as AdvTreeItemContainerManager)?.ContainerFromItem(item, true, false, null);
            if (node == null) return -1;

            return IndexFromContainer(node);
        }

        /// <summary>
        /// Retrieves the index of the node generated for the specified node. Only looks at currently realized nodes.
        /// </summary>
        /// <param name="node">Node for which to the verify index.</param>
        /// <returns>Index or -1 if no generated node exist for specified item.</returns>
        public override int IndexFromContainer(AdvRowControl node)
        {
            // The cast assumes a tree node; IndexOf expands any collapsed ancestors of the node as
            // a side effect before it computes the index.
            return IndexOf((AdvTreeNode)node);
        }

        /// <summary>
        /// Returns the node for the specified index. Returns null if index is outside of currently generated nodes range or node does not exist.
        /// </summary>
        /// <param name="index">Zero based index of the node in flatten tree.</param>
        /// <param name="create">When set to true node is generated if it does not exist.</param>
        /// <returns>Node or null</returns>
        public override AdvRowControl ContainerFromIndex(int index, bool create = false)
        {
            // Unlike GetNodeAt(int, bool), this does not require a VirtualizingTreePanel and asks
            // the manager directly.
            return ((AdvTreeItemContainerManager)this.ItemContainerManager).GetNodeAtFlattenedIndex(index, create);
        }

        /// <summary>
        /// Gets whether cell selection is on which means that individual cells can be selected.
        /// </summary>
        protected internal override bool CellSelectInternal
        {
            // The base class reads cell mode through this property, so the CellSelect dependency
            // property is the only switch.
            get { return this.CellSelect; }
        }

        /// <summary>
        /// Gets the list of currently existing row elements.
        /// </summary>
        public override IEnumerable<AdvRowControl> ExistingRows
        {
            // Lets the base class iterate tree nodes as generic rows, for example when selection
            // visuals are reapplied.
            get { return this.ExistingNodes; }
        }

        /// <summary>
        /// Gets whether the control itself handles scrolling and not using the ScrollViewer. Specialized tabular controls need to implement scrolling.
        /// </summary>
        protected override bool HandlesScrolling
        {
            // True tells the base class that this control performs its own paging, which OnKeyDown
            // does for Page Up, Page Down and Ctrl+Home and Ctrl+End.
            get { return true; }
        }


        #endregion

        #endregion

        #region Internal Implementation

        /// <summary>
        /// Hierarchy level of the current single selected row or cell, used by the SameLevel rule;
        /// -1 when nothing is selected.
        /// </summary>
        private int _CurrentSelectionHierarchyLevel;
        /// <summary>
        /// Parent item of the current selection, or this tree when the selection is a root node;
        /// compared by reference for the SameParent rule.
        /// </summary>
        private object _CurrentSelectionParentItem;
        /// <summary>
        /// Backing field for the lazily created ItemContainerManager property.
        /// </summary>
        private AdvTreeItemContainerManager _ItemContainerManager;

        #region Select

        /// <summary>
        /// Raises the SelectionChanging event. Called when selection has changed due to user action..
        /// </summary>
        /// <param name="selectedRow">The row that has been added or not added to current selection.</param>
        /// <returns>True if action should be performed, otherwise false</returns>
        protected override bool CanAddtoCurrentSelection(AdvRowControl selectedRow)
        {
            // The base rules, such as selection mode, run first; the tree rules below can only
            // narrow what they allow.
            if (!base.CanAddtoCurrentSelection(selectedRow)) return false;

            AdvTreeNode node = (AdvTreeNode)selectedRow;
            // SelectedItem is the anchor: the candidate is compared against it and against the
            // parent and level recorded when it was selected.
            object selectedItem = node.Item;
            object currentItem = SelectedItem;
            bool allowed = true;

            // MultiSelectRule is tested as bit flags, so several rules can apply together; for
            // example, SameParent combined with SameType requires both.
            if ((this.MultiSelectRule & AdvTreeMultiSelectRule.SameParent) == AdvTreeMultiSelectRule.SameParent)
            {
                // The first selection always passes because currentItem is null. Root nodes pass
                // only when the anchor was also a root, because OnSelectedItemChanged records this
                // tree as the parent of a root node.
                allowed = (currentItem == null || (node.ParentNode != null && node.ParentNode.Item == _CurrentSelectionParentItem) ||
                    (node.ParentNode == null && _CurrentSelectionParentItem == this));
            }
            // Each later rule runs only if the earlier ones allowed the row, so the first rule
            // that fails decides the result.
            if (allowed && (this.MultiSelectRule & AdvTreeMultiSelectRule.SameLevel) == AdvTreeMultiSelectRule.SameLevel)
            {
                allowed = (currentItem == null || node.HierarchyLevel == _CurrentSelectionHierarchyLevel);
            }
            if (allowed && (this.MultiSelectRule & AdvTreeMultiSelectRule.SameType) == AdvTreeMultiSelectRule.SameType)
            {
                // The candidate must be an instance of the anchor's runtime type or a type derived
                // from it; with a Base anchor a Derived item passes, but with a Derived anchor a
                // Base item fails.
                allowed = (currentItem == null || currentItem.GetType().IsInstanceOfType(selectedItem));
            }

            return allowed;
        }

        /// <summary>
        /// Raises the SelectionChanging event. Called when selection has changed due to user action..
        /// </summary>
        /// <param name="selectedCell">The cell that has been added or not added to current selection.</param>
        /// <returns>True if action should be performed, otherwise false</returns>
        protected override bool CanAddtoCurrentSelection(AdvCellControl selectedCell)
        {
            // The cell version uses SelectedCell as the anchor, and the parent and level come from
            // the cell's row node.
            if (!base.CanAddtoCurrentSelection(selectedCell)) return false;

            var currentSelection = SelectedCell;
            AdvTreeNode node = (AdvTreeNode)selectedCell.ParentRow;
            bool allowed = true;

            // The same parent rule as the row version; a cell in a root row matches only when the
            // anchor cell was in a root row.
            if ((this.MultiSelectRule & AdvTreeMultiSelectRule.SameParent) == AdvTreeMultiSelectRule.SameParent)
            {
                allowed = (currentSelection == null || (node.ParentNode != null && node.ParentNode.Item == _CurrentSelectionParentItem) ||
                    (node.ParentNode == null && _CurrentSelectionParentItem == this));
            }
            if (allowed && (this.MultiSelectRule & AdvTreeMultiSelectRule.SameLevel) == AdvTreeMultiSelectRule.SameLevel)
            {
                allowed = (currentSelection == null || node.HierarchyLevel == _CurrentSelectionHierarchyLevel);
            }
            if (allowed && (this.MultiSelectRule & AdvTreeMultiSelectRule.SameType) == AdvTreeMultiSelectRule.SameType)
            {
                // The type test uses the anchor cell's row item against the candidate row's item,
                // with the same direction as the row version.
                allowed = (currentSelection == null || currentSelection.RowItem.GetType().IsInstanceOfType(node.Item));
            }
            // This rule applies only to cells: the candidate must share its column definition with
            // the anchor cell, compared by reference.
            if (allowed && (this.MultiSelectRule & AdvTreeMultiSelectRule.SameColumn) == AdvTreeMultiSelectRule.SameColumn)
            {
                allowed = (currentSelection == null || currentSelection.Definition == selectedCell.CellDefinition);
            }

            return allowed;
        }

        /// <summary>
        /// Raises the SelectionChanged event. Called when single Row selection in selection has changed due to user action..
        /// </summary>
        /// <param name="oldSelectedItem">Previously selected item.</param>
        /// <param name="newSelectedItem">Current selected item.</param>
        /// <param name="selectedRow">Selected row.</param>
        protected override void OnSelectedItemChanged(object oldSelectedItem, object newSelectedItem, AdvRowControl selectedRow)
        {
            // The base class raises its events first; the anchor data is updated after, so it is
            // ready for the next CanAddtoCurrentSelection call.
            base.OnSelectedItemChanged(oldSelectedItem, newSelectedItem, selectedRow);
            AdvTreeNode node = (AdvTreeNode)selectedRow;
            if (node != null)
            {
                // These two values stay in place until the next change of selection, and every
                // later rule check compares against them.
                _CurrentSelectionHierarchyLevel = node.HierarchyLevel;
                // This tree itself is recorded as the parent of root nodes, so the SameParent
                // check can recognize other root nodes by reference.
                _CurrentSelectionParentItem = (node.ParentNode != null ? node.ParentNode.Item : this);
            }
            else
            {
                // Clearing the selection resets the anchor data; because the current item is then
                // null, the next selection passes all rules.
                _CurrentSelectionHierarchyLevel = -1;
                _CurrentSelectionParentItem = null;
            }
        }

        /// <summary>
        /// Raises the SelectionChanged event. Called when single cell selection in cell has changed due to user action..
        /// </summary>
        /// <param name="oldSelectedCellData">Previously selected cell data.</param>
        /// <param name="newSelectedCellData">Current selected cell data.</param>
        /// <param name="selectedCell">Selected cell.</param>
        protected override void OnSelectedCellChanged(AdvCellSelectionData oldSelectedCellData, AdvCellSelectionData newSelectedCellData, AdvCellControl selectedCell)
        {
            // Cell selection updates the same anchor fields as row selection, using the cell's
            // parent node.
            base.OnSelectedCellChanged(oldSelectedCellData, newSelectedCellData, selectedCell);
            AdvTreeCell cell = (AdvTreeCell)selectedCell;
            if (cell != null)
            {
                // Assumes a selected cell always has a parent node; the level and grandparent item
                // come from that row.
                _CurrentSelectionHierarchyLevel = cell.ParentNode.HierarchyLevel;
                _CurrentSelectionParentItem = (cell.ParentNode.ParentNode != null ? cell.ParentNode.ParentNode.Item : this);
            }
            else
            {
                _CurrentSelectionHierarchyLevel = -1;
                _CurrentSelectionParentItem = null;
            }
        }

        #endregion

        #region Columns

        /// <summary>
        /// Runs whenever the column definitions collection is replaced; it ties the new set's grid
        /// line brush to the control and shows or hides the header row.
        /// </summary>
        protected override void PrepareColumnDefinitions(ColumnDefinitionCollection oldCollection, ColumnDefinitionCollection newCollection)
        {
            base.PrepareColumnDefinitions(oldCollection, newCollection);
            if (newCollection != null)
            {
                // The two-way binding is added only if the collection has no value of its own for
                // the brush, so an explicitly set brush is kept.
                if (ColumnDefinitionCollection.GridLineBrushProperty.IsUnsetValue(newCollection, true))
                    newCollection.Bind(ColumnDefinitionCollection.GridLineBrushProperty, this, AdvTabularControl.HorizontalGridLineBrushProperty, BindingMode.TwoWay);
                if (ColumnsPresenter != null)
                {
                    ColumnsPresenter.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                // With no column definitions the header presenter collapses and takes no layout
                // space.
                if (ColumnsPresenter != null)
                {
                    ColumnsPresenter.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        #endregion

        #endregion

        #region Public implementation

        /// <summary>
        /// Removes a child item from the Items/ItemsSource or from the parent node's Items/ItemsSource.
        /// </summary>
        /// <param name="item">The item to remove.</param>
        public override void Remove(object item)
        {
            // Only an existing container is looked up; an item with no container is not removed
            // from any collection.
            var node = (AdvTreeNode)this.ContainerFromItem(item, false);
            if (node == null) return;
            // When the removed node is the active one, focus moves first: up one node, or to the
            // next sibling if it cannot move up, or to the tree itself as a last resort. The
            // selection follows the move only in Single mode.
            if (item == this.ActiveItem)
            {
                // Node being removed is the active child node - navigate away before we get container to it
                if (!node.NavigateUp(System.Windows.Input.KeyboardNavigationMode.Once, this.SelectionMode == System.Windows.Controls.SelectionMode.Single, false))
                {
                    if (node.NextSibling != null)
                        node.NextSibling.NavigateTo(NavigationDirection.Down, this.SelectionMode == System.Windows.Controls.SelectionMode.Single, false);
                    else
                        this.Focus();
                }
            }
            // Child nodes remove the item through their parent node; root items are removed from
            // Items only when the collection allows removal, otherwise nothing happens.
            if (node.ParentNode != null)
            {
                node.ParentNode.Remove(node.Item);
            }
            else
            {
                if (this.Items.CanRemove) this.Items.Remove(item);
            }
        }

        /// <summary>
        /// Makes sure that the node is visible
        /// </summary>
        /// <param name="node">Node to bring into view.</param>
        /// <param name="includeExpandedChildNodes">Indicates whether node expanded child nodes should also be scrolled into view.</param>
        /// <returns>The position at which the node was actually brought into view.</returns>
        public double BringIntoView(AdvTreeNode node, bool includeExpandedChildNodes)
        {
            // The result adds the position of the children scroll and the position of the node
            // scroll, so it is not a single offset when both are done.
            double position = 0;
            // Getting the index expands any collapsed ancestors of the node, so it can be scrolled
            // to even if it was hidden.
            int flatIndex = IndexFromContainer(node);

            // Example: at flat index 10 with 3 child items, index 13 is brought into view first
            // and then index 10, so the node ends up visible with as many children as fit.
            if (includeExpandedChildNodes && node.IsExpanded)
            {
                // Bring node's children into view first.
                position = this.BringIntoView(flatIndex + node.ItemContainerManager.ItemCount);
            }


            // Bring the node into view
            position += this.BringIntoView(flatIndex);

            // Returns 0 only if both scroll calls reported position 0.
            return position;
        }

        /// <summary>
        /// Removes a node from the tree.
        /// </summary>
        /// <param name="node">Node to remove</param>
        public void Remove(AdvTreeNode node)
        {
            // Only list-backed Items collections are handled, by index; for other collections the
            // method returns without removing anything and without an error.
            if (node == null) throw new ArgumentNullException("node");
            if (node.ParentNode != null)
            {
                // The node's position is taken from the parent node's own manager, so the index
                // counts only direct children and not flattened rows.
                if (node.ParentNode.Items.IsList)
                {
                    node.ParentNode.Items.RemoveAt(node.ParentNode.ItemContainerManager.IndexFromContainer(node));
                    return;
                }
            }
            else
            {
                // Root nodes are removed by their index among the root items, as reported by the
                // tree's manager.
                if (this.Items.IsList)
                {
                    this.Items.RemoveAt(this.ItemContainerManager.IndexFromContainer(node));
                    return;
                }
            }
        }

        /// <summary>
        /// Collapses all expanded nodes.
        /// </summary>
        /// <param name="deep">Indicates whether collapse should be recursive</param>
        public void CollapseAll(bool deep)
        {
            // Does nothing if the manager is not the tree-specific kind.
            if (!(this.ItemContainerManager is AdvTreeItemContainerManager container)) return;

            // Layout is suspended so collapsing many nodes triggers one layout update at the end
            // instead of one per node.
            container.SuspendLayout();

            // The expanded nodes are fetched once before the loop; each node is then collapsed,
            // recursively when deep is true.
            foreach (AdvTreeNode node in container.GetExpandedNodes(null, true))
            {
                node.Collapse(deep);
            }

            // Layout must be resumed here; passing true resumes with an update so the collapsed
            // rows are shown.
            container.ResumeLayout(true);
        }

        /// <summary>
        /// Expands all nodes from the root node to the specified level.
        /// </summary>
        /// <param name="level">Level to expand to</param>
        public void ExpandToLevel(int level = 0)
        {
            // Like CollapseAll, it requires the tree-specific manager and otherwise does nothing.
            if (!(this.ItemContainerManager is AdvTreeItemContainerManager container)) return;

            // The window shows a wait cursor during the expansion, and the local value is cleared
            // afterwards so the inherited cursor returns.
            var window = Window.GetWindow(this);
            if(window != null)
                window.Cursor = Cursors.Wait;

            // Each container the manager yields is asked to expand down to the given level;
            // non-node containers are skipped by OfType.
            foreach (AdvTreeNode node in container.AllContainersTemporary.OfType<AdvTreeNode>())
            {
                node.ExpandToLevel(level);
            }

            // The null-conditional call covers a tree that is not hosted in a window, where no
            // cursor was set.
            window?.ClearValue(Window.CursorProperty);
        }

        /// <summary>
        /// Makes sure that the node is expanded and returns it.
        /// </summary>
        /// <param name="item">Item for which to expand.</param>
        /// <param name="method">Specifies the method that is used to find the AdvTreeNode.</param>
        /// <param name="select">Specifies whether returned node is also selected.</param>
        /// <returns></returns>
        public AdvTreeNode ExpandToItem(object item, AdvTreeNodeSearchMethod method, bool select)
        {
            // The lookup creates containers if needed, so an item deep in a collapsed branch can
            // still be found before it is expanded.
            AdvTreeNode node = this.FindNode(item, method, true);
            if (node == null) return null;
            return ExpandToNode(node, select);
        }

        /// <summary>
        /// Makes sure that the node is expanded and returns it.
        /// </summary>
        /// <typeparam name="T">Type of the item.</typeparam>
        /// <param name="itemMatch">Predicate that is called to inspect node Item property or AdvTreeNode if specific node is required.</param>
        /// <param name="method">Specifies the method that is used to find the AdvTreeNode.</param>
        /// <param name="select">Specifies whether returned node is also selected.</param>
        /// <returns></returns>
        public AdvTreeNode ExpandToItem<T>(Predicate<T> itemMatch, AdvTreeNodeSearchMethod method, bool select)
        {
            // The predicate version searches by match instead of by item; the found node goes
            // through the same expand, scroll and select steps.
            AdvTreeNode node = this.FindNode(itemMatch, method);
            if (node == null) return null;
            return ExpandToNode(node, select);
        }

        /// <summary>
        /// Finds the node for an item. NodeTraversal walks the nodes through TreeTraversalHelper,
        /// while other methods ask the container manager. searchCollapsedNodes is passed only to
        /// the manager path, and null is returned if the manager is not the tree kind.
        /// </summary>
        public AdvTreeNode FindNode(object item, AdvTreeNodeSearchMethod method, bool createIfUnrealized = true, 
            bool? searchCollapsedNodes = null)
        {
            // The traversal path ignores searchCollapsedNodes and passes only the create flag.
            if (method == AdvTreeNodeSearchMethod.NodeTraversal)
                return TreeTraversalHelper.FindNodeForItem(this, item, createIfUnrealized);

            // Pattern matching both tests and casts the manager, so a manager of another type
            // falls through to null.
            if (this.ItemContainerManager is AdvTreeItemContainerManager container)
                return container.ContainerFromItem(item, createIfUnrealized, true, searchCollapsedNodes);

            return null;
        }

        /// <summary>
        /// Same dispatch as FindNode(object, ...), but items are matched with a predicate over T.
        /// </summary>
        public AdvTreeNode FindNode<T>(Predicate<T> itemMatch, AdvTreeNodeSearchMethod method, bool createIfUnrealized = true)
        {
            if (method == AdvTreeNodeSearchMethod.NodeTraversal)
                return TreeTraversalHelper.FindNodeForItem(this, itemMatch, createIfUnrealized);

            if (this.ItemContainerManager is AdvTreeItemContainerManager container)
                return container.FindContainerForItem(itemMatch, createIfUnrealized, true);

            return null;
        }

        /// <summary>
        /// Checks whether an item is selected without needing its node, so it works for items that
        /// have no container.
        /// </summary>
        public bool IsItemSelected(object item)
        {
            // In Single mode the check is reference equality against SelectedItem, because == on
            // object compares references.
            if (this.SelectionMode == System.Windows.Controls.SelectionMode.Single)
                return this.SelectedItem == item;
            else
            {
                // In other modes it uses the SelectedItems collection's Contains, and a null
                // collection means not selected.
                return this.SelectedItems != null && this.SelectedItems.Contains(item);
            }
        }

        /// <summary>
        /// Gets the node at specified coordinates. If matching node is not found, or node is hidden, null is returned. 
        /// Coordinates are relative to the AdvTree origin.
        /// </summary>
        /// <param name="position">X,Y Position of the node.</param>
        /// <returns>Matching node or null</returns>
        public AdvTreeNode GetNodeAt(Point position)
        {
            // Hit testing returns the first AdvTreeNode under the point; hidden nodes do not take
            // part in hit testing, which is why null is returned for them.
            return new HitTestHelper<AdvTreeNode>().FindOne(this, position);
        }

        /// <summary>
        /// Gets the node at specified vertical coordinate. If matching node is not found, or node is hidden, null is returned. 
        /// Coordinate is relative to the AdvTree origin.
        /// </summary>
        /// <param name="y">Y Vertical position for node.</param>
        /// <returns>Matching node or null</returns>
        public AdvTreeNode GetNodeAtVerticalPosition(double y)
        {
            // A horizontal line across the full control width at height y is hit tested, so any
            // node crossing that height matches, whatever its indentation.
            LineGeometry lg = new LineGeometry(new Point(0, y), new Point(this.ActualWidth, y));
            return new HitTestHelper<AdvTreeNode>().FindOne(this, lg);
        }

        /// <summary>
        /// Returns the node for the specified index. This method will throw exception if index parameter is larger or smaller than valid range.
        /// Tree must use virtualization otherwise null is returned.
        /// </summary>
        /// <param name="index">Zero based index of the node in flatten tree.</param>
        /// <param name="create">When set to true node is generated if it does not exist.</param>
        /// <returns>Node or null.</returns>
        public AdvTreeNode GetNodeAt(int index, bool create = false)
        {
            // Index lookup is only done when the items host is a VirtualizingTreePanel; otherwise
            // null is returned even for valid indexes.
            VirtualizingTreePanel vp = TreePanel;
            return vp != null ? ((AdvTreeItemContainerManager)this.ItemContainerManager).GetNodeAtFlattenedIndex(index, create) : null;
            
        }

        /// <summary>
        /// Retrieves the index of the node in flatten tree. Only nodes that exist are looked at.
        /// </summary>
        /// <param name="node">Node for which to the verify index.</param>
        /// <returns></returns>
        public int IndexOf(AdvTreeNode node)
        {
            // IndexOf expands collapsed ancestors of the node before it computes the index, so
            // calling it can change what the tree shows.
            return GetFlattenedIndexOfNode(node);
        }

        /// <summary>
        /// Ensures that the vertical extent of the tree is accurate based on the nodes that exist.
        /// </summary>
        /// <param name="method">The method to use to calculate tree extent.</param>
        /// <param name="itemsSourceBindingPath">When ColumnTreeSearchMethod is Binding this property specifies the binding path
        /// on the ItemsSource collaction of child items. This can be optionally set in order to avoid binding reflection and
        /// checks on each tree node. If method is not binding and this property is not used it can be set to null.</param>
        /// <param name="isExpandedBindingPath">When ColumnTreeSearchMethod is Binding this optional property specifies the binding path to the
        /// item property that controls the IsExpanded property on a node for a given item.</param>
        public void EnsureAccurateExtent(AdvTreeNodeSearchMethod method, string itemsSourceBindingPath = null,
            string isExpandedBindingPath = null)
        {
            // The traversal path passes fixed arguments to the manager and needs no binding paths.
            if (method == AdvTreeNodeSearchMethod.NodeTraversal)
            {
                ((AdvTreeItemContainerManager)this.ItemContainerManager).EnsureAccurateExtent(null, true, 1999, 3);
                return;
            }
            
            // Missing paths are read from the bindings of the first realized container, on the
            // assumption that all nodes bind ItemsSource and IsExpanded in the same way.
            if (itemsSourceBindingPath == null || isExpandedBindingPath == null)
            {
                // If no container is realized yet, no paths can be found and the method returns
                // without updating the extent.
                var current = this.ItemContainerManager.RealizedContainers.FirstOrDefault();
                if (current == null) return;
                BindingExpression b;
                if (itemsSourceBindingPath == null)
                {
                    // Only a binding with a property path gives a usable path; other bindings
                    // leave the path null and cause the exception below.
                    b = current.GetBindingExpression(AdvTabularControl.ItemsSourceProperty);
                    if (b != null && b.ParentBinding.Path != null)
                        itemsSourceBindingPath = b.ParentBinding.Path.Path;
                }
                // Each path is checked right after it is inferred, so a missing ItemsSource
                // binding is reported before the IsExpanded binding is looked at.
                if (itemsSourceBindingPath == null)
                    throw new InvalidOperationException("Either there is no binding for a node's ItemsSource or the binding does not have a path defined.");
                if (isExpandedBindingPath == null)
                {
                    // The IsExpanded path lets the manager decide which items count as expanded,
                    // so it can include their children in the extent.
                    b = current.GetBindingExpression(AdvTreeNode.IsExpandedProperty);
                    if (b != null && b.ParentBinding.Path != null)
                        isExpandedBindingPath = b.ParentBinding.Path.Path;
                }
                if (isExpandedBindingPath == null)
                    throw new InvalidOperationException("Either there is no binding for a node's IsExpanded property or the binding does not have a path defined.");
            }
            ((AdvTreeItemContainerManager)this.ItemContainerManager).EnsureAccurateExtent(itemsSourceBindingPath, isExpandedBindingPath, true);
        }

        /// <summary>
        /// Expands every collapsed ancestor of the node, walking from its parent up to the root, so
        /// the node has a real row position. It then returns the manager's flattened index, or -1
        /// if the manager is not the tree kind.
        /// </summary>
        private int GetFlattenedIndexOfNode(AdvTreeNode node)
        {
            if (!(this.ItemContainerManager is AdvTreeItemContainerManager containerManager)) return -1;
            bool needsExtentUpdate = false;
            // Setting IsExpanded on an ancestor changes how many rows come before the node; this
            // is why the flag below is recorded.
            AdvTreeNode parentNode = node.ParentNode;
            while (parentNode != null)
            {
                if (!parentNode.IsExpanded)
                {
                    needsExtentUpdate = true;
                    parentNode.IsExpanded = true;
                }
                parentNode = parentNode.ParentNode;
            }
            // The extent is recalculated only when an ancestor was actually expanded, which avoids
            // the cost for nodes that are already visible.
            if (needsExtentUpdate)
                containerManager.EnsureAccurateExtent(null, true, 1999, 3);

            // The index is read after the expansion and extent update, so it reflects the rows
            // that have just appeared.
            return containerManager.GetFlattenedIndexOf(node);
        }

        /// <summary>
        /// Expands the ancestors of the node, scrolls to it, optionally selects it and returns the
        /// container that shows its item after the scroll.
        /// </summary>
        private AdvTreeNode ExpandToNode(AdvTreeNode node, bool select)
        {
            // The item is remembered before scrolling, because scrolling a virtualized tree can
            // give this container a different item.
            object nodeItem = node.Item;
            int nodeIndex = GetFlattenedIndexOfNode(node);
            this.BringIntoView(nodeIndex);
            // If the container now shows a different item, the node at the same flattened index is
            // fetched again and created if needed.
            if (node.Item != nodeItem)
            {
                node = ContainerFromIndex(nodeIndex, true) as AdvTreeNode;
            }

            // Selection uses the node as it is after scrolling; a null from the lookup above skips
            // selection and is returned as is.
            if (select && node != null)
            {
                node.IsSelected = true;
            }

            return node;
        }

        /// <summary>
        /// Keeps the selection in step when items are removed anywhere in the tree; the handler
        /// receives ItemsChanged events that bubble up from nodes and is registered in
        /// OnApplyTemplate.
        /// </summary>
        private void HandleChildNodeItemsChanged(object sender, ItemsChangedRoutedEventArgs e)
        {
            // Only Remove actions are handled; for example, a Replace or Reset does not change the
            // selection here.
            if (e.OriginalArgs.Action != NotifyCollectionChangedAction.Remove) return;
            // If items are being removed from sub node
            foreach (object item in e.OriginalArgs.OldItems)
            {
                // SelectedItems is touched only outside Single mode; in Single mode only
                // SelectedItem is compared below.
                if(this.SelectionMode != System.Windows.Controls.SelectionMode.Single  && this.SelectedItems.Contains(item))
                    this.SelectedItems.Remove(item);
                // Comparison is by reference, so an equal but different instance that is still
                // selected is not cleared.
                if (this.SelectedItem == item)
                    this.SelectedItem = null;
            }
        }

        /// <summary>
        /// A selection made under the old rule may break the new rule, so it is cleared instead of
        /// checked item by item.
        /// </summary>
        private void HandleMultiSelectRuleChanged()
        {
            ClearSelection();
        }
        
        /// <summary>
        /// Switching between row and cell selection clears the current selection, which also resets
        /// the recorded anchor level and parent.
        /// </summary>
        private void HandleCellSelectChanged()
        {
            ClearSelection();
        }

        /// <summary>
        /// Keeps exactly one tree color dictionary in the effective visual style's merged
        /// dictionaries, chosen by the style: an Office 2010 style for skinned styles, an Explorer
        /// style for WindowsExplorer, and none otherwise. Existing nodes then refresh their
        /// selection box.
        /// </summary>
        protected override void UpdateVisualStyle()
        {
            VisualStylesDictionary d;
            var visualStyle = VisualStyleManager.GetEffectiveVisualStyle(this, out d);
            // The Default style, or a style with no dictionary, leaves all resources unchanged and
            // nodes are not refreshed.
            if (visualStyle == VisualStyle.Default || d == null) return;

            // SingleOrDefault expects at most one tree color dictionary among the merged
            // dictionaries and throws if there are more.
            var colorTable = d.MergedDictionaries.OfType<AdvTreeVisualStyleDictionary>().SingleOrDefault();

            var office2010SkinColor = VisualStyleManager.GetOffice2010SkinColor(visualStyle);
            // Any style with a skin color other than Default takes the Office 2010 path, whatever
            // else the style is.
            if (office2010SkinColor != Office2010SkinColor.Default)
            {
                // A dictionary of another kind is removed first, so the Office 2010 dictionary is
                // either created fresh or reused. When it is reused, only its SkinColor is
                // updated, which avoids adding a duplicate.
                if (colorTable != null && !(colorTable is AdvTreeOffice2010Style))
                {
                    d.MergedDictionaries.Remove(colorTable);
                    colorTable = null;
                }
                if (colorTable == null)
                {
                    colorTable = new AdvTreeOffice2010Style(office2010SkinColor, false);
                    d.MergedDictionaries.Add(colorTable);
                }
                else
                {
                    ((AdvTreeOffice2010Style)colorTable).SkinColor = office2010SkinColor;
                }
            }
            else
            {
                // WindowsExplorer ensures an Explorer dictionary is present; an existing one is
                // kept as it is. Every other style removes any tree dictionary, so the default
                // resources apply again.
                if (visualStyle == VisualStyle.WindowsExplorer)
                {
                    if (colorTable != null && !(colorTable is AdvTreeWindowsExplorerStyle))
                    {
                        d.MergedDictionaries.Remove(colorTable);
                        colorTable = null;
                    }
                    if (colorTable == null)
                    {
                        colorTable = new AdvTreeWindowsExplorerStyle(false);
                        d.MergedDictionaries.Add(colorTable);
                    }
                }
                else if (colorTable != null)
                    d.MergedDictionaries.Remove(colorTable);
            }
            // Re-apply row selection...
            foreach (var node in ExistingRows.OfType<AdvTreeNode>())
            {
                // Each existing node recomputes its selection box state so the new resources apply
                // to rows that are already selected.
                node.InvalidateSelectionBoxState();
            }
        }

        #endregion
    }
}
