/*
 * Round-trip test for `VideoAudioSettingsViewModel`. A combiner over a temporary working folder
 * and a device-less provider saves one RTSP source, and the page is resolved with that combiner
 * and edited. The source object stays unchanged until `Apply`. A second combiner then loads from
 * the same folder and must see every edit. The constructor and `Dispose` swap the static working
 * folder around each test so saved files never leave the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.UI.ViewModel;
using Moq;
using Xunit;

namespace Camera.UI.Screens.Tests
{
    public sealed class VideoAudioSettingsTests : IDisposable
    {
        private readonly string folder;
        private readonly string previousFolder;

        public VideoAudioSettingsTests()
        {
            previousFolder = Camera.Common.Extensions.WorkingFolder;
            folder = Path.Combine(Path.GetTempPath(), "VideoAudioSettingsTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Camera.Common.Extensions.WorkingFolder = folder;
        }

        public void Dispose()
        {
            Camera.Common.Extensions.WorkingFolder = previousFolder;
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// No local video or audio devices, so the loaded list holds only the saved source.
        /// </summary>
        private sealed class NoDevices : IInternalMediaSourcesProvider
        {
            public VideoSource[] GetVideoSourcesForLoad(bool isRdpSession)
            {
                return new VideoSource[0];
            }

            public IList<AudioSource> AudioSources { get; } = new List<AudioSource>();
        }

        [Fact]
        public void SettingsAreWrittenToTheSourceOnApplyAndKeptThroughTheSave()
        {
            var settings = new Mock<ICameraSettings>();
            // Set explicitly because a loose Moq mock returns 0 for an int member that is not set
            // up.
            settings.SetupGet(item => item.MaxMediaSources).Returns(16);
            var streamer = new Mock<ILiveStreamer>();
            // The streamer offers only the external controller type, which the page must select.
            streamer.SetupGet(item => item.AssignableControllerTypes).Returns(new[] { MediaSources.External });
            var factory = ScreenContainer.Create(settings.Object, streamer.Object, new NoDevices());
            // The lambda returns false for every call.
            var combiner = new MediaSourcesCombiner(factory, () => false);
            var source = MediaSources.Rtsp(settings.Object, "main");
            combiner.MediaSources.Add(source);
            // The first save puts the unedited source on disk before the page opens.
            combiner.Save();
            var page = ScreenContainer.Create(settings.Object, streamer.Object, combiner).Resolve<VideoAudioSettingsViewModel>();

            // `Single` also checks the combiner holds exactly one source.
            page.SelectedMediaSource = (MediaSource)page.MediaSourcesCombiner.MediaSources.Single();
            page.IsEnabled = false;
            page.Rotation = VideoRotation.R90;
            page.Controller.VideoMode = MediaExtensions.CreateVideoMode(640, 360, 15, EncodingType.H264);
            // Before editing, the controller shows the 25 fps of the mocked encoder.
            Assert.Equal(25, page.Controller.Fps);
            page.Controller.Fps = 10;
            page.Controller.Bitrate = 512;
            page.Overlay.VideoOverlay.IsEnabled = true;
            page.Overlay.VideoOverlay.CustomText = "door";
            page.Motion.MotionEvent.IsEnabled = true;
            page.Motion.MotionEvent.IsMouseClickEvent = true;
            Assert.Same(MediaSources.External, page.Controller.ControllerType);
            // Up to this point the edits live only on the page; the source is still enabled and
            // has no overlay text.
            Assert.True(source.IsEnabled);
            Assert.NotEqual("door", source.VideoOverlay?.CustomText);

            page.Apply();
            // A new combiner reads the saved file, so the checks below see what was saved, not the
            // objects still in memory.
            var saved = new MediaSourcesCombiner(factory, () => false).MediaSources.Single();

            // A different object confirms the values came from disk.
            Assert.NotSame(source, saved);
            Assert.False(saved.IsEnabled);
            Assert.Equal(VideoRotation.R90, saved.Rotation);
            // The 640 width comes from the chosen video mode, applied to the connection mode.
            Assert.Equal(640, saved.StreamingConfiguration.SourceConnectionMode.Resolution.Width);
            Assert.Equal("main", saved.StreamingConfiguration.StreamingSessionConfiguration.Profiles.Single().Name);
            var encoder = saved.StreamingConfiguration.StreamingSessionConfiguration.VideoEncoderConfigurations.Single();
            Assert.Equal(10, encoder.Fps);
            Assert.Equal(512, encoder.Bitrate);
            Assert.Equal(EncodingType.H264, encoder.Encoding);
            Assert.True(saved.VideoOverlay.IsEnabled);
            Assert.Equal("door", saved.VideoOverlay.CustomText);
            Assert.True(saved.MotionEvent.IsEnabled);
            Assert.True(saved.MotionEvent.IsMouseClickEvent);
        }
    }
}
