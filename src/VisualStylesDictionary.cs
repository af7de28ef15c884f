using System.Collections.Generic;
using System.Windows;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Represents the resource dictionary that holds the library's resources for one visual style.
    /// </summary>
    public class VisualStylesDictionary : ResourceDictionary
    {
        /// <summary>
        /// The dictionaries this class merged for the current style. Only these are removed when the
        /// style changes; dictionaries merged by others (AdvTree, PropertyGrid) stay in place.
        /// </summary>
        private readonly List<ResourceDictionary> _StyleDictionaries = new List<ResourceDictionary>();

        private VisualStyle _VisualStyle = VisualStyle.Default;

        /// <summary>
        /// Initializes a new instance of the <see cref="VisualStylesDictionary"/> class with the
        /// Default style, which merges nothing.
        /// </summary>
        public VisualStylesDictionary()
        {
        }

        /// <summary>
        /// Gets or sets the visual style whose resources are merged into this dictionary.
        /// </summary>
        public VisualStyle VisualStyle
        {
            get { return _VisualStyle; }
            set
            {
                if (_VisualStyle == value)
                    return;
                _VisualStyle = value;
                LoadStyleDictionaries(value);
            }
        }

        private void LoadStyleDictionaries(VisualStyle visualStyle)
        {
            foreach (ResourceDictionary dictionary in _StyleDictionaries)
                MergedDictionaries.Remove(dictionary);
            _StyleDictionaries.Clear();

            switch (visualStyle)
            {
                case VisualStyle.Office2013White:
                case VisualStyle.Office2013LightGray:
                case VisualStyle.Office2013DarkGray:
                    Office2013VisualStyleResources office2013 = new Office2013VisualStyleResources();
                    office2013.ApplyStyleSkinColor(visualStyle);
                    _StyleDictionaries.Add(office2013);
                    _StyleDictionaries.Add(new Office2013ScrollViewerStyle());
                    break;

                case VisualStyle.VisualStudio2010:
                    _StyleDictionaries.Add(new VisualStudio2010VisualStyleResources());
                    break;

                case VisualStyle.Office2010Blue:
                case VisualStyle.Office2010Silver:
                case VisualStyle.Office2010Black:
                case VisualStyle.WindowsExplorer:
                    _StyleDictionaries.Add(new SelectorResources());
                    _StyleDictionaries.Add(new MenuResources());
                    _StyleDictionaries.Add(new CommonResources());
                    _StyleDictionaries.Add(new ButtonResources());
                    break;
            }

            // Inserted ahead of any control dictionary already merged here, so those keep the
            // higher priority on lookup.
            for (int i = 0; i < _StyleDictionaries.Count; i++)
                MergedDictionaries.Insert(i, _StyleDictionaries[i]);
        }
    }
}
