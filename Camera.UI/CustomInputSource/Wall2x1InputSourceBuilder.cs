/*
 * Builds a 2x1 video wall that mixes three distinct input sources into one CombinedVideoSource.
 * The constructor preselects sources from the available list and computes the frame-rate limit.
 * IsReady requires three different sources. BuildMediaSource passes them in slot order with the
 * wall resolution, that limit and Divider. FillWithMediaSource accepts only combined sources and
 * leaves loading them to the base class.
 */
using System;
using System.Linq;

using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;

using Theming.Common;

namespace Camera.UI.CustomInputSource
{
    internal sealed class Wall2x1InputSourceBuilder : MixerSourceBuilderBase
    {
        public Wall2x1InputSourceBuilder(InputSourceBase[] allInputSources) : base(allInputSources)
        {
            // Preselects the first two sources when there are two; with fewer the slots stay
            // empty and the builder is not ready.
            if (AllVideoSources.Length >= 2)
            {
                Media1 = AllVideoSources[0];
                Media2 = AllVideoSources[1];
            }

            // The third slot is filled only when three or more sources exist, so with exactly two
            // the builder starts not ready.
            if (AllVideoSources.Length >= 3)
            {
                Media3 = AllVideoSources[2];
            }

            // This runs after preselection so WallMaxFps matches the initial slots, or is 0 when
            // any slot or the resolution is missing.
            RefreshMaxFps();
        }

        #region Input Source Properties

        public override string InputSourceNamePrefix => "Wall2x1";

        public override bool IsReady
        {
            get
            {
                if (Media1 != null && Media2 != null && Media3 != null)
                {
                    // Distinct catches a source chosen twice; if Media1 and Media3 are the same,
                    // the count is 2 and the builder is not ready.
                    return (new[] { Media1, Media2, Media3 }).Distinct().Count() == 3;
                }

                return false;
            }
        }

        public override string Name => Texts?.Wall2x1BuilderText;

        public override string UIPage => "/Camera.UI;component/View/Pages/ImplementWall2x1.xaml";

        #endregion

        public override void FillWithMediaSource(MediaSource mediaSource)
        {
            if (mediaSource.VideoSource is CombinedVideoSource)
            {
                base.FillWithMediaSource(mediaSource);
            }
            else
            {
                throw new ArgumentException("Нельзя вручную создать источник с таким параметром в базовом классе.", "mediaSource");
            }
        }

        public override CombinedVideoSourceType CombinedVideoSourceType => CombinedVideoSourceType.Wall2X1;

        public override MediaSource BuildMediaSource()
        {
            // Building also needs all three slots filled with distinct sources, otherwise it
            // throws.
            if (! IsReady)
            {
                throw new InvalidOperationException("Конструктор не готов к созданию медиа источника видеостены.");
            }

            string inputSourceName = InputSourceName.TrimExtraSymbols();
            MediaSource mediaSource = new MediaSource(inputSourceName);
            // The array keeps slot order, so Media3 stays the third input of the combined source.
            mediaSource.VideoSource = new CombinedVideoSource(inputSourceName, CombinedVideoSourceType, new[] { Media1, Media2, Media3 }, MediaExtensions.CreateVideoMode(WallResolution, WallMaxFps, null), Divider);

            return mediaSource;
        }

        protected override void RefreshMaxFps()
        {
            if (Media1 != null && Media2 != null && Media3 != null && WallResolution != null)
            {
                // The third source's mode is computed with the flag true and the first two with
                // false; the wall rate is the lowest of the three, so 30, 30 and 15 give 15.
                WallMaxFps = new[]
                        {
                            Media1.CalculateWall2X1VideoMode(WallResolution, false).Fps,
                            Media2.CalculateWall2X1VideoMode(WallResolution, false).Fps,
                            Media3.CalculateWall2X1VideoMode(WallResolution, true).Fps
                        }
                        .Min();
            }
            else
            {
                WallMaxFps = 0;
            }
        }
    }
}
