namespace Camera.OnvifProtocol.Communication.Events
{
    /// <summary>
    /// How a subscription hands out its events.
    /// </summary>
    internal enum SubscriptionManagerType
    {
        /// <summary>
        /// Pushed to the client's consumer with Notify (WS-BaseNotification Subscribe).
        /// </summary>
        BaseNotification,

        /// <summary>
        /// Kept until the client fetches them with PullMessages.
        /// </summary>
        PullPoint,
    }
}
