/*
 * Describes a controller type for H.264 video from RTSP or HTTP sources. A media source is
 * accepted only if its default video mode is already H.264 and any real audio device is an
 * ExternalAudioSource. Audio and video capabilities are fixed, and changes to resolution,
 * rotation, overlay, frame rate, bitrate and GOP are all refused.
 */
using System.Runtime.Serialization;
using System.Windows.Forms;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.External
{
	[DataContract]
	[KnownType(typeof(ExternalNativeH264ControllerType))]
	class ExternalNativeH264ControllerType : GStreamingControllerTypeBase
	{
		#region Private fields
		/// <summary>
		/// Both arrays stay null until their property is first read; after that, every read returns
		/// that same cached instance.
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
				return "ExternalNativeH264";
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
			// True only when a real audio device (DeviceType not None) is present and is not an
			// ExternalAudioSource; a source with no audio leaves this false.
			var audioIsNotedExternalAudioSource =
				mediaSource.HasAudio &&
					mediaSource.AudioSource.DeviceType != AudioDeviceType.None &&
					!(mediaSource.AudioSource is ExternalAudioSource);

			var videoEncodingTypeIsNotH264 =
				mediaSource.HasVideo &&
					mediaSource.VideoSource.DefaultVideoMode.EncodingType != EncodingType.H264;

			// Example: an RTSP source with an H.264 default mode and no audio is supported; the
			// same source with a Jpeg mode, a File device type or no video is rejected.
			return
				!audioIsNotedExternalAudioSource &&
					mediaSource.HasVideo &&
					!videoEncodingTypeIsNotH264 &&
					IsCompatibleVideoDeviceType(
						mediaSource.VideoSource.DeviceType);
		}

		public override bool CanChangeAudioEncoder(IMediaSource mediaSource)
		{
			// An AudioSource that is null or of any type other than ExternalAudioSource yields
			// true, because `is` is false for null.
			return mediaSource.AudioSource is ExternalAudioSource == false;
		}

		public override bool IsCompatibleVideoDeviceType(VideoDeviceType videoDeviceType)
		{
			return videoDeviceType == VideoDeviceType.Rtsp ||
				videoDeviceType == VideoDeviceType.Http;
		}

		public override VideoEncoderCapability[] VideoEncoderCapabilities
		{
			get
			{
				// Bitrate and key-frame distance have equal bounds, so each allows exactly one
				// value (2048 and 30), while frame rate spans 1 to 60.
				return videoEncoderCapabilities ??
					(videoEncoderCapabilities = new[] {
							new VideoEncoderCapability(
								EncodingType.H264,
								new MaxMinRange(1, 60), // StandardFrameRateRange
								new MaxMinRange(2048, 2048), // StandardBitratesRange
								new MaxMinRange(30, 30), // StandardKeyFrameDistancesRange
								new MaxMinRange(0, 10), // CpuUsageRange
								new MaxMinRange(2, 2), // AudioLagRange
								Constants.AllVideoResolutions)
						});
			}
		}

		/// <summary>
		/// This and the five Can* methods below return false regardless of the capability and mode
		/// passed in.
		/// </summary>
		public override bool CanChangeResolution(VideoEncoderCapability capability, VideoModeEx videoMode)
		{
			return false;
		}

		public override bool CanRotate(VideoEncoderCapability capability, VideoModeEx videoMode)
		{
			return false;
		}

		public override bool CanOverlay(VideoEncoderCapability capability, VideoModeEx videoMode)
		{
			return false;
		}

		public override bool CanChangeFps(VideoEncoderCapability capability, VideoModeEx videoMode)
		{
			return false;
		}

		public override bool CanChangeBitrate(VideoEncoderCapability capability, VideoModeEx videoMode)
		{
			return false;
		}

		public override bool CanChangeGop(VideoEncoderCapability capability, VideoModeEx videoMode)
		{
			return false;
		}
		#endregion
	}
}
