using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
	///<summary>
	/// Provides Office 2010 style for the property grid.
	///</summary>
	public partial class PropertyGridOffice2010Style : PropertyGridVisualStyleDictionary
	{
		///<summary>
		/// Gets the key used for the blue Office 2010 skin.
		///</summary>
		public static readonly ComponentResourceKey BlueSkinKey = new ComponentResourceKey(typeof(PropertyGridOffice2010Style), "BlueSkinKey");
		///<summary>
		/// Gets the key used for the silver Office 2010 skin.
		///</summary>
		public static readonly ComponentResourceKey SilverSkinKey = new ComponentResourceKey(typeof(PropertyGridOffice2010Style), "SilverSkinKey");
		///<summary>
		/// Gets the key used for the black Office 2010 skin.
		///</summary>
		public static readonly ComponentResourceKey BlackSkinKey = new ComponentResourceKey(typeof(PropertyGridOffice2010Style), "BlackSkinKey");
		private VisualStylesDictionary _CommonStyles = null;
		private Office2010SkinColor _SkinColor = Office2010SkinColor.None;


		///<summary>
		/// Initializes a new instance of the PropertyGridOffice2010Style class.
		///</summary>
		///<param name="color"></param>
		///<param name="includeCommon"></param>
		public PropertyGridOffice2010Style(Office2010SkinColor color, bool includeCommon)
		{
			// The common styles are merged before InitializeComponent and before any skin. Later
			// merged dictionaries take precedence in WPF lookups, so the skin can override them.
			if (includeCommon)
			{
				_CommonStyles = new VisualStylesDictionary();
				this.MergedDictionaries.Add(_CommonStyles);
			}
			InitializeComponent();
			this.SkinColor = color;
		}

		///<summary>
		///Gets or sets the visual style used for the control.
		/// </summary>
		public DevComponents.WPF.Controls.Office2010SkinColor SkinColor
		{
			get
			{
				return _SkinColor;
			}
			set
			{
				// Setting the same color again does nothing, so the same skin dictionary is never
				// merged twice.
				if (_SkinColor != value)
				{
					// The old skin is removed before the new one is added, so only one skin
					// dictionary is merged at a time.
					UnloadSkin(_SkinColor);
					_SkinColor = value;
					LoadSkin(_SkinColor);
				}
			}
		}

		private void LoadSkin(Office2010SkinColor skin)
		{
			object key = GetSkinKey(skin);
			// If the color has no key, or this dictionary has no entry under the key, nothing is
			// merged and the common style is left unchanged.
			if (key != null && this.Contains(key))
			{
				ResourceDictionary skinDic = (ResourceDictionary)this[key];
				this.MergedDictionaries.Add(skinDic);
				// The shared common styles follow the chosen skin color.
				if (_CommonStyles != null) _CommonStyles.VisualStyle = GetVisualStyle(skin);
			}
		}

		private void UnloadSkin(Office2010SkinColor skin)
		{
			object key = GetSkinKey(skin);
			if (key != null && this.Contains(key))
			{
				ResourceDictionary skinDic = (ResourceDictionary)this[key];
				this.MergedDictionaries.Remove(skinDic);
			}
		}

		private static ComponentResourceKey GetSkinKey(Office2010SkinColor skinColor)
		{
			ComponentResourceKey skinKey = null;
			// Values other than the three listed give null. LoadSkin and UnloadSkin then do
			// nothing.
			switch (skinColor)
			{
				case Office2010SkinColor.Blue:
					skinKey = BlueSkinKey;
					break;
				case Office2010SkinColor.Black:
					skinKey = BlackSkinKey;
					break;
				case Office2010SkinColor.Silver:
					skinKey = SilverSkinKey;
					break;
			}
			return skinKey;
		}

		private static VisualStyle GetVisualStyle(Office2010SkinColor color)
		{
			if (color == Office2010SkinColor.Blue) return VisualStyle.Office2010Blue;
			if (color == Office2010SkinColor.Silver) return VisualStyle.Office2010Silver;
			// Every value other than Blue or Silver maps to the black style.
			return VisualStyle.Office2010Black;
		}
	}
}
