/*
 * Describes what webcam streaming controllers can do, and which sources and connection modes they
 * accept. A source qualifies only if it is a webcam with a non-blank device path, any audio comes
 * from a mic, and at least one mode is tagged "MF" and is either unencoded or JPEG.
 * GetSupportedConnectionModes applies the same mode filter, and PickDefaultConnectionMode picks
 * from its result. Resolution and encoder capability arrays are built lazily on first access and
 * cached in fields.
 */
using System.Linq;
using System.Runtime.Serialization;
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Webcam
{
    /// <summary>
    /// Declares this type to the data-contract serializer so that instances can appear where the
    /// base type is expected.
    /// </summary>
    [KnownType(typeof(WebcamStreamingControllerTypeBase))]
    [DataContract]
    internal abstract class WebcamStreamingControllerTypeBase : GStreamingControllerTypeBase
    {
        /// <summary>
        /// Keys of WebcamVideoSource.AdditionalDevicePaths: the device's path as each capture API
        /// names it. "DS" is the DirectShow device path, which Media Foundation uses as the
        /// symbolic link; "MF" is the path of a device found by Media Foundation only.
        /// </summary>
        internal const string KernelStreamingDevicePath = "KS";
        internal const string DirectShowDevicePathCleaned = "DSCleaned";
        /// <summary>
        /// The value "DS" matches the key CreateCaptureString reads for non-"MF" sources.
        /// </summary>
        internal const string MediaFoundationSymbolicLink = "DS";
        /// <summary>
        /// The literal "MF" is used both as a source name and as the mode tag that the filters
        /// below require.
        /// </summary>
        internal const string MediaFoundationOnlyDevicePath = "MF";
        internal const string VendorSource = "Vendor";

        /// <summary>
        /// Tags of VideoModeWebcam: where the mode was enumerated, and the preference hint for
        /// picking the default MJPEG mode.
        /// </summary>
        internal const string MJpegTag = "DirectShow";
        /// <summary>
        /// A tag value consulted when choosing the default MJPEG mode.
        /// </summary>
        internal const string Width2048Tag = "2048";

        /// <summary>
        /// Starts null and is filled once by WebcamAllVideoResolutions.
        /// </summary>
        private VideoResolution[] webcamAllVideoResolutions;

        protected VideoResolution[] WebcamAllVideoResolutions
        {
            get
            {
                // Appends two 10000x10000 portrait entries to the shared resolution list; Union
                // drops any entry equal to one already kept, by VideoResolution's equality.
                return webcamAllVideoResolutions
                       ?? (webcamAllVideoResolutions =
                           Constants.AllVideoResolutions.Union(new[]
                                                               {
                                                                   new VideoResolution("Super High Resolution",
                                                                                       10000, 10000, VideoSourceOrientation.Portrait)
                                                                   , new VideoResolution("Super High Resolution2",
                                                                                       10000, 10000, VideoSourceOrientation.Portrait)
                                                               }).ToArray());
            }
        }

        /// <inheritdoc />
        public override AudioEncoderCapability[] AudioEncoderCapabilities

        {
            get
            {
                // Two G711 entries that differ only in their last array, 8 versus 48.
                return audioEncoderCapabilities
                                     ?? (audioEncoderCapabilities = new[]
                                                                {
                                                                    new AudioEncoderCapability(
                                                                        AudioEncodingType.G711, new[] { 64 },
                                                                        new[] { 8 }), 
                                                                    new AudioEncoderCapability(
                                                                        AudioEncodingType.G711, new[] { 64 },
                                                                        new[] { 48 }) 
                                                                });
            }
        }

        private AudioEncoderCapability[] audioEncoderCapabilities;
        private VideoEncoderCapability[] videoEncoderCapabilities;

        /// <inheritdoc />
        public override bool IsConcurrentStreamingSupported
        {
            get { return false; }
        }

        /// <inheritdoc />
        public override bool IsHwAccelerated
        {
            get { return false; }
        }

        /// <inheritdoc />
        public override bool IsMediaSourceSupported(IMediaSource mediaSource)
        {
            // Non-webcam sources, including a null video source, are rejected here.
            WebcamVideoSource webcamVideoSource = mediaSource.VideoSource as WebcamVideoSource;
            if (webcamVideoSource == null)
            {
                return false;
            }

            // Audio is allowed only when it is absent or comes from a mic.
            if (mediaSource.HasAudio && mediaSource.AudioSource.DeviceType != AudioDeviceType.Mic)
            {
                return false;
            }
            // Cast throws if a mode is a non-null object that is not a VideoModeWebcam, while null
            // modes pass through it and are skipped by the lambda; an encoding type of null counts
            // as acceptable.
            return !string.IsNullOrWhiteSpace(webcamVideoSource.DevicePath)
                   && webcamVideoSource.VideoModes.Cast<VideoModeWebcam>()
                                       .Any(item => item != null && item.Tag.IsEqual("MF") && (!item.EncodingType.HasValue || item.EncodingType.Value == EncodingType.Jpeg));
        }


        /// <inheritdoc />
        public override bool IsCompatibleVideoDeviceType(VideoDeviceType videoDeviceType)
        {
            // Only webcams are compatible; every other device type returns false.
            if (videoDeviceType == VideoDeviceType.Webcam)
            {
                return true;
            }

            return false;
        }

        /// <inheritdoc />
        public override VideoModeEx[] GetSupportedConnectionModes(IMediaSource mediaSource)
        {
            // A source without video yields an empty array, so PickDefaultConnectionMode then
            // works on an empty sequence.
            if (!mediaSource.HasVideo)
            {
                return new VideoModeEx[0];
            }
            // This is the same tag and encoding filter as in IsMediaSourceSupported, so any source
            // accepted there yields at least one mode here.
            return mediaSource.VideoSource.VideoModes.Cast<VideoModeWebcam>()
                                              .Where(item => item != null && item.Tag.IsEqual("MF"))
                                              .Where(item => !item.EncodingType.HasValue || item.EncodingType.Value == EncodingType.Jpeg)
                                              .Cast<VideoModeEx>()
                                              .ToArray();
        }


        /// <inheritdoc />
        public override VideoModeEx PickDefaultConnectionMode(IMediaSource mediaSource)
        {
            // Only modes that pass GetSupportedConnectionModes are candidates, and the "hvec"
            // argument is handed to FindBestVideoMode as is.
            return GetSupportedConnectionModes(mediaSource).Cast<VideoModeWebcam>().FindBestVideoMode("hvec");
        }

        /// <inheritdoc />
        public override VideoEncoderCapability[] VideoEncoderCapabilities
        {
            get
            {
                // The JPEG entry keeps only resolutions with width plus height at most 2000, so
                // 1280x720 (sum 2000) stays while 1920x1080 (3000) and both 10000x10000 entries
                // drop out; the H264 entry gets the full list.
                return videoEncoderCapabilities
                       ?? (videoEncoderCapabilities = new[]
                                                      {
                                                          new VideoEncoderCapability(EncodingType.H264,
                                                                                     new MaxMinRange(3, 60),
                                                                                     new MaxMinRange(512, 10240),
                                                                                     new MaxMinRange(1, 240),
                                                                                     new MaxMinRange(0, 10),
                                                                                     new MaxMinRange(2, 2),
                                                                                     this.WebcamAllVideoResolutions), 
                                                          new VideoEncoderCapability(EncodingType.Jpeg,
                                                                                     new MaxMinRange(3, 30),
                                                                                     new MaxMinRange(0, 0),
                                                                                     new MaxMinRange(1, 1),
                                                                                     new MaxMinRange(0, 10),
                                                                                     new MaxMinRange(0, 2), 
                                                                                     this.WebcamAllVideoResolutions.Where(item => item.Width + item.Height <= 2000).ToArray()) 
                                                      });
            }
        }

        /// <inheritdoc />
        public override bool CanChangeResolution(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            // Resolution changes are refused for every capability and mode.
            return false;
        }

        /// <inheritdoc />
        public override bool CanOverlay(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            // Overlay, rotation, fps, bitrate and GOP changes are all allowed, whatever the
            // capability or mode.
            return true;
        }

        /// <inheritdoc />
        public override bool CanRotate(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return true;
        }

        /// <inheritdoc />
        public override bool CanChangeFps(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return true;
        }

        /// <inheritdoc />
        public override bool CanChangeBitrate(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return true;
        }

        /// <inheritdoc />
        public override bool CanChangeGop(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return true;
        }
    }
}
