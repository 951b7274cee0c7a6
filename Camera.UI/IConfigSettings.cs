namespace Camera.UI
{
    /// <summary>
    /// Settings of the installation, read from the program's configuration file.
    /// </summary>
    public interface IConfigSettings
    {
        bool UseInvariantCulture { get; }

        bool UseSoftwareRenderingForUI { get; }

        /// <summary>
        /// The name of the largest video resolution offered (a name of Constants.AllVideoResolutions).
        /// </summary>
        string VideoResolutionLimit { get; }

        /// <summary>
        /// The first ONVIF port tried for dynamic ONVIF ports.
        /// </summary>
        int FirstPort { get; }

        /// <summary>
        /// The name of the Windows service that, once installed, lets the browser API start.
        /// </summary>
        string RemoteServiceName { get; }
    }
}
