// Stand-in for AutoUpdater.NET: the members Camera.UI's AppAutoUpdater calls. The maker's update
// service is not part of this build, so a check always reports that no update is available and
// there is never an update to download.
using System;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace AutoUpdaterDotNET
{
    /// <summary>
    /// Checks for updates and reports the outcome through CheckForUpdateEvent.
    /// </summary>
    public static class AutoUpdater
    {
        public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

        public static event CheckForUpdateEventHandler CheckForUpdateEvent;

        public static event DownloadProgressChangedEventHandler UpdateProgressChanged;

        /// <summary>
        /// When true, Start reports on the calling thread before it returns.
        /// </summary>
        public static bool Synchronous { get; set; }

        public static string DownloadPath { get; set; }

        public static bool RunUpdateAsAdmin { get; set; }

        /// <summary>
        /// Checks the update feed at appCast: reports the installed version and no update.
        /// </summary>
        public static void Start(string appCast)
        {
            var args = new UpdateInfoEventArgs
            {
                InstalledVersion = (Assembly.GetEntryAssembly() ?? typeof(AutoUpdater).Assembly).GetName().Version,
                IsUpdateAvailable = false,
                Mandatory = new Mandatory()
            };

            if (Synchronous)
                CheckForUpdateEvent?.Invoke(args);
            else
                Task.Run(() => CheckForUpdateEvent?.Invoke(args));
        }

        /// <summary>
        /// Downloads and starts the update's installer. No update is ever available here, so
        /// nothing is downloaded: returns false with the reason in exception.
        /// </summary>
        public static bool DownloadUpdate(UpdateInfoEventArgs args, CancellationToken token, out Exception exception)
        {
            exception = new InvalidOperationException("No update is available.");
            return false;
        }
    }
}
