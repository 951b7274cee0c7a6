namespace Camera.UI.Testing
{
    /// <summary>
    /// The command line of the stability test client that <see cref="StabilityTester"/> starts:
    /// the RTSP address, user, password, the result code the client is to report and its
    /// auto-close delay in seconds (-1: stays open).
    /// </summary>
    internal static class Protocol
    {
        internal static class Codes
        {
            public const string Ok = "ok";
            public const string StreamLocked = "stream-locked";
        }

        internal static class Consts
        {
            public const string ArgSignature = "\"{0}\" \"{1}\" \"{2}\" {3} {4}";
        }
    }
}
