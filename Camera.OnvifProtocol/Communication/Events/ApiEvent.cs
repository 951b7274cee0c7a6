using Camera.Common;

namespace Camera.OnvifProtocol.Communication.Events
{
    /// <summary>
    /// A camera event raised through the local API for the video source with the given token.
    /// </summary>
    internal class ApiEvent
    {
        public ApiEvent(string token, CameraEventType eventType, bool state)
        {
            Token = token;
            EventType = eventType;
            State = state;
        }

        public string Token { get; }

        public CameraEventType EventType { get; }

        /// <summary>
        /// True when the event is raised, false when it is cleared.
        /// </summary>
        public bool State { get; }
    }
}
