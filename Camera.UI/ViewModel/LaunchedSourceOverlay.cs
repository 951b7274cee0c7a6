using Camera.Common;
using Camera.UI.LocalControl;

namespace Camera.UI.ViewModel
{
    /// <summary>
    /// A media source a launched camera serves, as BuildMediaSourcesSnapshot matches it to the
    /// configured rows: the source, its key, the camera's connection and the live configuration.
    /// A row that took it marks it claimed.
    /// </summary>
    internal sealed class LaunchedSourceOverlay
    {
        public IMediaSource Source;
        public string Key;
        public SourceConnection Conn;
        public IStreamingConfiguration LiveConfig;
        public bool Claimed;
    }
}
