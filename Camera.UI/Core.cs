namespace Camera.UI
{
    /// <summary>
    /// Formats shared by the program's screens.
    /// </summary>
    internal static class Core
    {
        /// <summary>
        /// Local date and time as put into file names (no characters a file name forbids).
        /// </summary>
        public const string StdDateTimeFormat = "yyyy-MM-dd_HH-mm-ss";
    }
}
