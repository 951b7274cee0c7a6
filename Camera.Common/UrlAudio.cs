/*
 * Audio format of encoder, sample rate and channel count. The constructor sets it without
 * validation, and it is serialized through private setters.
 */
using System.Runtime.Serialization;

namespace Camera.Common
{
	[DataContract]
	[KnownType(typeof(UrlAudio))]
	public class UrlAudio
	{
		[DataMember] public AudioEncodingType Encoder { get; private set; }
		[DataMember] public int SampleRate { get; private set; }
		[DataMember] public int Channels { get; private set; }

		public UrlAudio(AudioEncodingType encoder, int sampleRate, int channels)
		{
			this.Encoder = encoder;
			this.SampleRate = sampleRate;
			this.Channels = channels;
		}
	}
}
