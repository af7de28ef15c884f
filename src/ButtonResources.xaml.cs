using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Button resources merged into the application by GlobalResources.
    /// </summary>
    public partial class ButtonResources : ResourceDictionary
    {
        public ButtonResources()
        {
            this.InitializeComponent();
        }
    }
}
