/*
 * Declares the public ComponentResourceKey identifiers for scroll viewer styling. They cover the
 * scroll viewer and scroll bar styles, the scroll bar background, and brushes for the small-step
 * repeat buttons and the thumb in their normal, hover and pressed states. Each key is the
 * Office2013ScrollViewerStyle type plus a string id equal to the field name, and lookups match on
 * both parts.
 */
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public partial class Office2013ScrollViewerStyle
    {
        /// <summary>
        /// Style keys. A style stored under either key is found only through a key with this same
        /// type and id.
        /// </summary>
        public static readonly ComponentResourceKey ScrollViewerStyleKey = new ComponentResourceKey(typeof(Office2013ScrollViewerStyle), "ScrollViewerStyleKey");
        public static readonly ComponentResourceKey ScrollBarStyleKey = new ComponentResourceKey(typeof(Office2013ScrollViewerStyle), "ScrollBarStyleKey");

        public static readonly ComponentResourceKey ScrollBarBackgroundKey = new ComponentResourceKey(typeof(Office2013ScrollViewerStyle), "ScrollBarBackgroundKey");

        /// <summary>
        /// Small-step repeat button brushes follow one pattern: base border and glyph fill first,
        /// then background and border for hover and for pressed.
        /// </summary>
        public static readonly ComponentResourceKey SmallStepRepeatButtonBorderBrushKey = new ComponentResourceKey(typeof(Office2013ScrollViewerStyle), "SmallStepRepeatButtonBorderBrushKey");
        public static readonly ComponentResourceKey SmallStepRepeatButtonGlyphFillKey = new ComponentResourceKey(typeof(Office2013ScrollViewerStyle), "SmallStepRepeatButtonGlyphFillKey");

        public static readonly ComponentResourceKey SmallStepRepeatButtonHoverBackgroundKey = new ComponentResourceKey(typeof(Office2013ScrollViewerStyle), "SmallStepRepeatButtonHoverBackgroundKey");
        public static readonly ComponentResourceKey SmallStepRepeatButtonHoverBorderBrushKey = new ComponentResourceKey(typeof(Office2013ScrollViewerStyle), "SmallStepRepeatButtonHoverBorderBrushKey");

        public static readonly ComponentResourceKey SmallStepRepeatButtonPressedBackgroundKey = new ComponentResourceKey(typeof(Office2013ScrollViewerStyle), "SmallStepRepeatButtonPressedBackgroundKey");
        public static readonly ComponentResourceKey SmallStepRepeatButtonPressedBorderBrushKey = new ComponentResourceKey(typeof(Office2013ScrollViewerStyle), "SmallStepRepeatButtonPressedBorderBrushKey");

        /// <summary>
        /// The thumb has a base border brush but no base background key, unlike its hover and
        /// pressed states, which have both.
        /// </summary>
        public static readonly ComponentResourceKey ThumbBorderBrushKey = new ComponentResourceKey(typeof(Office2013ScrollViewerStyle), "ThumbBorderBrushKey");
        public static readonly ComponentResourceKey ThumbHoverBackgroundKey = new ComponentResourceKey(typeof(Office2013ScrollViewerStyle), "ThumbHoverBackgroundKey");
        public static readonly ComponentResourceKey ThumbHoverBorderBrushKey = new ComponentResourceKey(typeof(Office2013ScrollViewerStyle), "ThumbHoverBorderBrushKey");
        public static readonly ComponentResourceKey ThumbPressedBackgroundKey = new ComponentResourceKey(typeof(Office2013ScrollViewerStyle), "ThumbPressedBackgroundKey");
        public static readonly ComponentResourceKey ThumbPressedBorderBrushKey = new ComponentResourceKey(typeof(Office2013ScrollViewerStyle), "ThumbPressedBorderBrushKey");
    }
}
