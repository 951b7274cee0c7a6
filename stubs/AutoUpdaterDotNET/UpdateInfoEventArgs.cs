// Stand-in for AutoUpdater.NET: the outcome of an update check.
using System;

namespace AutoUpdaterDotNET
{
    /// <summary>
    /// What an update check found.
    /// </summary>
    public class UpdateInfoEventArgs : EventArgs
    {
        public bool IsUpdateAvailable { get; set; }

        public Version InstalledVersion { get; set; }

        public Mandatory Mandatory { get; set; }

        /// <summary>
        /// The check's failure, null when it succeeded.
        /// </summary>
        public Exception Error { get; set; }

        /// <summary>
        /// Command-line arguments for the update's installer.
        /// </summary>
        public string InstallerArgs { get; set; }
    }

    /// <summary>
    /// Whether the update must be installed.
    /// </summary>
    public class Mandatory
    {
        public bool Value { get; set; }
    }
}
