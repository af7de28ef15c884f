using System.ComponentModel;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Stands for an item of a <see cref="VirtualizingCollection"/> while its data is loaded
    /// asynchronously. Rows show a loading state until IsLoading turns false, then display Item.
    /// </summary>
    public class VirtualizingItemWrapper : INotifyPropertyChanged
    {
        private object _Item;
        private bool _IsLoading = true;

        /// <summary>
        /// Initializes a new instance of the VirtualizingItemWrapper class.
        /// </summary>
        /// <param name="index">Index of the item in its collection.</param>
        internal VirtualizingItemWrapper(int index)
        {
            Index = index;
        }

        /// <summary>
        /// Gets the index of the item in its collection.
        /// </summary>
        public int Index { get; private set; }

        /// <summary>
        /// Gets the loaded item, or null while it is loading.
        /// </summary>
        public object Item
        {
            get { return _Item; }
        }

        /// <summary>
        /// Gets whether the item is still being loaded.
        /// </summary>
        public bool IsLoading
        {
            get { return _IsLoading; }
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the loaded item and ends the loading state. Item changes before IsLoading, so
        /// handlers of the IsLoading change read the loaded item.
        /// </summary>
        /// <param name="item">The loaded item.</param>
        internal void SetLoaded(object item)
        {
            _Item = item;
            OnPropertyChanged("Item");
            _IsLoading = false;
            OnPropertyChanged("IsLoading");
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
