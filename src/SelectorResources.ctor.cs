/*
 * Builds a ResourceDictionary whose entries are filled by InitializeComponent during construction.
 */
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public partial class SelectorResources : ResourceDictionary
    {
        public SelectorResources()
        {
            this.InitializeComponent();
        }
    }
}
