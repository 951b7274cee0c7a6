using System.Runtime.Serialization;

namespace Camera.Common
{
    /// <summary>
    /// Represents the source of a VNC Camera.
    /// </summary>
    [DataContract]
    [KnownType(typeof(VncVideoSource))]
    public sealed class VncVideoSource : ExternalVideoSourceBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VncVideoSource"/> class.
        /// </summary>
        /// <param name="name">The name of the source.</param>
        /// <param name="host">The host name.</param>
        /// <param name="port">The port of the VNC camera.</param>
        /// <param name="password">The password.</param>
        /// <param name="defaultVideoMode">The default video mode.</param>
        public VncVideoSource(string name, string host, int port, string password, VideoModeEx defaultVideoMode)
            : base(name, "", password, defaultVideoMode)
        {
            // The base receives an empty user name because only a password is taken for this
            // source type.
            Host = host;
            Port = port;
        }

        /// <summary>
        /// Gets the type of the video device supported by the video source.
        /// </summary>
        public override VideoDeviceType DeviceType
        {
            get
            {
                // Fixed to VNCServer; unlike the URL sources there is no stored device type to
                // serialize.
                return VideoDeviceType.VNCServer;
            }
        }

        /// <summary>
        /// Gets the host.
        /// </summary>
        [DataMember]
        public string Host
        {
            get;
            private set;
        }

        /// <inheritdoc />
        /// <summary>
        /// Gets a value indicating whether multiple connections have been loaded for the specific source type.
        /// </summary>
        public override bool MultipleConnectionsSupported
        {
            // Always false, so callers treat each VNC source as allowing a single connection.
            get { return false; }
        }

        /// <summary>
        /// Gets the port.
        /// </summary>
        [DataMember]
        public int Port
        {
            // The port is kept apart from Host and is not checked for range here.
            get;
            private set;
        }
    }
}
