/*
 * Holds a flat set of string properties that XmlSerializer reads from and writes to a theme's XML,
 * one child element per public property, for the tab that configures a stream's resolution,
 * encoders, frame rate, bitrate, GOP and related options. Most entries come in pairs: a ...Text
 * string and a matching ...Tooltip string. The class has no logic or shared state, so callers
 * simply read the properties after deserialization. No defaults are set here, so any element
 * absent from the XML leaves its property null.
 */
using System;
using System.Xml.Serialization;

namespace Theming.Common
{
    [Serializable]
    public class ConfigureControllerTab
    {
        /// <summary>
        /// Each [XmlElement] without a name maps to an element named exactly like the property, so
        /// renaming a property stops existing theme files from filling it.
        /// </summary>
        [XmlElement]
        public string Name { get; set; }

        [XmlElement]
        public string HeaderText { get; set; }

        #region ResolutionProperties

        [XmlElement]
        public string ResolutionText { get; set; }

        [XmlElement]
        public string ResolutionTooltip { get; set; }

        #endregion

        #region Video encoder properties

        [XmlElement]
        public string VideoEncoderText { get; set; }

        [XmlElement]
        public string VideoEncoderTooltip { get; set; }

        #endregion

        #region FPS properties

        [XmlElement]
        public string FpsText { get; set; }

        [XmlElement]
        public string FpsTooltip { get; set; }
        
        #endregion

        #region Bitrate properties

        [XmlElement]
        public string BitrateText { get; set; }

        [XmlElement]
        public string BitrateTooltip { get; set; }

        #endregion

        #region AudioEncoder properties

        [XmlElement]
        public string AudioEncoderText { get; set; }

        [XmlElement]
        public string AudioEncoderTooltip { get; set; }

        #endregion

        #region GOV properties

        [XmlElement]
        public string GovText { get; set; }

        [XmlElement]
        public string GovTooltip { get; set; }

        /// <summary>
        /// AutoGop and StaticGop have no Text or Tooltip suffix, and the theme file stores them
        /// under elements with these exact names.
        /// </summary>
        [XmlElement]
        public string AutoGop { get; set; }

        [XmlElement]
        public string StaticGop { get; set; }

        [XmlElement]
        public string GovOptionText { get; set; }

        [XmlElement]
        public string GovOptionTooltip { get; set; }

        #endregion

        [XmlElement]
        public string NvrControlText { get; set; }

        [XmlElement]
        public string NvrControlTooltip { get; set; }

        [XmlElement]
        public string EnableText { get; set; }

        [XmlElement]
        public string DisableText { get; set; }

        [XmlElement]
        public string NoVideoNoAudioSourcesText { get; set; }

        [XmlElement]
        public string TooHighFpsTooltip { get; set; }

        [XmlElement]
        public string WebcamCaptureModeText { get; set; }

        [XmlElement]
        public string WebcamCaptureModeTooltip { get; set; }

        [XmlElement]
        public string EncIntervalText { get; set; }

        [XmlElement]
        public string EncIntervalTooltip { get; set; }
    }
}
