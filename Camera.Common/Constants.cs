/*
 * Collects shared names and values for the camera program: file names for settings and source
 * lists, helpers that build per-display RDP names from a 1-based ordinal, webcam and ONVIF
 * constants, and a table of landscape and portrait resolutions. It also defines
 * ExternalVideoSourceBase, a video source reached with a user name and password that reports only
 * its default video mode and no support for multiple connections.
 */
using System;
using System.Runtime.Serialization;

namespace Camera.Common
{
    public static class Constants
    {
        public const string LicFileName = "License.lic";
        public const string StoredDateFileName = "StoredDate.dat";
        public const string DynamicSettingsFileName = "AppSettings.dat";
        public const string SecretSettingsFileName = "AppSettings2.dat";
        public const string UpnpSettingsFileName = "PortForwardingSettings.xml";
        public const string CameraInstanceSettingsFileName = "CameraInstanceSettings.dat";
        public const string MediaSourcesFileName = "MediaSources.xml";
        public const string ArchivedMediaSourcesFileName = "ArchivedMediaSources.xml";
        public const string ManagedMediaSourcesFileName = "ManagedMediaSources.xml";
        public const string ManagedSnapshotMarkerFileName = "ManagedSnapshotMarker.xml";
        public const string PortReservationsFileName = "PortReservations.xml";
        public const string LastConsolePrimaryFileName = "LastConsolePrimary.xml";
        public const string RdpDisplayFileName = "RdpDisplay.xml";
        public const string RdpDisplaySourceName = "RDPDisplay";

        /// <summary>
        /// The key of a webcam's DirectShow device path in AdditionalDevicePaths, also the tag of the
        /// video modes found through DirectShow (tags compare ignoring case).
        /// </summary>
        public const string GstWebcamSrcDirectshowDeviceVideoCapKey = "directshow";

        /// <summary>
        /// The frame rate a webcam's default streaming mode aims for.
        /// </summary>
        public const int WebcamStreamingVideoModeFps = 30;

        /// <summary>
        /// Appended to a source token to make the token of its ONVIF source configuration.
        /// </summary>
        public const string Video_Source_Configuration_Token_Postfix = "_Configuration";

        /// <summary>
        /// The host a new UDP source listens on.
        /// </summary>
        public const string UDP_DEFAULT_HOST = "127.0.0.1";

        /// <summary>
        /// Builds the source name for an RDP display: ordinal 1 gives the bare
        /// RdpDisplaySourceName, ordinal 2 gives that name with 2 appended, and so on; 0 or a
        /// negative ordinal throws ArgumentOutOfRangeException.
        /// </summary>
        public static string GetRdpDisplaySourceName(int ordinal)
        {
            if (ordinal < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(ordinal), ordinal, "RDP display enumeration ordinal is 1-based");
            }

            return ordinal == 1
                ? RdpDisplaySourceName
                : RdpDisplaySourceName + ordinal;
        }

        /// <summary>
        /// Follows the same 1-based scheme as GetRdpDisplaySourceName so that source names and file
        /// names line up: 1 gives RdpDisplay.xml, 3 gives RdpDisplay3.xml, and ordinals below 1
        /// throw.
        /// </summary>
        public static string GetRdpDisplayFileName(int ordinal)
        {
            if (ordinal < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(ordinal), ordinal, "RDP display enumeration ordinal is 1-based");
            }

            return ordinal == 1
                ? RdpDisplayFileName
                : "RdpDisplay" + ordinal + ".xml";
        }

        /// <summary>
        /// Lists 32 resolutions as 16 pairs, each landscape entry followed by its portrait twin
        /// with width and height swapped, from 640x480 up to 4096x2160. The array is shared static
        /// state, so replacing it or editing an element affects every reader.
        /// </summary>
        public static VideoResolution[] AllVideoResolutions = {
            new VideoResolution("640x480", 640, 480, VideoSourceOrientation.Landscape),
            new VideoResolution("480x640", 480, 640, VideoSourceOrientation.Portrait),
            new VideoResolution("800x600", 800, 600, VideoSourceOrientation.Landscape),
            new VideoResolution("600x800", 600, 800, VideoSourceOrientation.Portrait),
            new VideoResolution("1024x768", 1024, 768, VideoSourceOrientation.Landscape),
            new VideoResolution("768x1024", 768, 1024, VideoSourceOrientation.Portrait),
            new VideoResolution("1280x720", 1280, 720, VideoSourceOrientation.Landscape),
            new VideoResolution("720x1280", 720, 1280, VideoSourceOrientation.Portrait),
            new VideoResolution("1280x960", 1280, 960, VideoSourceOrientation.Landscape),
            new VideoResolution("960x1280", 960, 1280, VideoSourceOrientation.Portrait),
            new VideoResolution("1280x1024", 1280, 1024, VideoSourceOrientation.Landscape),
            new VideoResolution("1024x1280", 1024, 1280, VideoSourceOrientation.Portrait),
            new VideoResolution("1366x768", 1366, 768, VideoSourceOrientation.Landscape),
            new VideoResolution("768x1366", 768, 1366, VideoSourceOrientation.Portrait),
            new VideoResolution("1680x1050", 1680, 1050, VideoSourceOrientation.Landscape),
            new VideoResolution("1050x1680", 1050, 1680, VideoSourceOrientation.Portrait),
            new VideoResolution("1920x1080", 1920, 1080, VideoSourceOrientation.Landscape),
            new VideoResolution("1080x1920", 1080, 1920, VideoSourceOrientation.Portrait),
            new VideoResolution("2048x1080", 2048, 1080, VideoSourceOrientation.Landscape),
            new VideoResolution("2048x1080", 1080, 2048, VideoSourceOrientation.Portrait),
            new VideoResolution("1920x1200", 1920, 1200, VideoSourceOrientation.Landscape),
            new VideoResolution("1920x1200", 1200, 1920, VideoSourceOrientation.Portrait),
            new VideoResolution("2560x1080", 2560, 1080, VideoSourceOrientation.Landscape),
            new VideoResolution("2560x1080", 1080, 2560, VideoSourceOrientation.Portrait),
            new VideoResolution("2560x1440", 2560, 1440, VideoSourceOrientation.Landscape),
            new VideoResolution("2560x1440", 1440, 2560, VideoSourceOrientation.Portrait),
            new VideoResolution("2560x1600", 2560, 1600, VideoSourceOrientation.Landscape),
            new VideoResolution("2560x1600", 1600, 2560, VideoSourceOrientation.Portrait),
            new VideoResolution("3840x2160", 3840, 2160, VideoSourceOrientation.Landscape),
            new VideoResolution("3840x2160", 2160, 3840, VideoSourceOrientation.Portrait),
            new VideoResolution("4096x2160", 4096, 2160, VideoSourceOrientation.Landscape),
            new VideoResolution("4096x2160", 2160, 4096, VideoSourceOrientation.Portrait)
        };
    }

    /// <summary>
    /// Base for video sources reached with a user name and password; it passes 0 as the source
    /// number to the base class and supplies its own video mode list and connection support.
    /// </summary>
    [DataContract]
    public abstract class ExternalVideoSourceBase : VideoSource
    {
        /// <summary>
        /// Filled lazily by VideoModes; it is not a data member, so a deserialized instance builds
        /// it again on first read.
        /// </summary>
        private VideoModeEx[] videoModes;

        protected ExternalVideoSourceBase( string name, string userName, string password, VideoModeEx defaultVideoMode ) : base( name, 0, defaultVideoMode )
        {
            UserName = userName;
            Password = password;
        }

        /// <summary>
        /// Both credentials are data members and travel with the source whenever it is serialized;
        /// they are set only through the constructor.
        /// </summary>
        [DataMember]
        public string Password { get; private set; }

        [DataMember]
        public string UserName { get; private set; }

        /// <summary>
        /// Returns a one-element array holding DefaultVideoMode, created on the first read and then
        /// reused, so later reads return the same array instance.
        /// </summary>
        public override VideoModeEx[] VideoModes
        {
            get
            {
                if ( videoModes == null )
                {
                    // external sources usually do not support to enumerate video modes
                    videoModes = new[] { DefaultVideoMode };
                }
                return videoModes;
            }
        }

        /// <summary>
        /// Fixed to false for every external source here; a subclass can still override it again.
        /// </summary>
        public override bool MultipleConnectionsSupported
        {
            get { return false; }
        }
    }
}
