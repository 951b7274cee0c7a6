/*
 * Holds the About tab's display strings, each read by XmlSerializer from a child element named
 * after its property.
 */
using System;
using System.Xml.Serialization;

namespace Theming.Common
{
    [Serializable]
    public class AboutTab
    {
        [XmlElement] public string Name { get; set; }
        [XmlElement] public string VersionText { get; set; }
        [XmlElement] public string WebsiteLink { get; set; }
        [XmlElement] public string ThirdPartySoftwareText { get; set; }
        [XmlElement] public string DetailsText { get; set; }
        /// <summary>
        /// The initializer survives deserialization when this element is absent, so the label falls
        /// back to this text.
        /// </summary>
        [XmlElement] public string LicensedToText { get; set; } = "Licensed to";
    }
}
