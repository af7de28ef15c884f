/*
 * Declares the public ComponentResourceKey identifiers for the selector controls: combo boxes and
 * their items, list boxes and their items, the drop-down part, and tab controls with their tab
 * items. Each key combines the SelectorResources type with a string id, and lookups match on both.
 * Code that uses these fields therefore finds an entry stored in any dictionary under an equal
 * key. The fields are static and readonly, created once when the class is first used, and hold no
 * state beyond their identity.
 */
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public partial class SelectorResources
    {
        /// <summary>
        /// Style keys for the combo box and its items. In this class every string id equals its
        /// field name, so a renamed field keeps its old lookup id until the string is changed too.
        /// </summary>
        public static readonly ComponentResourceKey ComboBoxStyleKey = new ComponentResourceKey(typeof(SelectorResources), "ComboBoxStyleKey");
        /// <summary>
        /// Two separate template keys, one named for the editable combo box and one for the
        /// non-editable one, so each can be replaced on its own.
        /// </summary>
        public static readonly ComponentResourceKey ComboBoxIsEditableTemplateKey = new ComponentResourceKey(typeof(SelectorResources), "ComboBoxIsEditableTemplateKey");
        public static readonly ComponentResourceKey ComboBoxNonIsEditableTemplateKey = new ComponentResourceKey(typeof(SelectorResources), "ComboBoxNonIsEditableTemplateKey");
        public static readonly ComponentResourceKey ComboBoxItemStyleKey = new ComponentResourceKey(typeof(SelectorResources), "ComboBoxItemStyleKey");

        /// <summary>
        /// List box style keys are kept apart from the combo box ones so the two controls can be
        /// restyled separately.
        /// </summary>
        public static readonly ComponentResourceKey ListBoxStyleKey = new ComponentResourceKey(typeof(SelectorResources), "ListBoxStyleKey");
        public static readonly ComponentResourceKey ListBoxItemStyleKey = new ComponentResourceKey(typeof(SelectorResources), "ListBoxItemStyleKey");

        /// <summary>
        /// Combo box body values: corner radius, padding, the toggle button's glyph brush, and the
        /// brush named for when the pointer is over the toggle button.
        /// </summary>
        public static readonly ComponentResourceKey ComboBoxCornerRadiusKey = new ComponentResourceKey(typeof(SelectorResources), "ComboBoxCornerRadiusKey");
        public static readonly ComponentResourceKey ComboBoxPaddingKey = new ComponentResourceKey(typeof(SelectorResources), "ComboBoxPaddingKey");
        public static readonly ComponentResourceKey ComboBoxToggleButtonGlyphBrushKey = new ComponentResourceKey(typeof(SelectorResources), "ComboBoxToggleButtonGlyphBrushKey");
        public static readonly ComponentResourceKey MouseOverToggleButtonHighlightBrushKey = new ComponentResourceKey(typeof(SelectorResources), "MouseOverToggleButtonHighlightBrushKey");

        /// <summary>
        /// Combo box item values. The highlight has a brush, outer and inner border brushes, and
        /// its own foreground key.
        /// </summary>
        public static readonly ComponentResourceKey ComboBoxItemCornerRadiusKey = new ComponentResourceKey(typeof(SelectorResources), "ComboBoxItemCornerRadiusKey");
        public static readonly ComponentResourceKey ComboBoxItemPaddingKey = new ComponentResourceKey(typeof(SelectorResources), "ComboBoxItemPaddingKey");
        public static readonly ComponentResourceKey ComboBoxItemHighlightBrushKey = new ComponentResourceKey(typeof(SelectorResources), "ComboBoxItemHighlightBrushKey");
        public static readonly ComponentResourceKey ComboBoxItemHighlightBorderBrushKey = new ComponentResourceKey(typeof(SelectorResources), "ComboBoxItemHighlightBorderBrushKey");
        public static readonly ComponentResourceKey ComboBoxItemHighlightInnerBorderBrushKey = new ComponentResourceKey(typeof(SelectorResources), "ComboBoxItemHighlightInnerBorderBrushKey");
        public static readonly ComponentResourceKey ComboBoxItemHighlightForegroundKey = new ComponentResourceKey(typeof(SelectorResources), "ComboBoxItemHighlightForegroundKey");


        /// <summary>
        /// Drop-down part values: corner radius, padding, border, background and glyph brush. These
        /// names carry no combo box prefix.
        /// </summary>
        public static readonly ComponentResourceKey DropDownCornerRadiusKey = new ComponentResourceKey(typeof(SelectorResources), "DropDownCornerRadiusKey");
        public static readonly ComponentResourceKey DropDownPaddingKey = new ComponentResourceKey(typeof(SelectorResources), "DropDownPaddingKey");
        public static readonly ComponentResourceKey DropDownBorderBrushKey = new ComponentResourceKey(typeof(SelectorResources), "DropDownBorderBrushKey");
        public static readonly ComponentResourceKey DropDownBackgroundKey = new ComponentResourceKey(typeof(SelectorResources), "DropDownBackgroundKey");
        public static readonly ComponentResourceKey DropDownGlyphBrushKey = new ComponentResourceKey(typeof(SelectorResources), "DropDownGlyphBrushKey");

        /// <summary>
        /// List box body values, followed by the list box item corner radius and padding.
        /// </summary>
        public static readonly ComponentResourceKey ListBoxBackgroundKey = new ComponentResourceKey(typeof(SelectorResources), "ListBoxBackgroundKey");
        public static readonly ComponentResourceKey ListBoxBorderBrushKey = new ComponentResourceKey(typeof(SelectorResources), "ListBoxBorderBrushKey");
        public static readonly ComponentResourceKey ListBoxPaddingKey = new ComponentResourceKey(typeof(SelectorResources), "ListBoxPaddingKey");
        public static readonly ComponentResourceKey ListBoxItemCornerRadiusKey = new ComponentResourceKey(typeof(SelectorResources), "ListBoxItemCornerRadiusKey");
        public static readonly ComponentResourceKey ListBoxItemPaddingKey = new ComponentResourceKey(typeof(SelectorResources), "ListBoxItemPaddingKey");
        /// <summary>
        /// Selected list box items have two sets of brushes, one for the plain selected state and
        /// one for the inactive selected state. Each set has background, outer border and inner
        /// border keys.
        /// </summary>
        public static readonly ComponentResourceKey ListBoxItemSelectedBackgroundKey = new ComponentResourceKey(typeof(SelectorResources), "ListBoxItemSelectedBackgroundKey");
        public static readonly ComponentResourceKey ListBoxItemSelectedBorderBrushKey = new ComponentResourceKey(typeof(SelectorResources), "ListBoxItemSelectedBorderBrushKey");
        public static readonly ComponentResourceKey ListBoxItemSelectedInnerBorderBrushKey = new ComponentResourceKey(typeof(SelectorResources), "ListBoxItemSelectedInnerBorderBrushKey");
        public static readonly ComponentResourceKey ListBoxItemSelectedInactiveBackgroundKey = new ComponentResourceKey(typeof(SelectorResources), "ListBoxItemSelectedInactiveBackgroundKey");
        public static readonly ComponentResourceKey ListBoxItemSelectedInactiveBorderBrushKey = new ComponentResourceKey(typeof(SelectorResources), "ListBoxItemSelectedInactiveBorderBrushKey");
        public static readonly ComponentResourceKey ListBoxItemSelectedInactiveInnerBorderBrushKey = new ComponentResourceKey(typeof(SelectorResources), "ListBoxItemSelectedInactiveInnerBorderBrushKey");

        /// <summary>
        /// Tab control and tab item style keys, then the tab control's border, background and the
        /// margin around its tab panel.
        /// </summary>
        public static readonly ComponentResourceKey TabControlStyleKey = new ComponentResourceKey(typeof(SelectorResources), "TabControlStyleKey");
        public static readonly ComponentResourceKey TabItemStyleKey = new ComponentResourceKey(typeof(SelectorResources), "TabItemStyleKey");
        public static readonly ComponentResourceKey TabControlBorderBrushKey = new ComponentResourceKey(typeof(SelectorResources), "TabControlBorderBrushKey");
        public static readonly ComponentResourceKey TabControlBackgroundKey = new ComponentResourceKey(typeof(SelectorResources), "TabControlBackgroundKey");
        public static readonly ComponentResourceKey TabPanelMarginKey = new ComponentResourceKey(typeof(SelectorResources), "TabPanelMarginKey");

        /// <summary>
        /// Tab item values are grouped by state (normal, selected, mouse-over and disabled), after
        /// a single spacing key.
        /// </summary>
        public static readonly ComponentResourceKey TabItemSpacingKey = new ComponentResourceKey(typeof(SelectorResources), "TabItemSpacingKey");
        /// <summary>
        /// The normal state has border, inner border, background and foreground keys, and the
        /// selected and mouse-over groups below repeat the same four.
        /// </summary>
        public static readonly ComponentResourceKey TabItemNormalBorderBrushKey = new ComponentResourceKey(typeof(SelectorResources), "TabItemNormalBorderBrushKey");
        public static readonly ComponentResourceKey TabItemNormalInnerBorderBrushKey = new ComponentResourceKey(typeof(SelectorResources), "TabItemNormalInnerBorderBrushKey");
        public static readonly ComponentResourceKey TabItemNormalBackgroundKey = new ComponentResourceKey(typeof(SelectorResources), "TabItemNormalBackgroundKey");
        public static readonly ComponentResourceKey TabItemNormalForegroundKey = new ComponentResourceKey(typeof(SelectorResources), "TabItemNormalForegroundKey");

        public static readonly ComponentResourceKey TabItemSelectedBorderBrushKey = new ComponentResourceKey(typeof(SelectorResources), "TabItemSelectedBorderBrushKey");
        public static readonly ComponentResourceKey TabItemSelectedInnerBorderBrushKey = new ComponentResourceKey(typeof(SelectorResources), "TabItemSelectedInnerBorderBrushKey");
        public static readonly ComponentResourceKey TabItemSelectedBackgroundKey = new ComponentResourceKey(typeof(SelectorResources), "TabItemSelectedBackgroundKey");
        public static readonly ComponentResourceKey TabItemSelectedForegroundKey = new ComponentResourceKey(typeof(SelectorResources), "TabItemSelectedForegroundKey");

        public static readonly ComponentResourceKey TabItemMouseOverBorderBrushKey = new ComponentResourceKey(typeof(SelectorResources), "TabItemMouseOverBorderBrushKey");
        public static readonly ComponentResourceKey TabItemMouseOverInnerBorderBrushKey = new ComponentResourceKey(typeof(SelectorResources), "TabItemMouseOverInnerBorderBrushKey");
        public static readonly ComponentResourceKey TabItemMouseOverBackgroundKey = new ComponentResourceKey(typeof(SelectorResources), "TabItemMouseOverBackgroundKey");
        public static readonly ComponentResourceKey TabItemMouseOverForegroundKey = new ComponentResourceKey(typeof(SelectorResources), "TabItemMouseOverForegroundKey");

        /// <summary>
        /// The disabled group defines only background, border and foreground. Unlike the other tab
        /// item states, it has no inner border key.
        /// </summary>
        public static readonly ComponentResourceKey TabItemDisabledBackgroundKey = new ComponentResourceKey(typeof(SelectorResources), "TabItemDisabledBackgroundKey");
        public static readonly ComponentResourceKey TabItemDisabledBorderBrushKey = new ComponentResourceKey(typeof(SelectorResources), "TabItemDisabledBorderBrushKey");
        public static readonly ComponentResourceKey TabItemDisabledForegroundKey = new ComponentResourceKey(typeof(SelectorResources), "TabItemDisabledForegroundKey");
    }
}
