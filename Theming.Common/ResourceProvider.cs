using System;
using System.Windows;
using System.Xml.Serialization;

namespace Theming.Common
{
    /// <summary>
    /// Provides basis to create themes with common properties for all themes.
    /// </summary>
    [Serializable]
    public abstract class ResourceProvider: IResourceProvider
    {
        /// <summary>
        /// Instance of theme that has been previously loaded.
        /// </summary>
        [XmlIgnore]
        private ResourceDictionary theme;

        /// <summary>
        /// File or uri of the actual theme.
        /// </summary>
        [XmlElement]
        public string ThemeFile { get; set; }

        /// <summary>
        /// Gets resource dictionary of theme.
        /// </summary>
        [XmlIgnore]
        public ResourceDictionary Theme
        {
            get
            {
                // The dictionary loads only on the first read. A blank ThemeFile returns null, and
                // changing ThemeFile after a load keeps the cached dictionary.
                if (theme == null && !string.IsNullOrWhiteSpace(ThemeFile))
                {
                    LoadTheme();
                }

                return theme;
            }
        }

        /// <summary>
        /// Loads theme from the theme file.
        /// </summary>
        private void LoadTheme()
        {
            var themeTemp = new ResourceDictionary();
            // ThemeFile must be an absolute path or URI, because a relative one makes new Uri
            // throw UriFormatException.
            themeTemp.Source = new Uri(ThemeFile);

            // This is assigned only after Source has loaded, so a failed load leaves theme null
            // and the next read tries again.
            theme = themeTemp;
        }
    }
}
