/*
 * Holds the audio configuration tab's title, captions and tooltips, each read by XmlSerializer
 * from a same-named element and null when absent.
 */
using System;
using System.Xml.Serialization;

namespace Theming.Common
{
    [Serializable]
    public class AudioConfigurationTab
    {
        [XmlElement] public string Name { get; set; }
        /// <summary>
        /// The tooltip names here are AutoGopTextTooltip and LimitH264ResolutionsTooltip, and the
        /// XML element names must match these spellings exactly.
        /// </summary>
        [XmlElement] public string AutoGopText { get; set; }
        [XmlElement] public string AutoGopTextTooltip { get; set; }
        [XmlElement] public string LimitH264ResolutionsTooltip { get; set; }
        [XmlElement] public string LimitH264ResolutionsText { get; set; }
        [XmlElement] public string AudioConfigurationText { get; set; }
        [XmlElement] public string VideoInputColumnText { get; set; }
        [XmlElement] public string AudioColumnText { get; set; }
        [XmlElement] public string SelectAudioText { get; set; }
        [XmlElement] public string StopCameraWarningText { get; set; }
        [XmlElement] public string RotateColumnText { get; set; }
    }
}
