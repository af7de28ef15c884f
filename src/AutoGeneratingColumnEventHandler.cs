namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents the method that handles the AutoGeneratingColumn event.
    /// </summary>
    public delegate void AutoGeneratingColumnEventHandler(object sender, AutoGeneratingColumnEventArgs e);
}
