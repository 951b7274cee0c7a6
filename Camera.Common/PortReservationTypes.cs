/*
 * Field-only types carrying port reservation inputs and results: an owner identity with a
 * comparison helper, a launch plan of RTSP and ONVIF bindings, requests for current and legacy
 * seed values, and expected shared ports with a fallback.
 */
namespace Camera.Common
{
	public sealed class OwnerKey
	{
		public string Kind;
		public string Id;

		/// <summary>
		/// Returns false if either key is null, including when both are. A null Id counts as empty,
		/// so null and "" Ids match, while Kind is compared as given.
		/// </summary>
		public static bool SameAs(OwnerKey a, OwnerKey b)
		{
			if (a == null || b == null)
				return false;
			return Extensions.IsEqual(a.Kind, b.Kind)
				&& Extensions.IsEqual(a.Id ?? "", b.Id ?? "");
		}
	}

	public sealed class LaunchPortPlan
	{
		public PortBindingPlan Rtsp;
		public PortBindingPlan[] OnvifPorts;
		/// <summary>True if any planned binding is still unconfirmed (dynamic port).</summary>
		public bool HasUnconfirmedBinding;
	}

	public sealed class PortReservationRequest
	{
		public OwnerKey Owner;
		public CameraInstanceMode Mode;
		public CameraLaunchMode LaunchMode;
		public bool UseDynamicRtsp;
		public int StaticRtspPort;
		public bool UseDynamicOnvif;
		public int StaticOnvifPort;
		public int OnvifCameraCount;
		public RtspWindow RtspWindow;
		public OnvifWindow OnvifWindow;
		public int? CurrentStreamerRtspPort;
	}

	public sealed class LegacySeedRequest
	{
		public OwnerKey Owner;
		public CameraInstanceMode Mode;
		public CameraLaunchMode LaunchMode;
		public bool UseDynamicRtsp;
		public int LegacyRtspSeed;
		public bool UseDynamicOnvif;
		public int LegacyOnvifSeed;
	}

	public sealed class SharedExpectedPorts
	{
		public int? RtspPort;
		public int[] OnvifPorts;

		public bool ShouldWait
		{
			// Waits when an RTSP port is set or the ONVIF array is non-empty; a null or empty
			// array with no RTSP port gives false.
			get
			{
				if (RtspPort != null)
					return true;
				if (OnvifPorts == null)
					return false;
				return OnvifPorts.Length != 0;
			}
		}
	}

	public sealed class SharedPortFallback
	{
		public bool UseDynamicRtsp;
		public int StaticRtspPort;
		public bool UseDynamicOnvif;
		public int StaticOnvifPort;
		public CameraLaunchMode LaunchMode;
	}
}
