using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Camera.GstLiveStreamerAndEncoder
{
    /// <summary>
    /// Reads the monitors the desktop has now (the Screen list of Windows Forms, which enumerates
    /// the display monitors) into a LiveScreenSample, and each monitor's device interface id.
    /// </summary>
    internal static class EnumDisplayDevicesWrapper
    {
        private const uint GetDeviceInterfaceName = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DisplayDevice
        {
            public int Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplayDevices(string device, uint deviceIndex, ref DisplayDevice displayDevice, uint flags);

        /// <summary>
        /// The interface id (a path holding the monitor's GUID) of the first monitor attached to
        /// each display device; a display without one is left out.
        /// </summary>
        internal static IDictionary<string, string> GetMonitorIds(IEnumerable<string> deviceNames)
        {
            var ids = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var deviceName in deviceNames)
            {
                var monitor = new DisplayDevice { Size = Marshal.SizeOf(typeof(DisplayDevice)) };
                if (EnumDisplayDevices(deviceName, 0, ref monitor, GetDeviceInterfaceName) && !string.IsNullOrWhiteSpace(monitor.DeviceID))
                {
                    ids[deviceName] = monitor.DeviceID;
                }
            }

            return ids;
        }

        internal static LiveScreenSample GetLiveScreenSample()
        {
            var records = Screen.AllScreens
                .Select(screen => new MonitorRecord(true, screen.DeviceName, screen.Primary,
                    screen.Bounds.X, screen.Bounds.Y, screen.Bounds.Width, screen.Bounds.Height))
                .ToList();
            var bounds = LiveScreenSample.FallbackBounds(SystemInformation.MonitorCount > 1,
                SystemInformation.VirtualScreen.X, SystemInformation.VirtualScreen.Y,
                SystemInformation.VirtualScreen.Width, SystemInformation.VirtualScreen.Height,
                SystemInformation.PrimaryMonitorSize.Width, SystemInformation.PrimaryMonitorSize.Height);
            return LiveScreenSample.FromMonitors(records, bounds[0], bounds[1], bounds[2], bounds[3]);
        }
    }
}
