/*
 * Constructor that fills this resource dictionary from its paired XAML markup.
 */
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public partial class MenuResources : ResourceDictionary
    {
        public MenuResources()
        {
            this.InitializeComponent();
        }
    }
}
