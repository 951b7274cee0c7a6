using System;

namespace Camera.Common
{
    /// <summary>
    /// An event of a media source (for example motion) that was raised or cleared.
    /// </summary>
    public class CameraEventsProducerEventArgs : EventArgs
    {
        public CameraEventsProducerEventArgs(IMediaSource mediaSource, CameraEventType eventType, bool isRaised)
        {
            MediaSource = mediaSource;
            EventType = eventType;
            IsRaised = isRaised;
        }

        public IMediaSource MediaSource { get; }

        public CameraEventType EventType { get; }

        public bool IsRaised { get; }
    }
}
