/*
 * Created by VisualStylesDictionary for the VisualStudio2010 style; the constructor fills it
 * through InitializeComponent.
 */
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public partial class VisualStudio2010VisualStyleResources : ResourceDictionary
    {
        public VisualStudio2010VisualStyleResources()
        {
            this.InitializeComponent();
        }
    }
}
