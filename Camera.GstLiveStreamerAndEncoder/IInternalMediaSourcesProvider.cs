using System.Collections.Generic;
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder
{
    /// <summary>
    /// The capture sources this PC offers by itself (screens, webcams, microphones), which the
    /// program's media sources list combines with the saved ones.
    /// </summary>
    public interface IInternalMediaSourcesProvider
    {
        /// <summary>
        /// The video sources to load the list with; a remote desktop session may see others.
        /// </summary>
        VideoSource[] GetVideoSourcesForLoad(bool isRdpSession);

        IList<AudioSource> AudioSources { get; }
    }
}
