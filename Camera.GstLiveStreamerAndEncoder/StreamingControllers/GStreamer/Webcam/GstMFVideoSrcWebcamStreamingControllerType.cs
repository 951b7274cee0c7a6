/*
 * Identifies a MediaFoundation webcam streaming type: it reports its display name, does not
 * restrict itself to one instance per video device number, and accepts a webcam source only after
 * the base checks pass and the right device path key is present.
 */
using Camera.Common;
using System.Runtime.Serialization;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Webcam
{
    [DataContract]
    [KnownType(typeof(GstMFVideoSrcWebcamStreamingControllerType))]
    internal class GstMFVideoSrcWebcamStreamingControllerType : WebcamStreamingControllerTypeBase
    {
        public override string Name
        {
            get { return "MediaFoundation"; }
        }

        public override bool IsSingleInstancePerVideoDeviceNumber
        {
            get { return false; }
        }

        /// <summary>
        /// One named device is accepted only when it has its own path key. Every other device needs
        /// a MediaFoundation symbolic link.
        /// </summary>
        public override bool IsMediaSourceSupported(IMediaSource mediaSource)
        {
            if (!base.IsMediaSourceSupported(mediaSource))
                return false;

            // The cast throws InvalidCastException if the video source is not a WebcamVideoSource.
            var videoSource = (WebcamVideoSource)mediaSource.VideoSource;

            // The device name is compared with the same constant that then serves as the path key.
            if (videoSource.Name.IsEqual(MediaFoundationOnlyDevicePath))
                return videoSource.AdditionalDevicePaths.ContainsKey(MediaFoundationOnlyDevicePath);

            return videoSource.AdditionalDevicePaths.ContainsKey(MediaFoundationSymbolicLink);
        }
    }
}
