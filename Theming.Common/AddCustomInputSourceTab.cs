/*
 * Carries the label, tooltip and message strings for the custom input source editor as one
 * XmlSerializer-mapped object, reached through AppTheme.AddCustomInputSource. Each property is
 * read from a child element whose name is the property name exactly as spelled, so renaming a
 * property stops it picking up existing theme files. Caption and tooltip strings sit side by side
 * for each field. The earlier properties have no initializer and stay null when their element is
 * missing. The later window-matching, probe, latency and builder strings carry English defaults
 * that XmlSerializer leaves in place unless the theme file overrides them.
 */
using System;
using System.Xml.Serialization;

namespace Theming.Common
{
    [Serializable]
    public class AddCustomInputSourceTab
    {
        /// <summary>
        /// Screen field caption and its tooltip; each ...Text and ...Tooltip pair below follows the
        /// same split between the visible caption and the tooltip text.
        /// </summary>
        [XmlElement] public string ScreenText { get; set; }
        [XmlElement] public string ScreenTooltip { get; set; }
        [XmlElement] public string AdjustButtonText { get; set; }
        [XmlElement] public string AdjustButtonTooltip { get; set; }
        [XmlElement] public string InputSourceNameText { get; set; }
        [XmlElement] public string InputSourceNameTooltip { get; set; }
        [XmlElement] public string ConfigureInputSourceText { get; set; }
        [XmlElement] public string UrlText { get; set; }
        [XmlElement] public string UrlTooltip { get; set; }
        [XmlElement] public string CredentialsText { get; set; }
        [XmlElement] public string CredentialsTooltip { get; set; }
        [XmlElement] public string EnableRtcpText { get; set; }
        /// <summary>
        /// These tooltip properties are spelled ToolTip with a capital T, and XmlSerializer matches
        /// element names case-sensitively, so the theme XML must use that capitalization.
        /// </summary>
        [XmlElement] public string EnableRtcpToolTip { get; set; }
        [XmlElement] public string EnableKeepAliveText { get; set; }
        [XmlElement] public string EnableKeepAliveToolTip { get; set; }
        [XmlElement] public string ScreenAreaText { get; set; }
        [XmlElement] public string ScreenAreaTooltip { get; set; }
        [XmlElement] public string EncText { get; set; }
        [XmlElement] public string EncTooltip { get; set; }
        [XmlElement] public string ExternalSourceText { get; set; }
        [XmlElement] public string ExternalSourceTooltip { get; set; }
        [XmlElement] public string ResolutionText { get; set; }
        [XmlElement] public string ResolutionTooltip { get; set; }
        [XmlElement] public string IpAddressPortText { get; set; }
        [XmlElement] public string IpAddressPortTooltip { get; set; }
        [XmlElement] public string PasswordText { get; set; }
        [XmlElement] public string PasswordTooltip { get; set; }
        /// <summary>
        /// Name has no Tooltip partner and, like the fields around it, no default.
        /// </summary>
        [XmlElement] public string Name { get; set; }
        [XmlElement] public string WidthHeightText { get; set; }
        [XmlElement] public string WidthHeightTooltip { get; set; }
        /// <summary>
        /// Because matching is case-sensitive, the theme XML must write UseMultipartdemuxText with
        /// a lowercase "demux".
        /// </summary>
        [XmlElement] public string UseMultipartdemuxText { get; set; }
        [XmlElement] public string UseMultipartdemuxTooltip { get; set; }
        [XmlElement] public string ValidateButtonText { get; set; }
        [XmlElement] public string ValidateButtonTooltip { get; set; }
        [XmlElement] public string FilePathText { get; set; }
        [XmlElement] public string FilePathTooltip { get; set; }
        [XmlElement] public string ValidateMessageText { get; set; }
        [XmlElement] public string HttpsNotSupportedMesssage { get; set; }
        [XmlElement] public string XYPointsText { get; set; }
        [XmlElement] public string XYPointsTooltip { get; set; }
        /// <summary>
        /// The no-video message is split across two properties, one per line.
        /// </summary>
        [XmlElement] public string NoVideoSourceLine1Text { get; set; }
        [XmlElement] public string NoVideoSourceLine2Text { get; set; }
        [XmlElement] public string MixerSourceText { get; set; }
        [XmlElement] public string MixerSourceTooltip { get; set; }
        /// <summary>
        /// Four numbered media caption and tooltip pairs; a fifth would need new properties, since
        /// there is no collection here.
        /// </summary>
        [XmlElement] public string Media1Text { get; set; }
        [XmlElement] public string Media1Tooltip { get; set; }
        [XmlElement] public string Media2Text { get; set; }
        [XmlElement] public string Media2Tooltip { get; set; }
        [XmlElement] public string Media3Text { get; set; }
        [XmlElement] public string Media3Tooltip { get; set; }
        [XmlElement] public string Media4Text { get; set; }
        [XmlElement] public string Media4Tooltip { get; set; }
        [XmlElement] public string DialogPickVideoSourceTitle { get; set; }
        [XmlElement] public string PicPositionText { get; set; }
        [XmlElement] public string PicPositionTooltip { get; set; }
        [XmlElement] public string PicSizeText { get; set; }
        [XmlElement] public string PicSizeTooltip { get; set; }
        /// <summary>
        /// Wall resolution, max fps and divider pairs sit apart from the Wall builder captions
        /// further down.
        /// </summary>
        [XmlElement] public string WallResolutionText { get; set; }
        [XmlElement] public string WallResolutionTooltip { get; set; }
        [XmlElement] public string WallMaxFpsText { get; set; }
        [XmlElement] public string WallMaxFpsTooltip { get; set; }
        [XmlElement] public string AudioSourceText { get; set; }
        [XmlElement] public string AudioSourceTooltip { get; set; }
        [XmlElement] public string WallDividerText { get; set; }
        [XmlElement] public string WallDividerTooltip { get; set; }
        [XmlElement] public string ResolutionOnlyText { get; set; }
        [XmlElement] public string ResolutionOnlyTooltip { get; set; }
        [XmlElement] public string WatchDiskFileChangeText { get; set; }
        [XmlElement] public string WatchDiskFileChangeTooltip { get; set; }
        /// <summary>
        /// For example, a theme whose XML has no AppWindowText element deserializes with
        /// AppWindowText equal to "Window (Easy Entry)". One with an empty &lt;AppWindowText/&gt;
        /// element gets an empty string instead, because the element's presence replaces the
        /// default.
        /// </summary>
        [XmlElement] public string AppWindowText { get; set; } = "Window (Easy Entry)";
        [XmlElement] public string AppWindowTooltip { get; set; } = "Easy entry of a window. You may also choose to enter manually using the custom (advanced) entry below";
        [XmlElement] public string RefreshAppWindowText { get; set; } = "Refresh";
        [XmlElement] public string RefreshAppWindowTooltip { get; set; } = "Refresh the window dimensions based on the current size and position of the source window";
        [XmlElement] public string AppWindowWidthHeightText { get; set; } = "Width By Height";
        [XmlElement] public string AppWindowWidthHeightTooltip { get; set; } = "This is the width of the capture area for the window";
        [XmlElement] public string AppWindowIsMinimizedWarningText { get; set; } = "Warning: This window is currently minimized!";
        /// <summary>
        /// The warning caption and tooltip are separate properties, so a theme can shorten the
        /// visible warning while keeping the longer explanation in the tooltip.
        /// </summary>
        [XmlElement] public string AppWindowIsMinimizedWarningTooltip { get; set; } = "You must restore this window before restarting the camera (with the Start/Stop Toggle button). Dimension refresh will also not work with minimized windows";
        /// <summary>
        /// The four match captions that follow (Automatic, Starts With Title, Contains Title,
        /// Program) each pair with a ...HintText property rather than a Tooltip.
        /// </summary>
        [XmlElement] public string AppWindowFindByText { get; set; } = "Find By";
        [XmlElement] public string AppWindowFindByTooltip { get; set; } = "Select the window using various methods. Each of these options correspond to the appwindow Find By parameter";
        [XmlElement] public string AppWindowMatchAutomaticText { get; set; } = "Automatic";
        [XmlElement] public string AppWindowMatchAutomaticHintText { get; set; } = "Automatically generates entry below";
        [XmlElement] public string AppWindowMatchStartsWithText { get; set; } = "Starts With Title";
        [XmlElement] public string AppWindowMatchStartsWithHintText { get; set; } = "Enter the start portion of the window title below";
        [XmlElement] public string AppWindowMatchContainsText { get; set; } = "Contains Title";
        [XmlElement] public string AppWindowMatchContainsHintText { get; set; } = "Enter portion of the window title contained in the middle below";
        [XmlElement] public string AppWindowMatchProgramText { get; set; } = "Program";
        [XmlElement] public string AppWindowMatchProgramHintText { get; set; } = "Program path or store URL. Store URLs must match what browser shows in the address bar";
        /// <summary>
        /// Store App and Browser captions go with AppWindowMatchProgramTooltip, whose text names
        /// both buttons.
        /// </summary>
        [XmlElement] public string AppWindowMatchProgramStoreAppText { get; set; } = "Store App...";
        [XmlElement] public string AppWindowMatchProgramBrowserText { get; set; } = "Browser...";
        /// <summary>
        /// Two alternative entry-box labels: one worded for title matching, one for a program path
        /// or store URL.
        /// </summary>
        [XmlElement] public string AppWindowMatchTitleLabelText { get; set; } = "Window Title To Match";
        [XmlElement] public string AppWindowMatchProgramLabelText { get; set; } = "Program Path / Store URL";
        [XmlElement] public string AppWindowMatchTextTooltip { get; set; } = "Enter text manually or select from camera's window list. Select from list will populate this box, automatically generating an exact text match in the entry box";
        [XmlElement] public string AppWindowMatchProgramTooltip { get; set; } = "Select program using Browse button, use Store App button to generate URL to your store app or Browser button to generate a match URL of what the browser uses in the address bar";
        /// <summary>
        /// Four note strings, each beginning with "Note:", and none has a tooltip partner.
        /// </summary>
        [XmlElement] public string AppWindowMatchOnlyThisText { get; set; } = "Note: This window only (Refresh ignored)";
        [XmlElement] public string AppWindowMatchManyText { get; set; } = "Note: This window only (List ignored)";
        [XmlElement] public string AppWindowMatchEnterTextText { get; set; } = "Note: This window only (Enter text)";
        [XmlElement] public string AppWindowMatchNoMatchText { get; set; } = "Note: Not a browser (Browser ignored)";
        [XmlElement] public string AppWindowMatchBrowserHintText { get; set; } = "Note: However switching between browsers or domains will only change entry in the text box";
        /// <summary>
        /// Probe caption and tooltip, followed by the Stream, Video and Audio headings for the
        /// probed parameters.
        /// </summary>
        [XmlElement] public string ProbeText { get; set; } = "Probe";
        [XmlElement] public string ProbeTooltip { get; set; } = "Examine stream for parameters to display below";
        [XmlElement] public string ExternalStreamParamsText { get; set; } = "Stream";
        [XmlElement] public string ExternalStreamVideoText { get; set; } = "Video";
        [XmlElement] public string ExternalStreamAudioText { get; set; } = "Audio";
        [XmlElement] public string LatencyText { get; set; } = "Latency";
        /// <summary>
        /// The tooltip states the unit is milliseconds; the latency value itself is not held in
        /// this class.
        /// </summary>
        [XmlElement] public string LatencyTooltip { get; set; } = "Latency in milliseconds added to pipe (HTTP/RTSP only). Note: Some codecs have built in latency and will add to overall value";
        /// <summary>
        /// Builder captions: one string per kind of source, from Screen Area through Remote Desktop
        /// (VNC), sixteen in all, none with a tooltip.
        /// </summary>
        [XmlElement] public string ScreenAreaBuilderText { get; set; } = "Screen Area";
        [XmlElement] public string AppWindowBuilderText { get; set; } = "App Window";
        [XmlElement] public string PicInPicBuilderText { get; set; } = "Picture in Picture";
        /// <summary>
        /// Each wall variant has its own caption: 1x1, 1x1 SD/HD, 2x1 and 2x2.
        /// </summary>
        [XmlElement] public string Wall1x1BuilderText { get; set; } = "Wall (1x1)";
        [XmlElement] public string Wall1x1VBuilderText { get; set; } = "Wall (1x1 SD/HD)";
        [XmlElement] public string Wall2x1BuilderText { get; set; } = "Wall (2x1)";
        [XmlElement] public string Wall2x2BuilderText { get; set; } = "Wall (2x2)";
        [XmlElement] public string HttpBuilderText { get; set; } = "HTTP/HTTPS (MJPEG)";
        [XmlElement] public string RtspBuilderText { get; set; } = "RTSP (TCP/UDP)";
        [XmlElement] public string AudioOnlyBuilderText { get; set; } = "Audio Only";
        [XmlElement] public string FileBuilderText { get; set; } = "Stream Files (UDP/M3U)";
        [XmlElement] public string ImageBuilderText { get; set; } = "Video File / Image";
        [XmlElement] public string RtmpBuilderText { get; set; } = "RTMP Play";
        [XmlElement] public string HlsBuilderText { get; set; } = "Html Live Streaming (HLS)";
        [XmlElement] public string UdpBuilderText { get; set; } = "UDP/RTP";
        [XmlElement] public string VncBuilderText { get; set; } = "Remote Desktop (VNC)";
    }
}
