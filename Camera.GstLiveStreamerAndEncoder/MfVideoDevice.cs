/*
 * Holds a device name, path and default media type GUID in a fixed layout for native interop.
 */
using System;
using System.Runtime.InteropServices;

namespace Camera.GstLiveStreamerAndEncoder
{
    internal struct MfVideoDevice
    {
        
        /// <summary>
        /// Marshalled as an inline 150-character buffer, so longer names are cut short.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 150)]
        public string Name;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 250)]
        public string DevicePath;

        public System.Guid DefaultMediaType;
    }

}
