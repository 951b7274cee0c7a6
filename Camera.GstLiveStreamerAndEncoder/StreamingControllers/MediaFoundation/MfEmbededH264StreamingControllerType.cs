/*
 * Describes the H264 Media Foundation webcam controller to the code that chooses a controller. It
 * accepts only a webcam source that has a DirectShow moniker path and at least one H264 mode
 * tagged with the moniker key, plus optional microphone audio. Offered connection modes go through
 * the same moniker-and-H264 filter, and the default mode is picked from them by
 * FindBestH264MfVideoMode. Every Can* check returns false, so resolution, rotation, overlay, fps,
 * bitrate and GOP cannot change at runtime. Capability arrays are built on first access and then
 * reused.
 */
using System.Linq;
using System.Runtime.Serialization;

using Camera.Common;

using DsDevice = DirectShowLib.DsDevice;


namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.MediaFoundation
{
    [DataContract]
    [KnownType(typeof(MfEmbededH264StreamingControllerType))]
    class MfEmbededH264StreamingControllerType : GStreamingControllerTypeBase
    {
        #region Fields

        /// <summary>
        /// Each of these three fields stays null until its property is first read, then holds the
        /// array built there.
        /// </summary>
        private AudioEncoderCapability[] audioEncoderCapabilities;

        private VideoEncoderCapability[] videoEncoderCapabilities;

        private VideoResolution[] webcamAllVideoResolutions;
        #endregion
        #region Properties

        public override AudioEncoderCapability[] AudioEncoderCapabilities
        {
            get
            {
                // Holds two audio entries, AAC and G711, each with single-value arrays.
                return this.audioEncoderCapabilities ??
                       (this.audioEncoderCapabilities = new[]
                       {
                           new AudioEncoderCapability(AudioEncodingType.AAC, new[] { 64 }, new[] { 48 }),
                           new AudioEncoderCapability(AudioEncodingType.G711, new[] { 64 }, new[] { 8 })
                       });
            }
        }
        protected VideoResolution[] WebcamAllVideoResolutions
        {
            get
            {
                // The standard resolution list is joined with two named 10000x10000 entries. Union
                // drops duplicates according to VideoResolution equality.
                return this.webcamAllVideoResolutions ??
                       (this.webcamAllVideoResolutions = Constants.AllVideoResolutions.Union(new[]
                           {
                               new VideoResolution("Webcam", 10000, 10000, VideoSourceOrientation.Landscape),
                               new VideoResolution("Screen", 10000, 10000, VideoSourceOrientation.Landscape)
                           }).ToArray());
            }
        }
        #endregion
        #region IStreamingControllerType Members

        public override bool IsConcurrentStreamingSupported
        {
            get { return false; }
        }

        public override string Name
        {
            get { return "H264 Media Foundation"; }
        }

        public override bool IsHwAccelerated
        {
            get { return false; }
        }

        public override bool IsSingleInstancePerVideoDeviceNumber
        {
            get { return true; }
        }

        public override bool IsMediaSourceSupported(IMediaSource mediaSource)
        {
            var videoSource = mediaSource.VideoSource as WebcamVideoSource;

            if (null == videoSource)
                return false;

            // With no audio, audio imposes no restriction; with audio, only a Mic device passes.
            var isAudioSupported = mediaSource.HasAudio
                                       ? mediaSource.AudioSource.DeviceType == AudioDeviceType.Mic
                                       : true;
            // The moniker key must exist both as a device path and as the tag of an H264 mode. If
            // any mode is not a VideoModeWebcam, Cast throws InvalidCastException rather than
            // returning false.
            var isEncodingTypeSupported = videoSource.AdditionalDevicePaths.ContainsKey(DsDeviceKeys.DS_DEVICE_MONIKER_STRING_KEY)
                                          && videoSource.VideoModes.Cast<VideoModeWebcam>().Any(item => null != item && item.Tag.IsEqual(DsDeviceKeys.DS_DEVICE_MONIKER_STRING_KEY) && EncodingType.H264 == item.EncodingType);

            return isAudioSupported && isEncodingTypeSupported;
        }

        public override bool IsCompatibleVideoDeviceType(VideoDeviceType videoDeviceType)
        {
            return VideoDeviceType.Webcam == videoDeviceType;
        }

        public override VideoModeEx PickDefaultConnectionMode(IMediaSource mediaSource)
        {
            // Depends on GetSupportedConnectionModes, so the choice is made only among
            // moniker-tagged H264 modes.
            return GetSupportedConnectionModes(mediaSource).Cast<VideoModeWebcam>().FindBestH264MfVideoMode();
        }

        public override bool CanChangeResolution(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return false;
        }

        public override bool CanRotate(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return false;
        }

        public override bool CanOverlay(VideoEncoderCapability capability, VideoModeEx videoMode)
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

        public override VideoEncoderCapability[] VideoEncoderCapabilities
        {
            get
            {
                // One H264 capability is built over WebcamAllVideoResolutions; the first read also
                // fills that resolution cache.
                return this.videoEncoderCapabilities ??
                       (this.videoEncoderCapabilities = new[]
                       {
                           new VideoEncoderCapability(EncodingType.H264, new MaxMinRange(3, 240), new MaxMinRange(512, 10240), new MaxMinRange(1, 240), new MaxMinRange(0, 10), new MaxMinRange(2, 2), WebcamAllVideoResolutions)
                       });
            }
        }
        public override VideoModeEx[] GetSupportedConnectionModes(IMediaSource mediaSource)
        {
            // The video source is cast directly, so a non-webcam source throws
            // InvalidCastException. The two filters repeat the test in IsMediaSourceSupported, so
            // a source that passes that check yields at least one mode here.
            return ((WebcamVideoSource)mediaSource.VideoSource).VideoModes.Cast<VideoModeWebcam>().Where(item => null!= item && item.Tag.IsEqual(DsDeviceKeys.DS_DEVICE_MONIKER_STRING_KEY)).Where(item => EncodingType.H264 == item.EncodingType).Cast<VideoModeEx>().ToArray();
        }
        #endregion
    }
}
