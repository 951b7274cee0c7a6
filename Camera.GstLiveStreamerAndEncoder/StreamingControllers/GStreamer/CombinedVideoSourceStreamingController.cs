/*
 * Builds GStreamer launch strings that merge several video sources into one mixed frame and serves
 * the result as an RTSP stream. StartStreaming asks GetCombinedCapturePipeline for the capture
 * part. That method picks a layout builder by the combined source type: a 2x2 wall, a 2x1 wall,
 * two stacked tiles, two side-by-side tiles, or picture-in-picture. Each builder turns every tile
 * into a raw sub-pipeline through GetRawPipelineFpsAware, scales it, and places it on a named
 * videomixer. The border width is shared instance state that is rewritten on every build. Image
 * tiles get file mirrors that are cached under a lock until Dispose releases them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using System.Linq;
using System.Text;
using Camera.Common;
using log4net;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Utils;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Webcam;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.External;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer
{
    [LicenseProvider(typeof(AppLicenseProvider))]
    class CombinedVideoSourceStreamingController : GStreamingControllerBase, IConnectionTestable
    {
        /// <summary>
        /// Always None, so every MediaProfileRuntimeInfo this controller returns reports no
        /// hardware acceleration.
        /// </summary>
        protected HwAccelerationType HwAccelerationType => HwAccelerationType.None;
        /// <summary>
        /// Read and written only under perTileLock. Once Dispose sets it, AcquireMirrorOverridePath
        /// stops creating mirrors and returns null.
        /// </summary>
        private bool controllerDisposed;

        public CombinedVideoSourceStreamingController(string cameraName,
            IStreamingConfiguration streamingConfiguration, IRtspInformationProvider rtspInformationProvider,
            ICameraLaunchingSettings cameraLaunchingSettings, bool monitorLiveConnections = true)
            : base(
                cameraName, streamingConfiguration, rtspInformationProvider, cameraLaunchingSettings,
                monitorLiveConnections)
        {
        }

        /// <summary>
        /// Needs both a video source and a video encoder on the profile; any other profile ends in
        /// a StreamerException. Timestamping of the capture tiles is turned on only when the
        /// profile has no audio source.
        /// </summary>
        protected override MediaProfileRuntimeInfo StartStreaming(IMediaProfile profile, string streamName,
            IRtspInformationProvider rtspInformationProvider)
        {
            // Starts empty and is only filled inside the video branch below.
            var pipeLineString = string.Empty;

            if (profile.HasVideoSource && profile.HasVideoEncoder)
            {
                // The combined capture string from the layout builders is wrapped with the encoder
                // part here. The aggregation mode and the openh264 setting are passed through
                // unchanged from the RTSP provider and the launch settings.
                pipeLineString =
                    GPipelineUtils.BuildPipelineWithEncoder(StreamingConfiguration.MediaSource,
                        GetCombinedCapturePipeline(profile.VideoEncoderConfiguration.Fps, !profile.HasAudioSource),
                        profile, IsTrial, "videoconvert", true, rtspInformationProvider.AggregationMode,

                        CameraLaunchingSettings.UseOpenh264enc);

                // we won't add audio source when the stream has no video.

                if (profile.HasAudioSource && profile.HasAudioEncoder)
                {
                    // The audio branch is appended as a separate space-delimited chain in the same
                    // launch string. It is added only when the profile has both an audio source
                    // and an audio encoder; with only one of them the stream stays video-only.
                    pipeLineString += " " + GPipelineUtils.BuildAudioPipelineString
                    (StreamingConfiguration.MediaSource, profile, CameraLaunchingSettings);
                }

                // Registers the finished launch string under streamName. The runtime info is
                // returned only after that call completes without throwing.
                GstRtspServerWrapper.AddStreamSafe(streamName, pipeLineString);

                return new MediaProfileRuntimeInfo(streamName, rtspInformationProvider, GetControllerType(), HwAccelerationType);
            }

            // Reached for any profile that lacks either the video source or the video encoder,
            // including profiles that have audio only.
            throw new StreamerException(string.Concat("stream does not have video source configured", profile.Token,
                "Handled_GVendor_NvidiaMipi_CSI_Streamer_Exception"));
        }

        /// <summary>
        /// Creates a new type instance on every call instead of caching one.
        /// </summary>
        protected override IStreamingControllerType GetControllerType()
        {
            return new CombinedVideoSourceControllerType();
        }

        /// <summary>
        /// Gap in pixels left between tiles. It is recomputed at the start of every
        /// GetCombinedCapturePipeline call, so the initial 2 only matters if a layout builder runs
        /// before that method.
        /// </summary>
        private int mixerBorderWidth = 2;

        /// <summary>
        /// One image mirror per image tile, keyed by the tile's VideoSource. A pipeline rebuild
        /// therefore reuses the existing stable path instead of creating a new mirror file.
        /// </summary>
        private readonly Dictionary<VideoSource, StableImageFileMirror> tileMirrors =
            new Dictionary<VideoSource, StableImageFileMirror>();
        /// <summary>
        /// Guards tileMirrors and controllerDisposed together, so a pipeline build and Dispose
        /// cannot interleave.
        /// </summary>
        private readonly object perTileLock = new object();

        /// <summary>
        /// Holds "name|controller type name" keys so each unsupported webcam controller request is
        /// logged only once. Access is locked on the set itself.
        /// </summary>
        private readonly HashSet<string> loggedUnsupportedWebcamTiles = new HashSet<string>();

        /// <summary>
        /// Assumes the configured video source is a CombinedVideoSource; any other type fails the
        /// cast with an InvalidCastException. The border width must be set before the switch
        /// because every layout builder reads it.
        /// </summary>
        private string GetCombinedCapturePipeline(int fps, bool doTimestamp)
        {
            var videoSource = (CombinedVideoSource) StreamingConfiguration.MediaSource.VideoSource;
            // A vertical divider gives 0 px borders; any other divider gives 2 px.
            mixerBorderWidth = videoSource.Divider == CombinedVideoSourceDivider.VerticalDivider ? 0 : 2;
            switch (videoSource.CombinedVideoSourceType)

            {
                case CombinedVideoSourceType.Wall2X2:
                    return GetWall2X2Source(videoSource, fps, doTimestamp);
                case CombinedVideoSourceType.Wall2X1:
                    return GetWall2X1Source(videoSource, fps, doTimestamp);
                case CombinedVideoSourceType.PicInPic:
                    // Only this layout needs the PicInPic subtype, for its ratio and position. The
                    // cast throws if the source type and the runtime class disagree.
                    return GetPicInPicSource((PicInPicCombinedVideoSource) videoSource, fps, doTimestamp);
                case CombinedVideoSourceType.Wall1X1V:
                    return GetWall1X1VSource(videoSource, fps, doTimestamp);
                case CombinedVideoSourceType.Wall1X1:
                    return GetWall1X1Source(videoSource, fps, doTimestamp);
                default:
                    throw new NotSupportedException("combined video source type " + videoSource.CombinedVideoSourceType);
            }
        }

        /// <summary>
        /// Needs exactly four non-null tiles, filled in order top-left, top-right, bottom-left,
        /// bottom-right. Each tile is scaled to half the output size less the border. For a
        /// 1920x1080 output with 2 px borders, each tile is 958x538 and the origins are (0,0),
        /// (962,0), (0,542) and (962,542), so the right and bottom tiles end exactly at 1920 and
        /// 1080.
        /// </summary>
        private string GetWall2X2Source(CombinedVideoSource videoSource, int fps, bool doTimestamp)
        {
            if (videoSource.GroupedVideoSources != null && videoSource.GroupedVideoSources.Length == 4 &&
                !videoSource.GroupedVideoSources.Any(item => item == null))
            {
                // This is the target output resolution for the mixed frame, not the resolution of
                // any single tile.
                var mode = StreamingConfiguration.SourceConnectionMode.Resolution;
                var sourceA = videoSource.GroupedVideoSources[0];
                var sourceB = videoSource.GroupedVideoSources[1];
                var sourceC = videoSource.GroupedVideoSources[2];
                var sourceD = videoSource.GroupedVideoSources[3];
                // Each tile asks MediaExtensions for its own capture mode within the wall. The
                // scaling below still forces every tile to the common tile size.
                var pipeA = GetRawPipelineFpsAware(sourceA, MediaExtensions.CalculateWall2X2VideoMode(sourceA, mode), fps, doTimestamp);

                var pipeB = GetRawPipelineFpsAware(sourceB, MediaExtensions.CalculateWall2X2VideoMode(sourceB, mode), fps, doTimestamp);
            
                var pipeC = GetRawPipelineFpsAware(sourceC, MediaExtensions.CalculateWall2X2VideoMode(sourceC, mode), fps, doTimestamp);
                var pipeD = GetRawPipelineFpsAware(sourceD, MediaExtensions.CalculateWall2X2VideoMode(sourceD, mode), fps, doTimestamp);

                // Half the output width minus one border, rounded by MakeEven. With a vertical
                // divider and a 1920 output this gives 960.
                var webcamWidth = (mode.Width / 2 - mixerBorderWidth).MakeEven();
                var webcamHeight = (mode.Height / 2 - mixerBorderWidth).MakeEven();

                var sb = new StringBuilder();

                // Each chain ends in "! mixer." and so links to the next free request pad of the
                // videomixer declared later. Append order therefore decides which tile becomes
                // sink_0 through sink_3.
                sb.Append(pipeA + " " + GetVideoScale(webcamWidth, webcamHeight) + @" ! mixer. ");
                sb.Append(pipeB + " " + GetVideoScale(webcamWidth, webcamHeight) + @" ! mixer. ");
                sb.Append(pipeC + " " + GetVideoScale(webcamWidth, webcamHeight) + @" ! mixer. ");
                sb.Append(pipeD + " " + GetVideoScale(webcamWidth, webcamHeight) + @" ! mixer. ");
                // The divider enum's integer value is written straight into the mixer's background
                // property.
                sb.Append(String.Format(@"videomixer name=mixer background={0} ", (int)videoSource.Divider));
                // Offsets add two borders: the gap on the far edge of the first tile plus the near
                // edge of the next one. The argument order maps to (0,0), (w+2b,0), (0,h+2b),
                // (w+2b,h+2b).
                sb.Append(String.Format(@"sink_0::xpos={0} sink_0::ypos={0} sink_1::xpos={1} sink_1::ypos={2} sink_2::xpos={3} sink_2::ypos={4} sink_3::xpos={5} sink_3::ypos={6} ",
                    0, webcamWidth + 2 * mixerBorderWidth, 0, 0, webcamHeight + 2 * mixerBorderWidth,
                    webcamWidth + 2 * mixerBorderWidth, webcamHeight + 2 * mixerBorderWidth));
                // The trailing "mixer." leaves the mixer's output open, so the encoder string
                // appended by the caller links from it.
                sb.Append(@"mixer. ");
                return sb.ToString();
            }

            throw new StreamerException(string.Concat("source is not grouped in wall 2x2 video source ", videoSource.Name));

        }

        /// <summary>
        /// Needs exactly three tiles: two half-width tiles on top and a third that spans the full
        /// width below. Only the third tile's mode is computed with the wide flag set.
        /// </summary>
        private string GetWall2X1Source(CombinedVideoSource videoSource, int fps, bool doTimestamp)
        {
            if (videoSource.GroupedVideoSources != null && videoSource.GroupedVideoSources.Length == 3 &&
                !videoSource.GroupedVideoSources.Any(item => item == null))
            {
                var mode = StreamingConfiguration.SourceConnectionMode.Resolution;
                var sourceA = videoSource.GroupedVideoSources[0];
                var sourceB = videoSource.GroupedVideoSources[1];
                var sourceC = videoSource.GroupedVideoSources[2];

                var pipeA = GetRawPipelineFpsAware(sourceA, MediaExtensions.CalculateWall2X1VideoMode(sourceA, mode, false), fps, doTimestamp);
                var pipeB = GetRawPipelineFpsAware(sourceB, MediaExtensions.CalculateWall2X1VideoMode(sourceB, mode, false), fps, doTimestamp);
                var pipeC = GetRawPipelineFpsAware(sourceC, MediaExtensions.CalculateWall2X1VideoMode(sourceC, mode, true), fps, doTimestamp);

                var webcamWidth = (mode.Width / 2 - mixerBorderWidth).MakeEven();
                var webcamHeight = (mode.Height / 2 - mixerBorderWidth).MakeEven();

                var sb = new StringBuilder();

                sb.Append(pipeA + " " + GetVideoScale(webcamWidth, webcamHeight) + @" ! mixer. ");
                sb.Append(pipeB + " " + GetVideoScale(webcamWidth, webcamHeight) + @" ! mixer. ");
                // The bottom tile is scaled to the full output width but to the same half height
                // as the top tiles.
                sb.Append(pipeC + " " + GetVideoScale(mode.Width, webcamHeight) + @" ! mixer. ");
                sb.Append(String.Format(@"videomixer name=mixer background={0} ", (int)videoSource.Divider));
                // Gives sink_0 (0,0), sink_1 (w+2b,0) and sink_2 (0,h+2b). For a 1920x1080 output
                // this is (0,0), (962,0) and (0,542).
                sb.Append(String.Format(@"sink_0::xpos={0} sink_0::ypos={1} sink_1::xpos={2} sink_1::ypos={3} sink_2::xpos={4} sink_2::ypos={5} ",
                    0, 0, webcamWidth + 2 * mixerBorderWidth, 0, 0, webcamHeight + 2 * mixerBorderWidth));
                sb.Append(@"mixer. ");
                return sb.ToString();
            }
            throw new StreamerException(String.Concat("source is not grouped in wall 2x1 video source ", videoSource.Name));
        }

        /// <summary>
        /// Two full-width tiles stacked one above the other. For a 1080-line output with 2 px
        /// borders each tile is 538 lines tall, and the second starts at y=542.
        /// </summary>
        private string GetWall1X1Source(CombinedVideoSource videoSource, int fps, bool doTimestamp)
        {
            if (videoSource.GroupedVideoSources != null && videoSource.GroupedVideoSources.Length == 2 &&
                !videoSource.GroupedVideoSources.Any(item => item == null))
            {
                var mode = StreamingConfiguration.SourceConnectionMode.Resolution;
                var sourceA = videoSource.GroupedVideoSources[0];
                var sourceB = videoSource.GroupedVideoSources[1];

                var pipeA = GetRawPipelineFpsAware(sourceA, MediaExtensions.CalculateWall1X1VideoMode(sourceA, mode), fps, doTimestamp);
                var pipeB = GetRawPipelineFpsAware(sourceB, MediaExtensions.CalculateWall1X1VideoMode(sourceB, mode), fps, doTimestamp);

                // Only the height is split, so no width calculation is needed for this layout.
                var webcamHeight = (mode.Height / 2 - mixerBorderWidth).MakeEven();

                var sb = new StringBuilder();

                sb.Append(pipeA + " " + GetVideoScale(mode.Width, webcamHeight) + @" ! mixer. ");
                sb.Append(pipeB + " " + GetVideoScale(mode.Width, webcamHeight) + @" ! mixer. ");
                sb.Append(String.Format(@"videomixer name=mixer background={0} ", (int)videoSource.Divider));
                sb.Append(String.Format(@"sink_0::xpos={0} sink_0::ypos={1} sink_1::xpos={2} sink_1::ypos={3} ",
                    0, 0, 0, webcamHeight + 2 * mixerBorderWidth));
                sb.Append(@"mixer. ");
                return sb.ToString();
            }
            throw new StreamerException(String.Concat("source is not grouped in wall 1x1 video source ", videoSource.Name));
        }

        /// <summary>
        /// Two full-height tiles side by side, the mirror of GetWall1X1Source. For a 1920 output
        /// with 2 px borders each tile is 958 wide and the second starts at x=962.
        /// </summary>
        private string GetWall1X1VSource(CombinedVideoSource videoSource, int fps, bool doTimestamp)
        {
            if (videoSource.GroupedVideoSources != null && videoSource.GroupedVideoSources.Length == 2 &&
                !videoSource.GroupedVideoSources.Any(item => item == null))
            {
                var mode = StreamingConfiguration.SourceConnectionMode.Resolution;
                var sourceA = videoSource.GroupedVideoSources[0];
                var sourceB = videoSource.GroupedVideoSources[1];

                var pipeA = GetRawPipelineFpsAware(sourceA, MediaExtensions.CalculateWall1X1vVideoMode(sourceA, mode), fps,
                    doTimestamp);
                var pipeB = GetRawPipelineFpsAware(sourceB, MediaExtensions.CalculateWall1X1vVideoMode(sourceB, mode), fps,
                    doTimestamp);

                var webcamWidth = (mode.Width / 2 - mixerBorderWidth).MakeEven();

                var sb = new StringBuilder();

                sb.Append(pipeA + " " + GetVideoScale(webcamWidth, mode.Height) + @" ! mixer. ");
                sb.Append(pipeB + " " + GetVideoScale(webcamWidth, mode.Height) + @" ! mixer. ");
                sb.Append(String.Format(@"videomixer name=mixer background={0} ", (int)videoSource.Divider));
                sb.Append(String.Format(@"sink_0::xpos={0} sink_0::ypos={1} sink_1::xpos={2} sink_1::ypos={3} ",
                    0, 0, webcamWidth + 2 * mixerBorderWidth, 0));
                sb.Append(@"mixer. ");
                return sb.ToString();
            }
            throw new StreamerException(String.Concat("source is not grouped in wall 1x1V video source ",videoSource.Name));
        }

        /// <summary>
        /// The first grouped source is the full-frame background and the second is the overlay.
        /// Both are captured at their own default modes rather than a wall-derived mode.
        /// mixerBorderWidth plays no part here.
        /// </summary>
        private string GetPicInPicSource(PicInPicCombinedVideoSource videoSource, int fps, bool doTimestamp)
        {
            if (videoSource.GroupedVideoSources != null && videoSource.GroupedVideoSources.Length == 2 &&
                !videoSource.GroupedVideoSources.Any(item => item == null))
            {
                var mainSource = videoSource.GroupedVideoSources[0];
                var overlaySource = videoSource.GroupedVideoSources[1];
                var pipeOverlay = GetRawPipelineFpsAware(overlaySource, overlaySource.DefaultVideoMode, fps, doTimestamp);
                var pipeMain = GetRawPipelineFpsAware(mainSource, mainSource.DefaultVideoMode, fps, doTimestamp);

                var resolution = videoSource.DefaultVideoMode.Resolution;
                // The main picture is scaled only when its default resolution differs from the
                // combined output resolution; otherwise no videoscale element is added.
                if (resolution != mainSource.DefaultVideoMode.Resolution)
                {
                    pipeMain = pipeMain + " " + GetVideoScale(resolution.Width, resolution.Height);
                }

                // The overlay width is a PicRatio fraction of the output width. The height is
                // divided by the same shrink factor, so the overlay keeps its source aspect ratio.
                // Example: a 1280x720 output with ratio 0.25 gives width 320; a 640x480 overlay
                // then has factor 2.0 and height 240.
                var overlayWidth = ((int) (resolution.Width*videoSource.PicRatio)).MakeEven();
                var overlaywidthAspectPreale = overlaySource.DefaultVideoMode.Resolution.Width/(double) overlayWidth;
                var overlayHeight = ((int) (overlaySource.DefaultVideoMode.Resolution.Height/overlaywidthAspectPreale)).MakeEven();
                int xpos = 0;
                int ypos = 0;

                // Corner placement is computed from the output size. Continuing the example,
                // TopRight is (960,0) and BottomRight is (960,480). A position value not listed
                // here keeps (0,0).
                switch (videoSource.PicPosition)

                {
                    
                    case CombinedVideoSourcePicPosition.TopLeft:
                        xpos = 0;
                        ypos = 0;
                        break;
                    case CombinedVideoSourcePicPosition.TopRight:
                        xpos = resolution.Width - overlayWidth;
                        ypos = 0;
                        break;
                    case CombinedVideoSourcePicPosition.BottomLeft:
                        xpos = 0;
                        ypos = resolution.Height-overlayHeight;
                        break;
                    case CombinedVideoSourcePicPosition.BottomRight:
                        xpos = resolution.Width - overlayWidth;
                        ypos = resolution.Height - overlayHeight;
                        break;
                }

                var sb = new StringBuilder();
                // The overlay is linked to mixer.sink_1 and the main picture to mixer.sink_0 by
                // explicit pad names, so the pad assignment does not depend on append order.
                sb.Append(String.Format(@"{0} ! videoscale ! video/x-raw,width={1},height={2} ! mixer.sink_1 ", pipeOverlay, overlayWidth, overlayHeight));
                sb.Append(pipeMain + @" ! mixer.sink_0 ");
                sb.Append(String.Format(@"videomixer name=mixer background={0} ", (int)videoSource.Divider));
                // Only the overlay pad gets a position; sink_0 keeps the mixer's default origin.
                sb.Append(String.Format(@"sink_1::alpha=1 sink_0::alpha=1 sink_1::xpos={0} sink_1::ypos={1} ", xpos, ypos));
                sb.Append(@"mixer. ");
                return sb.ToString();
            }
            throw new StreamerException("source is not grouped in PicInPic video source " + videoSource.Name);

        }

        /// <summary>
        /// The returned fragment starts with "!" and ends with a space, so callers must join it
        /// after a chain with a plain space and follow it with "! ...".
        /// </summary>
        private string GetVideoScale(int picWidth, int picHeight)
        {
            return $"! videoscale ! video/x-raw,width={picWidth},height={picHeight} ";
        }

        /// <summary>
        /// Produces one tile's raw-video chain, and every branch ends in " ! queue " so the caller
        /// can append scaling and mixer links. The Webcam, RTSP and HTTP branches also add a caps
        /// filter that forces the framerate to fps.
        /// </summary>
        private string GetRawPipelineFpsAware(VideoSource videoSource, VideoModeEx videoSourceMode, int fps,
            bool doTimestamp)
        {
            WebcamVideoSource webcamSource;
            IStreamingControllerType tileType = null;
            var combined = StreamingConfiguration.MediaSource.VideoSource as CombinedVideoSource;
            // Tile controller choices come from the combined source itself, looked up by webcam
            // name. A missing entry leaves tileType null, which means automatic selection.
            var tileControllerTypes = combined?.TileControllerTypes;

            switch (videoSource.DeviceType)

            {
                case VideoDeviceType.Screen:
                case VideoDeviceType.ScreenArea:
                {
                    // The cursor is drawn only when the media source has a video overlay with
                    // IsCursor set. Screen and ScreenArea tiles share this branch and the screen
                    // capture string.
                    return GPipelineUtils.GetSoftwareScreenCapturePipeline((ScreenVideoSource) videoSource,
                        videoSourceMode.Resolution, StreamingConfiguration.MediaSource.VideoOverlay != null && StreamingConfiguration.MediaSource.VideoOverlay.IsCursor,
                        fps, doTimestamp, Screen.Dx9ScreenController.CreateCaptureString(),
                        false) + " ! queue ";
                }
                case VideoDeviceType.Webcam:
                {
                    webcamSource = (WebcamVideoSource) videoSource;

                    if (tileControllerTypes != null && webcamSource.Name != null)
                    {
                        // A webcam with a null name, or one missing from the map, keeps tileType
                        // null.
                        tileControllerTypes.TryGetValue(webcamSource.Name, out tileType);
                    }

                    var selectedWebcamCapture = SelectWebcamCaptureString(webcamSource, tileType);

                    var webcamPipeline = new StringBuilder();
                    webcamPipeline.Append(GPipelineUtils.GetWebcamCapturePipeline(webcamSource, videoSourceMode, true,
                        selectedWebcamCapture,
                        true, false));

                    var decodePipeline = GPipelineUtils.GetVideoDecodePipeline(videoSourceMode.EncodingType);
                    // A decoder is inserted only when one exists for the mode's encoding, so raw
                    // webcam formats pass straight through.
                    if (!string.IsNullOrWhiteSpace(decodePipeline))
                    {
                        webcamPipeline.Append(" ! " + decodePipeline);
                    }

                    webcamPipeline.Append($" ! video/x-raw,framerate={fps}/1 ! queue ");
                    return webcamPipeline.ToString();
                }

                case VideoDeviceType.Rtsp:
                {
                    var rtspSource = (RtspVideoSource) videoSource;
                    // Unlike the webcam branch, the decoder fragment is inserted without checking
                    // for an empty result.
                    return GPipelineUtils.GetRtspCapturePipeline(rtspSource, videoSourceMode,
                               false, false) +
                           $" ! {GPipelineUtils.GetVideoDecodePipeline(videoSourceMode.EncodingType)}" + $" ! video/x-raw,framerate={fps}/1 ! queue ";
                }
                case VideoDeviceType.Http:
                // Same shape as the RTSP branch: capture, then decode, then a framerate caps
                // filter.
                var httpSource = (HttpVideoSource) videoSource;
                return GPipelineUtils.GetHttpCapturePipeline(httpSource, videoSourceMode, false, false) +
                       $" ! {GPipelineUtils.GetVideoDecodePipeline(videoSourceMode.EncodingType)}" + $" ! video/x-raw,framerate={fps}/1 ! queue ";

                case VideoDeviceType.Image:
                {
                    // The cast to UrlVideoSource applies to every Image tile. Only
                    // ImageVideoSource tiles with WatchImageChange set get a mirror path; all
                    // others, or a failed mirror, read the live path because the override is null.
                    var urlSource = (UrlVideoSource)videoSource;
                    string mirrorOverridePath = null;
                    if (videoSource is ImageVideoSource imgSrcForPath && imgSrcForPath.WatchImageChange)
                    {
                        mirrorOverridePath = AcquireMirrorOverridePath(imgSrcForPath);
                    }

                    return GPipelineUtils.GetImageCapturePipeline(urlSource, false, fps, videoSourceMode.Resolution.Width,
                                videoSourceMode.Resolution.Height, mirrorOverridePath) + " ! queue ";
                }

                    // Unlisted device types stop the whole combined build; no tile is skipped.
                    default:
                    throw new NotSupportedException("device type " + videoSource.DeviceType);
            }
        }

        /// <summary>
        /// Builds only the capture and mixer part, with no encoder, using the connection mode's fps
        /// and timestamping on. Building it can still create and cache image mirrors as a side
        /// effect.
        /// </summary>
        public string GetTestPipeline()

        {
            return GetCombinedCapturePipeline(StreamingConfiguration.SourceConnectionMode.Fps, true) ?? "";
        }

        /// <summary>
        /// Maps the tile's requested controller type to the capture string of the matching
        /// controller. EmbededJpeg tiles reuse the kernel capture string. A null type, an unlisted
        /// type or an exception during creation all fall through to name-based selection below.
        /// </summary>
        private string SelectWebcamCaptureString(WebcamVideoSource source, IStreamingControllerType controllerType)
        {
            try
            {
                switch (controllerType)
                {
                    // The discard patterns match on runtime type only; a null controllerType
                    // matches none of them and reaches default.
                    case DshowWebcamStreamingControllerType _:
                        return DshowWebcamController.CreateCaptureString(source);
                    case KernelWebcamStreamingControllerType _:
                        return KernelWebcamController.CreateCaptureString(source);
                    case GstMFVideoSrcWebcamStreamingControllerType _:
                        return GstMFVideoSrcWebcamController.CreateCaptureString(source);
                    case EmbededJpegStreamingControllerType _:
                        return KernelWebcamController.CreateCaptureString(source);
                    default:
                        if (controllerType != null)
                        {
                            LogUnsupportedWebcamControllerOnce(source, controllerType);
                        }

                        break;
                }
            }
            catch (Exception exc)
            {
                // The exception is logged and swallowed, so one failing tile does not abort the
                // build.
                Log.Warn($"failed to create capture string for webcam tile '{source?.Name}', will use device-name based auto selection", exc);
            }

            if (source != null)
            {
                // This is a nullable int: a null name gives null, the comparison below is false,
                // and such a webcam falls to the kernel capture string.
                var nameMatch = source.Name?.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase);
                // A name containing "Virtual" in any letter case selects the Media Foundation
                // source; any other name selects the kernel source.
                if (nameMatch >= 0)
                {
                    return GstMFVideoSrcWebcamController.CreateCaptureString(source);
                }
            }

            return KernelWebcamController.CreateCaptureString(source);
        }

        /// <summary>
        /// Controller type must be non-null; the only caller checks that before calling.
        /// </summary>
        private void LogUnsupportedWebcamControllerOnce(
            WebcamVideoSource source,
            IStreamingControllerType streamingControllerType)
        {
            // The key combines the webcam name and the controller's runtime type name, so the same
            // camera with a different unsupported type is logged again.
            var key = $"{source?.Name}|{streamingControllerType.GetType().Name}";

            var alreadyLogged = false;
            lock (loggedUnsupportedWebcamTiles)
            {
                if (loggedUnsupportedWebcamTiles.Contains(key))
                {
                    alreadyLogged = true;
                }
                else
                {
                    loggedUnsupportedWebcamTiles.Add(key);
                }

            }

            // Logging happens outside the lock, so only the check-and-add step is serialized.
            if (alreadyLogged) return;

            Log.Info(
                $"Webcam tile '{source?.Name}' requested controller '{streamingControllerType.GetType().Name}', while unsupported, will use device-name based auto selection.");
        }

        /// <summary>
        /// Resolves (or lazily creates) a stable mirror path for an image tile so its
        /// mini-pipeline keeps reading from a path that survives the writer's saves.
        /// Returns null - the caller then falls back to the raw live path - when the
        /// url is not an absolute path, the mirror cannot be built or the controller
        /// is being torn down.
        /// </summary>
        private string AcquireMirrorOverridePath(ImageVideoSource imgSrc)
        {
            // A relative or malformed URL yields null here, and the tile reads the raw live path.
            if (!Uri.TryCreate(imgSrc.Url, UriKind.Absolute, out var uri))
            {
                Log.Warn($"image tile url is not an absolute file path '{imgSrc.Url}', falling back to raw path for encode");
                return null;
            }

            var liveFilePath = uri.LocalPath;
            if (string.IsNullOrWhiteSpace(liveFilePath))
            {
                return null;
            }

            // The whole lookup-or-create runs under the lock, including the wait for the first
            // copy. Other tiles and Dispose can block for up to the first-copy timeout.
            lock (perTileLock)
            {
                // Checked inside the lock, so no mirror can be added after Dispose has taken its
                // snapshot.
                if (controllerDisposed) return null;

                // The cache lookup is keyed by the VideoSource instance's equality, so a rebuild
                // with the same source returns the earlier stable path.
                if (tileMirrors.TryGetValue(imgSrc, out var existing))
                {
                    return existing.StablePath;
                }

                StableImageFileMirror mirror = null;
                try
                {
                    // A blank ImageFormat defaults the file extension to png. The unmodified
                    // ImageFormat is still what is passed to the mirror itself.
                    var mirrorFormat = string.IsNullOrWhiteSpace(imgSrc.ImageFormat) ? "png" : imgSrc.ImageFormat;
                    // Mirrors live under the data working folder. The folder is created on demand,
                    // and CreateDirectory does nothing if it already exists.
                    var scratchRoot = Camera.Common.Extensions.GetFullPath(@"data\working_folder");
                    System.IO.Directory.CreateDirectory(scratchRoot);
                    // A fresh GUID file name keeps mirrors of different tiles, and of restarts,
                    // from sharing a file.
                    var mirrorPath = System.IO.Path.Combine(
                        scratchRoot,
                        $"{Guid.NewGuid()}.{mirrorFormat}");

                    mirror = new StableImageFileMirror(
                        liveFilePath,
                        mirrorPath,
                        imgSrc.ImageFormat,
                        Log);

                    Log.Info($"per-tile ImageFileMirror created: live='{liveFilePath}', stable='{mirrorPath}'");

                    // A timeout is only logged: the mirror is still cached and its stable path
                    // returned, so the pipeline may start before the first image has been copied.
                    if (!mirror.WaitForFirstCopy(StableImageFileMirror.DefaultFirstCopyTimeout))
                    {
                        Log.Warn($"per-tile ImageFileMirror did not complete its first copy within {StableImageFileMirror.DefaultFirstCopyTimeout.TotalSeconds}s for '{liveFilePath}', continuing with the stable path");
                    }

                    // The mirror is cached only after construction and the wait have both
                    // succeeded without throwing.
                    tileMirrors[imgSrc] = mirror;
                    return mirror.StablePath;
                }
                catch (Exception exc)
                {
                    Log.Warn($"failed to create per-tile ImageFileMirror, falling back to raw path for encode: {liveFilePath}", exc);
                    try
                    {
                        // The mirror is null if construction itself threw; otherwise the partly
                        // set-up mirror is released before falling back.
                        mirror?.Dispose();
                    }
                    catch
                    {
                        // best-effort cleanup; the original failure is what matters
                    }

                    return null;
                }
            }
        }

        /// <summary>
        /// The base is disposed first. Mirror cleanup runs only on the managed disposing path, and
        /// a finalizer call returns after the base.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!disposing) return;

            // Flip the gate first so a concurrent GetCombinedCapturePipeline
            // restart cannot slip a new mirror past the Clear() below and leak
            // it after this Dispose returns.
            List<StableImageFileMirror> snapshot;
            lock (perTileLock)
            {
                controllerDisposed = true;
                // The mirrors are copied and the map cleared inside the lock, then disposed
                // outside it, so slow disposal does not block callers waiting on perTileLock.
                snapshot = tileMirrors.Values.ToList();
                tileMirrors.Clear();
            }

            foreach (var mirror in snapshot)
            {
                // Each mirror is disposed on its own, so one failure is logged and the rest are
                // still released.
                try { mirror.Dispose(); }
                catch (Exception exc) { Log.Warn("failed to dispose per-tile ImageFileMirror", exc); }
            }
        }
    }
}
