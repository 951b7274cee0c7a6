/*
 * Only forwards its arguments, including the busy-indicator producer and the candidate controller
 * types, to AutoScreenController. It adds no behaviour of its own apart from carrying the
 * license-provider attribute, which is the same one used on the other controllers in this
 * namespace.
 */
using System.ComponentModel;

using log4net;

using Camera.Common;


namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.MediaFoundation
{   
    [LicenseProvider(typeof(AppLicenseProvider))]
    class MfScreenFallbackStreamingController : AutoScreenController
    {
        #region Constructors

        public MfScreenFallbackStreamingController(
            string                     cameraName,
            IStreamingConfiguration    streamingConfiguration,
            IRtspInformationProvider   rtspInformationProvider,
            ICameraLaunchingSettings   cameraLaunchingSettings,
            IBusyIndicatorProducer     busyIndicatorProducer,
            IStreamingControllerType[] supportedControllerTypes)
            : base(
                cameraName,
                streamingConfiguration,
                rtspInformationProvider,
                cameraLaunchingSettings,
                busyIndicatorProducer,
                supportedControllerTypes)
        {
        }

        #endregion
    }
}
