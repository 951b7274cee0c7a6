/*
 * Maps a streaming configuration to a concrete controller by testing the runtime type of its
 * ControllerType against a fixed sequence of known controller types. The constructor stores the
 * launching settings, RTSP information provider, busy indicator producer and supported controller
 * types, and Create passes these, together with the camera name and configuration, to whichever
 * controller matches. Only the Media Foundation screen-fallback and auto-screen controllers
 * receive the busy indicator and supported types. The external source type further chooses between
 * an image-watching controller and a plain one. A type that matches no branch ends in
 * NotImplementedException.
 */
using System;
using System.Windows.Forms;
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder
{
    class StreamingControllerFactory
    {
        /// <summary>
        /// These dependencies are stored as given and are not null-checked here; they are passed
        /// unchanged to every controller that is built.
        /// </summary>
        private readonly ICameraLaunchingSettings cameraLaunchingSettings;
        private readonly IRtspInformationProvider rtspInformationProvider;
        private readonly IBusyIndicatorProducer busyIndicatorProducer;
        /// <summary>
        /// Forwarded to just the two screen controllers that accept a list of controller types; the
        /// others never see it.
        /// </summary>
        private readonly IStreamingControllerType[] supportedControllerTypes;

        public StreamingControllerFactory(ICameraLaunchingSettings cameraLaunchingSettings, IRtspInformationProvider rtspInformationProvider, IBusyIndicatorProducer busyIndicatorProducer, IStreamingControllerType[] supportedControllerTypes)
        {
            this.cameraLaunchingSettings = cameraLaunchingSettings;
            this.rtspInformationProvider = rtspInformationProvider;
            this.busyIndicatorProducer = busyIndicatorProducer;
            this.supportedControllerTypes = supportedControllerTypes;
        }

        /// <summary>
        /// Delegates straight to CreateController with no checks of its own, so a null
        /// configuration throws NullReferenceException at the first type test.
        /// </summary>
        public IStreamingController Create(string cameraName, IStreamingConfiguration streamingConfiguration)
        {
            return CreateController(cameraName, streamingConfiguration);
        }

        /// <summary>
        /// Branches are tested top to bottom and the first 'is' match wins, so order decides the
        /// result if one controller type derives from another. A null ControllerType matches no
        /// branch and reaches the final throw, as does any type with no branch; adding a controller
        /// type therefore means adding a branch here.
        /// </summary>
        IStreamingController CreateController(string cameraName, IStreamingConfiguration configuration)
        {           
            // The MF screen fallback and auto-screen controllers are the only ones constructed
            // with busyIndicatorProducer and supportedControllerTypes; several other controllers
            // take a trailing true instead.
            if (configuration.ControllerType is StreamingControllers.MediaFoundation.MfScreenFallbackStreamingControllerType)
                return new StreamingControllers.MediaFoundation.MfScreenFallbackStreamingController(
                    cameraName,
                    configuration,
                    rtspInformationProvider,
                    cameraLaunchingSettings,
                    busyIndicatorProducer,
                    supportedControllerTypes
                );

            else if (configuration.ControllerType is StreamingControllers.AutoScreenStreamingControllerType)
                return new StreamingControllers.AutoScreenController(
                        cameraName,
                        configuration,
                        rtspInformationProvider,
                        cameraLaunchingSettings,
                        busyIndicatorProducer,
                        supportedControllerTypes
                    );

            else if (configuration.ControllerType is StreamingControllers.GStreamer.Screen.GdiScreenStreamingControllerType)
                return new StreamingControllers.GStreamer.Screen.GdiScreenController
                    (
                        cameraName,
                        configuration,
                        rtspInformationProvider,
                        cameraLaunchingSettings,
                        true);

            else if (configuration.ControllerType is StreamingControllers.GStreamer.Screen.Dx9ScreenStreamingControllerType)
                return new StreamingControllers.GStreamer.Screen.Dx9ScreenController(               
                    cameraName,  
                    configuration,                 
                    rtspInformationProvider,                     
                    cameraLaunchingSettings);

            else if (configuration.ControllerType is StreamingControllers.GStreamer.Webcam.KernelWebcamStreamingControllerType)
                return new StreamingControllers.GStreamer.Webcam.KernelWebcamController(
                        cameraName,
                        configuration,
                        rtspInformationProvider,
                        cameraLaunchingSettings
                    );

            else if (configuration.ControllerType is StreamingControllers.GStreamer.Webcam.DshowWebcamStreamingControllerType)
                return new StreamingControllers.GStreamer.Webcam.DshowWebcamController(
                        cameraName,
                        configuration,
                        rtspInformationProvider,
                        cameraLaunchingSettings
                    );

            else if (configuration.ControllerType is StreamingControllers.GStreamer.Webcam.GstMFVideoSrcWebcamStreamingControllerType)
                return new StreamingControllers.GStreamer.Webcam.GstMFVideoSrcWebcamController(
                        cameraName,
                        configuration,
                        rtspInformationProvider,
                        cameraLaunchingSettings
                    );

            else if (configuration.ControllerType is StreamingControllers.GStreamer.Webcam.EmbededJpegStreamingControllerType)
                return new StreamingControllers.GStreamer.Webcam.EmbededJpegController(
                        cameraName,
                        configuration,
                        rtspInformationProvider,
                        cameraLaunchingSettings,
                        true
                    );

            else if (configuration.ControllerType is StreamingControllers.MediaFoundation.MfWebcamStreamingControllerType)
                return new StreamingControllers.MediaFoundation.MfWebcamStreamingController(
                        cameraName,
                        configuration,
                        rtspInformationProvider,
                        cameraLaunchingSettings,
                        true
                    );
            
            else if (configuration.ControllerType is StreamingControllers.MediaFoundation.MfEmbededH264StreamingControllerType)
                return new StreamingControllers.MediaFoundation.MfEmbededH264StreamingController(
                        cameraName,
                        configuration,
                        rtspInformationProvider,
                        cameraLaunchingSettings,
                        true
                    );            

            else if (configuration.ControllerType is StreamingControllers.GStreamer.NoVideoControllerType)
                return new StreamingControllers.GStreamer.NoVideoGStreamingController(
                       cameraName,
                       configuration,
                       rtspInformationProvider,
                       cameraLaunchingSettings
                   );

            else if (configuration.ControllerType is StreamingControllers.GStreamer.External.ExternalSourceStreamingControllerType)
            {
                // The null-conditional access and 'as' both yield null when MediaSource is null,
                // VideoSource is null or the source is not an ImageVideoSource; each of those
                // cases skips the next check and falls through to ExternalController.
                var imageVideoSource = configuration.MediaSource?.VideoSource as ImageVideoSource;
                // Example: an ImageVideoSource with WatchImageChange true yields
                // ExternalImageWatchController, while the same source with WatchImageChange false
                // yields ExternalController.
                if (imageVideoSource != null && imageVideoSource.WatchImageChange)
                    return new StreamingControllers.GStreamer.External.ExternalImageWatchController(
                            cameraName,
                            configuration,
                            rtspInformationProvider,
                            cameraLaunchingSettings
                        );

                // Reached for every external source that is not a watched image, including sources
                // that are not images at all.
                return new StreamingControllers.GStreamer.External.ExternalController(
                        cameraName,
                        configuration,
                        rtspInformationProvider,
                        cameraLaunchingSettings
                    );
            }

            else if (configuration.ControllerType is StreamingControllers.GStreamer.External.ExternalNativeJpegControllerType)
                return new StreamingControllers.GStreamer.External.ExternalNativeJpegController(
                        cameraName,
                        configuration,
                        rtspInformationProvider,
                        cameraLaunchingSettings
                    );
 
            else if (configuration.ControllerType is StreamingControllers.GStreamer.External.ExternalNativeH264ControllerType)
                return new StreamingControllers.GStreamer.External.ExternalNativeH264Controller(
                        cameraName,
                        configuration,
                        rtspInformationProvider,
                        cameraLaunchingSettings
                    );

            else if (configuration.ControllerType is StreamingControllers.GStreamer.CombinedVideoSourceControllerType)
                return new StreamingControllers.GStreamer.CombinedVideoSourceStreamingController(
                        cameraName,
                        configuration,
                        rtspInformationProvider,
                        cameraLaunchingSettings,
                        true
                    );

            else if (configuration.ControllerType is StreamingControllers.MediaFoundation.MfUwpStreamingControllerType)
                return new StreamingControllers.MediaFoundation.MfUwpStreamingController(
                        cameraName,
                        configuration,
                        rtspInformationProvider,
                        cameraLaunchingSettings,
                        true
                    );

            else
                throw new NotImplementedException();
        }
    }
}
