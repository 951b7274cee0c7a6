/*
 * Builds a picture-in-picture mixer source that combines two distinct video inputs into one
 * picture with an inset at Position, sized by PicSize percent. The output resolution follows
 * Media1 but is capped against the largest known resolution. The output frame rate is kept at the
 * slower input's rate by RefreshMaxFps. BuildMediaSource packs the settings into a
 * PicInPicCombinedVideoSource. FillWithMediaSource accepts only that source type and restores size
 * and position from it.
 */
using System;
using System.Linq;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Theming.Common;

namespace Camera.UI.CustomInputSource
{
    internal sealed class PicInPicMixerSourceBuilder : MixerSourceBuilderBase
    {
        public override string InputSourceNamePrefix => "PicInPic";

        /// <summary>
        /// Both inputs must be set and must differ, so picking the same source twice keeps the
        /// builder not ready.
        /// </summary>
        public override bool IsReady => Media1 == null || Media2 == null ? false : Media1 != Media2;

        public override string Name => Texts?.PicInPicBuilderText;

        public override string UIPage => "/Camera.UI;component/View/Pages/PicInPicMixerSourceBuilder.xaml";

        public CombinedVideoSourcePicPosition Position
        {
            get { return position; }
            set
            {
                if (value == position)
                {
                    return;
                }
                position = value;
                OnPropertyChanged("Position");
            }
        }

        public int PicSize
        {
            get { return picSize; }
            set
            {
                if (value == picSize)
                {
                    return;
                }
                picSize = value;
                OnPropertyChanged("PicSize");
            }
        }

        public override void FillWithMediaSource(MediaSource mediaSource)
        {
            var source = mediaSource.VideoSource as PicInPicCombinedVideoSource;
            if (source == null)
            {
                throw new ArgumentException("Wrong media source type.", "mediaSource");
            }
            // The stored ratio becomes a whole percent by truncation, so a ratio of 0.4 gives 40,
            // and 0.333 gives 33.
            PicSize = (int)(source.PicRatio * 100);
            Position = source.PicPosition;
            base.FillWithMediaSource(mediaSource);
        }

        public override CombinedVideoSourceType CombinedVideoSourceType => CombinedVideoSourceType.PicInPic;

        public override VideoResolution WallResolution
        {
            get
            {
                if (Media1 == null)
                {
                    return null;
                }
                // The sum of width and height serves as a size measure. For example, a 1920x1080
                // input weighs 3000; if that exceeds the largest known resolution's weight, the
                // output falls back to the last known resolution with the same orientation.
                if (Media1.DefaultVideoMode.Resolution.Width + Media1.DefaultVideoMode.Resolution.Height > maxResolutionWeight)
                {
                    var media1Resolution = Media1.DefaultVideoMode.Resolution;
                    return Constants.AllVideoResolutions.Last(item => item.Orientation == media1Resolution.Orientation);
                }
                return Media1.DefaultVideoMode.Resolution;
            }
            // The wall resolution is always derived from Media1, so assignments are ignored.
            set { }
        }

        public override VideoResolution[] AllResolutions
        {
            get
            {
                // Offers exactly one choice, the derived wall resolution, or a single null entry
                // when Media1 is unset.
                return new[] { WallResolution };
            }
            protected set { }
        }

        public override MediaSource BuildMediaSource()
        {
            if (!IsReady)
            {
                throw new InvalidOperationException("Source is not ready");
            }
            var inputSourceName = InputSourceName.TrimExtraSymbols();
            // Converts the percent back to a ratio, so the default 40 becomes 0.4.
            var pipSize = PicSize / 100.0;
            var source = new MediaSource(inputSourceName);
            source.VideoSource = new PicInPicCombinedVideoSource(inputSourceName,
                new[] { Media1, Media2 },
                MediaExtensions.CreateVideoMode(WallResolution, WallMaxFps, null),
                Position,
                pipSize);
            return source;
        }

        public PicInPicMixerSourceBuilder(InputSourceBase[] allInputSources)
            : base(allInputSources)
        {
            Position = CombinedVideoSourcePicPosition.BottomRight;
            PicSize = 40;

            // A webcam is preferred as the first input and an RTSP stream as the second. If only
            // one video source exists, both fallbacks pick it and IsReady stays false.
            Media1 = AllVideoSources.FirstOrDefault(item => item.DeviceType == VideoDeviceType.Webcam);
            Media2 = AllVideoSources.FirstOrDefault(item => item.DeviceType == VideoDeviceType.Rtsp);

            if (Media1 == null)
            {
                Media1 = AllVideoSources.FirstOrDefault();
            }

            if (Media2 == null)
            {
                Media2 = AllVideoSources.LastOrDefault();
            }
            // The weight limit uses the last entry of the known resolutions, the same list
            // WallResolution falls back to.
            var maxResolution = Constants.AllVideoResolutions.Last();
            maxResolutionWeight = maxResolution.Width + maxResolution.Height;
            RefreshMaxFps();
        }

        protected override void PickVideoSource(int mediaNum)
        {
            base.PickVideoSource(mediaNum);
            // Picking an input can change readiness and the displayed name, so listeners are told
            // to re-read both.
            OnPropertyChanged("IsReady");
            OnPropertyChanged("Name");
        }

        protected override void RefreshMaxFps()
        {
            if (Media1 != null && Media2 != null)
            {
                // Both inputs feed one output, so the slower one limits it; for example, 30 and 25
                // fps give 25. The value is 0 while either input is missing.
                WallMaxFps = new[] { Media1.DefaultVideoMode.Fps, Media2.DefaultVideoMode.Fps }.Min();
                return;
            }
            WallMaxFps = 0;
        }

        #region privates

        private int picSize;
        private CombinedVideoSourcePicPosition position;
        private readonly int maxResolutionWeight;

        #endregion privates
    }
}
