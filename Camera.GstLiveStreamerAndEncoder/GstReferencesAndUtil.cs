/*
 * Declares the blittable-style structs passed to and from native streaming code, plus a few
 * internal contracts for choosing a streaming controller, reporting RTSP state, listing video
 * sources and numbering displays. The structs match native layouts through field order and
 * marshalling attributes, so adding, removing or reordering fields changes the layout the native
 * side reads. Native arrays come back as a raw pointer plus a count, and the caller must walk them
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder
{
    public struct MediaProbeInfo
    {
        /// <summary>
        /// The presence flags are four-byte ints rather than bools, so any non-zero value counts as
        /// true on the managed side.
        /// </summary>
        public int HasVideo;
        public int HasAudio;
        /// <summary>
        /// Marshalled as an inline buffer of 128 characters including the terminator, so longer
        /// native text arrives truncated.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)]
        public string VideoEncoder;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)]
        public string AudioEncoder;
        public int Width;
        public int Height;
        /// <summary>
        /// The frame rate is a fraction, FramerateN over FramerateD, so for example 30000 over 1001
        /// gives about 29.97 frames per second.
        /// </summary>
        public int FramerateN;
        public int FramerateD;
        public int AudioSampleRate;
        public int AudioChannels;
        public int Result;
    }

    public struct MfCameraDevice
    {
        /// <summary>
        /// Name and DevicePath are fixed inline buffers of 300 and 500 characters, which fixes the
        /// struct size the native side fills.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 300)]
        public string Name;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 500)]
        public string DevicePath;
        public Guid DefaultMediaType;
        /// <summary>
        /// Modes is an unmanaged pointer that is only meaningful together with ModeCount; nothing
        /// here copies its elements or frees its memory.
        /// </summary>
        public IntPtr Modes;
        public int ModeCount;
    }

    public struct MfVideoMode
    {
        public UInt32 Pin;
        public UInt32 Index;
        public UInt32 Width;
        public UInt32 Height;
        public UInt32 FrameRate;
        public Guid MediaType;
    }

    public struct ServerInitializationResult
    {
        public int hasHW;
        public int hasH264;
        public int hasH265;
        public int hasWin10CaptureApi;
        /// <summary>
        /// Devices and DeviceCount follow the same pointer-plus-count pattern as Modes in
        /// MfCameraDevice.
        /// </summary>
        public IntPtr Devices;
        public int DeviceCount;
    }

    internal struct ConnectedCient
    {
        /// <summary>
        /// A 20-character inline buffer, so any longer address text is cut off.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 20)]
        public string IpAddress;
        public Int32 Port;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 200)]
        public string RtpInfoString;
    }

    internal struct RtspUserCredentials
    {
        public string UserName;
        public string Password;
    }

    /// <summary>
    /// Sequential ANSI layout; each U1 bool becomes a single byte instead of the default four-byte
    /// BOOL, and the native struct has to use the same widths.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    internal struct StreamSetupParams
    {
        public VideoDeviceType DeviceType;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsTrial;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsResize;
        public int ResizeWidth;
        public int ResizeHeight;
        public int EncodingInterval;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsCrop;
        public int CropWidth;
        public int CropHeight;
        public int CropX;
        public int CropY;
        public int Framerate;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsRotation;
        public int RotationAngle;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsFlip;
        public int GOPSize;
        public int BitrateKb;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsMouse;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsTimestamp;
        public int Encoder;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool AllowMfSoftwareEncoder;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsOverlayText;
        /// <summary>
        /// Because this string has no MarshalAs, it crosses the boundary as a pointer to an ANSI
        /// string, not as an inline buffer.
        /// </summary>
        public string OverlayText;
        /// <summary>
        /// Packed as alpha, red, green, blue from the high byte down, so 0xFFFF0000 is opaque red.
        /// </summary>
        public uint OverlayColorCodeArgb;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsAudio;
        public string AudioPipeline;
        
        // Only for MultiMonitorScreen type
        public int MonitorNum;
        
        // Only for WebCam type
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsWebcamUseEncoder;
        public Guid WebCamMediaType;
        public string WebcamDevicePath;
        public int WebcamPin;
        public int WebcamPinIndex;
        
        // Only for WindowHwnd type
        public IntPtr HwndWindow;
        public int HwndWindowWidth;
        public int HwndWindowHeight;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool UseUwpForScreenDevice;

        public int RtpAggregateMode;
        public VideoTimestampStrategy VideoTimestampStrategy;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool DisableUwpBorders;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool UseOpenh264;        
    }



    internal interface IStreamingControllerSelector
    {
        /// <summary>
        /// Picks one entry from compatibleControllers as the default for the given media source.
        /// </summary>
        IStreamingControllerType GetDefaultControllerType(
            IMediaSource mediaSource,
            IList<IStreamingControllerType> compatibleControllers);
    }

    internal interface IRtspInformationProvider
    {
        string IpAddress { get; }
        int RtspPort { get; }
        bool IsDynamicRtspPortUsed { get; }

        RtpAggregationMode AggregationMode { get; }

        ConnectedCient[] IncomingLiveConnections { get; }

        LiveConnectionsSample IncomingLiveConnectionsSample { get; }

        event EventHandler<IncomingLiveConnectionsChangedEventArgs> IncomingLiveConnectionsChanged;
    }

    /// <summary>
    /// Explicit values keep the numbering stable wherever these states are stored or compared as
    /// integers.
    /// </summary>
    internal enum LiveConnectionsSampleStatus
    {
        NotSampledYet = 0,
        Ok = 1,
        Failed = 2,
    }

    internal enum SettleOutcome
    {
        Settled = 0,

        NotSettled = 1,

        Stopped = 2,
    }

    internal interface ILoadAwareMediaSourcesProvider
    {
        VideoSource[] GetVideoSourcesForLoad(bool isRdpSession);
    }

    internal interface IDisplayNumberingAlgorithm
    {
        string Id { get; }
        /// <summary>
        /// Maps all raw path rows and the currently live screens to a display slot map; Id tells
        /// the implementations apart.
        /// </summary>
        DisplaySlotMap Project(
            System.Collections.Generic.IList<RawPathRow> allRows,
            System.Collections.Generic.IList<LiveScreenRow> liveScreens);
    }
}
