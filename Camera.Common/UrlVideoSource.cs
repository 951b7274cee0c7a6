using System.Runtime.Serialization;

namespace Camera.Common
{
    /// <summary>
    /// Represents a source of a http camera
    /// </summary>
    [DataContract]
    [KnownType(typeof(UrlVideoSource))]
    public class UrlVideoSource : ExternalVideoSourceBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UrlVideoSource"/> class.
        /// </summary>
        /// <param name="name">The name of the source.</param>
        /// <param name="url">The URL of the source.</param>
        /// <param name="videoDeviceType">Type of the video device.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        /// <param name="defaultVideoMode">The default video mode.</param>
        /// <param name="audio">The audio.</param>
        public UrlVideoSource(string name, string url, VideoDeviceType videoDeviceType, string userName, string password,
            VideoModeEx defaultVideoMode, UrlAudio audio) : base(name, userName, password, defaultVideoMode)
        {
            Url = url;
            // The device type is held in a serialized backing property so a deserialized instance
            // reports the same DeviceType that was passed in.
            deviceTypePrivate = videoDeviceType;
            Audio = audio;
        }

        /// <summary>
        /// Gets or sets the type of the device private.
        /// </summary>
        [DataMember]
        private VideoDeviceType deviceTypePrivate { get; set; }

        /// <summary>
        /// Gets the type of the video device supported by the video source.
        /// </summary>
        public override VideoDeviceType DeviceType
        {
            // Subclasses override this getter, so for them the stored deviceTypePrivate value is
            // not what callers see.
            get
            {
                return deviceTypePrivate;
            }
        }

        /// <summary>
        /// Gets the URL of the HTTP camera.
        /// </summary>
        [DataMember]
        public string Url
        {
            get;
            // Setters are private so the source stays fixed after construction; data contract
            // serialization still fills them when reading a stored source back.
            private set;
        }

        /// <summary>
        /// Gets the audio.
        /// </summary>
        [DataMember]
        public UrlAudio Audio
        {
            // Audio may be null, since the HTTP and RTSP constructors default it to null.
            get;
            private set;
        }
    }

    /// <summary>
    /// Represents a source of a http camera
    /// </summary>
    [DataContract]
    [KnownType(typeof(HttpVideoSource))]
    public sealed class HttpVideoSource : UrlVideoSource
    { 
        /// <summary>
        /// Initializes a new instance of the <see cref="HttpVideoSource"/> class.
        /// </summary>
        /// <param name="name">The name of the source.</param>
        /// <param name="httpUrl">The HTTP URL of the camera.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        /// <param name="defaultVideoMode">The default video mode.</param>
        /// <param name="useMultipartdemux">True if a multipart/x-mixed-replace needs to be used, otherwise false.</param>
        /// <param name="audio">The audio.</param>
        public HttpVideoSource(string name, string httpUrl, string userName, string password, VideoModeEx defaultVideoMode, bool useMultipartdemux, UrlAudio audio = null)
            : base(name, httpUrl, VideoDeviceType.Http, userName, password, defaultVideoMode, audio)
        {
            // Selects multipart/x-mixed-replace demuxing of the HTTP response instead of reading
            // it as a single stream.
            UseMultipartdemux = useMultipartdemux;
        }

        /// <summary>
        /// Gets the type of the video device supported by the video source.
        /// </summary>
        public override VideoDeviceType DeviceType
        {
            get
            {
                // Always Http regardless of the stored device type, which the constructor also
                // sets to Http.
                return VideoDeviceType.Http;
            }
        }

        /// <summary>
        /// Gets a value indicating whether a multipart content stream should be used.
        /// </summary>
        [DataMember]
        public bool UseMultipartdemux
        {
            get;
            private set;
        }
    }
}
