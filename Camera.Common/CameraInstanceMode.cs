namespace Camera.Common
{
    public enum CameraInstanceMode
    {
        /// <summary>
        /// PerUser is 0, the default: each user runs a camera of his own, with credentials beside
        /// the application (AppSettings2.dat).
        /// </summary>
        PerUser = 0,
        /// <summary>
        /// One camera instance shared by every user of the machine.
        /// </summary>
        OneBox,
        /// <summary>
        /// Per-user instance whose settings and credentials are managed by a server.
        /// </summary>
        ManagedPerUser,
    }
}
