/*
 * Declares the public ComponentResourceKey identifiers for menu styling. They cover styles for
 * vertical menus, context menus and menu items, plus the brushes, sizes, margins, paddings, corner
 * radius and templates those styles are built from. Each key pairs the MenuResources type with a
 * string id, and two keys compare equal only when both parts match. Code or XAML that looks up a
 * key therefore finds the entry stored under an equal key. The fields are static and readonly, so
 * each is created once when the class is first used.
 */
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public partial class MenuResources
    {
        /// <summary>
        /// Style keys. In this class every string id equals its field name, so renaming a field
        /// without changing its string leaves the lookup id unchanged.
        /// </summary>
        public static readonly ComponentResourceKey VerticalMenuStyleKey = new ComponentResourceKey(typeof(MenuResources), "VerticalMenuStyleKey");
        public static readonly ComponentResourceKey ContextMenuStyleKey = new ComponentResourceKey(typeof(MenuResources), "ContextMenuStyleKey");
        public static readonly ComponentResourceKey MenuItemStyleKey = new ComponentResourceKey(typeof(MenuResources), "MenuItemStyleKey");

        /// <summary>
        /// Context menu values: background, border brush, corner radius and padding, plus separate
        /// border brush, background and width keys for the left margin.
        /// </summary>
        public static readonly ComponentResourceKey ContextMenuBackgroundKey = new ComponentResourceKey(typeof(MenuResources), "ContextMenuBackgroundKey");
        public static readonly ComponentResourceKey ContextMenuBorderBrushKey = new ComponentResourceKey(typeof(MenuResources), "ContextMenuBorderBrushKey");
        public static readonly ComponentResourceKey ContextMenuLeftMarginBorderBrushKey = new ComponentResourceKey(typeof(MenuResources), "ContextMenuLeftMarginBorderBrushKey");
        public static readonly ComponentResourceKey ContextMenuLeftMarginBackgroundKey = new ComponentResourceKey(typeof(MenuResources), "ContextMenuLeftMarginBackgroundKey");
        public static readonly ComponentResourceKey ContextMenuLeftMarginWidthKey = new ComponentResourceKey(typeof(MenuResources), "ContextMenuLeftMarginWidthKey");
        public static readonly ComponentResourceKey ContextMenuPaddingKey = new ComponentResourceKey(typeof(MenuResources), "ContextMenuPaddingKey");
        public static readonly ComponentResourceKey ContextMenuCornerRadiusKey = new ComponentResourceKey(typeof(MenuResources), "ContextMenuCornerRadiusKey");

        /// <summary>
        /// Resources are matched on type and id together, so changing any id here breaks every
        /// lookup that still uses the old one.
        /// </summary>
        public static readonly ComponentResourceKey SeparatorBrushKey = new ComponentResourceKey(typeof(MenuResources), "SeparatorBrushKey");
        public static readonly ComponentResourceKey SeparatorSizeKey = new ComponentResourceKey(typeof(MenuResources), "SeparatorSizeKey");
        public static readonly ComponentResourceKey SeparatorMarginKey = new ComponentResourceKey(typeof(MenuResources), "SeparatorMarginKey");

        /// <summary>
        /// Menu item values. The highlight has separate outer and inner border brush keys, and
        /// disabled text has its own foreground key.
        /// </summary>
        public static readonly ComponentResourceKey MenuItemTemplateKey = new ComponentResourceKey(typeof(MenuResources), "MenuItemTemplateKey");
        public static readonly ComponentResourceKey MenuItemPaddingKey = new ComponentResourceKey(typeof(MenuResources), "MenuItemPaddingKey");
        public static readonly ComponentResourceKey MenuItemHighlightBorderBrushKey = new ComponentResourceKey(typeof(MenuResources), "MenuItemHighlightBorderBrushKey");
        public static readonly ComponentResourceKey MenuItemHighlightInnerBorderBrushKey = new ComponentResourceKey(typeof(MenuResources), "MenuItemHighlightInnerBorderBrushKey");
        public static readonly ComponentResourceKey MenuItemHighlightBackgroundKey = new ComponentResourceKey(typeof(MenuResources), "MenuItemHighlightBackgroundKey");
        public static readonly ComponentResourceKey MenuItemForegroundKey = new ComponentResourceKey(typeof(MenuResources), "MenuItemForegroundKey");
        public static readonly ComponentResourceKey MenuItemDisabledForegroundKey = new ComponentResourceKey(typeof(MenuResources), "MenuItemDisabledForegroundKey");

        public static readonly ComponentResourceKey MenuItemCheckControlTemplateKey = new ComponentResourceKey(typeof(MenuResources), "MenuItemCheckControlTemplateKey");
    }
}
