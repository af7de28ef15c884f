using System.ComponentModel;
using System.Windows;
using DevComponents.WPF.Controls;
#region Using directives

#endregion

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents a cell in an AdvGrid control.
    /// </summary>
    [DesignTimeVisible(false)]
    public class AdvGridCell : AdvCellControl
    {
        #region Static Fields

        /// <summary>
        /// Defines the ComponentResourceKey for the Padding property for Seletected state.
        /// </summary>
        public static readonly ComponentResourceKey PaddingKey = new ComponentResourceKey(typeof(AdvGridCell), "PaddingKey");
        /// <summary>
        /// Defines the ComponentResourceKey for the Foreground property.
        /// </summary>
        public static readonly ComponentResourceKey ForegroundKey = new ComponentResourceKey(typeof(AdvGridCell), "ForegroundKey");
        /// <summary>
        /// Defines the ComponentResourceKey for the Selected BorderBrush property.
        /// </summary>
        public static readonly ComponentResourceKey IsSelectedBorderBrushKey = new ComponentResourceKey(typeof(AdvGridCell), "IsSelectedBorderBrushKey");
        /// <summary>
        /// Defines the ComponentResourceKey for the Selected Background property.
        /// </summary>
        public static readonly ComponentResourceKey IsSelectedBackgroundKey = new ComponentResourceKey(typeof(AdvGridCell), "IsSelectedBackgroundKey");
        /// <summary>
        /// Defines the ComponentResourceKey for the IsHighlighted BorderBrush property.
        /// </summary>
        public static readonly ComponentResourceKey IsHighlightedBorderBrushKey = new ComponentResourceKey(typeof(AdvGridCell), "IsHighlightedBorderBrushKey");
        /// <summary>
        /// Defines the ComponentResourceKey for the IsHighlighted Background property.
        /// </summary>
        public static readonly ComponentResourceKey IsHighlightedBackgroundKey = new ComponentResourceKey(typeof(AdvGridCell), "IsHighlightedBackgroundKey");
        /// <summary>
        /// Defines the ComponentResourceKey for the Selected Foreground property.
        /// </summary>
        public static readonly ComponentResourceKey SelectedForegroundKey = new ComponentResourceKey(typeof(AdvGridCell), "SelectedForegroundKey");

        /// <summary>
        /// Defines the ComponentResourceKey for the Highlight Foreground property.
        /// </summary>
        public static readonly ComponentResourceKey HighlightForegroundKey = new ComponentResourceKey(typeof(AdvGridCell), "SelectedInactiveForegroundKey");
        /// <summary>
        /// Defines the ComponentResourceKey for the Selected Inactive Background property.
        /// </summary>
        public static readonly ComponentResourceKey SelectedInactiveBackgroundKey = new ComponentResourceKey(typeof(AdvGridCell), "SelectedInactiveBackgroundKey");
        /// <summary>
        /// Defines the ComponentResourceKey for the Selected Inactive BorderBrush property.
        /// </summary>
        public static readonly ComponentResourceKey SelectedInactiveBorderBrushKey = new ComponentResourceKey(typeof(AdvGridCell), "InactiveSelectionBoxBorderBrushKey");
        /// <summary>
        /// Defines the ComponentResourceKey for the Error Template property.
        /// </summary>
        public static readonly ComponentResourceKey ErrorTemplateKey = new ComponentResourceKey(typeof(AdvGridCell), "ErrorTemplateKey");

        #endregion

        #region Static Constructor

        /// <summary>
        /// Registers the default style key so the theme style for AdvGridCell is used, and makes
        /// grid cells enter edit mode on a double click or a key press unless a style or local
        /// value sets otherwise.
        /// </summary>
        static AdvGridCell()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AdvGridCell), new FrameworkPropertyMetadata(typeof(AdvGridCell)));
            BeginEditTriggerModeProperty.OverrideMetadata(typeof(AdvGridCell), new FrameworkPropertyMetadata(BeginEditTriggerMode.DoubleClickOrKeyDown));
        }

        #endregion

        /// <summary>
        /// Extra horizontal offset applied inside the cell, set by the grid cell panel for the
        /// first cell when grouping indents it. Defaults to zero.
        /// </summary>
        internal static readonly DependencyProperty InnerOffsetWidthProperty =
            DependencyProperty.Register("InnerOffsetWidth", typeof(double), typeof(AdvGridCell), new UIPropertyMetadata(0d));

        internal double InnerOffsetWidth
        {
            get { return (double) GetValue(InnerOffsetWidthProperty); }
            // SetCurrentValue keeps any binding or style on the property intact, where SetValue
            // would replace it with a local value.
            set { SetCurrentValue(InnerOffsetWidthProperty, value); }
        }

        /// <summary>
        /// A grid cell can only be selected on its own when the grid selects by cell. Row and
        /// Unspecified selection units make every cell unselectable; with no parent row the base
        /// rule applies.
        /// </summary>
        protected override bool IsSelectableInternal
        {
            get
            {
                if (ParentRow != null)
                {
                    // The cast assumes a grid cell's row always belongs to an AdvGrid; any other
                    // parent table throws an InvalidCastException here.
                    AdvGridSelectionUnit unit = ((AdvGrid)ParentRow.ParentTable).SelectionUnit;

                    if (unit == AdvGridSelectionUnit.Row || unit == AdvGridSelectionUnit.Unspecified)
                        return false;
                }
                return base.IsSelectableInternal;
            }
        }
    }
}
