/*
 * Holds four strings read from a theme's XML by XmlSerializer, one element per property; any
 * missing element leaves its property null.
 */
using System;
using System.Xml.Serialization;

namespace Theming.Common
{
    [Serializable]
    public class UnblockTab
    {
        [XmlElement]
        public string Name { get; set; }

        [XmlElement]
        public string PasswordTooltip { get; set; }

        [XmlElement]
        public string UnblockTooltip { get; set; }

        [XmlElement]
        public string UnblockButtonText { get; set; }
    }
}
