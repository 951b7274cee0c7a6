/*
 * A video source for an application window. It always reports one video mode, its default, and
 * lets the window description be swapped while keeping its match settings.
 */
using System.Runtime.Serialization;

namespace Camera.Common
{
	[KnownType(typeof(AppWindowVideoSource))]
	[DataContract]
	public sealed class AppWindowVideoSource : VideoSource
	{
		private VideoModeEx[] videoModes;

		public AppWindowVideoSource(string name, AppWindowInfo appWindowInfo, VideoModeEx videoMode)
			: base(name, 0, videoMode)
		{
			AppWindowInfo = appWindowInfo;
		}

		public override bool MultipleConnectionsSupported
		{
			get { return true; }
		}

		public override VideoDeviceType DeviceType
		{
			get { return VideoDeviceType.AppWindow; }
		}

		public override VideoModeEx[] VideoModes
		{
			get
			{
				// The cache field is not a data member, so after deserialization it is rebuilt
				// from DefaultVideoMode on first access.
				if (videoModes == null)
				{
					videoModes = new[] { DefaultVideoMode };
				}
				return videoModes;
			}
		}

		[DataMember]
		public AppWindowInfo AppWindowInfo { get; private set; }

		public void ReplaceAppWindowInfo(AppWindowInfo newInfo)
		{
			// A null argument clears the info. Otherwise the new info is combined with the current
			// one through WithMatchSettingsOf.
			AppWindowInfo = newInfo?.WithMatchSettingsOf(AppWindowInfo);
		}
	}
}
