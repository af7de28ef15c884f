using System.CodeDom.Compiler;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents Windows Explorer visual style for AdvTree control.
    /// </summary>
    [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    public partial class AdvTreeWindowsExplorerStyle : AdvTreeVisualStyleDictionary
    {
        #region Private Variables

        private VisualStylesDictionary _CommonStyles;
        #endregion
        #region Public

        public AdvTreeWindowsExplorerStyle(bool mergeCommon)
        {
            if (mergeCommon)
            {
                _CommonStyles = new VisualStylesDictionary() {VisualStyle = VisualStyle.WindowsExplorer};
                MergedDictionaries.Add(_CommonStyles);
            }

            InitializeComponent();
        }

        #endregion
    }
}
