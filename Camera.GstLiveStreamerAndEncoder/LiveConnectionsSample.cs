/*
 * a snapshot of the connected clients together with the sampling status, both timestamps and the
 * consecutive-failure count, all set once through the internal constructor and exposed through
 * private setters.
 */
namespace Camera.GstLiveStreamerAndEncoder 
{
	using System;

	/// <summary>
	/// a sample of the live connections, with the status of the sampling
	/// </summary>
	internal sealed class LiveConnectionsSample
	{
		internal LiveConnectionsSample(
			ConnectedCient [] clients,
			LiveConnectionsSampleStatus status,
			DateTime?clientsSampledUtc,
			DateTime?lastSuccessfulSampleUtc,
			int consecutiveFailures)
		{
			Clients = clients;
			Status = status;
			ClientsSampledUtc = clientsSampledUtc;
			LastSuccessfulSampleUtc = lastSuccessfulSampleUtc;
			ConsecutiveFailures = consecutiveFailures;
		}

		public ConnectedCient [] Clients { get; private set; }
		public LiveConnectionsSampleStatus Status { get; private set; }
		public DateTime? ClientsSampledUtc { get; private set; }
		public DateTime? LastSuccessfulSampleUtc { get; private set; }
		public int ConsecutiveFailures { get; private set; }

		/// <summary>
		/// shared starting value before any sampling: Clients is null rather than an empty array,
		/// both timestamps are null and failures are zero, so readers of Clients must allow for
		/// null.
		/// </summary>
		internal static readonly LiveConnectionsSample NotSampledYet = new LiveConnectionsSample (
			null, LiveConnectionsSampleStatus.NotSampledYet, null, null, 0);
	}
}
