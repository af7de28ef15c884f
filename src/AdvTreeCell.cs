using System.ComponentModel;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents a cell in an AdvTree node.
    /// </summary>
    [DesignTimeVisible(false)]
    public class AdvTreeCell : AdvCellControl
    {
        #region Static Constructor

        /// <summary>
        /// Registers the default style key so the theme style for AdvTreeCell is used.
        /// </summary>
        static AdvTreeCell()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AdvTreeCell), new FrameworkPropertyMetadata(typeof(AdvTreeCell)));
        }

        #endregion

        /// <summary>
        /// Gets the node that hosts the cell.
        /// </summary>
        public AdvTreeNode ParentNode
        {
            get { return ParentRow as AdvTreeNode; }
        }
    }
}
