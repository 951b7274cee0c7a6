using System;
using System.Linq;
using Camera.Common;
using log4net;

namespace Camera.GstLiveStreamerAndEncoder
{
    /// <summary>
    /// Result-tracking for the live-connections call. Owns the consecutive-failure and
    /// last-known-good bookkeeping, so that a few transient failures keep the previously known
    /// clients for a limited time instead of dropping them on every blip.
    /// </summary>
    internal sealed class LiveConnectionsSampleTracker
    {
        /// <summary>
        /// Window in which a failed poll keeps the last good client list; measured from that list's
        /// sample time, not from the first failure.
        /// </summary>
        internal static readonly TimeSpan KeptListMaxAge = TimeSpan.FromSeconds(60);

        private static readonly ConnectedCient[] NoClients = new ConnectedCient[0];

        private readonly ILog log;
        private Exception lastFailure;

        /// <summary>
        /// Samples are replaced whole, never mutated; volatile lets Current on another thread see
        /// the latest reference without a lock.
        /// </summary>
        private volatile LiveConnectionsSample current = LiveConnectionsSample.NotSampledYet;

        public LiveConnectionsSampleTracker(ILog log)
        {
            this.log = log;
        }

        /// <summary>The latest sample.</summary>
        public LiveConnectionsSample Current
        {
            get { return current; }
        }

        /// <summary>
        /// Resets to the "not sampled yet" state.
        /// </summary>
        public void Reset()
        {
            current = LiveConnectionsSample.NotSampledYet;
            lastFailure = null;
        }

        /// <summary>
        /// One poll: a sample attempt that throws is recorded as a failure.
        /// </summary>
        public LiveConnectionsSample RecordPoll(Func<ConnectedCient[]> sample, Func<DateTime> utcNow)
        {
            ConnectedCient[] clients;
            try
            {
                clients = sample();
            }
            catch (Exception ex)
            {
                // The time is read after sample() returns or throws, so the recorded time marks
                // when the attempt ended.
                return RecordFailure(ex, utcNow());
            }

            return RecordSuccess(clients, utcNow());
        }

        /// <summary>
        /// Successful poll: reset the consecutive-failure count to 0 and refresh the kept list to
        /// the new snapshot. Returns the new sample when the clients changed, otherwise null.
        /// </summary>
        public LiveConnectionsSample RecordSuccess(ConnectedCient[] clients, DateTime utcNow)
        {
            LiveConnectionsSample previous = current;

            // Ignore rows that carry no RTP info or no address.
            clients = (clients ?? NoClients)
                .Where(item => !string.IsNullOrWhiteSpace(item.RtpInfoString)
                    && !string.IsNullOrWhiteSpace(item.IpAddress))
                .ToArray();

            // Only the first success after a run of failures logs recovery, with the count and
            // cause of that run.
            if (previous.Status == LiveConnectionsSampleStatus.Failed)
            {
                log.Info(string.Format("Live connections sample recovered after {0} consecutive failure(s)", previous.ConsecutiveFailures)
                    + "; last failure: " + Describe(lastFailure)
                    + ", last successful sampleUtc=" + FormatUtc(previous.LastSuccessfulSampleUtc));
            }

            lastFailure = null;

            // Any success after NotSampledYet or Failed counts as changed even with identical
            // clients, so the caller gets an Ok sample to push.
            var clientsChanged = previous.Status != LiveConnectionsSampleStatus.Ok
                || !SameReaders(previous.Clients, clients);

            // When nothing changed, the previous array is kept, so consumers holding it still see
            // the same instance.
            var next = new LiveConnectionsSample(
                clientsChanged ? clients : previous.Clients,
                LiveConnectionsSampleStatus.Ok,
                clientsSampledUtc: utcNow,
                lastSuccessfulSampleUtc: utcNow,
                consecutiveFailures: 0);

            current = next;
            return clientsChanged ? next : null; // null: keep the previously pushed list
        }

        /// <summary>
        /// Failed poll: keep the previously pushed list while its sample is younger than
        /// KeptListMaxAge; otherwise clear it. Returns the new sample on the first failure or when
        /// the kept list was cleared, otherwise null.
        /// </summary>
        public LiveConnectionsSample RecordFailure(Exception error, DateTime utcNow)
        {
            LiveConnectionsSample previous = current;
            // The failure count restarts at 1 after any non-failed status, including
            // NotSampledYet.
            int failures = previous.Status == LiveConnectionsSampleStatus.Failed
                ? previous.ConsecutiveFailures + 1
                : 1;

            DateTime? sampled = previous.ClientsSampledUtc;

            // Age is zero when no list was ever sampled; keptIsFresh is then false anyway.
            TimeSpan age = sampled.HasValue ? utcNow - sampled.Value : TimeSpan.Zero;
            // A negative age (clock moved backwards) counts as stale and clears the list. Example:
            // sampled 12:00:00, a failure at 12:00:59 keeps it; at 12:01:00 the age equals 60 s
            // and it is cleared.
            bool keptIsFresh = sampled.HasValue && age >= TimeSpan.Zero && age < KeptListMaxAge;

            lastFailure = error;

            // The error with its stack trace is logged once per failure run; later failures are
            // quiet unless the kept list ages out.
            if (failures == 1)
            {
                string message;
                if (keptIsFresh)
                {
                    message = string.Format("Live connections sample failed; keeping {0} client(s)", previous.Clients.Length)
                        + string.Format(" sampled at {0} for up to {1} s", FormatUtc(sampled), KeptListMaxAge.TotalSeconds)
                        + ".";
                }
                else
                {
                    message = "Live connections sample failed; no recent client list to keep.";
                }

                log.Error(message, error);
            }

            // Once cleared, ClientsSampledUtc becomes null, so this warning and the extra returned
            // sample happen only once per run.
            bool keptAgedOut = sampled.HasValue && !keptIsFresh;
            if (keptAgedOut)
            {
                log.Warn(string.Format("Live connections sample failed (consecutive #{0}): {1}", failures, Describe(error))
                    + ", kept sampleUtc=" + FormatUtc(sampled)
                    + " aged out, client list cleared.");
            }

            LiveConnectionsSample next;
            if (keptIsFresh)
            {
                next = new LiveConnectionsSample(
                    previous.Clients,
                    LiveConnectionsSampleStatus.Failed,
                    clientsSampledUtc: sampled,
                    lastSuccessfulSampleUtc: previous.LastSuccessfulSampleUtc,
                    consecutiveFailures: failures);
            }
            else
            {
                next = new LiveConnectionsSample(
                    NoClients,
                    LiveConnectionsSampleStatus.Failed,
                    clientsSampledUtc: null,
                    lastSuccessfulSampleUtc: previous.LastSuccessfulSampleUtc,
                    consecutiveFailures: failures);
            }

            current = next;

            // Mid-run failures that change nothing return null; callers must treat null as no new
            // state.
            return failures == 1 || keptAgedOut ? next : null; // null: keep the previously pushed list
        }

        /// <summary>
        /// Order-insensitive: lengths must match and every previous client must match some new one
        /// by address, port and stream URL. A null previous list always counts as changed.
        /// </summary>
        private static bool SameReaders(ConnectedCient[] previous, ConnectedCient[] clients)
        {
            if (previous != null && previous.Length == clients.Length)
            {
                return previous.All(prev => clients.Any(item =>
                    Camera.Common.Extensions.IsEqual(item.IpAddress, prev.IpAddress) && item.Port == prev.Port
                    && Camera.Common.Extensions.IsEqual(GetUrlFromRtpInfo(item.RtpInfoString), GetUrlFromRtpInfo(prev.RtpInfoString))));
            }

            return false;
        }

        private static string GetUrlFromRtpInfo(string rtpInfo)
        {
            // Only rtpInfo with exactly three ';'-separated parts is cut to its first part; any
            // other form is compared whole. Inputs are never null here because such rows were
            // filtered out first.
            var substrings = rtpInfo.Split(';');
            return substrings.Length != 3 ? rtpInfo : substrings[0];
        }

        private static string FormatUtc(DateTime? utc)
        {
            return utc == null ? "n/a" : utc.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string Describe(Exception error)
        {
            return error == null ? "not sampled" : error.GetType().Name + ": " + error.Message;
        }
    }
}
