/*
 * Describes the Embeded JPEG webcam controller. A webcam is accepted only if the base check
 * passes, a VendorSource path is present and at least one video mode is a Jpeg mode tagged
 * MJpegTag. GetSupportedConnectionModes applies the same mode filter, and
 * PickDefaultConnectionMode chooses from its result using Width2048Tag. A source that passes
 * IsMediaSourceSupported therefore yields at least one connection mode. The single Jpeg capability
 * is cached on first read, and every Can* check returns false.
 */
using System.Linq;
using Camera.Common;
using System.Runtime.Serialization;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Webcam
{
    [DataContract]
    [KnownType(typeof(EmbededJpegStreamingControllerType))]
    internal class EmbededJpegStreamingControllerType : WebcamStreamingControllerTypeBase
    {
        /// <summary>
        /// Stays null until VideoEncoderCapabilities is first read, then holds the one-entry array
        /// for this instance.
        /// </summary>
        private VideoEncoderCapability[] videoEncoderCapabilities;

        public override string Name
        {
            get { return "Embeded JPEG"; }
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

            if (!videoSource.AdditionalDevicePaths.ContainsKey(VendorSource))
                return false;

            // Cast<VideoModeWebcam> throws InvalidCastException when enumeration reaches a mode of
            // another type. After the cast, the is check is false only for null entries, which are
            // skipped. This predicate must stay in step with GetSupportedConnectionModes.
            return videoSource.VideoModes.Cast<VideoModeWebcam>().Any(item => item is VideoModeWebcam
                                                                              && item.Tag.IsEqual(MJpegTag)
                                                                              && item.EncodingType == EncodingType.Jpeg);
        }

        public override VideoModeEx[] GetSupportedConnectionModes(IMediaSource mediaSource)
        {
            // Uses the same filter as IsMediaSourceSupported, split over two Where calls. The
            // final Cast<VideoModeEx> returns the modes as the base mode type, and if no mode
            // matches the result is an empty array.
            return mediaSource.VideoSource.VideoModes.Cast<VideoModeWebcam>()
                                                        .Where(item => item is VideoModeWebcam
                                                                      && item.Tag.IsEqual(MJpegTag))
                                                        .Where(item => item.EncodingType == EncodingType.Jpeg)
                                                        .Cast<VideoModeEx>()
                                                        .ToArray();
        }

        public override VideoModeEx PickDefaultConnectionMode(IMediaSource mediaSource)
        {
            // Recomputes the supported modes on every call and hands them to FindBestVideoMode
            // with Width2048Tag.
            return Extensions.FindBestVideoMode(GetSupportedConnectionModes(mediaSource).Cast<VideoModeWebcam>(), Width2048Tag);
        }

        public override VideoEncoderCapability[] VideoEncoderCapabilities
        {
            get
            {
                // The second range is fixed at 2048 to 2048 and the third at 1 to 1, so those
                // values have no spread. Resolutions come from WebcamAllVideoResolutions, not the
                // filtered screen list.
                return videoEncoderCapabilities
                    ?? (videoEncoderCapabilities = new[]
                       {
                           new VideoEncoderCapability(
                               EncodingType.Jpeg,
                               new MaxMinRange(3, 60),
                               new MaxMinRange(2048, 2048),
                               new MaxMinRange(1, 1),
                               new MaxMinRange(0, 10),
                               new MaxMinRange(0, 2),
                               WebcamAllVideoResolutions)
                       });
            }
        }

        public override bool CanChangeResolution(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            // All six Can* overrides return false whatever capability and mode they are given, the
            // reverse of the screen types.
            return false;
        }

        public override bool CanOverlay(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return false;
        }

        public override bool CanRotate(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return false;
        }

        public override bool CanChangeFps(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return false;
        }

        public override bool CanChangeBitrate(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return false;
        }

        public override bool CanChangeGop(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return false;
        }
    }
}
