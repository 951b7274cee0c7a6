using System;
using System.Runtime.Serialization;

namespace Camera.Common
{
    /// <summary>
    /// Represents a port reservation error.
    /// </summary>
    /// <seealso cref="System.Exception" />
    [Serializable]
    public class PortReservationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PortReservationException"/> class.
        /// </summary>
        public PortReservationException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PortReservationException"/> class.
        /// </summary>
        /// <param name="message">A message that describes the error.</param>
        public PortReservationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PortReservationException"/> class.
        /// </summary>
        /// <param name="message">A message that describes the error.</param>
        /// <param name="innerException">The inner exception.</param>
        public PortReservationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PortReservationException"/> class.
        /// </summary>
        /// <param name="info">The SerializationInfo that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The contextual information about the source or destination.</param>
        protected PortReservationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Gets or sets the conflict kind.
        /// </summary>
        public PortConflictKind Kind { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is an RTSP reservation error; <c>False</c> otherwise.
        /// </summary>
        public bool IsRtsp { get; set; }

        /// <summary>
        /// Gets or sets the port that has already been reserved.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Gets or sets the first port in the range of ports that already has been reserved.
        /// </summary>
        public int RangeFirst { get; set; }

        /// <summary>
        /// Gets or sets the last port in the range of ports that already has been reserved.
        /// </summary>
        public int RangeLast { get; set; }
    }
}
