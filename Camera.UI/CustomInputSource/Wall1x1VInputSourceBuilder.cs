/*
 * Computes the wall frame rate for the Wall1X1V layout from the two chosen sources.
 */
using System.Linq;
using Camera.Common;

namespace Camera.UI.CustomInputSource
{
    internal sealed class Wall1x1VInputSourceBuilder : Wall1x1InputSourceBuilderBase
    {
        public Wall1x1VInputSourceBuilder(InputSourceBase[] allInputSources)
            : base(allInputSources)
        {
        }

        public override string? Name => Texts?.Wall1x1VBuilderText;

        public override string UIPage => "/Camera.UI;component/View/Pages/Wall1x1VSourcePage.xaml";

        public override CombinedVideoSourceType CombinedVideoSourceType => CombinedVideoSourceType.Wall1X1V;

        protected override void RefreshMaxFps()
        {
            // Each source gives its own frame rate for the wall resolution, and the lower one is
            // used so that both can keep up. For example, 30 and 25 give 25.
            if (Media1 is not null && Media2 is not null && WallResolution != null)
            {
                WallMaxFps = new[]
                {
                    Media1.CalculateWall1X1vVideoMode(WallResolution).Fps,
                    Media2.CalculateWall1X1vVideoMode(WallResolution).Fps
                }.Min();
            }
            else
            {
                // If either source or the resolution is missing, the frame rate is set to 0.
                WallMaxFps = 0;
            }
        }
    }
}
