/*
 * Exercises GLiveStreamer, which runs the RTSP server and creates streaming controllers. It covers
 * starting and stopping on a port plan, passing user changes to the running server, choosing
 * default controller types, and refusing controllers without a licence. It also covers starting
 * profiles after a connection change and matching RTP-Info lines to a mount. ICameraUsersCombiner
 * and IStreamingController are mocked with Moq, and TestLaunchingSettings supplies the settings.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder.MediaConfiguration;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.External;
using Moq;
using Xunit;

namespace Camera.GstLiveStreamerAndEncoder.Tests
{
    public class LiveStreamerTests
    {
        [Fact]
        public void StreamerRunsTheServerOnAPlannedPortAndCountsNoViewers()
        {
            // The OS hands out a free port, which is released before Start so the server can bind
            // it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var plan = new PortBindingPlan { Port = port, IsDynamic = true };
            var streamer = new GLiveStreamer(new TestLaunchingSettings(), null, null);

            streamer.Start(plan);
            try
            {
                Assert.True(streamer.IsStarted);
                // A restart is needed when the server is stopped or the plan names another port,
                // but not for the same plan on a running server.
                Assert.False(streamer.IsRestartRequired(plan));
                Assert.True(streamer.IsRestartRequired(new PortBindingPlan { Port = port + 1 }));
                Assert.Equal(0, streamer.GetViewersCount());
            }
            finally
            {
                streamer.Stop();
            }

            Assert.False(streamer.IsStarted);
            Assert.True(streamer.IsRestartRequired(plan));
        }

        [Fact]
        public void AUsersChangeReachesTheRunningServer()
        {
            var users = new Mock<ICameraUsersCombiner>();
            // Exactly two reads of Users are expected: one before the UsersChanged event and one
            // in response to it.
            users.SetupGet(item => item.Users).Returns(new[] { new CameraUser("admin", "changed", CameraUserLevel.Administrator, true) });
            var streamer = new GLiveStreamer(new TestLaunchingSettings(), users.Object, null);

            streamer.Start(new PortBindingPlan { Port = 18555 });
            try
            {
                users.Raise(item => item.UsersChanged += null, EventArgs.Empty);
                users.VerifyGet(item => item.Users, Times.Exactly(2));
            }
            finally
            {
                streamer.Stop();
            }
        }

        [Fact]
        public void DefaultControllerTypesAndAProbeThatFindsNothing()
        {
            var streamer = new GLiveStreamer(new TestLaunchingSettings(), null, null);
            var file = new MediaSource("clip") { VideoSource = new UrlVideoSource("clip", "clip.mp4", VideoDeviceType.File, null, null, TestSources.Hd, null) };

            // Screen sources default to the automatic screen controller type, while file and RTSP
            // sources both use the external source type.
            Assert.IsType<AutoScreenStreamingControllerType>(streamer.GetDefaultControllerType(TestSources.Screen()));
            Assert.IsType<ExternalSourceStreamingControllerType>(streamer.GetDefaultControllerType(file));
            Assert.IsType<ExternalSourceStreamingControllerType>(streamer.GetDefaultControllerType(TestSources.Rtsp()));

            // Nothing is listening on loopback port 1 for this probe, so it is expected to report
            // neither video nor audio and not to throw.
            var probe = streamer.ProbeExternalUrl("rtsp://127.0.0.1:1/none");
            Assert.False(probe.HasVideo || probe.HasAudio);
        }

        [Fact]
        public void ControllersAreRefusedWithoutALicence()
        {
            var streamer = new GLiveStreamer(new TestLaunchingSettings(), null, null);
            var configuration = new ExternalSourceStreamingControllerType().CreateStreamingConfiguration(TestSources.Rtsp(), new TestLaunchingSettings());

            Assert.Throws<LicenseException>(() => streamer.CreateStreamingController("cam", configuration));
        }

        [Theory]
        [InlineData(ChangeType.Add, 1)]
        [InlineData(ChangeType.Unknown, 0)]
        public void OnlyAnAddReportStartsAStoppedControllersProfiles(ChangeType change, int starts)
        {
            var configuration = (StreamingConfiguration)new ExternalSourceStreamingControllerType().CreateStreamingConfiguration(TestSources.Rtsp(), new TestLaunchingSettings());
            // The profile added here is the one the mock's Start must receive, once for an Add
            // change and never for Unknown.
            var profile = configuration.StreamingSessionConfiguration.AddProfile("main", "t1");
            var controller = new Mock<IStreamingController>();
            controller.SetupGet(item => item.StreamingConfiguration).Returns(configuration);

            new GLiveStreamer(new TestLaunchingSettings(), null, null).ReportConnectionChange(change, new[] { controller.Object });

            controller.Verify(item => item.Start(profile), Times.Exactly(starts));
        }

        [Theory]
        [InlineData("url=rtsp://127.0.0.1:8554/cam/p1/stream=0;seq=1;rtptime=2", true)]
        [InlineData("url=rtsp://127.0.0.1:8554/cam/p2;seq=1, url=rtsp://127.0.0.1:8554/cam/p1;seq=3", true)]
        [InlineData("url=rtsp://127.0.0.1:8554/cam/p10/stream=0;seq=1", false)]
        [InlineData("url=rtsp://127.0.0.1:8554/cam/p1/other;seq=1", false)]
        public void ReaderMatchesItsMountOnly(string rtpInfo, bool expected)
        {
            // The mount must match a whole path segment. /cam/p1 matches with or without /stream=0
            // and inside a comma-separated list, but /cam/p10 and /cam/p1/other do not.
            Assert.Equal(expected, GStreamingControllerBase.IsReaderOfMount(rtpInfo, "/cam/p1"));
        }
    }
}
