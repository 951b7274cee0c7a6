/*
 * Exposes a group of media sources as a single list.
 */
using System.Collections.Generic;

namespace Camera.Common
{
    public interface IMediaSourcesCombiner 
    {
        IList<IMediaSource> MediaSources { get; }
    }
}
