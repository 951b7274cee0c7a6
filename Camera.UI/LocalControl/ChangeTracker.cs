using System.Threading;

namespace Camera.UI.LocalControl
{
    /// <summary>
    /// The configuration version the local control API reports (GET /status): every change of the
    /// media sources or of what the camera serves bumps it, so a client sees that something changed.
    /// </summary>
    internal static class ChangeTracker
    {
        private static long current;

        public static long Current
        {
            get { return Interlocked.Read(ref current); }
        }

        public static void Bump()
        {
            Interlocked.Increment(ref current);
        }
    }
}
