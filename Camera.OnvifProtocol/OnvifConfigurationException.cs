/*
 * Internal exception type whose three constructors pass an optional message and optional inner
 * exception straight to the base Exception.
 */
using System;

namespace Camera.OnvifProtocol
{
    internal class OnvifConfigurationException : Exception
    {
        public OnvifConfigurationException()
        {
        }
        public OnvifConfigurationException(string message)
            : base(message)
        {
        }
        /// <summary>
        /// Keeps the triggering exception as InnerException so its details stay visible.
        /// </summary>
        public OnvifConfigurationException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
