using System.ComponentModel;
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder
{
    /// <summary>
    /// What a started profile runs on: its RTSP mount (stream name), the controller type that
    /// actually streams it, the acceleration in use and the clients reading it.
    /// </summary>
    internal class MediaProfileRuntimeInfo : IMediaProfileRuntimeInfo, INotifyPropertyChanged
    {
        private readonly IRtspInformationProvider rtspInformationProvider;
        private IProfileConnection[] liveConnections = new IProfileConnection[0];

        public MediaProfileRuntimeInfo(
            string streamName,
            IRtspInformationProvider rtspInformationProvider,
            IStreamingControllerType actualStreamingControllerType,
            HwAccelerationType accelerationType)
        {
            this.rtspInformationProvider = rtspInformationProvider;
            StreamName = streamName;
            ActualStreamingControllerType = actualStreamingControllerType;
            AccelerationType = accelerationType;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The mount path, starting with "/".
        /// </summary>
        public string StreamName { get; }

        public IStreamingControllerType ActualStreamingControllerType { get; }

        public HwAccelerationType AccelerationType { get; }

        public IProfileConnection[] LiveConnections
        {
            get { return liveConnections; }
            set
            {
                liveConnections = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LiveConnections)));
            }
        }

        /// <summary>
        /// The stream's address on the RTSP server; RTSP over HTTP tunnelling is asked with an
        /// http address on the same port.
        /// </summary>
        public string GetStreamUri(StreamingTransport transport)
        {
            var scheme = transport == StreamingTransport.Http ? "http" : "rtsp";
            return scheme + "://" + rtspInformationProvider.IpAddress + ":" + rtspInformationProvider.RtspPort + StreamName;
        }
    }
}
