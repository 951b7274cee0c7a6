/*
 * A webcam video source that keeps an internal name, a device path and a map of additional device
 * paths. It refuses shared connections.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Camera.Common
{
    [KnownType(typeof(WebcamVideoSource))]
    [DataContract]
    public sealed class WebcamVideoSource : VideoSource
    {
		public string InternalName { get; }

		public string DevicePath { get; }

		public IDictionary<string, string> AdditionalDevicePaths { get; }

        public WebcamVideoSource(string name, string internalName, string devicePath, IDictionary<string, string> additionalDevicePaths,
                                 int sourceNumber, VideoModeWebcam defaultVideoMode, VideoModeWebcam[] modes)
            : base(name, sourceNumber, defaultVideoMode)
        {
	        InternalName = internalName;
            DevicePath = devicePath;
			// The dictionary reference is stored as passed in.
			AdditionalDevicePaths = additionalDevicePaths;
            // Copies the webcam modes into a new VideoModeEx array. A null modes argument leaves
            // VideoModes null.
            VideoModes = modes != null ? modes.Cast<VideoModeEx>().ToArray() : null;
        }
        
        public override VideoDeviceType DeviceType
        {
            get { return VideoDeviceType.Webcam; }
        }

        public override bool MultipleConnectionsSupported
        {
            // Unlike the screen and app window sources, a webcam reports that it supports only one
            // connection.
            get { return false; }
        }

        public override VideoModeEx[] VideoModes { get; }
    }
}
