/*
 * Runs `Guard`'s private `MonitorAndRelaunch` step once on a prepared table. `Monitor` fills a
 * `ConcurrentDictionary` keyed by process id and puts it into the private `registrations` field by
 * reflection. It then invokes the step with a 20-second tolerance and a delegate saying whether
 * relaunch is allowed. `Registration` dates `LastPingUtc` back by the given number of seconds, so
 * 21 and 60 are stale and 19 is fresh. The tests start `/usr/bin/sleep` and `/usr/bin/touch`, so
 * they need a system with those paths; a relaunch is detected by touch creating a marker file.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace KeepAliveGuard.Tests
{
    /// <summary>
    /// The guard's timer step (MonitorAndRelaunch) on a registration table as the pipe server fills
    /// it. The pipe server itself needs Windows (user SID, pipe ACL, message mode).
    /// </summary>
    public class GuardMonitorTests
    {
        /// <summary>
        /// With 20 seconds, pings 21 seconds old are stale and 19 seconds old are fresh, leaving a
        /// one-second margin either way for execution time.
        /// </summary>
        private static readonly TimeSpan Tolerance = TimeSpan.FromSeconds(20);

        [Fact]
        public void StaleAppIsRelaunchedAndOneThatPingedInTimeIsSpared()
        {
            var marker = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The stale pid now belongs to another program: it is left running.
            using (var other = Process.Start("/usr/bin/sleep", "30"))
            {
                try
                {
                    // `int.MaxValue` is used as a pid for the fresh entry, which must be neither
                    // relaunched nor removed.
                    var table = Monitor(true,
                        Registration(other.Id, "/usr/bin/touch", "\"" + marker + "\"", 21),
                        Registration(int.MaxValue, "/usr/bin/touch", "\"" + marker + ".fresh\"", 19));

                    // The stale entry is removed from the table after its relaunch, while the
                    // fresh one stays.
                    Assert.False(table.ContainsKey(other.Id));
                    Assert.True(table.ContainsKey(int.MaxValue));
                    // The relaunched touch runs as its own process, so the marker is polled for
                    // rather than checked at once.
                    Assert.True(WaitFor(() => File.Exists(marker)));
                    Assert.False(File.Exists(marker + ".fresh"));
                    Assert.False(other.HasExited);
                }
                finally
                {
                    // The sleep process is killed even when an assertion fails, and the marker is
                    // removed.
                    other.Kill();
                    File.Delete(marker);
                }
            }
        }

        [Fact]
        public void StaleAppStillRunningIsKilled()
        {
            using (var hung = Process.Start("/usr/bin/sleep", "30"))
            {
                // A stale entry whose process still runs is killed, so the 30-second sleep exits
                // within 5 seconds; the relaunch command is a sleep of 0.
                Monitor(true, Registration(hung.Id, "/usr/bin/sleep", "0", 21));

                Assert.True(hung.WaitForExit(5000));
            }
        }

        [Fact]
        public void StaleAppIsSparedWhileRelaunchIsNotAllowed()
        {
            // With relaunch not allowed, even a 60-second-old entry pointing at a path that does
            // not exist stays in the table.
            var table = Monitor(false, Registration(int.MaxValue, "/nonexistent/app", null, 60));

            Assert.True(table.ContainsKey(int.MaxValue));
        }

        private static GuardMessage Registration(int pid, string path, string args, int secondsSincePing)
        {
            return new GuardMessage
            {
                ExeProcessId = pid,
                ExeFullPath = path,
                ExeLaunchArgs = args,
                LastPingUtc = DateTime.UtcNow.AddSeconds(-secondsSincePing)
            };
        }

        private static ConcurrentDictionary<int, GuardMessage> Monitor(bool allowRelaunch, params GuardMessage[] registrations)
        {
            var guard = new Guard();
            var table = new ConcurrentDictionary<int, GuardMessage>();
            foreach (var registration in registrations)
            {
                table[registration.ExeProcessId] = registration;
            }

            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            typeof(Guard).GetField("registrations", flags).SetValue(guard, table);
            Func<bool> allow = () => allowRelaunch;
            // `Invoke` wraps any exception the step throws in a `TargetInvocationException`.
            typeof(Guard).GetMethod("MonitorAndRelaunch", flags).Invoke(guard, new object[] { Tolerance, allow });
            return table;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Up to 100 polls of 50 ms, about 5 seconds in all; the final call reports the state
            // after the last wait.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            return condition();
        }
    }
}
