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
        IList<VideoSource> VideoSources { get; }
        IList<AudioSource> AudioSources { get; }
    }
}
