namespace DevComponents.WPF.Controls
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Collections.Specialized;
  using System.Diagnostics.CodeAnalysis;
  using System.Linq;
  using System.ComponentModel;
  using System.Windows;
  using System.Windows.Controls.Primitives;
  using System.Windows.Controls;
  using System.Windows.Data;
  using System.Windows.Media.Animation;

  /// <summary>
  /// Displays the headers for a group
  /// </summary>
  [DesignTimeVisible(false)]
  public class AdvGroupItem : ContentControl, IItemsHost
  {
    #region properties
    private ItemContainerManager _ItemContainerManager;
    private ContentPresenter _HeaderPresenter;
    private ItemsCollection _Items;
    #endregion

    #region events
    /// <summary>
    /// Identifies the IsExpandedChanged routed event.
    /// </summary>
    public static readonly RoutedEvent IsExpandedChangedEvent = EventManager.RegisterRoutedEvent("IsExpandedChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AdvGroupItem));
    
    /// <summary>
    /// Occurs when IsExpanded property changes.
    /// </summary>
    public event RoutedEventHandler IsExpandedChanged { add { AddHandler(IsExpandedChangedEvent, value); } remove { RemoveHandler(IsExpandedChangedEvent, value); } }
    #endregion

    #region Static Constructor
    /// <summary>
    /// Registers the default style key so the theme style keyed on AdvGroupItem supplies the
    /// template, which must contain the HeaderPresenter and ItemsHost parts.
    /// </summary>
    static AdvGroupItem()
    {
      DefaultStyleKeyProperty.OverrideMetadata(typeof(AdvGroupItem), new FrameworkPropertyMetadata(typeof(AdvGroupItem)));
    }
    #endregion

    /// <summary>
    /// Initializes a new instance of the AdvGroupItem class.
    /// </summary>
    public AdvGroupItem()
    {
      ((INotifyCollectionChanged)Items).CollectionChanged += HandleItemsChanged;
    }

    #region AlternationCount Property

    /// <summary>
    /// Identifies the <see cref="AlternationCount"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty AlternationCountProperty =
        DependencyProperty.Register("AlternationCount", typeof(Int32), typeof(AdvGroupItem),
                              new UIPropertyMetadata(0));

    /// <summary>
    /// Gets or sets the AlternationCount.
    /// </summary>
    public Int32 AlternationCount
    {
      get { return (Int32)GetValue(AlternationCountProperty); }
      // SetCurrentValue changes the value without replacing a binding or style setter on the
      // property; the other public setters here behave the same way, except ItemsIndentation,
      // which uses SetValue.
      set { SetCurrentValue(AlternationCountProperty, value); }
    }
    #endregion

    #region AlternationIndex Property

    /// <summary>
    /// Identifies the <see cref="AlternationIndex"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty AlternationIndexProperty =
        DependencyProperty.Register("AlternationIndex", typeof(Int32), typeof(AdvGroupItem),
                              new UIPropertyMetadata(0));

    /// <summary>
    /// Gets or sets the AlternationIndex.
    /// </summary>
    public Int32 AlternationIndex
    {
      get { return (Int32)GetValue(AlternationIndexProperty); }
      set { SetCurrentValue(AlternationIndexProperty, value); }
    }
    #endregion

    #region CanUserCollapse Property

    /// <summary>
    /// Identifies the <see cref="CanUserCollapse"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty CanUserCollapseProperty =
        DependencyProperty.Register("CanUserCollapse", typeof(bool), typeof(AdvGroupItem),
                              new UIPropertyMetadata(false));

    /// <summary>
    /// Gets or sets the value indicating whether end-user can collapse/expand the group item.
    /// </summary>
    public bool CanUserCollapse
    {
      get { return (bool)GetValue(CanUserCollapseProperty); }
      set { SetCurrentValue(CanUserCollapseProperty, value); }
    }
    #endregion

    #region HasItems Property

    /// <summary>
    /// Read-only property: only this class can set it, through the private key, and it follows the
    /// Items collection.
    /// </summary>
    private static readonly DependencyPropertyKey _HasItemsPropertyKey =
        DependencyProperty.RegisterReadOnly("HasItems", typeof(bool), typeof(AdvGroupItem),
                                    new UIPropertyMetadata(false));
    /// <summary>
    /// Identifies the <see cref="HasItems"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty HasItemsProperty =
        _HasItemsPropertyKey.DependencyProperty;

    /// <summary>
    /// Gets or sets the HasItems.
    /// </summary>
    public bool HasItems
    {
      get { return (bool)GetValue(HasItemsProperty); }
      private set { SetValue(_HasItemsPropertyKey, value); }
    }
    #endregion

    #region HasSubGroups Property

    private static readonly DependencyPropertyKey _HasSubGroupsPropertyKey =
        DependencyProperty.RegisterReadOnly("HasSubGroups", typeof(bool), typeof(AdvGroupItem),
                                    new UIPropertyMetadata(false));
    /// <summary>
    /// Identifies the <see cref="HasSubGroups"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty HasSubGroupsProperty =
        _HasSubGroupsPropertyKey.DependencyProperty;

    /// <summary>
    /// Gets or sets the HasSubGroups.
    /// </summary>
    public bool HasSubGroups
    {
      get { return (bool)GetValue(HasSubGroupsProperty); }
      private set { SetValue(_HasSubGroupsPropertyKey, value); }
    }
    #endregion

    #region HideIfEmpty Property

    /// <summary>
    /// Identifies the <see cref="HideIfEmpty"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty HideIfEmptyProperty =
        DependencyProperty.Register("HideIfEmpty", typeof(bool), typeof(AdvGroupItem),
                              new UIPropertyMetadata(false));

    /// <summary>
    /// Gets or sets the HideIfEmpty.
    /// </summary>
    public bool HideIfEmpty
    {
      get { return (bool)GetValue(HideIfEmptyProperty); }
      set { SetCurrentValue(HideIfEmptyProperty, value); }
    }
    #endregion

    #region IsExpanded Property

    /// <summary>
    /// Identifies the <see cref="IsExpanded"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty IsExpandedProperty =
        DependencyProperty.Register("IsExpanded", typeof(bool), typeof(AdvGroupItem),
                              new UIPropertyMetadata(true,
                              new PropertyChangedCallback((s, e) => { ((AdvGroupItem)s).OnIsExpandedChanged(); }))
                                );

    /// <summary>
    /// Gets or sets the IsExpanded.
    /// </summary>
    public bool IsExpanded
    {
      get { return (bool)GetValue(IsExpandedProperty); }
      set { SetCurrentValue(IsExpandedProperty, value); }
    }
    #endregion

    #region IsExpandedToggleButtonStyle Property

    /// <summary>
    /// Style for IsExpanded ToggleButton in GroupItem. This is a dependency property.
    /// </summary>
    public static readonly DependencyProperty IsExpandedToggleButtonStyleProperty =
        DependencyProperty.Register("IsExpandedToggleButtonStyle", typeof(Style), typeof(AdvGroupItem), new UIPropertyMetadata(null));

    /// <summary>
    /// Style for IsExpanded ToggleButton in GroupItem. This is a dependency property.
    /// </summary>
    public Style IsExpandedToggleButtonStyle
    {
      get { return (Style)GetValue(IsExpandedToggleButtonStyleProperty); }
      set { SetCurrentValue(IsExpandedToggleButtonStyleProperty, value); }
    }
    #endregion

    #region ItemsIndentation Property

    /// <summary>
    /// Identifies the <see cref="ItemsIndentation"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty ItemsIndentationProperty =
        DependencyProperty.Register("ItemsIndentation", typeof(double), typeof(AdvGroupItem),
                              new PropertyMetadata(0.0));

    /// <summary>
    /// Indentation for the items. This is a dependency property.
    /// </summary>
    public double ItemsIndentation
    {
      get { return (double)GetValue(ItemsIndentationProperty); }
      set { SetValue(ItemsIndentationProperty, value); }
    }
    #endregion

    #region Level Property

    /// <summary>
    /// Level is read-only to the public but set internally; PrepareContainer gives each nested
    /// group its parent's level plus one, so top-level groups keep 0.
    /// </summary>
    private static readonly DependencyPropertyKey _LevelPropertyKey =
        DependencyProperty.RegisterReadOnly("Level", typeof(Int32), typeof(AdvGroupItem),
                                    new UIPropertyMetadata(0));
    /// <summary>
    /// Identifies the <see cref="Level"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty LevelProperty =
        _LevelPropertyKey.DependencyProperty;

    /// <summary>
    /// Gets or sets the Level.
    /// </summary>
    public Int32 Level
    {
      get { return (Int32)GetValue(LevelProperty); }
      internal set { SetValue(_LevelPropertyKey, value); }
    }
    #endregion

    #region methods
    /// <summary>
    /// Builds visual tree for the group item control.
    /// </summary>
    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();
      // Either part may be missing from a custom template, so both lookups use "as" and can leave
      // null. HeaderHeight then reports 0, and ItemsHost stays null.
      _HeaderPresenter = this.GetTemplateChild("HeaderPresenter") as ContentPresenter;
      ItemsHost = GetTemplateChild("ItemsHost") as Panel;
    }

    /// <summary>
    /// Is called when IsExpanded property value has changed and raises the IsExpandedChanged event.
    /// </summary>
    protected virtual void OnIsExpandedChanged()
    {
      // The event bubbles, so an ancestor such as the table can handle expansion changes of any
      // nested group with one handler.
      RoutedEventArgs args = new RoutedEventArgs(AdvGroupItem.IsExpandedChangedEvent, this);
      RaiseEvent(args);
    }

    /// <summary>
    /// Recomputes the flags on every collection change. Sub-groups are inferred from the first item
    /// only, on the assumption that a group holds either all rows or all sub-groups. An empty
    /// collection yields false for both flags.
    /// </summary>
    private void HandleItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      HasItems = Items.HasItems;
      HasSubGroups = Items.Count > 0 && Items[0] is CollectionViewGroup;
    }
    #endregion

    /// <summary>
    /// Gets a reference to the parent group, if exists.
    /// </summary>
    public AdvGroupItem ParentGroup { get; internal set; }
    /// <summary>
    /// Gets a reference to the parent AdvTabularControl control.
    /// </summary>
    public AdvTabularControl ParentTable { get; internal set; }

    /// <summary>
    /// Gets/sets the collection view group hosted by the control.
    /// </summary>
    public CollectionViewGroupWrapper Group
    {
      // The wrapper is stored as DataContext, so the header template binds to it directly. The
      // cast throws if DataContext was set to some other type by other means.
      get { return ((CollectionViewGroupWrapper)this.DataContext); }
      internal set
      {
        // Reference comparison skips re-sourcing when the same wrapper is assigned again. A null
        // value fails on value.Group before DataContext is changed.
        if (this.DataContext != value)
        {
          // The item source is switched before DataContext changes, so the flags are already
          // correct when bindings re-evaluate. HasSubGroups comes from IsBottomLevel here rather
          // than from the first-item test in HandleItemsChanged.
          Items.SetSourceCollection(value.Group.Items);
          HasItems = Items.HasItems;
          HasSubGroups = !value.Group.IsBottomLevel;

          this.DataContext = value;
        }
      }
    }

    internal double HeaderHeight
    {
      // DesiredSize reflects the last measure pass, so this is 0 before the first layout and after
      // the template loses its presenter.
      get { if (this._HeaderPresenter != null) return _HeaderPresenter.DesiredSize.Height; return 0; }
    }
    /// <summary>
    /// Gets the collection of rows this group displays.
    /// </summary>
    public IEnumerable<AdvRowControl> Rows
    {
      get
      {
        // Only realized containers are walked, so under virtualization rows scrolled out of view
        // are not returned. With sub-groups, rows are collected recursively from each realized
        // child group.
        if (!HasSubGroups)
          return this.ItemContainerManager.RealizedContainers.OfType<AdvRowControl>();
        else
          return this.ItemContainerManager.RealizedContainers.OfType<AdvGroupItem>().SelectMany(g => { return g.Rows;} );
      }
    }

    #region Group Header Virtualization Support
    /// <summary>
    /// Returns true if virtualization header is turned on
    /// </summary>
    public bool IsVirtualizing 
    {
      // Throws if ParentTable has not been assigned; the same applies to the IItemsHost members
      // below that forward to it.
      get { return this.ParentTable.IsVirtualizing; }
    }

    #endregion



    #region IItemsHost Members

    /// <summary>
    /// Determines if the item is its own container.
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    public bool IsItemItsOwnContainer(object item)
    {
      return ((IItemsHost)ParentTable).IsItemItsOwnContainer(item);
    }

    /// <summary>
    /// Gets container for the given data item.
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    public FrameworkElement GetContainerForItem(object item)
    {
      return ((IItemsHost)ParentTable).GetContainerForItem(item);
    }

    /// <summary>
    /// Prepared container for the elemnt.
    /// </summary>
    /// <param name="container"></param>
    /// <param name="item"></param>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "2")]
    public void PrepareContainer(FrameworkElement container, object item)
    {
      // Only nested group containers need linking: their level and parent pointer are set here
      // before the table applies its own preparation.
      AdvGroupItem groupItem = container as AdvGroupItem;
      if (groupItem != null)
      {
        groupItem.Level = this.Level + 1;
        groupItem.ParentGroup = this;
      }
      ((IItemsHost)ParentTable).PrepareContainer(container, item);
    }

    /// <summary>
    /// Clears the container.
    /// </summary>
    /// <param name="container"></param>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    public void ClearContainer(FrameworkElement container)
    {
      ((IItemsHost)ParentTable).ClearContainer(container);
    }

    #endregion

    #region IItemsHost Members

    /// <summary>
    /// Gets container manager.
    /// </summary>
    public ItemContainerManager ItemContainerManager
    {
      get
      {
        // Created lazily on first access and kept for the life of the control.
        if (_ItemContainerManager == null)
          _ItemContainerManager = new GroupItemContainerManager(this);
        return _ItemContainerManager;
      }
    }

    /// <summary>
    /// Gets the panel that hosts the items.
    /// </summary>
    public Panel ItemsHost { get; private set; }

    /// <summary>
    /// Gets the collection of items
    /// </summary>
    public ItemsCollection Items
    {
      get
      {
        // Created lazily. The constructor accesses Items to subscribe, so in practice the
        // collection is created during construction.
        if (_Items == null)
          _Items = new ItemsCollection(this);
        return _Items;
      }
    }

    #endregion
  }
}
