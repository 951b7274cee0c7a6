/*
 * Answers two Windows questions through P/Invoke: whether the OS can host several interactive
 * sessions, judged from GetVersionEx and GetProductInfo, and whether the session this process runs
 * in is disconnected, read through WTSQuerySessionInformation. Failures are logged rather than
 * thrown; the session check then answers true and the disconnect check answers false.
 */
using System;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using log4net;

namespace Camera.Common
{
    public static class OsHelper
    {
        /// <summary>
        /// Product type reported for workstation editions; any other product type is treated as a
        /// server OS.
        /// </summary>
        private const byte VER_NT_WORKSTATION = 1;

        /// <summary>
        /// MS SDK.
        /// </summary>
        private const uint PRODUCT_SERVERRDSH = 0xAF;

        /// <summary>
        /// MS SDK.
        /// </summary>
        private const ushort VER_SUITE_TERMINAL = 0x0010;

        /// <summary>
        /// MS SDK.
        /// </summary>
        private const ushort VER_SUITE_SINGLEUSERTS = 0x0100;

        /// <summary>
        /// Info class and state value for WTSQuerySessionInformation; with WTS_CURRENT_SESSION and
        /// a zero server handle, the call queries this process's own session on the local machine.
        /// </summary>
        private const int WTSConnectState = 8;
        private const int WTSDisconnected = 4;
        private const int WTS_CURRENT_SESSION = -1;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool GetVersionEx(ref OsVersionInfoEx osVersionInfo);

        [DllImport("kernel32.dll")]
        private static extern bool GetProductInfo(uint dwOSMajorVersion, uint dwOSMinorVersion, uint dwSpMajorVersion, uint dwSpMinorVersion, out uint pdwReturnedProductType);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        // pMemory: Pointer to memory to free returned by the WTSQuerySessionInformation function
        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        private static readonly ILog Log = LogManager.GetLogger(typeof(OsHelper));

        /// <summary>
        /// Field order, types and the 128-character string mirror the native OSVERSIONINFOEX
        /// layout; reordering or resizing fields would break marshaling of GetVersionEx results.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct OsVersionInfoEx
        {
            public uint dwOSVersionInfoSize;
            public uint dwMajorVersion;
            public uint dwMinorVersion;
            public uint dwBuildNumber;
            public uint dwPlatformId;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;

            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        public static bool IsMultiSessionCapableOs()
        {
            var osVInfo = new OsVersionInfoEx();
            uint pdwReturnedProductType;
            var returnValue = false;
            try
            {
                // GetVersionEx reads dwOSVersionInfoSize to know which structure it was given, so
                // the size must be set before the call.
                osVInfo = new OsVersionInfoEx { dwOSVersionInfoSize = (uint)Marshal.SizeOf(typeof(OsVersionInfoEx)) };
                var osVersionSuccess = GetVersionEx(ref osVInfo);
                if (osVersionSuccess)
                {
                    // Checks run in order and the first match wins: a non-workstation product
                    // type, then the multi-session product from GetProductInfo, then the terminal
                    // suite bits; e.g. a workstation with the terminal bit set and the single-user
                    // bit clear returns true.
                    if (osVInfo.wProductType != VER_NT_WORKSTATION)
                    {
                        // Server OS
                        returnValue = true;
                    }
                    else if (GetProductInfo(osVInfo.dwMajorVersion, osVInfo.dwMinorVersion, osVInfo.wServicePackMajor, osVInfo.wServicePackMinor, out pdwReturnedProductType)
                        && pdwReturnedProductType == PRODUCT_SERVERRDSH)
                    {
                        // multi-session workstation edition
                        returnValue = true;
                    }
                    else if ((osVInfo.wSuiteMask & VER_SUITE_TERMINAL) == 0)
                    {
                        returnValue = false;
                    }
                    else if ((osVInfo.wSuiteMask & VER_SUITE_SINGLEUSERTS) == 0)
                    {
                        // This is a Terminal Service not single user
                        returnValue = true;
                    }
                    else
                    {
                        returnValue = false;
                    }
                }
                else
                {
                    // When the version call fails, the method assumes a multi-session OS, the same
                    // answer as the catch block below.
                    Log.Warn("Couldn't get product ServicePack info");
                    returnValue = true;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Couldn't get OS info", ex);
                returnValue = true;
            }

            return returnValue;
        }

        /// <summary>
        /// Checks the session the process is running in.
        /// </summary>
        public static bool IsCurrentSessionDisconnected()
        {
            var returnValue = false;
            var pBuffer = IntPtr.Zero;
            try
            {
                if (!WTSQuerySessionInformation(IntPtr.Zero, WTS_CURRENT_SESSION, WTSConnectState, out pBuffer, out int bytesReturned))
                {
                    Log.Warn($"Unable to get WTS_CONNECTSTATE_CLASS, GetLastError:{Marshal.GetLastWin32Error()}");
                    return false;
                }

                // Needs at least four bytes before reading the state as a 32-bit integer; a null
                // or short buffer counts as not disconnected.
                if (pBuffer == IntPtr.Zero || bytesReturned < 4)
                {
                    return false;
                }

                int state = Marshal.ReadInt32(pBuffer);
                returnValue = state == WTSDisconnected;
            }
            catch (Exception ex)
            {
                Log.Warn("Couldn't get WtsConnectState", ex);
                return false;
            }
            finally
            {
                // Runs on every exit, including the early returns above, so any buffer the call
                // allocated is released with WTSFreeMemory.
                if (pBuffer != IntPtr.Zero)
                    WTSFreeMemory(pBuffer);
            }

            return returnValue;
        }
    }
}
