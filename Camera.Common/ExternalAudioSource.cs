using System.Runtime.Serialization;

namespace Camera.Common
{
    /// <summary>
    /// The audio of an external (URL) video source, taken from the same stream.
    /// </summary>
    [DataContract]
    [KnownType(typeof(ExternalAudioSource))]
    public sealed class ExternalAudioSource : AudioSource
    {
        /// <summary>
        /// One channel and source number 0: the stream, not a device, decides.
        /// </summary>
        public ExternalAudioSource(string name)
            : base(name, 1, 0)
        {
        }

        public override AudioDeviceType DeviceType => AudioDeviceType.External;
    }
}
