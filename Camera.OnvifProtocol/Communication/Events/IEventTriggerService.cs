namespace Camera.OnvifProtocol.Communication.Events
{
    /// <summary>
    /// Raises a camera event from outside the ONVIF protocol (the local API).
    /// </summary>
    internal interface IEventTriggerService
    {
        void TriggerEvent(ApiEvent apiEvent);
    }
}
