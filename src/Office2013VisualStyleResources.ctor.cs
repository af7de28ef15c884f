/*
 * Constructor that loads this visual style resource dictionary's entries from its paired XAML
 * markup.
 */
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public partial class Office2013VisualStyleResources : ResourceDictionary
    {
        public Office2013VisualStyleResources()
        {
            this.InitializeComponent();
        }
    }
}
