using System.Linq;
using System.Windows.Forms;

namespace Camera.GstLiveStreamerAndEncoder
{
    /// <summary>
    /// Reads the monitors the desktop has now (the Screen list of Windows Forms, which enumerates
    /// the display monitors) into a LiveScreenSample.
    /// </summary>
    internal static class EnumDisplayDevicesWrapper
    {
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
