using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Data;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// The items of a table, a tree node or a group: a view over either its own internal list or a
    /// source collection (ItemsSource). It sorts, groups and filters through a WPF collection view,
    /// offers the editable view's add-new and edit transactions, and raises CollectionChanged for
    /// every change of the view.
    /// </summary>
    public class ItemsCollection : IList, INotifyCollectionChanged
    {
        #region Private Fields

        private readonly IItemsHost _Owner;
        private readonly ObservableCollection<object> _InternalItems = new ObservableCollection<object>();
        private readonly CollectionView _InternalView;
        private IEnumerable _SourceCollection;
        private CollectionView _View;
        private NotifyCollectionChangedEventHandler _CollectionChanged;

        private SortDescriptionCollection _EffectiveSortDescriptions;
        private ObservableCollection<GroupDescription> _EffectiveGroupDescriptions;
        private Predicate<object> _Filter;
        private NewItemPlaceholderPosition _NewItemPlaceholderPosition = NewItemPlaceholderPosition.None;

        // What this collection has put on the current view, so only that is taken off again when
        // the view is left or the setting is cleared; a shared default view keeps its other settings.
        private bool _SortApplied;
        private bool _GroupsApplied;
        private bool _FilterApplied;
        private bool _PlaceholderApplied;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the ItemsCollection class that uses its internal list.
        /// </summary>
        /// <param name="owner">The element that hosts the items.</param>
        public ItemsCollection(IItemsHost owner)
        {
            _Owner = owner;
            _InternalView = new ListCollectionView(_InternalItems);
            AttachView(_InternalView);
        }

        #endregion

        #region Events

        /// <summary>
        /// Occurs before the grouping of the items changes.
        /// </summary>
        public event EventHandler GroupsChanging;

        event NotifyCollectionChangedEventHandler INotifyCollectionChanged.CollectionChanged
        {
            add { _CollectionChanged += value; }
            remove { _CollectionChanged -= value; }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the top-level groups, or null when the items are not grouped.
        /// </summary>
        public ReadOnlyObservableCollection<object> Groups
        {
            get { return _View.Groups; }
        }

        /// <summary>
        /// Gets whether the items are grouped.
        /// </summary>
        public bool IsGrouping
        {
            get { return _View.Groups != null; }
        }

        /// <summary>
        /// Gets the number of items in the view, the new-item placeholder included.
        /// </summary>
        public int Count
        {
            get { return _View.Count; }
        }

        /// <summary>
        /// Gets whether the view has any items.
        /// </summary>
        public bool HasItems
        {
            get { return Count > 0; }
        }

        /// <summary>
        /// Gets the item at the index of the view.
        /// </summary>
        /// <param name="index">Index in the view.</param>
        public object this[int index]
        {
            get { return _View.GetItemAt(index); }
        }

        /// <summary>
        /// Gets whether the view supports grouping.
        /// </summary>
        public bool CanGroup
        {
            get { return _View.CanGroup; }
        }

        /// <summary>
        /// Gets whether items can be removed, that is whether the underlying list can be changed.
        /// </summary>
        public bool CanRemove
        {
            get { return WritableList != null; }
        }

        /// <summary>
        /// Gets whether the underlying collection is a list.
        /// </summary>
        public bool IsList
        {
            get { return UnderlyingList != null; }
        }

        /// <summary>
        /// Gets the type of the items: the element type of the source collection, or the type of
        /// its first item when the collection is not typed.
        /// </summary>
        public Type ItemType
        {
            get
            {
                IEnumerable collection = (IEnumerable)UnderlyingList ?? SourceCollection;
                Type type = collection.GetType().GetCollectionMemberType();
                if (type == typeof(object))
                {
                    object first = collection.Cast<object>().FirstOrDefault(i => i != null && i != CollectionView.NewItemPlaceholder);
                    if (first != null)
                        type = first.GetType();
                }
                return type;
            }
        }

        /// <summary>
        /// Gets the collection the items come from: the source collection, or the internal list.
        /// </summary>
        public IEnumerable SourceCollection
        {
            get { return _SourceCollection ?? _InternalItems; }
        }

        /// <summary>
        /// Gets whether the items come from the internal list rather than a source collection.
        /// </summary>
        public bool UsingInternalCollection
        {
            get { return _SourceCollection == null; }
        }

        /// <summary>
        /// Gets or sets the predicate that decides whether an item is shown.
        /// </summary>
        public Predicate<object> Filter
        {
            get { return _Filter; }
            set
            {
                _Filter = value;
                ApplyFilter(value);
            }
        }

        /// <summary>
        /// Gets or sets where the new-item placeholder is shown.
        /// </summary>
        public NewItemPlaceholderPosition NewItemPlaceholderPosition
        {
            get { return _NewItemPlaceholderPosition; }
            set
            {
                _NewItemPlaceholderPosition = value;
                ApplyNewItemPlaceholderPosition(value);
            }
        }

        #endregion

        #region List Members

        /// <summary>
        /// Returns an enumerator over the items of the view.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return ((IEnumerable)_View).GetEnumerator();
        }

        /// <summary>
        /// Determines whether the view contains the item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>true when the item is in the view.</returns>
        public bool Contains(object item)
        {
            return _View.Contains(item);
        }

        /// <summary>
        /// Gets the index of the item in the view.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>The index, or -1.</returns>
        public int IndexOf(object item)
        {
            return _View.IndexOf(item);
        }

        /// <summary>
        /// Inserts the item into the underlying list before the item at the index of the view.
        /// </summary>
        /// <param name="index">Index in the view.</param>
        /// <param name="item">The item to insert.</param>
        public void Insert(int index, object item)
        {
            IList list = RequireWritableList();
            list.Insert(ToListIndex(index, list), item);
            RefreshIfNotNotifying(list);
        }

        /// <summary>
        /// Moves the item so that it ends up at the index of the view.
        /// </summary>
        /// <param name="item">The item to move.</param>
        /// <param name="newIndex">Index in the view.</param>
        public void Move(object item, int newIndex)
        {
            IList list = RequireWritableList();
            int oldIndex = list.IndexOf(item);
            if (oldIndex < 0)
                throw new ArgumentException("The item is not in the collection.", "item");
            int index = Math.Min(ToListIndex(newIndex, list), list.Count - 1);
            if (index == oldIndex)
                return;

            // A collection with its own Move raises a single Move change, so the row keeps its
            // container; any other list gets a remove and an insert.
            MethodInfo move = list.GetType().GetMethod("Move", new[] { typeof(int), typeof(int) });
            if (move != null)
                move.Invoke(list, new object[] { oldIndex, index });
            else
            {
                list.RemoveAt(oldIndex);
                list.Insert(index, item);
            }
            RefreshIfNotNotifying(list);
        }

        /// <summary>
        /// Removes the item from the underlying list.
        /// </summary>
        /// <param name="item">The item to remove.</param>
        public void Remove(object item)
        {
            IList list = RequireWritableList();
            list.Remove(item);
            RefreshIfNotNotifying(list);
        }

        /// <summary>
        /// Removes the item at the index of the view from the underlying list.
        /// </summary>
        /// <param name="index">Index in the view.</param>
        public void RemoveAt(int index)
        {
            Remove(this[index]);
        }

        /// <summary>
        /// Removes every item from the underlying list.
        /// </summary>
        public void Clear()
        {
            IList list = RequireWritableList();
            list.Clear();
            RefreshIfNotNotifying(list);
        }

        int IList.Add(object value)
        {
            IList list = RequireWritableList();
            list.Add(value);
            RefreshIfNotNotifying(list);
            return IndexOf(value);
        }

        bool IList.IsFixedSize
        {
            get { return WritableList == null; }
        }

        bool IList.IsReadOnly
        {
            get { return WritableList == null; }
        }

        object IList.this[int index]
        {
            get { return this[index]; }
            set
            {
                IList list = RequireWritableList();
                list[ToListIndex(index, list)] = value;
                RefreshIfNotNotifying(list);
            }
        }

        void ICollection.CopyTo(Array array, int index)
        {
            foreach (object item in this)
                array.SetValue(item, index++);
        }

        bool ICollection.IsSynchronized
        {
            get { return false; }
        }

        object ICollection.SyncRoot
        {
            get { return this; }
        }

        #endregion

        #region Source Collection

        /// <summary>
        /// Makes the items come from the source collection; null returns to the internal list.
        /// </summary>
        /// <param name="source">The source collection.</param>
        public void SetSourceCollection(IEnumerable source)
        {
            if (source == null)
            {
                ClearSourceCollection();
                return;
            }
            if (source == _SourceCollection)
                return;

            _SourceCollection = source;
            // A view given as the source is used as it is; any other collection uses its default
            // view, as WPF items controls do.
            CollectionView view = source as CollectionView ?? CollectionViewSource.GetDefaultView(source) as CollectionView ?? new CollectionView(source);
            AttachView(view);
        }

        /// <summary>
        /// Returns to the internal list, which keeps the items that were added to it directly.
        /// </summary>
        public void ClearSourceCollection()
        {
            if (_SourceCollection == null)
                return;
            _SourceCollection = null;
            AttachView(_InternalView);
        }

        /// <summary>
        /// Makes the items come from the enumerable the provider returns.
        /// </summary>
        /// <param name="provider">The provider of the items.</param>
        public void SetEnumerationProvider(IEnumerableProvider provider)
        {
            SetSourceCollection(provider == null ? null : provider.GetEnumerable());
        }

        /// <summary>
        /// Determines whether the underlying collection contains the item, whatever the filter.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>true when the underlying collection contains the item.</returns>
        internal bool UnderlyingCollectionContains(object item)
        {
            IList list = UnderlyingList;
            if (list != null)
                return list.Contains(item);
            return SourceCollection.Cast<object>().Contains(item);
        }

        #endregion

        #region Sorting and Grouping

        /// <summary>
        /// Sorts the items by the sort descriptions of a column collection and follows their changes.
        /// </summary>
        /// <param name="sortDescriptions">The column collection's sort descriptions.</param>
        internal void SetEffectiveSortDescriptions(SortDescriptionCollection sortDescriptions)
        {
            if (_EffectiveSortDescriptions == sortDescriptions)
                return;
            if (_EffectiveSortDescriptions != null)
                ((INotifyCollectionChanged)_EffectiveSortDescriptions).CollectionChanged -= HandleEffectiveSortDescriptionsChanged;
            _EffectiveSortDescriptions = sortDescriptions;
            if (sortDescriptions != null)
                ((INotifyCollectionChanged)sortDescriptions).CollectionChanged += HandleEffectiveSortDescriptionsChanged;
            ApplySortDescriptions(sortDescriptions);
        }

        /// <summary>
        /// Stops sorting by the sort descriptions, if they are the ones set.
        /// </summary>
        /// <param name="sortDescriptions">The column collection's sort descriptions.</param>
        internal void ClearEffectiveSortDescriptions(SortDescriptionCollection sortDescriptions)
        {
            if (_EffectiveSortDescriptions != sortDescriptions)
                return;
            SetEffectiveSortDescriptions(null);
        }

        /// <summary>
        /// Groups the items by the group descriptions of a column collection and follows their changes.
        /// </summary>
        /// <param name="groupDescriptions">The column collection's group descriptions.</param>
        internal void SetEffectiveGroupDescriptions(ObservableCollection<GroupDescription> groupDescriptions)
        {
            if (_EffectiveGroupDescriptions == groupDescriptions)
                return;
            if (_EffectiveGroupDescriptions != null)
                _EffectiveGroupDescriptions.CollectionChanged -= HandleEffectiveGroupDescriptionsChanged;
            _EffectiveGroupDescriptions = groupDescriptions;
            if (groupDescriptions != null)
                groupDescriptions.CollectionChanged += HandleEffectiveGroupDescriptionsChanged;
            ApplyGroupDescriptions(groupDescriptions, true);
        }

        /// <summary>
        /// Stops grouping by the group descriptions, if they are the ones set.
        /// </summary>
        /// <param name="groupDescriptions">The column collection's group descriptions.</param>
        internal void ClearEffectiveGroupDescriptions(ObservableCollection<GroupDescription> groupDescriptions)
        {
            if (_EffectiveGroupDescriptions != groupDescriptions)
                return;
            SetEffectiveGroupDescriptions(null);
        }

        private void HandleEffectiveSortDescriptionsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ApplySortDescriptions(_EffectiveSortDescriptions);
        }

        private void HandleEffectiveGroupDescriptionsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ApplyGroupDescriptions(_EffectiveGroupDescriptions, true);
        }

        #endregion

        #region Adding and Editing

        /// <summary>
        /// Gets whether a new item can be created and added by AddNew.
        /// </summary>
        public bool CanAddNew
        {
            get { return EditableView != null && EditableView.CanAddNew; }
        }

        /// <summary>
        /// Gets whether a given item can be added by AddNewItem.
        /// </summary>
        public bool CanAddNewItem
        {
            get
            {
                IEditableCollectionViewAddNewItem view = _View as IEditableCollectionViewAddNewItem;
                return view != null ? view.CanAddNewItem : WritableList != null;
            }
        }

        /// <summary>
        /// Gets whether the edit of the current item can be cancelled, restoring its values.
        /// </summary>
        public bool CanCancelEdit
        {
            get { return EditableView != null && EditableView.CanCancelEdit; }
        }

        /// <summary>
        /// Gets whether an add transaction is in progress.
        /// </summary>
        public bool IsAddingNew
        {
            get { return EditableView != null && EditableView.IsAddingNew; }
        }

        /// <summary>
        /// Gets whether an edit transaction is in progress.
        /// </summary>
        public bool IsEditingItem
        {
            get { return EditableView != null && EditableView.IsEditingItem; }
        }

        /// <summary>
        /// Gets the item being added, or null.
        /// </summary>
        public object CurrentAddItem
        {
            get { return EditableView != null ? EditableView.CurrentAddItem : null; }
        }

        /// <summary>
        /// Creates a new item, adds it and starts an add transaction that CommitNew or CancelNew
        /// ends. Handlers of the owner's InitializingNewItem event may initialize it.
        /// </summary>
        /// <returns>The new item.</returns>
        public object AddNew()
        {
            if (!CanAddNew)
                throw new InvalidOperationException("New items cannot be added to this collection.");
            object newItem = EditableView.AddNew();
            RaiseInitializingNewItem(newItem);
            return newItem;
        }

        /// <summary>
        /// Starts adding a new item for the new-item placeholder: created by AddNew when the item
        /// type can be created, otherwise by CreateNewItemWithoutAdding. CommitNew or CancelNew
        /// ends the add transaction.
        /// </summary>
        /// <returns>The new item, or null when none could be created.</returns>
        public object AddNewItem()
        {
            if (CanAddNew)
                return AddNew();

            bool canceled;
            object newItem = CanAddNewItem ? CreateNewItemWithoutAdding(out canceled) : null;
            if (newItem == null)
                return null;
            IEditableCollectionViewAddNewItem view = _View as IEditableCollectionViewAddNewItem;
            if (view != null)
                return view.AddNewItem(newItem);
            AddToList(newItem);
            return newItem;
        }

        /// <summary>
        /// Adds a complete item, such as one filled in a dialog, and commits it.
        /// </summary>
        /// <param name="newItem">The item to add.</param>
        public void AddNewItem(object newItem)
        {
            IEditableCollectionViewAddNewItem view = _View as IEditableCollectionViewAddNewItem;
            if (view != null)
            {
                view.AddNewItem(newItem);
                CommitNew();
            }
            else
            {
                AddToList(newItem);
                RaiseNewItemAdded(newItem);
            }
        }

        /// <summary>
        /// Creates a new item without adding it: an instance of ItemType made with its parameterless
        /// constructor, which handlers of the owner's InitializingNewItem event may initialize or
        /// replace.
        /// </summary>
        /// <param name="canceled">Set to true when a handler marked the event handled without
        /// supplying an item.</param>
        /// <returns>The new item, or null.</returns>
        public object CreateNewItemWithoutAdding(out bool canceled)
        {
            Type type = ItemType;
            object newItem = null;
            if (type != typeof(object) && !type.IsAbstract && !type.IsInterface && (type.IsValueType || type.GetConstructor(Type.EmptyTypes) != null))
                newItem = Activator.CreateInstance(type);

            InitializingNewItemEventArgs args = RaiseInitializingNewItem(newItem);
            canceled = args.Handled && args.NewItem == null;
            return args.NewItem;
        }

        /// <summary>
        /// Ends the add transaction and removes the new item.
        /// </summary>
        public void CancelNew()
        {
            if (IsAddingNew)
                EditableView.CancelNew();
        }

        /// <summary>
        /// Ends the add transaction and keeps the new item.
        /// </summary>
        public void CommitNew()
        {
            if (!IsAddingNew)
                return;
            object newItem = EditableView.CurrentAddItem;
            EditableView.CommitNew();
            RaiseNewItemAdded(newItem);
        }

        /// <summary>
        /// Starts an edit transaction on the item. Views that cannot edit ignore the call.
        /// </summary>
        /// <param name="item">The item to edit.</param>
        public void EditItem(object item)
        {
            if (EditableView != null)
                EditableView.EditItem(item);
        }

        /// <summary>
        /// Ends the edit transaction. The item's values are restored when the view can cancel the
        /// edit (the item is an IEditableObject); otherwise the transaction is only ended.
        /// </summary>
        public void CancelEdit()
        {
            if (!IsEditingItem)
                return;
            if (EditableView.CanCancelEdit)
                EditableView.CancelEdit();
            else
                EditableView.CommitEdit();
        }

        /// <summary>
        /// Ends the edit transaction and keeps the changes.
        /// </summary>
        public void CommitEdit()
        {
            if (IsEditingItem)
                EditableView.CommitEdit();
        }

        #endregion

        #region Private Members

        private IEditableCollectionView EditableView
        {
            get { return _View as IEditableCollectionView; }
        }

        /// <summary>
        /// The list behind the view: the internal list, or the source when it is (or wraps) a list.
        /// </summary>
        private IList UnderlyingList
        {
            get
            {
                if (_SourceCollection == null)
                    return _InternalItems;
                IList list = _SourceCollection as IList;
                if (list == null && _SourceCollection is ICollectionView)
                    list = ((ICollectionView)_SourceCollection).SourceCollection as IList;
                if (list == null && _SourceCollection is IListSource)
                    list = ((IListSource)_SourceCollection).GetList();
                return list;
            }
        }

        private IList WritableList
        {
            get
            {
                IList list = UnderlyingList;
                return list != null && !list.IsReadOnly && !list.IsFixedSize ? list : null;
            }
        }

        private IList RequireWritableList()
        {
            IList list = WritableList;
            if (list == null)
                throw new InvalidOperationException("The items cannot be changed because the source collection is not a modifiable list.");
            return list;
        }

        private void AddToList(object item)
        {
            IList list = RequireWritableList();
            list.Add(item);
            RefreshIfNotNotifying(list);
        }

        /// <summary>
        /// The index in the list of the item shown at the index of the view; past the end, or at
        /// the placeholder, the end of the list.
        /// </summary>
        private int ToListIndex(int viewIndex, IList list)
        {
            if (viewIndex >= 0 && viewIndex < _View.Count)
            {
                int index = list.IndexOf(_View.GetItemAt(viewIndex));
                if (index >= 0)
                    return index;
            }
            return list.Count;
        }

        /// <summary>
        /// A list that does not report its changes leaves the view stale, so the view is refreshed.
        /// </summary>
        private void RefreshIfNotNotifying(IList list)
        {
            if (list is INotifyCollectionChanged)
                return;
            EndTransactions();
            _View.Refresh();
        }

        /// <summary>
        /// Commits an open add or edit transaction; the view refuses to sort, group, filter or
        /// refresh while one is open.
        /// </summary>
        private void EndTransactions()
        {
            CommitEdit();
            CommitNew();
        }

        private void AttachView(CollectionView view)
        {
            if (_View != null)
            {
                // The old view loses what this collection put on it.
                ApplySortDescriptions(null);
                ApplyGroupDescriptions(null, false);
                ApplyFilter(null);
                ApplyNewItemPlaceholderPosition(NewItemPlaceholderPosition.None);
                ((INotifyCollectionChanged)_View).CollectionChanged -= HandleViewCollectionChanged;
            }

            _View = view;
            _SortApplied = _GroupsApplied = _FilterApplied = _PlaceholderApplied = false;
            ApplyNewItemPlaceholderPosition(_NewItemPlaceholderPosition);
            ApplyFilter(_Filter);
            ApplyGroupDescriptions(_EffectiveGroupDescriptions, false);
            ApplySortDescriptions(_EffectiveSortDescriptions);
            ((INotifyCollectionChanged)_View).CollectionChanged += HandleViewCollectionChanged;

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void ApplySortDescriptions(SortDescriptionCollection sortDescriptions)
        {
            if (!_View.CanSort)
                return;
            SortDescriptionCollection target = _View.SortDescriptions;
            if (sortDescriptions == null)
            {
                if (!_SortApplied)
                    return;
                _SortApplied = false;
                if (target.Count == 0)
                    return;
            }
            else
            {
                _SortApplied = true;
                if (target.SequenceEqual(sortDescriptions))
                    return;
            }

            EndTransactions();
            using (_View.DeferRefresh())
            {
                target.Clear();
                if (sortDescriptions != null)
                {
                    foreach (SortDescription sortDescription in sortDescriptions)
                        target.Add(sortDescription);
                }
            }
        }

        private void ApplyGroupDescriptions(ObservableCollection<GroupDescription> groupDescriptions, bool raiseGroupsChanging)
        {
            if (!_View.CanGroup)
                return;
            ObservableCollection<GroupDescription> target = _View.GroupDescriptions;
            if (groupDescriptions == null)
            {
                if (!_GroupsApplied)
                    return;
                _GroupsApplied = false;
                if (target.Count == 0)
                    return;
            }
            else
            {
                _GroupsApplied = true;
                if (target.SequenceEqual(groupDescriptions))
                    return;
            }

            // Listeners see the items as they are before the groups change.
            if (raiseGroupsChanging)
                OnGroupsChanging();
            EndTransactions();
            using (_View.DeferRefresh())
            {
                target.Clear();
                if (groupDescriptions != null)
                {
                    foreach (GroupDescription groupDescription in groupDescriptions)
                        target.Add(groupDescription);
                }
            }
        }

        private void ApplyFilter(Predicate<object> filter)
        {
            if (!_View.CanFilter)
                return;
            if (filter == null && !_FilterApplied)
                return;
            _FilterApplied = filter != null;
            if (_View.Filter == filter)
                return;
            EndTransactions();
            _View.Filter = filter;
        }

        private void ApplyNewItemPlaceholderPosition(NewItemPlaceholderPosition position)
        {
            IEditableCollectionView view = EditableView;
            if (view == null)
                return;
            if (position == NewItemPlaceholderPosition.None && !_PlaceholderApplied)
                return;
            _PlaceholderApplied = position != NewItemPlaceholderPosition.None;
            if (view.NewItemPlaceholderPosition == position)
                return;
            EndTransactions();
            view.NewItemPlaceholderPosition = position;
        }

        private void HandleViewCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnCollectionChanged(e);
        }

        private void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            NotifyCollectionChangedEventHandler handler = _CollectionChanged;
            if (handler != null)
                handler(this, e);
        }

        private void OnGroupsChanging()
        {
            EventHandler handler = GroupsChanging;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises the table's InitializingNewItem event from the owner, so it bubbles up to the table.
        /// </summary>
        private InitializingNewItemEventArgs RaiseInitializingNewItem(object newItem)
        {
            UIElement element = _Owner as UIElement;
            InitializingNewItemEventArgs args = new InitializingNewItemEventArgs(AdvTabularControl.InitializingNewItemEvent, newItem, element);
            if (element != null)
                element.RaiseEvent(args);
            return args;
        }

        /// <summary>
        /// Raises the table's NewItemAdded event from the owner, so it bubbles up to the table.
        /// </summary>
        private void RaiseNewItemAdded(object newItem)
        {
            UIElement element = _Owner as UIElement;
            if (element != null)
                element.RaiseEvent(new NewItemAddedEventArgs(AdvTabularControl.NewItemAddedEvent, newItem, element));
        }

        #endregion
    }
}
