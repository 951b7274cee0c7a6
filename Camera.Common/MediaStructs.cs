/*
 * Declares enums for choosing the test video renderer, the video timestamp strategy, the video
 * device type and the window title match.
 */
namespace Camera.Common
{
    public enum TestVideoRendererType
    {
        Auto   = 0,
        D3D11  = 1,
        D3D    = 2,
        OpenGl = 3,
    }

    public enum VideoTimestampStrategy
    {
        StampWhenArrive = 0,
        ExtractFromSource = 1,
    }

    public enum VideoDeviceType
    {
        Screen = 0,
        Webcam,
        Rtsp,
        Http,
        VNCServer,
        ScreenArea,
        Rtmp,
        Hls,
        Udp,
        File,
        NoVideo,
        VideoMixer,
        AppWindow,
        Image,

		/// <summary>
		/// Other is pinned at 100, apart from the sequential values 0 to 13 above it.
		/// </summary>
		Other = 100,
    }

    public enum WindowTitleMatchMode
    {
        Automatic = 0,
        TitleStartsWith,
        TitleContains,
        ProgramName,
    }
}
