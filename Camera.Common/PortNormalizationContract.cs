/*
 * Input and output of port normalization. The current RTSP and ONVIF port choices, the launch
 * mode, the defaults and a first port go in. The normalized choices come out, with a Migrated
 * flag.
 */
namespace Camera.Common
{
    public struct PortNormalizationInput
    {
        public bool ForcePort80;

        public bool UseDynamicRtspPort;

        public int StaticRtspPort;

        public bool UseDynamicOnvifPort;

        public int StaticOnvifPort;

        public CameraLaunchMode LaunchMode;

        public bool DefaultUseDynamicRtspPort;

        public int DefaultRtspPort;

        public bool DefaultUseDynamicOnvifPort;

        public int FirstPort;
    }

    public struct PortNormalizationResult
    {
        public bool UseDynamicRtspPort;

        public int StaticRtspPort;

        public bool UseDynamicOnvifPort;

        public int StaticOnvifPort;

        public CameraLaunchMode LaunchMode;

        public bool Migrated;
    }
}
