namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Whether an EnumPicker behaves like a ComboBox (drop-down) or a ListBox.
    /// </summary>
    public enum EnumPickerEmulationMode
    {
        ComboBox,
        ListBox
    }
}
