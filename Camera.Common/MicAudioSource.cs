/*
 * Microphone audio source that passes name, channel count and source number to the AudioSource
 * base and derives DeviceId from the device path once, at construction.
 */
using System.Runtime.Serialization;

namespace Camera.Common
{
	[DataContract]
	[KnownType(typeof(MicAudioSource))]
	public class MicAudioSource : AudioSource
	{
		public string InternalName { get; }
		public string DevicePath { get; }

		public MicAudioSource(string name, string internalName, string dshowDevicePath,
			int sourceNumber, int numOfChannels)
			: base(name, numOfChannels, sourceNumber)
		{
			InternalName = internalName;
			DevicePath = dshowDevicePath;
			DeviceId = ExtractDeviceId(dshowDevicePath);
		}

		public string DeviceId { get; private set; }

		/// <summary>
		/// Returns the text after the first "wave_" (case-insensitive), cut just past the
		/// underscore of a later "_Item". For example, "x wave_{A1}_Item2" yields "{A1}_". Returns
		/// null when the path is blank or has no "wave_".
		/// </summary>
		private string ExtractDeviceId(string device)
		{
			if (string.IsNullOrWhiteSpace(device))
				return null;

			var waveIndex = device.IndexOf("wave_", System.StringComparison.OrdinalIgnoreCase);
			if (waveIndex < 0)
				return null;

			var deviceId = device.Substring(waveIndex + 5);
			var indexOfItem = deviceId.IndexOf("_Item", System.StringComparison.OrdinalIgnoreCase);
			return indexOfItem <= 0 ? deviceId : deviceId.Substring(0, indexOfItem + 1);
		}

		public override AudioDeviceType DeviceType => AudioDeviceType.Mic;
	}
}
