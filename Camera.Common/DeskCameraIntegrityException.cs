/*
 * Exception type carrying an optional message and inner exception, built through three
 * constructors.
 */
using System;

namespace Camera.Common
{
    public class DeskCameraIntegrityException : Exception
    {
        /// <summary>
        /// Without arguments, the message comes from SF.StringFormatter.cy(893).
        /// </summary>
        public DeskCameraIntegrityException() : base(
             SF.StringFormatter.cy(893)
             )
        {
        }

        public DeskCameraIntegrityException(string message) : base(message)
        {
        }

        public DeskCameraIntegrityException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
