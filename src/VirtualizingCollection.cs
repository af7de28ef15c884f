using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A read-only list of a known number of items whose data is loaded asynchronously. Used as
    /// the ItemsSource of a table, it hands out a <see cref="VirtualizingItemWrapper"/> for each
    /// index when the index is first read and loads the item on a worker thread; the row shows its
    /// loading state until the wrapper reports the item loaded. Rows hand their items back with
    /// ReleaseItem when they are virtualized, so only the items in view are kept.
    /// </summary>
    public class VirtualizingCollection : IList
    {
        private readonly Func<int, object> _LoadItem;
        private readonly Dispatcher _Dispatcher;
        private readonly Dictionary<int, VirtualizingItemWrapper> _Wrappers = new Dictionary<int, VirtualizingItemWrapper>();

        /// <summary>
        /// Initializes a new instance of the VirtualizingCollection class.
        /// </summary>
        /// <param name="count">Number of items in the collection.</param>
        /// <param name="loadItem">Returns the item at an index. It is called on a worker thread.</param>
        public VirtualizingCollection(int count, Func<int, object> loadItem)
        {
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");
            if (loadItem == null)
                throw new ArgumentNullException("loadItem");
            Count = count;
            _LoadItem = loadItem;
            // Loaded items are handed to the wrappers on the thread that created the collection.
            _Dispatcher = Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// Gets the number of items.
        /// </summary>
        public int Count { get; private set; }

        /// <summary>
        /// Gets the wrapper of the item at the index. The first read of an index starts loading
        /// its item.
        /// </summary>
        /// <param name="index">Index of the item.</param>
        public object this[int index]
        {
            get
            {
                if (index < 0 || index >= Count)
                    throw new ArgumentOutOfRangeException("index");
                VirtualizingItemWrapper wrapper;
                if (!_Wrappers.TryGetValue(index, out wrapper))
                {
                    wrapper = new VirtualizingItemWrapper(index);
                    _Wrappers[index] = wrapper;
                    BeginLoad(wrapper);
                }
                return wrapper;
            }
        }

        /// <summary>
        /// Releases an item, or its wrapper, that is no longer shown. Reading its index again
        /// loads it again.
        /// </summary>
        /// <param name="item">The wrapper or the loaded item.</param>
        public void ReleaseItem(object item)
        {
            int index = IndexOf(item);
            if (index >= 0)
                _Wrappers.Remove(index);
        }

        /// <summary>
        /// Gets the index of a wrapper, or of a loaded item that has not been released.
        /// </summary>
        /// <param name="value">The wrapper or the loaded item.</param>
        /// <returns>The index, or -1.</returns>
        public int IndexOf(object value)
        {
            VirtualizingItemWrapper wrapper = value as VirtualizingItemWrapper;
            if (wrapper != null)
                return wrapper.Index < Count ? wrapper.Index : -1;
            if (value == null)
                return -1;
            foreach (VirtualizingItemWrapper w in _Wrappers.Values)
            {
                if (!w.IsLoading && Equals(w.Item, value))
                    return w.Index;
            }
            return -1;
        }

        /// <summary>
        /// Determines whether the collection holds the wrapper or loaded item.
        /// </summary>
        /// <param name="value">The wrapper or the loaded item.</param>
        /// <returns>true when IndexOf finds it.</returns>
        public bool Contains(object value)
        {
            return IndexOf(value) >= 0;
        }

        /// <summary>
        /// Returns the wrappers of all items; enumerating starts loading every item.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return this[i];
        }

        private void BeginLoad(VirtualizingItemWrapper wrapper)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                object item;
                try
                {
                    item = _LoadItem(wrapper.Index);
                }
                catch (Exception ex)
                {
                    // The failure is raised on the collection's thread, where the application's
                    // dispatcher exception handling sees it.
                    _Dispatcher.BeginInvoke(new Action(() => { throw new InvalidOperationException("Loading the item at index " + wrapper.Index + " failed.", ex); }));
                    return;
                }
                _Dispatcher.BeginInvoke(new Action(() => wrapper.SetLoaded(item)));
            });
        }

        #region IList Members

        bool IList.IsFixedSize
        {
            get { return true; }
        }

        bool IList.IsReadOnly
        {
            get { return true; }
        }

        object IList.this[int index]
        {
            get { return this[index]; }
            set { throw new NotSupportedException("The collection is read-only."); }
        }

        int IList.Add(object value)
        {
            throw new NotSupportedException("The collection is read-only.");
        }

        void IList.Clear()
        {
            throw new NotSupportedException("The collection is read-only.");
        }

        void IList.Insert(int index, object value)
        {
            throw new NotSupportedException("The collection is read-only.");
        }

        void IList.Remove(object value)
        {
            throw new NotSupportedException("The collection is read-only.");
        }

        void IList.RemoveAt(int index)
        {
            throw new NotSupportedException("The collection is read-only.");
        }

        void ICollection.CopyTo(Array array, int index)
        {
            for (int i = 0; i < Count; i++)
                array.SetValue(this[i], index + i);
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
    }
}
