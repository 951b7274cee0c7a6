/*
 * Holds the app password tab's title and the caption and tooltip pairs for its new, confirm,
 * current and apply fields, each read from a same-named XML element.
 */
using System;
using System.Xml.Serialization;

namespace Theming.Common
{
    [Serializable]
    public class AppPasswordTab
    {
        [XmlElement] public string Name { get; set; }
        [XmlElement] public string NewPasswordText { get; set; }
        [XmlElement] public string NewPasswordTooltip { get; set; }
        [XmlElement] public string ConfirmNewPasswordText { get; set; }
        [XmlElement] public string ConfirmNewPasswordTooltip { get; set; }
        [XmlElement] public string CurrentPasswordText { get; set; }
        /// <summary>
        /// Named CurrentTooltip, not CurrentPasswordTooltip; the XML element must use this exact
        /// name.
        /// </summary>
        [XmlElement] public string CurrentTooltip { get; set; }
        [XmlElement] public string ApplyText { get; set; }
        [XmlElement] public string ApplyTooltip { get; set; }
    }
}
