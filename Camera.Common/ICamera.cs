using System;
using System.Collections.Generic;
using System.IO;

namespace Camera.Common
{
    /// <summary>
    /// One ONVIF camera answering on its own port.
    /// </summary>
    public interface ICamera
    {
        CameraInformation Info { get; }
        bool IsStarted { get; }
        IList<IStreamingController> MediaControllers { get; }
        void Start();
        void Stop();
    }

    /// <summary>
    /// Builds and starts the ONVIF cameras for the media sources.
    /// </summary>
    public interface ICameraLauncher
    {
        bool IsLaunched { get; }
        event EventHandler IsLaunchedChanged;
        IList<ICamera> Launch(string baseCameraName, Stream snapshotStream, bool isRetry = false);
        void DisposeLaunchedCameras();
    }

    /// <summary>
    /// The RTSP server and the streaming controllers that feed it.
    /// </summary>
    public interface ILiveStreamer
    {
        bool IsStarted { get; }
        int RtspPort { get; }
        /// <summary>
        /// True when the server is not running on the planned port.
        /// </summary>
        bool IsRestartRequired(PortBindingPlan rtspPlan);
        void Start(PortBindingPlan rtspPlan);
        void Stop();

        IStreamingControllerType[] SupportedControllers { get; }
        IStreamingControllerType[] AssignableControllerTypes { get; }
        IStreamingControllerType GetDefaultControllerType(IMediaSource mediaSource);
        IStreamingController CreateStreamingController(string cameraName, IStreamingConfiguration streamingConfiguration);
        void ReportConnectionChange(ChangeType changeType, IStreamingController[] liveControllers);

        int GetViewersCount();
        UrlProbeInfo ProbeExternalUrl(string url);
        void RunConnectionTest(IMediaSource mediaSource, Action onFinished, TestVideoRendererType rendererType);
        void RunPreviewTest(IMediaProfile profile, Action onFinished, TestVideoRendererType rendererType);
    }

    public interface ICameraUsersCombiner
    {
        IList<CameraUser> Users { get; }
        void SetUsers(IList<CameraUser> newCameraUsers);
        event EventHandler UsersChanged;
    }

    public interface ICameraEventsProducer
    {
        event EventHandler<CameraEventsProducerEventArgs> NewEvent;
    }

    /// <summary>
    /// Shows a busy indicator on a screen while a capture there is being prepared.
    /// </summary>
    public interface IBusyIndicatorProducer
    {
        void Show(int screenNum);
    }
}
