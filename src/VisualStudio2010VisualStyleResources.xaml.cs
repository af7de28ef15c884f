namespace DevComponents.WPF.Controls
{
    using System.Windows;

    public partial class VisualStudio2010VisualStyleResources
    {

    }
}
