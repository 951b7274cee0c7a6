/*
 * Combined video source of type PicInPic that also serializes a PicPosition and a PicRatio.
 */
using System.Runtime.Serialization;

namespace Camera.Common
{
    [DataContract]
    [KnownType(typeof(PicInPicCombinedVideoSource))]
    public class PicInPicCombinedVideoSource : CombinedVideoSource
    {
        /// <summary>
        /// The combined type is fixed to PicInPic and the divider to Transparent; picRatio is
        /// stored without any range check.
        /// </summary>
        public PicInPicCombinedVideoSource(string name, VideoSource[] groupedVideoSources, VideoModeEx videoMode, CombinedVideoSourcePicPosition picPosition, double picRatio) : 
            base(name, CombinedVideoSourceType.PicInPic, groupedVideoSources, videoMode, CombinedVideoSourceDivider.Transparent)
        {
            PicPosition = picPosition;
            PicRatio = picRatio;
        }

        [DataMember]
        public CombinedVideoSourcePicPosition PicPosition { get; private set; }

        [DataMember]
        public double PicRatio { get; private set; }
    }
}
