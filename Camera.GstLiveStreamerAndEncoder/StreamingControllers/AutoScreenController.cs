/*
 * Chooses and runs one of up to three screen-capture streaming controllers whenever a profile
 * starts, and turns each profile stop into a call on the controller that started it. The
 * constructor decides which inner controllers exist, from the supported controller types passed
 * in; any that are not listed stay null and are skipped. A start tries MF first, then UWP, then
 * GDI, and the first one to return runtime info wins. MF and UWP are skipped while any started
 * profile already runs in software acceleration. Dispose and Flush are passed on to the inner
 * controllers before the base class handles them.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder.MediaConfiguration;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Screen;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.MediaFoundation;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers
{
    /// <summary>
    /// Licensed wrapper controller that holds no pipeline of its own for screen profiles and hands
    /// each one to an inner controller.
    /// </summary>
    [LicenseProvider(typeof(AppLicenseProvider))]
    internal class AutoScreenController : GStreamingControllerBase
    {
        #region Fields

        /// <summary>
        /// Used only on the MF retry path, to show a busy indicator for the video source number
        /// before the second attempt.
        /// </summary>
        private readonly IBusyIndicatorProducer _busyIndicatorProducer;

        /// <summary>
        /// Each inner controller is null unless its type was in the supported list; StartStreaming,
        /// Dispose and Flush check for null before use.
        /// </summary>
        private readonly GdiScreenController _gdiScreenController;
        private readonly MfScreenStreamingController _mfController;
        private readonly MfUwpStreamingController _uwpController;

        /// <summary>
        /// Makes the software-profile check and the start that follows it one step, so two
        /// concurrent starts cannot both pass the check.
        /// </summary>
        private readonly Object _lockObject = new Object();

        #endregion


        #region Constructor


        /// <summary>
        /// The base receives true as its last argument and each inner controller receives false.
        /// </summary>
        public AutoScreenController(
            string cameraName,
            IStreamingConfiguration streamingConfiguration,
            IRtspInformationProvider rtspInformationProvider,
            ICameraLaunchingSettings cameraLaunchingSettings,
            IBusyIndicatorProducer busyIndicatorProducer,
            IStreamingControllerType[] supportedControllerTypes)
            : base(
                  cameraName,
                  streamingConfiguration,
                  rtspInformationProvider,
                  cameraLaunchingSettings,
                  true)
        {
            _busyIndicatorProducer = busyIndicatorProducer;

            // Types are matched by exact runtime type, so a subclass of a listed type does not
            // count. A list holding only GdiScreenStreamingControllerType builds just the GDI
            // controller.
            if (supportedControllerTypes.Any(item => item.GetType() == typeof(MfScreenFallbackStreamingControllerType)))
            {
                _mfController = new MfScreenStreamingController(
                 cameraName, streamingConfiguration, rtspInformationProvider, cameraLaunchingSettings, false);
            }

            if (supportedControllerTypes.Any(item => item.GetType() == typeof(MfUwpStreamingControllerType)))
            {
                _uwpController = new MfUwpStreamingController(
                 cameraName, streamingConfiguration, rtspInformationProvider, cameraLaunchingSettings, false);
            }

            if (supportedControllerTypes.Any(item => item.GetType() == typeof(GdiScreenStreamingControllerType)))
            {
                _gdiScreenController = new GdiScreenController(
                 cameraName, streamingConfiguration, rtspInformationProvider, cameraLaunchingSettings, false);
            }
        }

        #endregion

        #region Protected methods

        protected override MediaProfileRuntimeInfo StartStreaming(
            IMediaProfile profile, 
            string streamName, 
            IRtspInformationProvider rtspInformationProvider)
        {
            MediaProfileRuntimeInfo result = null;
            lock (_lockObject)
            {
                // Scans every profile in the session, skipping null ones, for a started profile
                // whose runtime acceleration is Software.
                var hasSoftwareProfile =
                    StreamingConfiguration.StreamingSessionConfiguration.Profiles.Any(
                        item => item != null && item.IsStarted && item.RuntimeInfo.AccelerationType == HwAccelerationType.Software);

                // While a software profile is running, the MF and UWP attempts are both skipped
                // and only GDI can be tried.
                if (!hasSoftwareProfile && _mfController != null)
                {
                    var isMediaSourceSupported =
                        new MfScreenFallbackStreamingControllerType().IsMediaSourceSupported(StreamingConfiguration.MediaSource);

                    // The profile check is called with true here and with false for UWP, so the
                    // two controllers are asked different questions.
                    if (isMediaSourceSupported && _mfController.IsProfileSupported(profile, true))
                    {
                        result = MfControllerStartStreaming(profile, streamName, rtspInformationProvider);
                    }
                }

                // Result is still null when MF was not built, did not accept the source or
                // profile, or its start gave back null.
                if (result == null && !hasSoftwareProfile && _uwpController != null)
                {
                    var isMediaSourceSupported =
                        new MfUwpStreamingControllerType().IsMediaSourceSupported(StreamingConfiguration.MediaSource);

                    if (isMediaSourceSupported && _uwpController.IsProfileSupported(profile, false))
                    {
                        result = UwpControllerStartStreaming(profile, streamName,
                            rtspInformationProvider);
                    }
                }

                // GDI is tried whether or not a software profile exists. Its result is returned
                // straight away, and any exception it throws goes to the caller instead of being
                // caught.
                if (result == null && _gdiScreenController != null)
                {
                    var isMediaSourceSupported =
                        new GdiScreenStreamingControllerType().IsMediaSourceSupported(StreamingConfiguration.MediaSource);

                    if (isMediaSourceSupported && _gdiScreenController.IsProfileSupported(profile, true))
                    {
                        return GdiControllerStartStreaming(profile, streamName, rtspInformationProvider);
                    }
                }

                // Reached when no inner controller produced runtime info, including the case where
                // none was built.
                if (result == null)
                {
                    throw new StreamingConfigurationException("No screen streaming controller is able to start the profile");
                }
            }

            return result;
        }

        protected override IStreamingControllerType GetControllerType()
        {
            return new AutoScreenStreamingControllerType();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Handles only H264 or H265 video profiles and returns null for anything else. Any
        /// exception is logged and turned into null, so StartStreaming can go on to try GDI.
        /// </summary>
        private MediaProfileRuntimeInfo UwpControllerStartStreaming(IMediaProfile profile, string streamName, IRtspInformationProvider rtspInformationProvider)
        {
            MediaProfileRuntimeInfo res = null;
            try
            {
                if (profile.HasVideoSource && profile.HasVideoEncoder &&
                    (profile.VideoEncoderConfiguration.Encoding == EncodingType.H264 ||
                     profile.VideoEncoderConfiguration.Encoding == EncodingType.H265))
                {
                    res = _uwpController.StartStreamingInternal(profile, streamName, rtspInformationProvider);
                }
            }
            catch (Exception e)
            {
                Log.Warn("MfUwp2ScreenCapture failed", e);
                return null;
            }

            return res;
        }

        private MediaProfileRuntimeInfo GdiControllerStartStreaming(IMediaProfile profile, string streamName, IRtspInformationProvider rtspInformationProvider)
        {
            return _gdiScreenController.StartStreamingInternal(profile, streamName, rtspInformationProvider);
        }

        /// <summary>
        /// Runs only when the MF instance for this video source number is free, and only for H264
        /// or H265 video. A failed start is retried once after showing the busy indicator and
        /// waiting two seconds. If the retry also fails it is logged and null is returned, so the
        /// caller falls through to UWP or GDI.
        /// </summary>
        private MediaProfileRuntimeInfo MfControllerStartStreaming(IMediaProfile profile, string streamName, IRtspInformationProvider rtspInformationProvider)
        {
            if (MfScreenStreamingController.IsMfInstanceFree(StreamingConfiguration.MediaSource.VideoSource.SourceNumber))
            {
                if (profile.HasVideoSource && profile.HasVideoEncoder && 
                    (profile.VideoEncoderConfiguration.Encoding == EncodingType.H264 ||
                     profile.VideoEncoderConfiguration.Encoding == EncodingType.H265))
                {
                    // Built once and shared by both warning messages; it carries the stream name
                    // and the MF type name.
                    var logMessagePrefix = "Profile.StreamName[" + streamName + "].StreamingControllerType[" + 
                                           new MfScreenFallbackStreamingControllerType().Name + "]" + " - ";
                    try
                    {
                        return _mfController.StartStreamingInternal(profile, streamName, rtspInformationProvider);
                    }
                    catch (Exception e)
                    {
                        Log.Warn(logMessagePrefix + "ReLaunch dsgrabber.exe ...", e);
                        try
                        {
                            _busyIndicatorProducer.Show(StreamingConfiguration.MediaSource.VideoSource.SourceNumber);
                            Thread.Sleep(TimeSpan.FromSeconds(2));
                            return _mfController.StartStreamingInternal(profile, streamName, rtspInformationProvider);
                        }
                        catch (Exception eRetry)
                        {
                            Log.Warn(logMessagePrefix + "ReLaunch dsgrabber.exe failed", eRetry);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Sends the stop to the inner controller that matches the profile's recorded actual
        /// controller type, compared by exact runtime type. Any other type is logged and handled by
        /// the base class.
        /// </summary>
        protected override void StopStreaming(IMediaProfile profile, string streamName)
        {
            if(profile.RuntimeInfo.ActualStreamingControllerType.GetType() == typeof(MfScreenFallbackStreamingControllerType))
            {
                _mfController.StopStreamingInternal(profile, streamName);
                return;
            }

            if(profile.RuntimeInfo.ActualStreamingControllerType.GetType() == typeof(GdiScreenStreamingControllerType))
            {
                _gdiScreenController.StopStreamingInternal(profile, streamName);
                return;
            }

            if(profile.RuntimeInfo.ActualStreamingControllerType.GetType() == typeof(MfUwpStreamingControllerType))
            {
                _uwpController.StopStreamingInternal(profile, streamName);
                return;
            }

            Log.Warn("Can't create profile.RuntimeInfo.ActualStreamingControllerType.Name[" + profile.RuntimeInfo.ActualStreamingControllerType.Name + "]");
            base.StopStreaming(profile, streamName);
        }

        private MediaProfileRuntimeInfo GStartStreaming(IMediaProfile profile, string streamName, IRtspInformationProvider rtspInformationProvider)
        {
            return _gdiScreenController.StartStreamingInternal(profile, streamName, rtspInformationProvider);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Inner controllers are disposed only on explicit disposal, before the base cleans up its
        /// own state.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _mfController?.Dispose();
                _gdiScreenController?.Dispose();
                _uwpController?.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion

        #region IController

        /// <summary>
        /// Flush reaches the MF and UWP controllers but not GDI, then runs the base flush.
        /// </summary>
        public override void Flush()
        {
            _mfController?.Flush();
            _uwpController?.Flush();
            base.Flush();
        }

        #endregion
    }
}
