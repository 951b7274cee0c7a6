/*
 * Declares the managed side of the GstRtspServer native library: plain data classes describing
 * Media Foundation camera devices, their video modes and combined detection results, plus P/Invoke
 * entry points that all use the Cdecl calling convention. Stream, server, device and URL-probe
 * calls each have a wrapper ending in Safe that runs the native function inside a thread-pool task
 * and blocks the caller until it returns, handing back its result. Logging, debug output, user
 * credentials, server start and client listing are exposed directly, with no wrapper.
 */
using Camera.Common;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Camera.GstLiveStreamerAndEncoder
{
    // MF Device managed types
    public class MfVideoModeManaged
    {
        /// <summary>
        /// Plain settable properties with no validation, so zero, negative or empty values pass
        /// through unchanged to whatever consumes them.
        /// </summary>
        public int Pin { get; set; }
        public int Index { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int FrameRate { get; set; }
        public Guid MediaType { get; set; }
    }

    /// <summary>
    /// Modes has no initializer, so it is null until assigned, unlike Devices in
    /// ServerInitializationResultManaged.
    /// </summary>
    public class MfCameraDeviceManaged
    {
        public string Name { get; set; }
        public string DevicePath { get; set; }
        public Guid DefaultMediaType { get; set; }
        public MfVideoModeManaged[] Modes { get; set; }
    }

    // Server initialization result (combines multiple detection results)
    public class ServerInitializationResultManaged
    {
        public bool IsMftAvailable { get; set; }
        public bool HasH264 { get; set; }
        public bool HasH265 { get; set; }
        public bool HasWin10CaptureApi { get; set; }
        /// <summary>
        /// Starts as an empty list, so consumers can enumerate it without a null check even when no
        /// devices are added.
        /// </summary>
        public List<MfCameraDeviceManaged> Devices { get; set; } = new List<MfCameraDeviceManaged>();
    }
    
    static class GstRtspServerWrapper
    {
        public delegate void TestDelegate(string text);

        /// <summary>
        /// Native code invokes this callback with the Cdecl convention; the delegate instance
        /// passed to SetLogCallback must stay referenced from managed code while native code may
        /// still call it, or the garbage collector can reclaim it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void LogDelegate(byte level, string text);
        
        [DllImport("GstRtspServer", EntryPoint = "AddAppsrcStream", CallingConvention = CallingConvention.Cdecl)]
        static extern int AddAppsrcStream(
            string streamName,
            StreamSetupParams inputParams);
        
        [DllImport("GstRtspServer", EntryPoint = "AddStream", CallingConvention = CallingConvention.Cdecl)]
        static extern void AddStream(
            string streamName,
            string pipeline);     
        
        [DllImport("GstRtspServer", EntryPoint = "RemoveStream", CallingConvention = CallingConvention.Cdecl)]
        static extern void RemoveStream(
            string streamName);

        /// <summary>
        /// When callers omit key, its default value is supplied; action and bandwidthLow are
        /// marshalled to native code as function pointers.
        /// </summary>
        [DllImport("GstRtspServer", EntryPoint = "StartServer", CallingConvention = CallingConvention.Cdecl)]
        public static extern void StartServer(int rtspPort, Action action, Action bandwidthLow, int key = 0x02BAD23A);
        
        /// <summary>
        /// Both results come back through out parameters; the pointer refers to native memory that
        /// must be read together with the returned length.
        /// </summary>
        [DllImport("GstRtspServer", EntryPoint = "GetConnectedClients", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetConnectedClients(out IntPtr connectedClients, out int length);
        
        [DllImport("GstRtspServer", EntryPoint = "StopServer", CallingConvention = CallingConvention.Cdecl)]
        static extern void StopServer();

        /// <summary>
        /// Install a native callback for GStreamer logging.
        /// </summary>
        [DllImport("GstRtspServer", EntryPoint = "SetLogCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetLogCallback(LogDelegate logCallback);

        [DllImport("GstRtspServer", EntryPoint = "InitializeServer", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr InitializeServer(bool tryInitializeMf);

        [DllImport("GstRtspServer", EntryPoint = "RefreshDisplays", CallingConvention = CallingConvention.Cdecl)]
        static extern int RefreshDisplays();

        [DllImport("GstRtspServer", EntryPoint = "RefreshCameras", CallingConvention = CallingConvention.Cdecl)]
        static extern int RefreshCameras();

        [DllImport("GstRtspServer", EntryPoint = "ProbeUrl", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr ProbeUrl(string url);

        /// <summary>
        /// The count is passed separately from the array, so it must not exceed credentials.Length.
        /// </summary>
        [DllImport("GstRtspServer", EntryPoint = "SetRtspUsers", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetRtspUsers(RtspUserCredentials[] credentials, int numOfUsers);

        /// <summary>
        /// Enable or disable GStreamer debug logging.
        /// </summary>
        [DllImport("GstRtspServer", EntryPoint = "EnableGstDebugLog", CallingConvention = CallingConvention.Cdecl)]
        public static extern void EnableGstDebugLog(bool enable);

        /// <summary>
        /// Runs the native call on a thread-pool thread and blocks the caller until it finishes;
        /// GetAwaiter().GetResult() rethrows any exception from the task directly rather than
        /// wrapping it in an AggregateException.
        /// </summary>
        public static int AddAppsrcStreamSafe(string streamName, StreamSetupParams inputParams)
        {
            return Task.Run(() =>
            {
                return AddAppsrcStream(streamName, inputParams);
            }).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Same pattern as AddAppsrcStreamSafe, with no return value; the caller blocks until the
        /// native call finishes.
        /// </summary>
        public static void AddStreamSafe(string streamName, string pipeline)
        {
            Task.Run(() =>
            {
                AddStream(streamName, pipeline);
            }).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Blocks until the native removal returns.
        /// </summary>
        public static void RemoveStreamSafe(string streamName)
        {
            Task.Run(() =>
            {
                RemoveStream(streamName);
            }).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Blocks until the native StopServer call returns.
        /// </summary>
        public static void StopServerSafe()
        {
            Task.Run(() =>
            {
                StopServer();
            }).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns the native pointer unchanged; reading what it points to is left to the caller.
        /// </summary>
        public static IntPtr InitializeServerSafe(bool tryInitializeMf)
        {
            return Task.Run(() =>
            {
                return InitializeServer(tryInitializeMf);
            }).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public static int RefreshDisplaysSafe()
        {
            return Task.Run(() =>
            {
                return RefreshDisplays();
            }).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public static int RefreshCamerasSafe()
        {
            return Task.Run(() =>
            {
                return RefreshCameras();
            }).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The url is marshalled as an ANSI string, as set by CharSet on the ProbeUrl import, and
        /// the returned pointer is passed back as is.
        /// </summary>
        public static IntPtr ProbeUrlSafe(string url)
        {
            return Task.Run(() =>
            {
                return ProbeUrl(url);

            }).ConfigureAwait(false).GetAwaiter().GetResult();
        }
    }
}
