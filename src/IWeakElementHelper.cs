namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A helper attached to one element, kept in a <see cref="WeakElementHelperList{T}"/>.
    /// </summary>
    internal interface IWeakElementHelper<T>
    {
        /// <summary>
        /// The element the helper works on.
        /// </summary>
        T Element { get; }
    }
}
