using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Camera.Common;

namespace Camera.UI
{
    /// <summary>
    /// Lists the top-level application windows an app-window source can capture and measures them.
    /// </summary>
    internal static class WindowEnumerationHelper
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const uint GW_OWNER = 4;

        private static readonly string[] BrowserProcesses =
        {
            "chrome", "msedge", "firefox", "opera", "brave", "vivaldi", "iexplore", "browser", "chromium"
        };

        /// <summary>
        /// Visible, titled top-level windows of other programs, in the order the system lists them;
        /// disabled windows only when asked for.
        /// </summary>
        public static IList<AppWindowInfo> GetValidWindows(bool includeDisabled)
        {
            var result = new List<AppWindowInfo>();
            int ownProcessId = Process.GetCurrentProcess().Id;
            EnumWindows((hWnd, lParam) =>
            {
                if (!IsWindowVisible(hWnd) || GetWindowTextLength(hWnd) == 0)
                    return true;
                if ((GetWindowLong(hWnd, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0)
                    return true;
                bool isDisabled = !IsWindowEnabled(hWnd);
                if (isDisabled && !includeDisabled)
                    return true;
                GetWindowThreadProcessId(hWnd, out uint processId);
                if (processId == ownProcessId)
                    return true;
                IntPtr owner = GetWindow(hWnd, GW_OWNER);
                result.Add(new AppWindowInfo(hWnd, GetText(hWnd), GetProcessName(processId), GetClass(hWnd),
                    isDisabled, owner != IntPtr.Zero && IsWindowVisible(owner)));
                return true;
            }, IntPtr.Zero);
            return result;
        }

        /// <summary>
        /// Restores the window if minimized and brings it to the front; false when it is gone.
        /// </summary>
        public static bool ActivateWindow(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero || !IsWindow(hWnd))
                return false;
            WindowHelper.BringToFront(hWnd);
            return IsWindowVisible(hWnd);
        }

        /// <summary>
        /// The client area size; false when it cannot be read or is empty.
        /// </summary>
        public static bool GetWindowSizes(IntPtr hWnd, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (!GetClientRect(hWnd, out NativeMethods.RECT rect))
                return false;
            width = rect.Right - rect.Left;
            height = rect.Bottom - rect.Top;
            return width > 0 && height > 0;
        }

        /// <summary>
        /// Whether the process is a web browser, whose window titles follow the open page.
        /// </summary>
        public static bool IsBrowserLike(string process)
        {
            return !string.IsNullOrWhiteSpace(process) &&
                   BrowserProcesses.Any(item => string.Equals(item, process.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private static string GetText(IntPtr hWnd)
        {
            var text = new StringBuilder(GetWindowTextLength(hWnd) + 1);
            GetWindowText(hWnd, text, text.Capacity);
            return text.ToString();
        }

        private static string GetClass(IntPtr hWnd)
        {
            var text = new StringBuilder(256);
            GetClassName(hWnd, text, text.Capacity);
            return text.ToString();
        }

        private static string GetProcessName(uint processId)
        {
            try
            {
                using (var process = Process.GetProcessById((int)processId))
                    return process.ProcessName;
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
            catch (InvalidOperationException)
            {
                return string.Empty;
            }
        }

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindowEnabled(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetClientRect(IntPtr hWnd, out NativeMethods.RECT lpRect);
    }
}
