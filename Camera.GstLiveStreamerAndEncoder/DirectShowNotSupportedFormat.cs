/*
 * Carries the format-type and media-type GUID pair that identifies one DirectShow media format the
 * code does not support.
 */
using System;

namespace Camera.GstLiveStreamerAndEncoder
{
    internal class DirectShowNotSupportedFormat
    {
        public DirectShowNotSupportedFormat(Guid formatType, Guid mediaType)
        {
            FormatType = formatType;
            MediaType = mediaType;
        }

        public Guid FormatType { get; }

        public Guid MediaType { get; }
    }
}
