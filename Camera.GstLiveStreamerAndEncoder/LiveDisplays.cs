/*
 * Builds monitor snapshots from per-monitor records and decides when the display enumeration is
 * stable enough to use. LiveScreenSample.FromMonitors filters MonitorRecord values into screen
 * rows and counts the records it skipped. DisplayEnumerationSnapshot bundles that sample with the
 * monitor-id table, a slot map and the remote-session flag.
 * DisplayEnumerationSettle.WaitUntilSettled pulls snapshots from a caller-supplied function and
 * tests each one with GetUnsettledReason. For remote or map-less sessions it also requires two
 * identical consecutive samples before reporting Settled. The describe helpers render snapshots as
 * one-line text.
 */
using System.Linq;

namespace Camera.GstLiveStreamerAndEncoder
{
    /// <summary>
    /// Raw result for one monitor; InfoOk false means its details could not be read, and
    /// FromMonitors then counts it as unusable.
    /// </summary>
    internal sealed class MonitorRecord
    {
        public readonly bool InfoOk;
        public readonly string DeviceName;
        public readonly bool Primary;
        public readonly int X;
        public readonly int Y;
        public readonly int W;
        public readonly int H;

        internal MonitorRecord(bool infoOk, string deviceName, bool primary,
            int x, int y, int width, int height)
        {
            this.InfoOk = infoOk;
            this.DeviceName = deviceName;
            this.Primary = primary;
            this.X = x;
            this.Y = y;
            this.W = width;
            this.H = height;
        }

        /// <summary>
        /// Placeholder for a monitor whose query failed: InfoOk is false and every other field is
        /// empty or zero.
        /// </summary>
        internal static MonitorRecord Failed()
        {
            return new MonitorRecord(false, null, false, 0, 0, 0, 0);
        }
    }

    /// <summary>
    ///     A snapshot of the monitor inventory.
    /// </summary>
    internal sealed class LiveScreenSample
    {
        public readonly System.Collections.Generic.IList<LiveScreenRow> Screens;
        public readonly int RealMonitorCount;
        public readonly int UnusableMonitors;

        private LiveScreenSample(System.Collections.Generic.IList<LiveScreenRow> screens,
            int realMonitorCount, int unusableMonitors)
        {
            this.Screens = screens;
            this.RealMonitorCount = realMonitorCount;
            this.UnusableMonitors = unusableMonitors;
        }

        /// <summary>
        /// Returns the bounds as {x, y, width, height}. Without multi-monitor support the primary
        /// size is anchored at the origin, so a 1920x1080 primary gives {0,0,1920,1080}; otherwise
        /// the virtual desktop rectangle is returned unchanged.
        /// </summary>
        internal static int[] FallbackBounds(bool multiMonitorSupport,
            int virtualX, int virtualY, int virtualWidth, int virtualHeight,
            int primaryWidth, int primaryHeight)
        {
            if (!multiMonitorSupport)
            {
                return new[] { 0, 0, primaryWidth, primaryHeight };
            }

            return new[] { virtualX, virtualY, virtualWidth, virtualHeight };
        }

        internal static LiveScreenSample FromMonitors(
            System.Collections.Generic.IList<MonitorRecord> records,
            int virtualX, int virtualY, int virtualWidth, int virtualHeight)
        {
            var list = new System.Collections.Generic.List<LiveScreenRow>();
            int unusable = 0;
            // Each row receives the record's index i rather than its position in the list, so
            // skipped records leave gaps. For example, if record 1 of 3 fails, the rows carry 0
            // and 2.
            for (int i = 0; i < records.Count; i++)
            {
                MonitorRecord r = records[i];
                if (!r.InfoOk)
                {
                    unusable++;
                    continue;
                }

                if (string.IsNullOrEmpty(r.DeviceName))
                {
                    unusable++;
                    continue;
                }

                list.Add(new LiveScreenRow(i, r.DeviceName, r.Primary,
                    r.X, r.Y, r.W, r.H));
            }

            // Taken before the fallback row is added, so RealMonitorCount counts only rows built
            // from real monitors.
            int realCount = list.Count;

            // The synthetic "Full screen" row covering the virtual desktop is added only when no
            // records came in at all. If records exist but every one was unusable, Screens stays
            // empty.
            if (records.Count == 0)
            {
                list.Add(new LiveScreenRow(0, "Full screen", true,
                    virtualX, virtualY, virtualWidth, virtualHeight));
            }

            return new LiveScreenSample(list, realCount, unusable);
        }
    }

    /// <summary>
    ///     Live-display queries: every set comes from one
    ///     LiveScreenSample.
    /// </summary>
    internal static class LiveDisplays
    {
        /// <summary>
        /// Each call takes a fresh sample, so separate calls to these methods can see different
        /// monitor sets. With no monitor records, the list holds the "Full screen" fallback name.
        /// </summary>
        internal static string[] GetDeviceNames()
        {
            return EnumDisplayDevicesWrapper.GetLiveScreenSample()
                .Screens
                .Select(screen => screen.DeviceName)
                .ToArray();
        }

        /// <summary>
        /// Returns null when no row is marked primary.
        /// </summary>
        internal static string GetPrimaryDeviceName()
        {
            return EnumDisplayDevicesWrapper.GetLiveScreenSample()
                .Screens
                .FirstOrDefault(screen => screen.Primary)?.DeviceName;
        }
    }

    /// <summary>
    ///     One snapshot of the display enumeration: the screen
    ///     sample, the monitor ids by device name, the
    ///     display-config slot map (when available), and whether
    ///     the session is a remote session.
    /// </summary>
    internal sealed class DisplayEnumerationSnapshot
    {
        public readonly LiveScreenSample Sample;
        public readonly System.Collections.Generic.IDictionary<string, string> StrictMonitorIds;
        public readonly DisplaySlotMap CachedMap;
        public readonly bool IsRdpSession;

        internal DisplayEnumerationSnapshot(LiveScreenSample sample,
            System.Collections.Generic.IDictionary<string, string> strictMonitorIds,
            DisplaySlotMap cachedMap,
            bool isRdpSession)
        {
            this.Sample = sample;
            this.StrictMonitorIds = strictMonitorIds;
            this.CachedMap = cachedMap;
            this.IsRdpSession = isRdpSession;
        }
    }

    internal sealed class SettleResult
    {
        public readonly SettleOutcome Outcome;
        public readonly int Samples;
        public readonly int WaitedMs;
        public readonly DisplayEnumerationSnapshot Last;
        public readonly string Reason;
        internal SettleResult(SettleOutcome outcome, int samples, int waitedMs, DisplayEnumerationSnapshot last, string reason) { Outcome=outcome; Samples=samples; WaitedMs=waitedMs; Last=last; Reason=reason; }
    }

    /// <summary>
    ///     Samples the display enumeration until it meets the
    ///     settle preconditions, the caller asks to stop, or the
    ///     wait bound expires.
    /// </summary>
    internal static class DisplayEnumerationSettle
    {
        internal const int DefaultMaxWaitMs = 3000;
        internal const int DefaultStepMs = 250;

        /// <summary>
        ///     The settle preconditions as a pure predicate: null
        ///     when the snapshot meets them, otherwise the reason
        ///     sampling must continue.
        /// </summary>
        internal static string GetUnsettledReason(DisplayEnumerationSnapshot snapshot)
        {
            // Checks run in a fixed order, and the first failure is the reason returned: no real
            // monitors, then unusable records, then screens without an id, then slot-map problems.
            LiveScreenSample sample = snapshot.Sample;
            if (sample.RealMonitorCount == 0)
            {
                return "no-monitors";
            }

            if (sample.UnusableMonitors > 0)
            {
                return "unusable-monitors";
            }

            foreach (LiveScreenRow screen in sample.Screens)
            {
                // Every screen needs a non-blank id under its device name; a null id table fails
                // on the first screen.
                if (snapshot.StrictMonitorIds == null
                    || !snapshot.StrictMonitorIds.TryGetValue(screen.DeviceName, out string ignoredGuid)
                    || string.IsNullOrWhiteSpace(ignoredGuid))
                {
                    return "monitor-record-without-guid: "
                           + Camera.Common.Extensions.TrimExtraSymbols(screen.DeviceName);
                }
            }

            string ignoredName;
            int? ignoredSlot;
            DisplaySlotMap map = snapshot.CachedMap;
            // Without a usable slot map the snapshot counts as settled here. WaitUntilSettled then
            // applies its own stability check instead.
            if (map == null || !map.Available)
            {
                return null;
            }

            // For remote sessions only this test is applied; the per-screen identity and count
            // checks below are skipped.
            if (snapshot.IsRdpSession)
            {
                return sample.Screens.All(screen => WindowsDisplaySlotProvider.TryResolveConsoleIdentity(
                        screen.DeviceName, map, out ignoredName, out ignoredSlot))
                    ? "missing-slot-map"
                    : null;
            }

            foreach (LiveScreenRow screen in sample.Screens)
            {
                if (!WindowsDisplaySlotProvider.TryResolveConsoleIdentity(
                        screen.DeviceName, map, out ignoredName, out ignoredSlot))
                {
                    return "monitor-without-identity: "
                           + Camera.Common.Extensions.TrimExtraSymbols(screen.DeviceName);
                }
            }

            // More map slots than real monitors means the enumeration has not yet reported every
            // monitor. For example, 2 monitors against a 3-slot map returns
            // "missing-monitor-record".
            if (sample.RealMonitorCount < map.SlotByGdiName.Count)
            {
                return "missing-monitor-record";
            }

            return null;
        }

        /// <summary>
        ///     True when the reason is one that further sampling
        ///     will not fix.
        /// </summary>
        internal static bool IsFixedUntilRestart(string reason) => reason != null
            && (reason.StartsWith("duplicate-slot", System.StringComparison.Ordinal)
                || reason == "enum-error");

        /// <summary>
        /// The sleep and stop callbacks are injected, so the loop's timing is controlled by the
        /// caller. WaitedMs sums the requested steps rather than measured time.
        /// </summary>
        internal static SettleResult WaitUntilSettled(System.Func<DisplayEnumerationSnapshot> sample,
            System.Func<bool> shouldStop, System.Action<int> sleep, int maxWaitMs = DefaultMaxWaitMs,
            int stepMs = DefaultStepMs)
        {
            DisplayEnumerationSnapshot last = null;
            DisplayEnumerationSnapshot previous = null;
            string unsettled = null;
            int samples = 0;
            int waited = 0;
            while (true)
            {
                samples++;
                previous = last;
                last = sample();
                // When the session is remote or the map is unusable, passing the preconditions is
                // not enough; the screens must also match the previous sample. On the first pass
                // previous is null, so at least two samples are needed in that case.
                unsettled = GetUnsettledReason(last)
                            ?? ((last.IsRdpSession || last.CachedMap == null || !last.CachedMap.Available)
                                && !SameScreenIdentity(previous, last)
                                    ? "session-not-stable"
                                    : null);
                if (unsettled == null)
                {
                    return new SettleResult(SettleOutcome.Settled, samples, waited,
                        last, null);
                }

                // The bound is checked before sleeping. With the defaults of 3000 and 250,
                // sampling happens at waited values 0, 250, …, 3000, which gives at most 13
                // samples before NotSettled.
                if (waited >= maxWaitMs)
                {
                    return new SettleResult(SettleOutcome.NotSettled, samples, waited,
                        last, unsettled);
                }

                sleep(stepMs);
                waited += stepMs;

                // The stop request is checked after each sleep, before the next sample. The result
                // then carries the last snapshot and its reason.
                if (shouldStop())
                {
                    return new SettleResult(SettleOutcome.Stopped, samples, waited,
                        last, unsettled);
                }
            }
        }

        /// <summary>
        /// Compares screens position by position, so the same monitors listed in a different order
        /// count as different. Device names are compared case-insensitively; the flags, bounds and
        /// source numbers must match exactly.
        /// </summary>
        internal static bool SameScreenIdentity(DisplayEnumerationSnapshot previous,
            DisplayEnumerationSnapshot current)
        {
            // A missing snapshot never matches, which is how the first sample of a wait is forced
            // to be followed by another.
            if (previous == null || current == null)
            {
                return false;
            }

            System.Collections.Generic.IList<LiveScreenRow> before = previous.Sample?.Screens;
            System.Collections.Generic.IList<LiveScreenRow> after = current.Sample?.Screens;
            if (before == null || after == null || before.Count != after.Count
                || previous.IsRdpSession != current.IsRdpSession)
            {
                return false;
            }

            for (int i = 0; i < before.Count; i++)
            {
                LiveScreenRow a = before[i];
                LiveScreenRow b = after[i];
                if (!string.Equals(a.DeviceName, b.DeviceName,
                        System.StringComparison.OrdinalIgnoreCase)
                    || a.Primary != b.Primary
                    || a.X != b.X
                    || a.Y != b.Y
                    || a.W != b.W
                    || a.H != b.H
                    || a.SourceNumber != b.SourceNumber)
                {
                    return false;
                }
            }

            return true;
        }

        internal static string DescribeScreens(
            System.Collections.Generic.IEnumerable<LiveScreenRow> rows)
        {
            // Formats each screen as name, "*" if primary, then (x,y,WxH), joined by "; ". For
            // example: DISPLAY1*(0,0,1920x1080); DISPLAY2(1920,0,1280x1024).
            return string.Join("; ", rows.Select(r => string.Format("{0}{1}({2},{3},{4}x{5})",
                r.DeviceName, r.Primary ? "*" : "", r.X, r.Y, r.W, r.H)));
        }

        internal static string DescribeSnapshot(DisplayEnumerationSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return "<no-snapshot>";
            }

            // A null id table is shown as "<enum-unavailable>" so that it can be told apart from
            // an empty one, which renders as "{  }".
            string idParts = snapshot.StrictMonitorIds == null
                ? "<enum-unavailable>"
                : string.Join(", ", snapshot.StrictMonitorIds.Select(
                    pair => pair.Key + "=" + pair.Value));

            // Reads Sample without a null check, so any non-null snapshot passed here must carry a
            // sample.
            return string.Format("sample: rdp={0}, screens=[{1}], ",
                    snapshot.IsRdpSession, DescribeScreens(snapshot.Sample.Screens))
                + string.Format("monitors={0}, unusable={1}",
                    snapshot.Sample.RealMonitorCount, snapshot.Sample.UnusableMonitors)
                + ", enum-gdi-to-guid={ "
                + idParts
                + " }, map="
                + (snapshot.CachedMap == null
                    ? "<none>"
                    : (snapshot.CachedMap.Available
                        ? "" + snapshot.CachedMap.SlotByGdiName.Count + "-slots"
                        : "unavailable: " + snapshot.CachedMap.Reason));
        }
    }
}
