using System.Runtime.Serialization;
using log4net;

namespace Camera.Common
{
    /// <summary>
    /// Channel count is a data member, but the source number handed to the base is not, so it
    /// survives serialization only through the base.
    /// </summary>
    [DataContract]
    public abstract class AudioSource : InputSourceBase
    {
        /// <summary>
        /// Name of the entry that stands for no chosen audio source.
        /// </summary>
        public const string SELECTION_NOT_SET = "Not set";

        protected AudioSource(string name, int numOfChannels, int sourceNumber)
            : base(name, sourceNumber)
        {
            NumOfChannels = numOfChannels;
        }

        [DataMember]
        public int NumOfChannels { get; private set; }

        public abstract AudioDeviceType DeviceType { get; }
    }
}
