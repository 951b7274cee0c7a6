/*
 * Holds the strings for a tab that manages media sources and their streams, read from a theme's
 * XML by XmlSerializer with one child element per public property. The tab covers source type,
 * rotation, audio source, hardware encoding, webcam connection mode, frame rate options, video
 * overlay, testing, and adding, editing, removing and approving sources. A further group names the
 * columns of a profile-picking dialog. Only NoVideoText has a starting value, and every other
 * property stays null when its element is absent.
 */
using System;
using System.Xml.Serialization;

namespace Theming.Common
{
    [Serializable]
    public class VideoAudioSettingsTab
    {
        [XmlElement]
        public string Name { get; set; }

        #region MediaSourceProperties

        [XmlElement]
        public string VideoAudioSettingsText { get; set; }

        /// <summary>
        /// NoVideoText starts with the value Module1.bc returns for this argument. XmlSerializer
        /// builds the object before reading elements, so a NoVideoText element in the XML replaces
        /// that value and its absence keeps it.
        /// </summary>
        [XmlElement]
        public string NoVideoText { get; set; } = Module1.bc<string>(3030858070u);

        [XmlElement]
        public string StopCameraWarningText { get; set; }

        [XmlElement]
        public string TypePropertyText { get; set; }

        [XmlElement]
        public string TypePropertyTooltip { get; set; }

        [XmlElement]
        public string RotatePropertyText { get; set; }

        [XmlElement]
        public string RotatePropertyTooltip { get; set; }

        [XmlElement]
        public string IsEnabledText { get; set; }

        [XmlElement]
        public string IsEnabledTooltip { get; set; }

        [XmlElement]
        public string AudioSourcePropertyText { get; set; }

        [XmlElement]
        public string AudioSourcePropertyTooltip { get; set; }

        [XmlElement]
        public string AutoModeText { get; set; }

        [XmlElement]
        public string AutoModeTooltip { get; set; }

        /// <summary>
        /// Element names follow the property casing exactly, so EnableHWEncoding..., FpsByNVRText
        /// and UnApproveMedia... must appear with these capitals in the theme file.
        /// </summary>
        [XmlElement]
        public string EnableHWEncodingText { get; set; }

        [XmlElement]
        public string EnableHWEncodingTooltip { get; set; }

        [XmlElement]
        public string WebcamConnectionModePropertyText { get; set; }

        [XmlElement]
        public string WebcamConnectionModePropertyTooltip { get; set; }

        [XmlElement]
        public string TestMediaSourceText { get; set; }

        [XmlElement]
        public string TestMediaSourceTooltip { get; set; }

        /// <summary>
        /// FinishTestText has no matching tooltip property.
        /// </summary>
        [XmlElement]
        public string FinishTestText { get; set; }

        [XmlElement]
        public string AddMediaSourceTooltip { get; set; }
        
        [XmlElement]
        public string EditMediaSourceTooltip { get; set; }
        
        [XmlElement]
        public string RemoveMediaSourceTooltip { get; set; }

        [XmlElement]
        public string MediaReadOnlyNoticeText { get; set; }

        [XmlElement]
        public string RdpAliasEditableNoticeText { get; set; }

        [XmlElement]
        public string FpsText { get; set; }

        [XmlElement]
        public string FpsTooltip { get; set; }

        /// <summary>
        /// FpsByNVRText has no tooltip, while FpsForceText and FpsForceTooltip form their own pair.
        /// </summary>
        [XmlElement]
        public string FpsByNVRText { get; set; }

        [XmlElement]
        public string FpsForceText { get; set; }

        [XmlElement]
        public string FpsForceTooltip { get; set; }

        [XmlElement]
        public string VideoOverlayText { get; set; }

        [XmlElement]
        public string VideoOverlayTooltip { get; set; }

        [XmlElement]
        public string VideoOverlayEnableText { get; set; }

        [XmlElement]
        public string VideoOverlayDisableText { get; set; }

        #endregion

        [XmlElement]
        public string StreamControllerText { get; set; }

        [XmlElement]
        public string StreamControllerTooltip { get; set; }

        [XmlElement]
        public string PickProfileDialogName { get; set; }

        #region ProfileGridColumns

        /// <summary>
        /// These seven column strings have no tooltip counterparts, unlike most of the tab.
        /// </summary>
        [XmlElement]
        public string ProfileNameColumnText { get; set; }

        [XmlElement]
        public string VideoEncoderColumnText { get; set; }

        [XmlElement]
        public string AudioEncoderColumnText { get; set; }

        [XmlElement]
        public string VideoResolutionColumnText { get; set; }

        [XmlElement]
        public string VideoFpsColumnText { get; set; }

        [XmlElement]
        public string ProfileHasVideoColumnText { get; set; }
        
        [XmlElement]
        public string ProfileHasAudioColumnText { get; set; }

        #endregion

        [XmlElement]
        public string MotionEventText { get; set; }

        [XmlElement]
        public string MotionEventTooltip { get; set; }

        [XmlElement]
        public string TestVideoRendererTooltip { get; set; }

        [XmlElement]
        public string ApproveMediaText { get; set; }

        [XmlElement]
        public string ApproveMediaTooltip { get; set; }

        [XmlElement]
        public string UnApproveMediaText { get; set; }

        [XmlElement]
        public string UnApproveMediaTooltip { get; set; }
    }
}
