/*
 * Checks resolution and video-mode helpers: reuse of the shared entries in
 * Constants.AllVideoResolutions, orientation and rotation, picking the closest supported size, and
 * fitting wall tiles on a screen source. It also covers comparing device paths and mapping media
 * type GUIDs to encodings. Many assertions use Assert.Same, so they check that the helpers return
 * the listed instances themselves, not equal copies.
 */
using System;
using System.Linq;
using Xunit;

namespace Camera.Common.Tests
{
    public class VideoModeRulesTests
    {
        private static VideoResolution Known(int width, int height)
        {
            // First throws if the size is not listed, so every Known call also checks that the
            // list contains that size.
            return Constants.AllVideoResolutions.First(item => item.Width == width && item.Height == height);
        }

        [Fact]
        public void VideoModesReuseKnownResolutionsAndGenerateOthers()
        {
            var known = MediaExtensions.CreateVideoMode(1280, 720, 30, EncodingType.H264);
            Assert.Same(Known(1280, 720), known.Resolution);
            Assert.Equal(EncodingType.H264, known.EncodingType);

            // 1000x1000 is not listed, so a resolution named "generated" is made for it. A square
            // counts as landscape, while 600x1000 is portrait.
            var square = MediaExtensions.CreateVideoMode(1000, 1000, 15, null);
            Assert.Equal("generated", square.Resolution.Name);
            Assert.Equal(VideoSourceOrientation.Landscape, square.Resolution.Orientation);
            Assert.Equal(VideoSourceOrientation.Portrait, MediaExtensions.GetResolution(600, 1000).Orientation);
        }

        [Fact]
        public void RotationSwapsSidesOnlyForQuarterTurnsAndAutoMakesLandscape()
        {
            var portrait = Known(720, 1280);
            var landscape = Known(1280, 720);

            // Auto turns a portrait size into its landscape twin, R90 and L90 swap the sides, and
            // RL180 and FlipH keep them.
            Assert.Same(landscape, portrait.RotateIfNeeded(VideoRotation.Auto));
            Assert.Same(landscape, landscape.RotateIfNeeded(VideoRotation.Auto));
            Assert.Same(portrait, landscape.RotateIfNeeded(VideoRotation.R90));
            Assert.Same(portrait, landscape.RotateIfNeeded(VideoRotation.L90));
            Assert.Same(landscape, landscape.RotateIfNeeded(VideoRotation.RL180));
            Assert.Same(landscape, landscape.RotateIfNeeded(VideoRotation.FlipH));
        }

        [Fact]
        public void TheClosestResolutionIsNoLargerAndOfTheNearestAspect()
        {
            var supported = new[] { Known(640, 480), Known(1024, 768), Known(1280, 720), Known(720, 1280) };

            // 1366x768 is not in the list, and the expected pick is 1280x720, which has the same
            // aspect, over 1024x768, which has the same height.
            Assert.Same(Known(1280, 720), Known(1366, 768).GetTheMostCloseResolution(supported));
            Assert.Same(Known(1024, 768), Known(1280, 960).GetTheMostCloseResolution(supported.Take(2).ToList()));
            var tiny = MediaExtensions.GetResolution(320, 240);
            // When no supported size fits under 320x240, the source resolution itself is returned.
            Assert.Same(tiny, tiny.GetTheMostCloseResolution(supported));
            // 1920 + 1080 is exactly 3000, so any listed size with a larger side sum would be
            // bigger than the source.
            Assert.DoesNotContain(Known(1920, 1080).GetLowerResolutions(), item => item.Width + item.Height > 3000);
            // A 4K monitor turned upright is fitted to an upright listed size.
            Assert.Same(Known(2160, 3840), MediaExtensions.GetResolution(2160, 3840).GetTheMostCloseResolution(Constants.AllVideoResolutions));
        }

        [Fact]
        public void AWallTileTakesTheLargestModeThatFits()
        {
            var modes = new[]
            {
                MediaExtensions.CreateVideoMode(1920, 1080, 30, null),
                MediaExtensions.CreateVideoMode(800, 600, 15, null),
                MediaExtensions.CreateVideoMode(800, 600, 30, null),
                MediaExtensions.CreateVideoMode(640, 480, 30, null)
            };
            var screen = new ScreenVideoSource("Screen", 0, null, modes[0], modes);

            // A quarter of 1920x1200 is 960x600. Of the modes that fit, 800x600 is the largest,
            // and the 30 fps copy is expected over the 15 fps one.
            var tile = screen.CalculateWall2X2VideoMode(Known(1920, 1200));
            Assert.Same(modes[2], tile);
            // Even with a 320x200 target that every mode exceeds, the 2x1 helper returns modes[0],
            // and a source with one mode gets that mode for 1x1.
            Assert.Same(modes[0], screen.CalculateWall2X1VideoMode(MediaExtensions.GetResolution(320, 200), false));
            Assert.Same(modes[0], new ScreenVideoSource("One", 0, null, modes[0], modes.Take(1).ToArray())
                .CalculateWall1X1VideoMode(Known(1920, 1080)));
        }

        [Fact]
        public void DevicePathsMatchWithoutPrefixCaseAndGuid()
        {
            var guid = Guid.NewGuid().ToString("B");
            // Comparison ignores the \\?\ prefix, letter case and a trailing braced GUID, and two
            // whitespace-only paths never match.
            Assert.True(@"\\?\USB#VID_046D&PID_0825#6&1".IsDevicePathEquals(@"usb#vid_046d&pid_0825#6&1"));
            Assert.True(("usb#vid_1" + guid).IsDevicePathEquals("usb#vid_1"));
            Assert.False("usb#vid_1".IsDevicePathEquals("usb#vid_2"));
            Assert.False(" ".IsDevicePathEquals(" "));
        }

        [Fact]
        public void OnlyH264AndJpegMediaTypesHaveAnEncoding()
        {
            // Only the first two GUIDs are expected to map to an encoding, and the third gives
            // null.
            Assert.Equal(EncodingType.H264, new Guid("8D2D71CB-243F-45E3-B2D8-5FD7967EC09B").ToEncodingType());
            Assert.Equal(EncodingType.Jpeg, new Guid("31504D4A-0000-0010-8000-00AA00389B71").ToEncodingType());
            Assert.Null(new Guid("30323449-0000-0010-8000-00AA00389B71").ToEncodingType());
        }
    }
}
