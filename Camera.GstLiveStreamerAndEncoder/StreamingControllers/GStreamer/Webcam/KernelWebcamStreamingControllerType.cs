/*
 * Describes the kernel streaming webcam controller for serialization. After the base check, a
 * webcam is accepted only when AdditionalDevicePaths holds the KernelStreamingDevicePath entry
 * that KernelWebcamController and EmbededJpegController read for their capture element.
 */
using Camera.Common;
using System.Runtime.Serialization;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Webcam
{
    [DataContract]
    [KnownType(typeof(KernelWebcamStreamingControllerType))]
    internal class KernelWebcamStreamingControllerType : WebcamStreamingControllerTypeBase
    {
        public override string Name
        {
            get { return "Kernel Streaming"; }
        }

        public override bool IsSingleInstancePerVideoDeviceNumber
        {
            get { return false; }
        }

        public override bool IsMediaSourceSupported(IMediaSource mediaSource)
        {
            if (!base.IsMediaSourceSupported(mediaSource))
                return false;

            var videoSource = (WebcamVideoSource)mediaSource.VideoSource;

            return videoSource.AdditionalDevicePaths.ContainsKey(KernelStreamingDevicePath);
        }
    }
}
