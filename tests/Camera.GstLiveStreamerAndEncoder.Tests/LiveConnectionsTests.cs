/*
 * Tests LiveConnectionsSampleTracker, which turns successive polls of connected RTSP clients into
 * samples. It also tests how a native media probe result is mapped into typed probe info.
 * Timestamps are passed in explicitly, so the tracker's aging rules can be checked without
 * waiting.
 */
using System;
using Camera.Common;
using log4net;
using Xunit;

namespace Camera.GstLiveStreamerAndEncoder.Tests
{
    public class LiveConnectionsTests
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LiveConnectionsTests));

        private static ConnectedCient Client(int port, string mount)
        {
            return new ConnectedCient { IpAddress = "127.0.0.1", Port = port, RtpInfoString = "url=rtsp://127.0.0.1:8554" + mount + "/stream=0;seq=1;rtptime=2" };
        }

        [Fact]
        public void TrackerReportsOnlyChangesAndKeepsAFreshListThroughAFailure()
        {
            var tracker = new LiveConnectionsSampleTracker(Log);
            var start = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            var clients = new[] { Client(5000, "/cam/t1") };

            Assert.NotNull(tracker.RecordSuccess(clients, start));
            // An identical client list two seconds later gives null, because only changes are
            // reported.
            Assert.Null(tracker.RecordSuccess(new[] { Client(5000, "/cam/t1") }, start.AddSeconds(2)));

            // At 30 seconds a failure still carries the last list, but at 62 seconds the list is
            // empty. The failure count covers both calls.
            var failed = tracker.RecordFailure(new InvalidOperationException("native"), start.AddSeconds(30));
            Assert.Equal(LiveConnectionsSampleStatus.Failed, failed.Status);
            Assert.Single(failed.Clients);

            var aged = tracker.RecordFailure(new InvalidOperationException("native"), start.AddSeconds(62));
            Assert.Empty(aged.Clients);
            Assert.Equal(2, aged.ConsecutiveFailures);
        }

        [Fact]
        public void ProbeMapperReadsGStreamerCodecNames()
        {
            // 30000/1001, about 29.97, is expected to be reported as 30 fps. Speex is expected to
            // leave audio reported absent, even though HasAudio is 1.
            var info = new MediaProbeInfo
            {
                HasVideo = 1, HasAudio = 1, VideoEncoder = "H.264 (avc)", AudioEncoder = "Speex", Width = 1280, Height = 720,
                FramerateN = 30000, FramerateD = 1001,
            }.MapUrlProbeInfo(Log);

            Assert.True(info.HasVideo);
            Assert.Equal(EncodingType.H264, info.VideoEncoder);
            Assert.Equal(30, info.Fps);
            Assert.False(info.HasAudio);
        }
    }
}
