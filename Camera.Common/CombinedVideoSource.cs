using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Camera.Common
{
    /// <summary>
    /// A video made of several sources laid out by CombinedVideoSourceType.
    /// </summary>
    [DataContract]
    [KnownType(typeof(CombinedVideoSource))]
    public class CombinedVideoSource : VideoSource
    {
        private VideoModeEx[] videoModes;

        /// <summary>
        /// The source number is always 0: the combined video is no device.
        /// </summary>
        public CombinedVideoSource(string name, CombinedVideoSourceType combinedVideoSourceType, VideoSource[] groupedVideoSources,
            VideoModeEx videoMode, CombinedVideoSourceDivider divider)
            : base(name, 0, videoMode)
        {
            CombinedVideoSourceType = combinedVideoSourceType;
            GroupedVideoSources = groupedVideoSources;
            Divider = divider;
        }

        [DataMember]
        public CombinedVideoSourceType CombinedVideoSourceType { get; private set; }

        /// <summary>
        /// The tiles in layout order; the array is shared, so a tile can be replaced in place.
        /// </summary>
        [DataMember]
        public VideoSource[] GroupedVideoSources { get; private set; }

        [DataMember]
        public CombinedVideoSourceDivider Divider { get; private set; }

        /// <summary>
        /// The controller type chosen for a tile, by tile name (set while the program runs, not
        /// stored); null when none was chosen.
        /// </summary>
        public IDictionary<string, IStreamingControllerType> TileControllerTypes { get; private set; }

        public void SetTileControllerTypes(IDictionary<string, IStreamingControllerType> tileControllerTypes)
        {
            TileControllerTypes = tileControllerTypes;
        }

        public override bool MultipleConnectionsSupported
        {
            get { return true; }
        }

        public override VideoDeviceType DeviceType
        {
            get { return VideoDeviceType.VideoMixer; }
        }

        public override VideoModeEx[] VideoModes
        {
            get { return videoModes ?? (videoModes = new[] { DefaultVideoMode }); }
        }
    }
}
