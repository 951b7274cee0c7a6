using System.Collections.Generic;
using Camera.Common;

namespace Camera.UI
{
    /// <summary>
    /// The media sources this PC offers by itself (screens, webcams, microphones), which
    /// MediaSourcesCombiner combines with the saved sources. The provider's assembly is also scanned
    /// for the DataContract types of a saved list (MediaSourcesSerialization.GetKnownTypes).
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
