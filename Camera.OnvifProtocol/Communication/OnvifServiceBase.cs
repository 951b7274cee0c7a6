using System;
using log4net;

namespace Camera.OnvifProtocol.Communication
{
    /// <summary>
    /// Base of the ONVIF services: a shared log and the logging of every fault a service throws.
    /// </summary>
    internal abstract class OnvifServiceBase
    {
        protected static readonly ILog Log = LogManager.GetLogger(typeof(OnvifServiceBase));

        /// <summary>
        /// Logs the exception with the message and hands it back, so the caller writes
        /// <c>throw LogBeforeThrow(new ..., "...")</c>.
        /// </summary>
        protected Exception LogBeforeThrow(Exception exception, string message)
        {
            Log.Warn(string.Format("{0}: {1}", GetType().Name, message), exception);
            return exception;
        }
    }
}
