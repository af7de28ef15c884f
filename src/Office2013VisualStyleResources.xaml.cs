/*
 * Swaps the colour skin merged into this resource dictionary. ApplyStyleSkinColor removes the skin
 * merged by the previous call, maps the three Office 2013 styles to an entry key, then looks that
 * entry up in itself and merges it.
 */
using System.Windows;

namespace DevComponents.WPF.Controls
{
    public partial class Office2013VisualStyleResources
    {
        private object _CurrentSkinDictionaryKey;

        public bool ApplyStyleSkinColor(VisualStyle visualStyle)
        {
            if (_CurrentSkinDictionaryKey != null)
                MergedDictionaries.Remove((ResourceDictionary)this[_CurrentSkinDictionaryKey]);

            switch (visualStyle)
            {
                case VisualStyle.Office2013White:
                    _CurrentSkinDictionaryKey = "White";
                    break;

                case VisualStyle.Office2013DarkGray:
                    _CurrentSkinDictionaryKey = "DarkGray";
                    break;

                case VisualStyle.Office2013LightGray:
                    _CurrentSkinDictionaryKey = "LightGray";
                    break;

                // Any other style leaves no skin merged, clears the key so the next call removes
                // nothing, and returns false.
                default:
                    _CurrentSkinDictionaryKey = null;
                    return false;
            }

            MergedDictionaries.Add((ResourceDictionary)this[_CurrentSkinDictionaryKey]);
            
            return true;
        }

    }
}
