/*
 * Records a started stream's name and whether it runs fully hardware-accelerated; both values are
 * set once in the constructor and exposed through get-only properties.
 */
using Camera.Common;


namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers
{
    class StartedProfileInfo
    {
        #region Constructors

        public StartedProfileInfo(string streamName, bool isFullHwAccelerated)
        {
            StreamName            = streamName;
            IsFullHwAccelerated   = isFullHwAccelerated;
        }

        #endregion
        

        #region Properties

        public string StreamName
        {
            get;
        }
        public bool   IsFullHwAccelerated
        {
            get;
        }

        #endregion
    }
}
