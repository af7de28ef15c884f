using System.CodeDom.Compiler;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents Office 2010 visual style for AdvTree control.
    /// </summary>
    [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    public partial class AdvTreeOffice2010Style : AdvTreeVisualStyleDictionary
    {
        #region Internal Implementation

        /// <summary>
        /// Identifies Blue Office 2010 skin color.
        /// </summary>
        public static readonly ComponentResourceKey BlueSkinKey = new ComponentResourceKey(typeof(AdvTreeOffice2010Style), "BlueSkinKey");
        /// <summary>
        /// Identifies Silver Office 2010 skin color.
        /// </summary>
        public static readonly ComponentResourceKey SilverSkinKey = new ComponentResourceKey(typeof(AdvTreeOffice2010Style), "SilverSkinKey");
        /// <summary>
        /// Identifies Black Office 2010 skin color.
        /// </summary>
        public static readonly ComponentResourceKey BlackSkinKey = new ComponentResourceKey(typeof(AdvTreeOffice2010Style), "BlackSkinKey");

        private VisualStylesDictionary _CommonStyles;
        private Office2010SkinColor _SkinColor;

        #endregion

        #region Public Implementation

        public AdvTreeOffice2010Style(Office2010SkinColor color, bool mergeCommon)
        {
            _SkinColor = color;

            if (mergeCommon)
            {
                _CommonStyles = new VisualStylesDictionary();
                MergedDictionaries.Add(_CommonStyles);
            }

            InitializeComponent();

            LoadSkin(color);
        }

        /// <summary>
        /// Gets or sets associated skin color.
        /// </summary>
        public Office2010SkinColor SkinColor
        {
            get { return _SkinColor; }
            set
            {
                if (_SkinColor != value)
                {
                    UnloadSkin(_SkinColor);
                    _SkinColor = value;
                    LoadSkin(_SkinColor);
                }
            }
        }

        private void LoadSkin(Office2010SkinColor skin)
        {
            object skinKey = GetSkinKey(skin);
            if (skinKey != null && Contains(skinKey))
            {
                MergedDictionaries.Add((ResourceDictionary)this[skinKey]);
                if (_CommonStyles != null)
                {
                    _CommonStyles.VisualStyle = GetVisualStyle(skin);
                }
            }
        }

        private void UnloadSkin(Office2010SkinColor skin)
        {
            object skinKey = GetSkinKey(skin);
            if (skinKey != null && Contains(skinKey))
            {
                MergedDictionaries.Remove((ResourceDictionary)this[skinKey]);
            }
        }



        private static ComponentResourceKey GetSkinKey(Office2010SkinColor skinColor)
        {
            ComponentResourceKey key = null;

            switch (skinColor)
            {
                case Office2010SkinColor.Blue:
                    key = BlueSkinKey;
                    break;
                case Office2010SkinColor.Black:
                    key = BlackSkinKey;
                    break;
                case Office2010SkinColor.Silver:
                    key = SilverSkinKey;
                    break;
            }

            return key;
        }

        private static VisualStyle GetVisualStyle(Office2010SkinColor color)
        {
            VisualStyle style;

            switch (color)
            {
                case Office2010SkinColor.Blue:
                    style = VisualStyle.Office2010Blue;
                    break;
                case Office2010SkinColor.Silver:
                    style = VisualStyle.Office2010Silver;
                    break;
                default:
                    style = VisualStyle.Office2010Black;
                    break;
            }

            return style;
        }
        #endregion
    }
}
