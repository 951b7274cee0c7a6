namespace Camera.UI
{
    /// <summary>
    /// State of the running program shared by its view models (one instance in the container).
    /// </summary>
    internal class AppState
    {
        /// <summary>
        /// Set once the user asked to close the program; it is not cleared.
        /// </summary>
        public bool IsCloseRequested { get; set; }
    }
}
