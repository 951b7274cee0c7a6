using System.Runtime.Serialization;

namespace Camera.Common
{
    /// <summary>
    /// Represents a source of an RTSP camera
    /// </summary>
    [DataContract]
    [KnownType(typeof(RtspVideoSource))]
    public sealed class RtspVideoSource : UrlVideoSource
    { 
        /// <summary>
        /// Initializes a new instance of the <see cref="RtspVideoSource"/> class.
        /// </summary>
        /// <param name="name">The name of the source.</param>
        /// <param name="rtspUrl">The RTSP URL of the camera.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        /// <param name="defaultVideoMode">The default video mode.</param>
        /// <param name="enableRtcp">True if RTCP must be enabled, otherwise false.</param>
        /// <param name="enableKeepAlive">True if connection to the server must be kept alive, otherwise false.</param>
        /// <param name="latency">The latency.</param>
        /// <param name="audio">The audio.</param>
        public RtspVideoSource(string name, string rtspUrl, string userName, string password, VideoModeEx defaultVideoMode, bool enableRtcp, bool enableKeepAlive, int latency, UrlAudio audio = null)
            : base(name, rtspUrl, VideoDeviceType.Http, userName, password, defaultVideoMode, audio)
        {
            // These three settings apply only to RTSP and are serialized alongside the URL source
            // data.
            EnableRtcp = enableRtcp;
            EnableKeepAlive = enableKeepAlive;
            // Latency is stored as given, with no range check, so zero or negative values pass
            // through.
            Latency = latency;
        }

        /// <summary>
        /// Gets the type of the video device supported by the video source.
        /// </summary>
        public override VideoDeviceType DeviceType
        {
            get
            {
                // Reports Rtsp even though the base constructor receives Http, so the serialized
                // deviceTypePrivate differs from this value and only this override gives the right
                // type.
                return VideoDeviceType.Rtsp;
            }
        }
     
        /// <summary>
        /// Gets a value indicating whether the connection to the RTSP camera must be kept alive.
        /// </summary>
        [DataMember]
        public bool EnableKeepAlive
        {
            // Private setters keep these options fixed after construction, while deserialization
            // still restores them from their data members.
            get;
            private set;
        }

        /// <summary>
        /// Gets the latency.
        /// </summary>
        [DataMember]
        public int Latency
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the RTCP is enabled.
        /// </summary>
        [DataMember]
        public bool EnableRtcp
        {
            get;
            private set;
        }
    }
}
