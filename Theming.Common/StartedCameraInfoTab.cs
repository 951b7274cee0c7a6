/*
 * Holds the strings for a started camera, read from a theme's XML by XmlSerializer with one child
 * element per public property. They cover its video and audio sources, each stream's encoders,
 * resolution, frame rate and bitrate, the RTSP address and copy button, preview, and tooltips
 * about acceleration and connections. Most strings come as Text and Tooltip pairs. Two properties
 * receive starting values at construction, and the XML overrides them when it carries those
 * elements. Every other property stays null if its element is missing.
 */
using System;
using System.Xml.Serialization;

namespace Theming.Common
{
    [Serializable]
    public class StartedCameraInfoTab
    {
        [XmlElement]
        public string Name { get; set; }

        #region Video source properties

        [XmlElement]
        public string VideoSourceTypeText { get; set; }

        [XmlElement]
        public string VideoSourceOriginalResolutionText { get; set; }

        [XmlElement]
        public string VideoSourceRotationText { get; set; }

        [XmlElement]
        public string AudioSourceText { get; set; }

        [XmlElement]
        public string HwAcceleratedStreamNameText { get; set; }

        [XmlElement]
        public string TotalStreamsText { get; set; }

        [XmlElement]
        public string VideoSourceTypeTooltip { get; set; }

        [XmlElement]
        public string VideoSourceOriginalResolutionTooltip { get; set; }

        [XmlElement]
        public string VideoSourceRotationTooltip { get; set; }

        [XmlElement]
        public string AudioSourceTooltip { get; set; }

        [XmlElement]
        public string HwAcceleratedStreamNameTooltip { get; set; }

        [XmlElement]
        public string TotalStreamsTooltip { get; set; }

        #endregion

        [XmlElement]
        public string StreamControllerText { get; set; }

        [XmlElement]
        public string StreamControllerTooltip { get; set; }

        [XmlElement]
        public string HasVideoText { get; set; }

        [XmlElement]
        public string HasVideoTooltip { get; set; }

        [XmlElement]
        public string HasAudioText { get; set; }

        [XmlElement]
        public string HasAudioTooltip { get; set; }

        [XmlElement]
        public string NoVideoTooltip { get; set; }

        [XmlElement]
        public string NoAudioTooltip { get; set; }

        [XmlElement]
        public string NoVideoText { get; set; }

        [XmlElement]
        public string NoAudioText { get; set; }

        [XmlElement]
        public string VideoEncoderText { get; set; }

        [XmlElement]
        public string VideoEncoderTooltip { get; set; }

        [XmlElement]
        public string StreamVideoResolutionText { get; set; }

        [XmlElement]
        public string StreamVideoResolutionTooltip { get; set; }

        [XmlElement]
        public string StreamFpsText { get; set; }

        [XmlElement]
        public string StreamFpsTooltip { get; set; }

        [XmlElement]
        public string StreamBitrateText { get; set; }

        [XmlElement]
        public string StreamBitrateTooltip { get; set; }

        [XmlElement]
        public string AudioEncoderText { get; set; }

        [XmlElement]
        public string AudioEncoderTooltip { get; set; }

        /// <summary>
        /// Unlike most properties here, RtspUrlText starts with the value Module1.bb returns for
        /// this argument. XmlSerializer creates the object before reading elements, so that value
        /// stays only when the XML has no RtspUrlText element, and an element in the file replaces
        /// it.
        /// </summary>
        [XmlElement]
        public string RtspUrlText { get; set; } = Module1.bb<string>(3154056145u);

        /// <summary>
        /// The tooltip is named RtspUriTooltip, with Uri rather than Url, and the XML element must
        /// use that spelling.
        /// </summary>
        [XmlElement]
        public string RtspUriTooltip { get; set; }

        [XmlElement]
        public string CopyRtspButtonText { get; set; }

        [XmlElement]
        public string CopyRtspButtonTooltip { get; set; }

        [XmlElement]
        public string HeaderText { get; set; }

        [XmlElement]
        public string HwAcceleratedTooltip { get; set; }

        [XmlElement]
        public string IncomingConnectionsTooltip { get; set; }

        /// <summary>
        /// MoreConnectionsText gets its starting value the same way, from Module1.ba. Properties
        /// without an initializer start null.
        /// </summary>
        [XmlElement]
        public string MoreConnectionsText { get; set; } = Module1.ba<string>(77397102u);

        [XmlElement]
        public string PartiallyAcceleratedTooltip { get; set; }

        [XmlElement]
        public string SlowStreamTooltip { get; set; }

        /// <summary>
        /// NotStartedStream has neither a Text nor a Tooltip suffix, and its element name is
        /// exactly this.
        /// </summary>
        [XmlElement]
        public string NotStartedStream { get; set; }

        [XmlElement]
        public string PreviewButtonText { get; set; }

        [XmlElement]
        public string PreviewButtonTooltip { get; set; }

        [XmlElement]
        public string PreviewMediaText { get; set; }

        [XmlElement]
        public string NoTranscodingTooltip { get; set; }
    }
}
