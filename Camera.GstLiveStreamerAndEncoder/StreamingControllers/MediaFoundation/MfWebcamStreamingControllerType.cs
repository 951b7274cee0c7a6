/*
 * Describes a webcam-only MediaFoundation streaming option. It accepts a source only when the
 * webcam has an additional device path under Constants.GstWebcamSrcDirectshowDeviceVideoCapKey and
 * a video mode tagged with that key that has no encoding type. It lists such modes as connection
 * modes and picks a default among them. IsMediaSourceSupported and GetSupportedConnectionModes use
 * the same tag-and-no-encoding test on the video modes. The capability arrays and the resolution
 * list are built on first read and cached. The video list reflects the server's H.265 result at
 * that moment.
 */
using System.Linq;
using System.Runtime.Serialization;
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.MediaFoundation
{
    [KnownType(typeof(MfWebcamStreamingControllerType))]
    [DataContract]
    internal class MfWebcamStreamingControllerType : GStreamingControllerTypeBase
    {
        /// <summary>
        /// Lazy caches that stay null until the matching property is first read.
        /// </summary>
        private AudioEncoderCapability[] audioEncoderCapabilities;
        private VideoEncoderCapability[] videoEncoderCapabilities;

        public override AudioEncoderCapability[] AudioEncoderCapabilities
        {
            get
            {
                return audioEncoderCapabilities ?? (audioEncoderCapabilities = new AudioEncoderCapability[]
                {
                    new AudioEncoderCapability(AudioEncodingType.AAC, new[] {64}, new[] {8}),
                    new AudioEncoderCapability(AudioEncodingType.OTHER, new[] {64}, new[] {48})
                });
            }
        }

        /// <summary>
        /// Takes the common resolution list plus two named dynamic entries, each sized 10000 by
        /// 10000 in landscape. They are merged with Union, which drops equal duplicates, and cached
        /// after the first read.
        /// </summary>
        protected VideoResolution[] WebcamAllVideoResolutions
        {
            get
            {
                return webcamAllVideoResolutions ?? (webcamAllVideoResolutions = Constants.AllVideoResolutions
                   .Union(new[]
                   {
                        new VideoResolution(MfWebcamDynamicResolutionNames.WebcamDynamicAll, 10000, 10000, VideoSourceOrientation.Landscape),
                        new VideoResolution(MfWebcamDynamicResolutionNames.AppDynamicMulOf4, 10000, 10000, VideoSourceOrientation.Landscape)
                   }).ToArray());
            }
        }
        private VideoResolution[] webcamAllVideoResolutions;

        public override bool IsConcurrentStreamingSupported => false;

        public override string Name => "MediaFoundation (WebcamOnly)";
        public override bool IsHwAccelerated => true;
        public override bool IsSingleInstancePerVideoDeviceNumber => true;

        public override int Ranking => 1;

        /// <summary>
        /// The pattern match fails for a null VideoSource or any type other than WebcamVideoSource,
        /// so later checks can use webcamDevice directly. Each check that follows returns false on
        /// its first failure.
        /// </summary>
        public override bool IsMediaSourceSupported(IMediaSource mediaSource)
        {
            if (!(mediaSource.VideoSource is WebcamVideoSource webcamDevice))
                return false;

            if (mediaSource.HasAudio && mediaSource.AudioSource.DeviceType != AudioDeviceType.Mic)
                return false;

            // The tag key must be present both as an extra device path and on at least one video
            // mode.
            if (webcamDevice.AdditionalDevicePaths.ContainsKey(Constants.GstWebcamSrcDirectshowDeviceVideoCapKey) == false)
                return false;

            // Cast throws InvalidCastException if any mode is not a VideoModeWebcam. Null entries
            // pass through the cast and are rejected by the null test inside the lambda.
            if (webcamDevice.VideoModes
                .Cast<VideoModeWebcam>()
                .Any(item =>
                {
                    // A mode tagged with the key but with an EncodingType set does not count.
                    if (item != null && item.Tag.IsEqual(Constants.GstWebcamSrcDirectshowDeviceVideoCapKey) && (!item.EncodingType.HasValue))
                        return true;
                    return false;
                }) == false)
                return false;

            return true;
        }

        public override bool IsCompatibleVideoDeviceType(VideoDeviceType videoDeviceType)
        {
            if (videoDeviceType != VideoDeviceType.Webcam)
                return false;

            return true;
        }

        public override bool CanChangeResolution(VideoEncoderCapability capability, VideoModeEx videoMode) => false;
        public override bool CanRotate(VideoEncoderCapability capability, VideoModeEx videoMode) => true;
        public override bool CanOverlay(VideoEncoderCapability capability, VideoModeEx videoMode) => true;
        public override bool CanChangeFps(VideoEncoderCapability capability, VideoModeEx videoMode) => true;
        public override bool CanChangeBitrate(VideoEncoderCapability capability, VideoModeEx videoMode) => true;
        public override bool CanChangeGop(VideoEncoderCapability capability, VideoModeEx videoMode) => true;

        /// <summary>
        /// Returns an empty array when there is no video; otherwise it returns the tagged modes
        /// with no EncodingType, in their original order. For example, modes (tagged, none),
        /// (tagged, H264) and (untagged, none) yield only the first.
        /// </summary>
        public override VideoModeEx[] GetSupportedConnectionModes(IMediaSource mediaSource)
        {
            if (mediaSource.HasVideo != true)
                return new VideoModeEx[0];

            return mediaSource.VideoSource.VideoModes
                .Cast<VideoModeWebcam>()
                .Where(item =>
                {
                    if (item != null && item.Tag.IsEqual(Constants.GstWebcamSrcDirectshowDeviceVideoCapKey))
                        return true;
                    return false;
                })
                .Where(item =>
                {
                    if (!item.EncodingType.HasValue)
                        return true;
                    return false;
                })
                .Cast<VideoModeEx>()
                .ToArray();
        }

        /// <summary>
        /// Chooses among the filtered modes, using Constants.WebcamStreamingVideoModeFps. With no
        /// video, FindBestVideoMode receives an empty sequence.
        /// </summary>
        public override VideoModeEx PickDefaultConnectionMode(IMediaSource mediaSource)
        {
            return GetSupportedConnectionModes(mediaSource).Cast<VideoModeWebcam>().FindBestVideoMode(Constants.WebcamStreamingVideoModeFps);
        }

        public override VideoEncoderCapability[] VideoEncoderCapabilities
        {
            get
            {
                // HasH265 is read only on the first access, and the resulting array is cached from
                // then on. H.264 is always the first entry.
                return videoEncoderCapabilities ?? (videoEncoderCapabilities = GLiveStreamer.ServerInitializationResult.HasH265 ? new[] {H264Capability, H265Capability} : new[] { H264Capability });
            }
        }

        /// <summary>
        /// Builds a new object on each read, but it is only called from the cached
        /// VideoEncoderCapabilities getter. Its first range reaches 240 here.
        /// </summary>
        private VideoEncoderCapability H264Capability
        {
            get
            {
                return new VideoEncoderCapability(
                    EncodingType.H264,
                    new MaxMinRange(3, 240),
                    new MaxMinRange(512, 10240),
                    new MaxMinRange(1, 240),
                    new MaxMinRange(0, 10),
                    new MaxMinRange(2, 2),
                    WebcamAllVideoResolutions
                );
            }
        }

        /// <summary>
        /// Matches H264Capability except for the encoding type.
        /// </summary>
        private VideoEncoderCapability H265Capability
        {
            get
            {
                return new VideoEncoderCapability
                (
                    EncodingType.H265,
                    new MaxMinRange(3, 240),
                    new MaxMinRange(512, 10240),
                    new MaxMinRange(1, 240),
                    new MaxMinRange(0, 10),
                    new MaxMinRange(2, 2),
                    WebcamAllVideoResolutions
                );
            }
        }
    }
}
