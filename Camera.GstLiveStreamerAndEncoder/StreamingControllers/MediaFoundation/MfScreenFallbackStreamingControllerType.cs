/*
 * Describes the Media Foundation screen-capture back end to the rest of the streamer: its name,
 * its capability flags, the encoders it offers and the media sources it accepts. A source
 * qualifies only if its video comes from a screen or screen area, it has no real audio device, and
 * its default mode is at least 320 by 200. The audio and video encoder lists are built on first
 * read and then cached in the instance fields. The DataContract and KnownType attributes let the
 * type be serialized with the other controller types.
 */
using System.Runtime.Serialization;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.MediaFoundation {
	[KnownType(typeof(MfScreenFallbackStreamingControllerType))]
	[DataContract]
	class MfScreenFallbackStreamingControllerType : GStreamingControllerTypeBase {
		/// <summary>
		/// Prefix of the type name, telling Media Foundation back ends apart from GStreamer ones.
		/// </summary>
		private const string internalNameNamespace = "MediaFoundation.";

		/// <summary>
		/// Both fields stay null until the matching getter first runs and fill it; after that the
		/// stored array is returned on every read.
		/// </summary>
		private AudioEncoderCapability[] audioEncoderCapabilities;
		private VideoEncoderCapability[] videoEncoderCapabilities;

		public override AudioEncoderCapability[] AudioEncoderCapabilities {
			// Built once on first read: G711 with 64 and 8 and AAC with 64 and 48, each value
			// wrapped in a one-element array.
			get { return audioEncoderCapabilities ?? (audioEncoderCapabilities = new[] {
				new AudioEncoderCapability(AudioEncodingType.G711, new []{64}, new []{ 8 }),
				new AudioEncoderCapability(AudioEncodingType.AAC, new []{64}, new []{ 48 })
			}); }
		}

		public override bool IsConcurrentStreamingSupported {
			get { return false;
			}
		}
		
		public override string Name {
			// Yields "MediaFoundation.MfScreenFallback"; the prefix keeps this name apart from
			// GStreamer controller names.
			get { return internalNameNamespace +
				"MfScreenFallback"; }
		}

		public override bool IsHwAccelerated {
			get { return true; }
		}

		public override bool IsSingleInstancePerVideoDeviceNumber {
			get { return true; }
		}

		public override bool IsFallbackSupported {
			get { return true; }
		}

		public override int Ranking {
			// The rank is the integer value of the Hardware acceleration member, so renumbering
			// that enum changes the rank.
			get { return (int)HwAccelerationType.Hardware; }
		}

		public override bool IsMediaSourceSupported(IMediaSource mediaSource) {
			// Audio is compatible only when the source has no audio or its audio device type is
			// None, so any real audio device rejects the source.
			bool hasCompatibleAudioDevice = !mediaSource.HasAudio || mediaSource.AudioSource.DeviceType == AudioDeviceType.None;

			// Because of short-circuit evaluation, VideoSource is never read when HasVideo is
			// false.
			bool hasVideo = mediaSource.HasVideo && IsCompatibleVideoDeviceType(mediaSource.VideoSource.DeviceType);

			if (!hasVideo)
				return false;

			// Read only after the HasVideo result is checked, so VideoSource is present here.
			VideoResolution resolution = mediaSource.VideoSource.DefaultVideoMode.Resolution;

			// For example, 1920x1080 with no audio returns true, while 320x180 fails on the 200
			// height minimum.
			return hasCompatibleAudioDevice && hasVideo && resolution.Width >= 320 && resolution.Height >= 200;
		}

		public override bool IsCompatibleVideoDeviceType(VideoDeviceType videoDeviceType) {
			return videoDeviceType == VideoDeviceType.Screen || videoDeviceType == VideoDeviceType.ScreenArea;
		}

		public override bool CanChangeResolution(VideoEncoderCapability capability, VideoModeEx videoMode) {
			return true;
		}

		public override bool CanRotate(VideoEncoderCapability capability, VideoModeEx videoMode) {
			return true;
		}

		public override bool CanOverlay(VideoEncoderCapability capability, VideoModeEx videoMode) {
			return true;
		}

		public override bool CanChangeFps(VideoEncoderCapability capability, VideoModeEx videoMode) {
			return true;
		}

		public override bool CanChangeBitrate(VideoEncoderCapability capability, VideoModeEx videoMode) {
			return true;
		}

		public override bool CanChangeGop(VideoEncoderCapability capability, VideoModeEx videoMode) {
			return true;
		}

		public override VideoEncoderCapability[] VideoEncoderCapabilities {
			get {
				// Whichever branch runs first stores its array, and later reads return that cached
				// array even if the H265 flag changes afterwards.
				if (GLiveStreamer.ServerInitializationResult.HasH265)
					return videoEncoderCapabilities	?? (videoEncoderCapabilities =
						new[] {
							H264Capability,
							H265Capability
						});
				return videoEncoderCapabilities	?? (videoEncoderCapabilities =
					new[] {
						H264Capability,
					});
			}
		}

		/// <summary>
		/// Each read creates a new capability object, but the cached array holds only the instances
		/// made on the first read.
		/// </summary>
		private VideoEncoderCapability H264Capability { get { return new VideoEncoderCapability(EncodingType.H264,
			new MaxMinRange(3, 60),
			new MaxMinRange(512, 10240),
			new MaxMinRange(1, 240),
			new MaxMinRange(0, 10),
			new MaxMinRange(2, 2),
			Constants.AllVideoResolutions);}}
		
		/// <summary>
		/// Takes the same ranges and resolution list as H264 and differs only in encoding type.
		/// </summary>
		private VideoEncoderCapability H265Capability { get { return new VideoEncoderCapability(EncodingType.H265,
			new MaxMinRange(3, 60),
			new MaxMinRange(512, 10240),
			new MaxMinRange(1, 240),
			new MaxMinRange(0, 10),
			new MaxMinRange(2, 2),
			Constants.AllVideoResolutions);}}
	}

}
