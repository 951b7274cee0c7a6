/*
 * Drives the native RTSP server wrapper in the order the streamer uses it. The order is:
 * initialize, set users, start, add a pipeline stream and an appsrc stream, read connected
 * clients, remove the streams and stop. After the server stops, a probe of an unreachable URL is
 * mapped the same way the streamer maps it. Results arrive as pointers to native structures read
 * with Marshal.PtrToStructure.
 */
using System;
using System.Runtime.InteropServices;
using Camera.Common;
using log4net;
using Xunit;

namespace Camera.GstLiveStreamerAndEncoder.Tests
{
    /// <summary>
    /// The native server as the streamer drives it, here on the built stand-in library.
    /// </summary>
    public class NativeServerTests
    {
        [Fact]
        public void ServerTakesStreamsAndUsersCountsNoClientsAndProbesNoMedia()
        {
            var initialization = GstRtspServerWrapper.InitializeServerSafe(true);
            var result = (ServerInitializationResult)Marshal.PtrToStructure(initialization, typeof(ServerInitializationResult));
            Assert.Equal(0, result.DeviceCount);

            GstRtspServerWrapper.SetRtspUsers(new[] { new RtspUserCredentials { UserName = "admin", Password = "pw" } }, 1);
            GstRtspServerWrapper.StartServer(18554, () => { }, () => { });
            try
            {
                GstRtspServerWrapper.AddStreamSafe("/cam/t1", "videotestsrc ! x264enc ! rtph264pay name=pay0 pt=96");
                // The appsrc call is expected to return 0. Its audio branch uses the payloader
                // name pay1, so it sits beside the video's pay0.
                Assert.Equal(0, GstRtspServerWrapper.AddAppsrcStreamSafe("/cam/t2",
                    new StreamSetupParams { DeviceType = VideoDeviceType.Screen, Framerate = 25, IsAudio = true, AudioPipeline = "audiotestsrc ! mulawenc ! rtppcmupay name=pay1" }));

                GstRtspServerWrapper.GetConnectedClients(out var clients, out var length);
                Assert.Equal(0, length);

                GstRtspServerWrapper.RemoveStreamSafe("/cam/t1");
                GstRtspServerWrapper.RemoveStreamSafe("/cam/t2");
            }
            finally
            {
                // Stopping in finally frees the fixed port 18554 for later tests even when an
                // assertion fails.
                GstRtspServerWrapper.StopServerSafe();
            }

            var probe = ((MediaProbeInfo)Marshal.PtrToStructure(GstRtspServerWrapper.ProbeUrlSafe("rtsp://127.0.0.1:1/none"), typeof(MediaProbeInfo)))
                .MapUrlProbeInfo(LogManager.GetLogger(typeof(NativeServerTests)));
            Assert.False(probe.HasVideo);
            Assert.False(probe.HasAudio);
        }
    }
}
