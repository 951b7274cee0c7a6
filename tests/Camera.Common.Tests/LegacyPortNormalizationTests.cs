/*
 * Checks how LegacyPortNormalization rewrites stored port settings: forcing port 80, filling unset
 * ports from the defaults and leaving valid ports alone. It also checks when a LegacySeed counts
 * as valid.
 */
using Xunit;

namespace Camera.Common.Tests
{
    public class LegacyPortNormalizationTests
    {
        /// <summary>
        /// The baseline has both ports dynamic, valid static ports 8554 and 8080, and defaults that
        /// differ from them, so any change in a result shows up.
        /// </summary>
        private static PortNormalizationInput Input()
        {
            return new PortNormalizationInput
            {
                UseDynamicRtspPort = true,
                StaticRtspPort = 8554,
                UseDynamicOnvifPort = true,
                StaticOnvifPort = 8080,
                LaunchMode = CameraLaunchMode.MultipleCameras,
                DefaultUseDynamicRtspPort = false,
                DefaultRtspPort = 554,
                DefaultUseDynamicOnvifPort = false,
                FirstPort = 8000
            };
        }

        [Fact]
        public void ForcePort80MovesOnvifToAStaticPort80OnOneCamera()
        {
            var input = Input();
            input.ForcePort80 = true;

            // ForcePort80 moves ONVIF to a static port 80 and switches MultipleCameras to
            // MultipleChannels. RTSP keeps 8554, and the change counts as migrated.
            var result = LegacyPortNormalization.Normalize(input);

            Assert.Equal(80, result.StaticOnvifPort);
            Assert.False(result.UseDynamicOnvifPort);
            Assert.Equal(CameraLaunchMode.MultipleChannels, result.LaunchMode);
            Assert.Equal(8554, result.StaticRtspPort);
            Assert.True(result.Migrated);
        }

        [Fact]
        public void UnsetPortsTakeTheDefaultsAndCountAsMigrated()
        {
            var input = Input();
            // Both 0 and -1 count as unset. RTSP takes DefaultRtspPort 554 and ONVIF takes
            // FirstPort 8000, each dynamic flag takes its default of false, and the result is
            // marked migrated.
            input.StaticRtspPort = 0;
            input.StaticOnvifPort = -1;

            var result = LegacyPortNormalization.Normalize(input);

            Assert.Equal(554, result.StaticRtspPort);
            Assert.False(result.UseDynamicRtspPort);
            Assert.Equal(8000, result.StaticOnvifPort);
            Assert.False(result.UseDynamicOnvifPort);
            Assert.True(result.Migrated);
        }

        [Fact]
        public void ValidPortsAreLeftAsTheyAre()
        {
            var result = LegacyPortNormalization.Normalize(Input());

            Assert.Equal(8554, result.StaticRtspPort);
            Assert.Equal(8080, result.StaticOnvifPort);
            Assert.Equal(CameraLaunchMode.MultipleCameras, result.LaunchMode);
            Assert.False(result.Migrated);
        }

        [Fact]
        public void OnlyRtspSeedsDecideWhenRtspIsDynamic()
        {
            // Traced case by case: with RTSP dynamic, a seed of 1 is invalid even with an ONVIF
            // seed of 9000, and static RTSP makes it valid. Making ONVIF static too makes it
            // invalid again, until LaunchMode is set to MultipleCameras.
            var seed = new LegacySeed { UseDynamicRtsp = true, LegacyRtspSeed = 1, UseDynamicOnvif = true, LegacyOnvifSeed = 9000 };
            Assert.False(seed.HasValidSeed);

            seed.UseDynamicRtsp = false;
            Assert.True(seed.HasValidSeed);

            seed.UseDynamicOnvif = false;
            Assert.False(seed.HasValidSeed);
            seed.LaunchMode = CameraLaunchMode.MultipleCameras;
            Assert.True(seed.HasValidSeed);
        }
    }
}
