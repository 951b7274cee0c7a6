using System.Drawing;

namespace Camera.UI
{
    /// <summary>
    /// Small helpers of the program's windows.
    /// </summary>
    internal static class Utils
    {
        private const double StandardDpi = 96.0;

        /// <summary>
        /// Gets the screen's scale factors (DPI / 96): device pixels divided by them give WPF units.
        /// </summary>
        public static void GetDpi(out double dpiY, out double dpiX)
        {
            using (var graphics = Graphics.FromHwnd(System.IntPtr.Zero))
            {
                dpiY = graphics.DpiY / StandardDpi;
                dpiX = graphics.DpiX / StandardDpi;
            }
        }
    }
}
