/*
 * Describes a controller type for JPEG video from RTSP or HTTP sources. A media source is accepted
 * only if its default video mode is already Jpeg and any real audio device is an
 * ExternalAudioSource. Audio and video capabilities are built once on first read, and every
 * resolution, rotation, overlay, frame rate, bitrate and GOP change is refused.
 */
using System.Runtime.Serialization;
using System.Windows.Forms;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.External
{
	[KnownType(typeof(ExternalNativeJpegControllerType))]
	[DataContract]
	class ExternalNativeJpegControllerType : GStreamingControllerTypeBase
	{
		#region Private fields
		/// <summary>
		/// Both arrays stay null until first read, then hold the array built by their property so
		/// later reads return it unchanged.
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
				return "ExternalNativeJpeg";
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
			// Audio blocks support only when a device other than None is present and is not an
			// ExternalAudioSource.
			var audioIsNotedExternalAudioSource =
				mediaSource.HasAudio &&
					mediaSource.AudioSource.DeviceType != AudioDeviceType.None &&
					!(mediaSource.AudioSource is ExternalAudioSource);

			var videoEncodingTypeIsNotMjpeg =
				mediaSource.HasVideo &&
					mediaSource.VideoSource.DefaultVideoMode.EncodingType != EncodingType.Jpeg;

			// Example: an HTTP source whose default mode is Jpeg passes; an H.264 mode or an Image
			// device type fails. A source with no video always fails.
			return
				!audioIsNotedExternalAudioSource &&
					mediaSource.HasVideo &&
					!videoEncodingTypeIsNotMjpeg &&
					IsCompatibleVideoDeviceType(
						mediaSource.VideoSource.DeviceType);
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
				// The Jpeg frame rate range tops out at 30, below the 60 allowed by the H.264
				// variant; bitrate and key-frame distance are pinned at 2048 and 30.
				return videoEncoderCapabilities ??
					(videoEncoderCapabilities = new[] {
							new VideoEncoderCapability(
								EncodingType.Jpeg,
								new MaxMinRange(1, 30), // StandardFrameRateRange
								new MaxMinRange(2048, 2048), // StandardBitratesRange
								new MaxMinRange(30, 30), // StandardKeyFrameDistancesRange
								new MaxMinRange(0, 10), // CpuUsageRange
								new MaxMinRange(2, 2), // AudioLagRange
								Constants.AllVideoResolutions)
						});
			}
		}

		/// <summary>
		/// Every Can* method here returns false for any capability and mode.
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
