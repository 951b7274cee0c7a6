/*
 * Exercises PortReservationService against a registry file kept in a temporary WorkingFolder. It
 * covers reserving RTSP and ONVIF ports for a launch, confirming them so later launches reuse
 * them, reporting the ports other instances should expect, and refusing conflicts, empty windows
 * and unreadable files. Requests come from DynamicRequest over a base port the OS has just
 * reported free. Where a test checks that state survives through the file and not in memory, it
 * uses separate service instances.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Camera.Common.Tests
{
    public class PortReservationServiceTests
    {
        /// <summary>
        /// The two owners share a Kind and differ only by Id, which is enough for the service to
        /// treat them as separate instances competing for the same ports.
        /// </summary>
        private static readonly OwnerKey UserA = new OwnerKey { Kind = "Sid", Id = "S-1-5-21-100" };
        private static readonly OwnerKey UserB = new OwnerKey { Kind = "Sid", Id = "S-1-5-21-200" };

        /// <summary>
        /// A window start with free ports around it: an ephemeral port the OS just handed out.
        /// </summary>
        private static int FreeBasePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Moving a high port down by 1000 keeps basePort + 29, the last ONVIF port
            // DynamicRequest uses, below 65536. For example, 65010 becomes 64010, and a returned
            // 65000 gives at most 65029.
            return port > 65000 ? port - 1000 : port;
        }

        private static PortReservationRequest DynamicRequest(OwnerKey owner, int basePort)
        {
            // The RTSP window is half-open, [basePort, basePort + 10), and the ONVIF window is ten
            // ports from basePort + 20, so the two never overlap. One ONVIF camera means one ONVIF
            // port is planned.
            return new PortReservationRequest
            {
                Owner = owner,
                Mode = CameraInstanceMode.OneBox,
                LaunchMode = CameraLaunchMode.MultipleChannels,
                UseDynamicRtsp = true,
                UseDynamicOnvif = true,
                OnvifCameraCount = 1,
                RtspWindow = new RtspWindow { Start = basePort, FinishExclusive = basePort + 10 },
                OnvifWindow = new OnvifWindow { FirstPort = basePort + 20, Count = 10 }
            };
        }

        [Fact]
        public void ConfirmedPortsAreKeptByTheNextLaunchAndExpectedByOthers()
        {
            using (var folder = new WorkingFolder())
            {
                // The owner comes from ResolveOwnerKey for the mode instead of from the fixed
                // UserA and UserB keys.
                var owner = PortReservationService.ResolveOwnerKey(CameraInstanceMode.OneBox);
                var request = DynamicRequest(owner, FreeBasePort());

                // A fresh reservation is flagged unconfirmed until ConfirmLaunchSuccess records
                // it. Each step uses a new service instance, so the confirmation must reach the
                // registry file for the second launch to keep the ports.
                var first = new PortReservationService().ReserveForLaunch(request);
                Assert.True(first.HasUnconfirmedBinding);
                Assert.True(new PortReservationService().ConfirmLaunchSuccess(owner, first));

                var second = new PortReservationService().ReserveForLaunch(request);
                Assert.False(second.HasUnconfirmedBinding);
                Assert.Equal(first.Rtsp.Port, second.Rtsp.Port);
                Assert.Equal(first.OnvifPorts[0].Port, second.OnvifPorts[0].Port);
                Assert.True(File.Exists(folder.File(Constants.PortReservationsFileName)));

                // The confirmed registry entry is expected to win over the static fallback values
                // 554 and 8080.
                var expected = new PortReservationService().GetExpectedSharedPorts(
                    new SharedPortFallback { StaticRtspPort = 554, StaticOnvifPort = 8080 });
                Assert.Equal(first.Rtsp.Port, expected.RtspPort);
                Assert.Equal(new[] { first.OnvifPorts[0].Port }, expected.OnvifPorts);
            }
        }

        [Fact]
        public void WithoutRegistryExpectedPortsComeFromTheStaticSettings()
        {
            using (new WorkingFolder())
            {
                // With no registry file, dynamic RTSP has no expected port, ONVIF falls back to
                // its static 8080, and ShouldWait is set.
                var expected = new PortReservationService().GetExpectedSharedPorts(
                    new SharedPortFallback { UseDynamicRtsp = true, StaticRtspPort = 554, StaticOnvifPort = 8080 });

                Assert.Null(expected.RtspPort);
                Assert.Equal(new[] { 8080 }, expected.OnvifPorts);
                Assert.True(expected.ShouldWait);
            }
        }

        [Fact]
        public void OwnersOfOneFamilyNeverShareAPort()
        {
            using (new WorkingFolder())
            {
                var basePort = FreeBasePort();
                var service = new PortReservationService();
                var planA = service.ReserveForLaunch(DynamicRequest(UserA, basePort));
                // Both owners ask one service instance for the same window, so the second owner
                // must be given different ports within it.
                var planB = service.ReserveForLaunch(DynamicRequest(UserB, basePort));

                Assert.NotEqual(planA.Rtsp.Port, planB.Rtsp.Port);
                Assert.NotEqual(planA.OnvifPorts[0].Port, planB.OnvifPorts[0].Port);

                // Requesting owner A's dynamic RTSP port as a static port for owner B is a
                // conflict of kind UsedByAnotherInstance, flagged as RTSP.
                var staticB = DynamicRequest(UserB, basePort);
                staticB.UseDynamicRtsp = false;
                staticB.StaticRtspPort = planA.Rtsp.Port;
                var conflict = Assert.Throws<PortReservationException>(() => service.ReserveForLaunch(staticB));
                Assert.Equal(PortConflictKind.UsedByAnotherInstance, conflict.Kind);
                Assert.True(conflict.IsRtsp);
            }
        }

        [Fact]
        public void AnEmptyWindowEndsInRangeExhausted()
        {
            using (new WorkingFolder())
            {
                var request = DynamicRequest(UserA, FreeBasePort());
                // When Start equals FinishExclusive, the window holds zero candidate ports.
                request.RtspWindow = new RtspWindow { Start = request.RtspWindow.Start, FinishExclusive = request.RtspWindow.Start };

                var error = Assert.Throws<PortReservationException>(() => new PortReservationService().ReserveForLaunch(request));
                Assert.Equal(PortConflictKind.RangeExhausted, error.Kind);
            }
        }

        [Fact]
        public void AnUnreadableRegistryIsRefusedAndLeftAsItIs()
        {
            using (var folder = new WorkingFolder())
            {
                var path = folder.File(Constants.PortReservationsFileName);
                // The service throws on a file it cannot parse and leaves the content as it was.
                File.WriteAllText(path, "not xml");

                Assert.Throws<PortReservationException>(() => new PortReservationService().ReserveForLaunch(DynamicRequest(UserA, FreeBasePort())));
                Assert.Equal("not xml", File.ReadAllText(path));
            }
        }

        [Fact]
        public void ALegacySeedIsWrittenOnceAndKeptByTheLaunch()
        {
            using (new WorkingFolder())
            {
                var basePort = FreeBasePort();
                var seed = new LegacySeedRequest
                {
                    Owner = UserA,
                    Mode = CameraInstanceMode.PerUser,
                    UseDynamicRtsp = true,
                    LegacyRtspSeed = basePort + 5
                };
                var service = new PortReservationService();

                // The first seed writes an entry at basePort + 5, and a second call finds that
                // entry and writes nothing. The launch then keeps the seeded port over the other
                // ports of its window.
                Assert.Equal(SeedOutcome.Committed, service.SeedFromLegacy(seed));
                Assert.Equal(SeedOutcome.AlreadyHadEntry, service.SeedFromLegacy(seed));
                Assert.Equal(basePort + 5, service.ReserveForLaunch(DynamicRequest(UserA, basePort)).Rtsp.Port);
            }
        }

        [Fact]
        public void APlanThatDiffersFromTheRegistryIsNotConfirmed()
        {
            using (new WorkingFolder())
            {
                var service = new PortReservationService();
                var plan = service.ReserveForLaunch(DynamicRequest(UserA, FreeBasePort()));
                // Moving the port after reservation makes the plan disagree with the registry, so
                // confirmation fails for the owner and for an owner who never reserved.
                plan.Rtsp.Port++;

                Assert.False(service.ConfirmLaunchSuccess(UserA, plan));
                Assert.False(service.ConfirmLaunchSuccess(UserB, plan));
            }
        }
    }
}
