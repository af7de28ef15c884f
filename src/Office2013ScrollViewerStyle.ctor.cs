/*
 * Constructor that fills this scroll viewer style dictionary from its paired XAML markup.
 */
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public partial class Office2013ScrollViewerStyle : ResourceDictionary
    {
        public Office2013ScrollViewerStyle()
        {
            this.InitializeComponent();
        }
    }
}
