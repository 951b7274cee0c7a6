/*
 * Describes a controller type that accepts RTSP, HTTP, File or Image video of any encoding and
 * offers H.264 output with adjustable frame rate, bitrate, key-frame distance, rotation and
 * overlay, but fixed resolution. Capability arrays are built on first read and cached in private
 * fields.
 */
using System.Runtime.Serialization;
using System.Windows.Forms;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.External
{
	[DataContract]
	[KnownType(typeof(ExternalSourceStreamingControllerType))]
	class ExternalSourceStreamingControllerType : GStreamingControllerTypeBase
	{
		#region Private fields
		/// <summary>
		/// Null until the matching property is first read; then the cached array is returned on
		/// every later read.
		/// </summary>
		private AudioEncoderCapability[] audioEncoderCapabilities;
		private VideoEncoderCapability[] videoEncoderCapabilities;
		#endregion

		#region Implemented abstract members of StreamingControllerTypeBase
		public override AudioEncoderCapability[] AudioEncoderCapabilities
		{
			get
			{
				return audioEncoderCapabilities ??
					(audioEncoderCapabilities = new[] {
							new AudioEncoderCapability(
								AudioEncodingType.G711,
								new[]{64},
								new[]{8}),
							new AudioEncoderCapability(
								AudioEncodingType.AAC,
								new[]{64},
								new[]{48})});
			}
		}

		public override bool IsConcurrentStreamingSupported
		{
            get
            {
                return false;
            }
		}

		public override string Name
		{
			get
			{
				return "ExternalSource";
			}
		}

		public override bool IsHwAccelerated
		{
			get
			{
				return false;
			}
		}

		public override bool IsSingleInstancePerVideoDeviceNumber
		{
			get
			{
				return false;
			}
		}


		public override bool IsMediaSourceSupported(IMediaSource mediaSource)
		{
			// True only for a real audio device that is not an ExternalAudioSource, which makes
			// the source unsupported.
			var audioIsNotedExternalAudioSource =
				mediaSource.HasAudio &&
					mediaSource.AudioSource.DeviceType != AudioDeviceType.None &&
					!(mediaSource.AudioSource is ExternalAudioSource);

			// There is no check on the source encoding, so a File source with a Jpeg default mode
			// and no audio is accepted, unlike the native types.
			return
				!audioIsNotedExternalAudioSource &&
					mediaSource.HasVideo &&
					IsCompatibleVideoDeviceType(
						mediaSource.VideoSource.DeviceType);
		}

		public override bool IsCompatibleVideoDeviceType(VideoDeviceType videoDeviceType)
		{
			return videoDeviceType == VideoDeviceType.Rtsp ||
				videoDeviceType == VideoDeviceType.Http ||
				videoDeviceType == VideoDeviceType.File ||
				videoDeviceType == VideoDeviceType.Image;
		}

		public override VideoEncoderCapability[] VideoEncoderCapabilities
		{
			get
			{
				// Bitrate spans 512 to 10*1024 = 10240 and key-frame distance 1 to 240; frame rate
				// starts at 3 rather than 1.
				return videoEncoderCapabilities ??
					(videoEncoderCapabilities = new[] {
							new VideoEncoderCapability(
								EncodingType.H264,
								new MaxMinRange(3, 60), // StandardFrameRateRange
								new MaxMinRange(512, 10*1024), // StandardBitratesRange
								new MaxMinRange(1, 240), // StandardKeyFrameDistancesRange
								new MaxMinRange(0, 10), // CpuUsageRange
								new MaxMinRange(2, 2), // AudioLagRange
								Constants.AllVideoResolutions)
						});
			}
		}

		/// <summary>
		/// Resolution is the one setting locked here; the rotation, overlay, fps, bitrate and GOP
		/// checks below all return true.
		/// </summary>
		public override bool CanChangeResolution(VideoEncoderCapability capability, VideoModeEx videoMode)
		{
			return false;
		}

		public override bool CanRotate(VideoEncoderCapability capability, VideoModeEx videoMode)
		{
			return true;
		}

		public override bool CanOverlay(VideoEncoderCapability capability, VideoModeEx videoMode)
		{
			return true;
		}

		public override bool CanChangeFps(VideoEncoderCapability capability, VideoModeEx videoMode)
		{
			return true;
		}

		public override bool CanChangeBitrate(VideoEncoderCapability capability, VideoModeEx videoMode)
		{
			return true;
		}

		public override bool CanChangeGop(VideoEncoderCapability capability, VideoModeEx videoMode)
		{
			return true;
		}
		#endregion
	}
}
