namespace Camera.OnvifProtocol.Communication
{
    /// <summary>
    /// The fault for a request whose WS-Security user is missing or wrong.
    /// </summary>
    internal class NotAuthorizedException : OnvifFaultException
    {
        public NotAuthorizedException() : base(FaultCode.Reason_Sender, "NotAuthorized")
        {
        }
    }
}
