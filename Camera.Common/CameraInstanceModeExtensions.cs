using log4net;

namespace Camera.Common
{
    /// <summary>
    /// Centralizes the branching between "setting belongs to this camera instance" and "machine-global".
    /// </summary>
    public static class CameraInstanceModeExtensions
    {
        /// <summary>
        /// Modes that store credentials under ProgramData, rather than &lt;appdir&gt;/AppSettings2.dat.
        /// </summary>
        public static bool RoutesCredentialsToProgramData(this CameraInstanceMode mode)
        {
            // Only PerUser keeps credentials beside the application. Every other mode routes them
            // to ProgramData, including any mode added to the enum later.
            switch (mode)
            {
                case CameraInstanceMode.PerUser:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Managed per-user forbids credential writes.
        /// </summary>
        public static bool VetoesCredentialWrites(this CameraInstanceMode mode)
        {
            // Only ManagedPerUser vetoes credential writes. Any other or future mode allows them.
            switch (mode)
            {
                case CameraInstanceMode.ManagedPerUser:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Logs and returns true if the method should no-op. Must be a no-op, not a throw.
        /// </summary>
        public static bool LogAndRejectIfVetoed(this CameraInstanceMode mode, ILog log, string operationName)
        {
            // When this returns true, callers skip the write and return normally. Modes that are
            // not vetoed return false without logging, so the check is cheap on every write.
            if (mode.VetoesCredentialWrites())
            {
                log.Warn($"{operationName} suppressed: this mode does not support credential writes (ManagedCredentials.dat is the server's authority)");
                return true;
            }

            return false;
        }
    }
}
