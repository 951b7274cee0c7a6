/*
 * Exception type for streaming configuration errors; internal constructors let only this assembly
 * raise it, while callers elsewhere can still catch it.
 */
using System;

namespace Camera.GstLiveStreamerAndEncoder.MediaConfiguration
{
    /// <summary>
    /// Streaming configuration exceptions.
    /// </summary>
    public class StreamingConfigurationException : Exception
    {
        internal StreamingConfigurationException()
        {

        }

        internal StreamingConfigurationException(string message) : base(message)
        {

        }

        /// <summary>
        /// Wraps the causing exception as InnerException.
        /// </summary>
        internal StreamingConfigurationException(string message, Exception inner) : base(message, inner)
        {

        }
    }
}
