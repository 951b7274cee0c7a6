/*
 * Builds a 1x1 wall from two chosen sources and supplies its display text, page, wall type and
 * frame-rate limit.
 */
using System.Linq;
using Camera.Common;
using Theming.Common;

namespace Camera.UI.CustomInputSource
{
    internal sealed class Wall1x1InputSourceBuilder : Wall1x1InputSourceBuilderBase
    {
        public Wall1x1InputSourceBuilder(InputSourceBase[] allInputSources) : base(allInputSources)
        {
        }

        public override string Name => Texts?.Wall1x1BuilderText;

        public override string UIPage => "/Camera.UI;component/View/Pages/ImplementWall1x1.xaml";

        public override CombinedVideoSourceType CombinedVideoSourceType => CombinedVideoSourceType.Wall1X1;

        /// <summary>
        /// The wall rate is the lower of the two sources' rates at the wall resolution, so 30 and
        /// 25 give 25; if either source or the resolution is missing, it is 0.
        /// </summary>
        protected override void RefreshMaxFps()
        {
            if (Media1 != null && Media2 != null && WallResolution != null)
            {
                WallMaxFps = new[]
                        {
                            Media1.CalculateWall1X1VideoMode(WallResolution).Fps,
                            Media2.CalculateWall1X1VideoMode(WallResolution).Fps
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
