/*
 * Base for walls made of two sources. The constructor picks the first two available video sources
 * when there are at least two and computes the frame rate. IsReady needs two different sources.
 * Building creates a CombinedVideoSource from Media1 and Media2 at WallResolution and WallMaxFps
 * with the Divider. Filling accepts only a CombinedVideoSource.
 */
using System;
using System.Linq;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;

namespace Camera.UI.CustomInputSource
{
    internal abstract class Wall1x1InputSourceBuilderBase : MixerSourceBuilderBase
    {
        protected Wall1x1InputSourceBuilderBase(InputSourceBase[] allInputSources)
            : base(allInputSources)
        {
            if (AllVideoSources.Length >= 2)
            {
                Media1 = AllVideoSources[0];
                Media2 = AllVideoSources[1];
                // This is a virtual call made inside the base constructor, so the derived override
                // runs before any derived constructor body.
                RefreshMaxFps();
            }
        }

        public override string InputSourceNamePrefix => "Wall1x1";

        /// <summary>
        /// Distinct uses the sources' equality. If the same source is chosen twice, the count is 1
        /// and IsReady is false.
        /// </summary>
        public override bool IsReady =>
            Media1 is not null && Media2 is not null &&
            new[] { Media1, Media2 }.Distinct().Count() == 2;

        public override void FillWithMediaSource(MediaSource mediaSource)
        {
            // Any other kind of video source throws before the base class copies anything.
            if (mediaSource.VideoSource is not CombinedVideoSource)
            {
                throw new ArgumentException("Wall media source is incorrect",
                    nameof(mediaSource));
            }

            base.FillWithMediaSource(mediaSource);
        }

        public override MediaSource BuildMediaSource()
        {
            if (!IsReady)
                throw new InvalidOperationException("Wall builder is not correctly initialized");

            var name = InputSourceName!.TrimExtraSymbols();
            var mediaSource = new MediaSource(name);
            mediaSource.VideoSource = new CombinedVideoSource(name, CombinedVideoSourceType,
                new[] { Media1!, Media2! },
                MediaExtensions.CreateVideoMode(WallResolution, WallMaxFps, null),
                Divider);
            return mediaSource;
        }
    }
}
