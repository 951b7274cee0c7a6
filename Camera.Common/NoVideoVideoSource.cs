/*
 * Video source reporting NoVideo, built with empty base strings and a fixed JPEG mode from
 * CreateVideoMode(1, 1, 1).
 */
using System.Runtime.Serialization;

namespace Camera.Common
{
	[DataContract]
	[KnownType(typeof(NoVideoVideoSource))]
	public class NoVideoVideoSource : ExternalVideoSourceBase
	{
		public NoVideoVideoSource(string name)
			: base(name, string.Empty, string.Empty, MediaExtensions.CreateVideoMode(1, 1, 1, EncodingType.Jpeg))
		{
		}

		public override VideoDeviceType DeviceType => VideoDeviceType.NoVideo;
	}
}
