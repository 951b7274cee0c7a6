using System;
using System.Runtime.Serialization;

namespace Camera.Common
{
    /// <summary>
    /// A video mode: resolution, frame rate and, when known, the encoding the source delivers.
    /// </summary>
    [DataContract]
    [KnownType(typeof(VideoModeWebcam))]
    public class VideoModeEx
    {
        public VideoModeEx(VideoResolution resolution, int fps, EncodingType? encodingType)
        {
            Resolution = resolution;
            Fps = fps;
            EncodingType = encodingType;
        }

        /// <summary>
        /// Uses the known resolution of this size when there is one; no encoding type.
        /// </summary>
        public VideoModeEx(int width, int height, int fps)
            : this(MediaExtensions.GetResolution(width, height), fps, null)
        {
        }

        [DataMember]
        public VideoResolution Resolution { get; private set; }

        [DataMember]
        public int Fps { get; private set; }

        /// <summary>
        /// Null when the source delivers raw (not encoded) frames or the encoding is unknown.
        /// </summary>
        [DataMember]
        public EncodingType? EncodingType { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} {1}fps{2}", Resolution, Fps, EncodingType.HasValue ? " " + EncodingType.Value : string.Empty);
        }
    }

    /// <summary>
    /// A webcam's video mode, with the pin, media type and enumeration tag it was found under.
    /// </summary>
    [DataContract]
    public sealed class VideoModeWebcam : VideoModeEx
    {
        public VideoModeWebcam(VideoResolution resolution, int fps, int pin, int index, Guid mediaType, string tag)
            : base(resolution, fps, mediaType.ToEncodingType())
        {
            Pin = pin;
            Index = index;
            MediaType = mediaType;
            Tag = tag;
        }

        [DataMember]
        public int Pin { get; private set; }

        [DataMember]
        public int Index { get; private set; }

        [DataMember]
        public Guid MediaType { get; private set; }

        /// <summary>
        /// Which enumeration found the mode, for example "DirectShow".
        /// </summary>
        [DataMember]
        public string Tag { get; private set; }
    }
}
