namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A listener of a <see cref="WeakEvent{TEventArgs}"/>, which keeps only the delegate's Target
    /// weakly and its Method.
    /// </summary>
    public delegate void WeakEventHandler<TEventArgs>(object sender, TEventArgs e);
}
