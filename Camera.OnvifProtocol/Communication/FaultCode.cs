namespace Camera.OnvifProtocol.Communication
{
    /// <summary>
    /// The top-level SOAP code of an ONVIF fault; OnvifFaultException puts the reason code under it
    /// as a subcode.
    /// </summary>
    internal sealed class FaultCode
    {
        /// <summary>
        /// env:Sender: the request itself was wrong.
        /// </summary>
        public static readonly FaultCode Reason_Sender = new FaultCode();

        private FaultCode()
        {
        }

        /// <summary>
        /// Builds the SOAP code with the given subcode under it.
        /// </summary>
        internal System.ServiceModel.FaultCode Create(System.ServiceModel.FaultCode subcode)
        {
            return System.ServiceModel.FaultCode.CreateSenderFaultCode(subcode);
        }
    }
}
