/*
 * Declares a private status enum and a result struct pairing that status with a list of media
 * sources, nested in the combiner class.
 */
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using log4net;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Camera.UI
{
    internal partial class MediaSourcesCombiner : INotifyPropertyChanged, IMediaSourcesCombiner
    {
        private enum ReadOutcome
        {
            Success = 0,
            NotPresent = 1,
            TransientIo = 2,
            CorruptContent = 3,
            TypeLoadFailed = 4,
        }

        /// <summary>
        /// As a struct, a default ReadResult has Outcome Success (value 0) and a null MediaSources
        /// list.
        /// </summary>
        private struct ReadResult
        {
            public ReadOutcome Outcome;
            public List<IMediaSource> MediaSources;
        }
    }
}
