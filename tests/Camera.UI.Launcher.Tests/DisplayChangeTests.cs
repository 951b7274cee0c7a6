using System.Collections.Generic;
using System.Linq;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Moq;
using Xunit;

namespace Camera.UI.Launcher.Tests
{
    /// <summary>
    /// The launcher's display-change handler follows WPF types; the matcher it hands the live
    /// display names to is checked here against a screen source built as the provider builds it.
    /// </summary>
    public class DisplayChangeTests
    {
        [Fact]
        public void APluggedDisplayFindsItsScreenSourceByTheLiveName()
        {
            var map = new DisplaySlotMap(true, null, new Dictionary<string, int> { { "DISPLAY2", 1 } }, null);
            var screen = InternalMediaSourcesProvider.GetScreens(new[] { new LiveScreenRow(1, @"\\.\DISPLAY2", false, 1920, 0, 1920, 1080) }, map).Single();
            var controller = Mock.Of<IStreamingController>(item => item.StreamingConfiguration.MediaSource.VideoSource == screen);
            var cameras = new List<ICamera> { Mock.Of<ICamera>(item => item.IsStarted && item.MediaControllers == new List<IStreamingController> { controller }) };

            Assert.Equal(new[] { controller }, cameras.GetMatchingScreenControllers(@"\\.\DISPLAY2"));
        }
    }
}
