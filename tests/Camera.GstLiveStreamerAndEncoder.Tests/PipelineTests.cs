/*
 * Checks the GStreamer pipeline strings that GPipelineUtils builds for file, RTSP and microphone
 * sources, and the Media Foundation parameters built for a screen. H264Profile gives a 640x360
 * H.264 encoder at 25 fps and bitrate 2048 with a key frame every 50 frames, and the expected
 * strings echo these values.
 */
using System.IO;
using System.Linq;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder.MediaConfiguration;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Screen;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Utils;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.MediaFoundation.Utils;
using Xunit;

namespace Camera.GstLiveStreamerAndEncoder.Tests
{
    public class PipelineTests
    {
        private static MediaProfile H264Profile()
        {
            return new MediaProfile("main", "t1", true, false)
            {
                VideoEncoderConfiguration = new EncoderConfigurationForVideo("v", "v1", EncodingType.H264, 60, 2048, 1, 25, 50,
                    default(EncodingQuality), MediaExtensions.GetResolution(640, 360)),
            };
        }

        [Fact]
        public void FileSourceIsDecodedScaledAndEncodedForPayloaderZero()
        {
            var path = Path.Combine(Path.GetTempPath(), "clip.mp4");
            var source = new MediaSource("clip") { VideoSource = new UrlVideoSource("clip", path, VideoDeviceType.File, null, null, TestSources.Hd, null) };

            // The capture part is built first and handed to BuildPipelineWithEncoder, which
            // appends scaling to the profile size, the encoder and the pay0 payloader. The "! !"
            // check catches an empty element joined into the chain.
            var capture = GPipelineUtils.GetFileCapturePipeline((UrlVideoSource)source.VideoSource, true);
            var pipeline = GPipelineUtils.BuildPipelineWithEncoder(source, capture, H264Profile(), false, "", true, RtpAggregationMode.None, false);

            Assert.StartsWith("uridecodebin uri=\"file:///", pipeline);
            Assert.Contains("video/x-raw,width=640,height=360,framerate=25/1", pipeline);
            Assert.Contains("x264enc tune=zerolatency speed-preset=ultrafast bitrate=2048 key-int-max=50", pipeline);
            Assert.EndsWith("rtph264pay name=pay0 pt=96 config-interval=1", pipeline);
            Assert.DoesNotContain("! !", pipeline);
        }

        [Fact]
        public void RtspSourceGetsTheDecoderOnlyWhenReEncoded()
        {
            var source = TestSources.Rtsp();
            // Without re-encoding, the capture ends at the depayloader followed by
            // DecoderInsertionMarker. The pass-through pipeline drops that marker and adds only
            // h264parse and the payloader with max-stap aggregation.
            var capture = GPipelineUtils.GetRtspCapturePipeline((RtspVideoSource)source.VideoSource, TestSources.Hd, false, true);

            Assert.Equal("rtspsrc location=\"rtsp://127.0.0.1:8554/door\" latency=200 do-rtcp=true do-rtsp-keep-alive=true"
                + " user-id=\"user\" user-pw=\"pw\" name=src src. ! application/x-rtp,media=video ! rtph264depay"
                + GPipelineUtils.DecoderInsertionMarker, capture);
            var passThrough = GPipelineUtils.BuildPipelineNoTranscoding(source, capture, H264Profile(), RtpAggregationMode.MaxStap);
            Assert.EndsWith("rtph264depay ! h264parse config-interval=-1 ! rtph264pay name=pay0 pt=96 config-interval=1 aggregate-mode=max-stap", passThrough);
        }

        [Fact]
        public void MfScreenCaptureTakesTheMonitorOfTheProvidersScreen()
        {
            // DisplaySlotMap.Unavailable supplies no slot numbers, and the monitor number is
            // expected to match the 2 in DISPLAY2.
            var screen = InternalMediaSourcesProvider.GetScreens(new[] { new LiveScreenRow(0, @"\\.\DISPLAY2", true, 0, 0, 1920, 1080) }, DisplaySlotMap.Unavailable("none"));
            var source = new MediaSource("screen") { VideoSource = screen.Single() };
            source.StreamingConfiguration = new GdiScreenStreamingControllerType().CreateStreamingConfiguration(source, new TestLaunchingSettings());

            Assert.Equal(2, source.CreateMfStreamingParams(H264Profile(), new TestLaunchingSettings(), false).MonitorNum);
        }

        [Fact]
        public void MicrophoneBranchUsesPayloaderOneBesideVideo()
        {
            var profile = H264Profile();
            profile.HasAudioSource = true;
            profile.AudioEncoderConfiguration = new EncoderConfigurationForAudio("a", "a1", AudioEncodingType.G711, 64, 8, 60);
            // A G711 encoder at 8 is expected to give mulaw at 8000 Hz on one channel. The
            // payloader is named pay1 so it does not clash with the video's pay0.
            var audio = GPipelineUtils.BuildAudioPipelineString(new MediaSource("mic"), profile, new TestLaunchingSettings());

            Assert.Equal("wasapisrc low-latency=true do-timestamp=true ! audioconvert ! audioresample ! audio/x-raw,rate=8000,channels=1 ! mulawenc ! rtppcmupay name=pay1 pt=0", audio);
        }
    }
}
