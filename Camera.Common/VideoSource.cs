/*
 * Abstract base for video sources. It holds the default video mode and derives orientation from
 * it. Subclasses supply device type, mode list and connection sharing.
 */
using System.Runtime.Serialization;

namespace Camera.Common
{
	/// <summary>
	/// Represents any source that can provide video.
	/// </summary>
	[DataContract]
	public abstract class VideoSource : InputSourceBase
	{
		protected VideoSource(string name, int sourceNumber, VideoModeEx defaultVideoMode) :
			base(name, sourceNumber)
		{
			DefaultVideoMode = defaultVideoMode;
		}

		[DataMember]
		public VideoModeEx DefaultVideoMode { get; private set; }

		public VideoSourceOrientation Orientation
		{
			get
			{
				// Only a strictly taller frame is portrait. For example, 720x1280 is Portrait,
				// while a square 1000x1000 is Landscape.
				if (DefaultVideoMode.Resolution.Width < DefaultVideoMode.Resolution.Height)
				{
					return VideoSourceOrientation.Portrait;
				}
				else
				{
					return VideoSourceOrientation.Landscape;
				}
			}
		}

		public abstract bool MultipleConnectionsSupported { get; }

		public abstract VideoDeviceType DeviceType { get; }

		public abstract VideoModeEx[] VideoModes { get; }
	}
}
