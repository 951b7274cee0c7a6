/*
 * Describes the DirectShow webcam controller for serialization and narrows the base source check.
 * A webcam is accepted only if it passes WebcamStreamingControllerTypeBase, is not the one
 * excluded device name and has a DirectShowDevicePathCleaned entry.
 */
using Camera.Common;
using System.Runtime.Serialization;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Webcam
{
    [DataContract]
    [KnownType(typeof(DshowWebcamStreamingControllerType))]
    internal class DshowWebcamStreamingControllerType : WebcamStreamingControllerTypeBase
    {
        public override string Name
        {
            get { return "DirectShow"; }
        }

        public override bool IsSingleInstancePerVideoDeviceNumber
        {
            get { return false; }
        }

        public override bool IsMediaSourceSupported(IMediaSource mediaSource)
        {
            if (!base.IsMediaSourceSupported(mediaSource))
            {
                return false;
            }

            // The cast runs only after the base check passes. The key checked below is the one
            // DshowWebcamController reads to build its capture element.
            var videoSource = (WebcamVideoSource)mediaSource.VideoSource;

            if (videoSource.Name.IsEqual("EXCLUDED_DEVICE_NAME"))
                return false;

            if (!videoSource.AdditionalDevicePaths.ContainsKey(DirectShowDevicePathCleaned))
                return false;

            return true;
        }
    }
}
