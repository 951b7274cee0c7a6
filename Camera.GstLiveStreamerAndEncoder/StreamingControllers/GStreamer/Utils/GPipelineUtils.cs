/*
 * Assembles GStreamer launch descriptions as plain strings: capture helpers give the start of a
 * chain, and the Build methods append conversion, scaling, overlays, an encoder or parser and an
 * RTP payloader, then an optional audio branch. Every join goes through Link, which trims and
 * inserts exactly one separator, so pieces may end with or without an open link. Codec choices all
 * go through Codec, a lower-cased enum name, with a fallback case in each switch. Text placed
 * inside quotes passes through Escape first.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Utils
{
    /// <summary>
    /// Builds the gst-launch strings the RTSP server mounts. A capture piece ends with its last
    /// element (no trailing link). Asked with markers, an encoded capture ends with
    /// DecoderInsertionMarker, where the controller splices its decoder
    /// when it re-encodes; without markers the caller decodes. The builders link the capture to
    /// the encoder and the RTP payloaders,
    /// named pay0 (video, or audio when there is no video) and pay1 (audio beside video). A source
    /// whose own audio is streamed is named "src", and its audio branch starts at "src.".
    /// Codecs are matched by enum name, so JPEG/Jpeg/MJPEG and AAC/Aac read the same.
    /// </summary>
    internal static class GPipelineUtils
    {
        internal const string SourceName = "src";

        /// <summary>
        /// Ends an encoded capture asked with markers: the controller puts its decoder here or
        /// drops the marker.
        /// </summary>
        internal const string DecoderInsertionMarker = "<decoder-marker>";

        /// <summary>
        /// Video pipeline: capture, scaling to the encoder resolution, rotation, overlay, trial
        /// mark, encoder and payloader; the source's own audio branch follows when the profile
        /// streams it.
        /// </summary>
        public static string BuildPipelineWithEncoder(IMediaSource mediaSource, string capturePipeline, IMediaProfile profile, bool isTrial,
            string beforeEncoderPipelinePiece, bool addFpsToEncoderCaps, RtpAggregationMode aggregationMode, bool useOpenh264)
        {
            var video = profile.VideoEncoderConfiguration;
            // A marker still present is removed here, so the capture links straight to the next
            // element with no decoder between them.
            var sb = new StringBuilder(capturePipeline.Replace(DecoderInsertionMarker, string.Empty).TrimEnd());
            if (!string.IsNullOrWhiteSpace(beforeEncoderPipelinePiece))
            {
                Link(sb, beforeEncoderPipelinePiece.Trim());
            }

            Link(sb, "videoconvert ! videoscale");
            // For example, 1280x720 at Fps 15 with addFpsToEncoderCaps gives "videoconvert !
            // videoscale ! videorate ! video/x-raw,width=1280,height=720,framerate=15/1"; with Fps
            // 0 both videorate and the framerate are left out.
            var caps = "video/x-raw,width=" + video.Resolution.Width + ",height=" + video.Resolution.Height;
            if (addFpsToEncoderCaps && video.Fps > 0)
            {
                Link(sb, "videorate");
                caps += ",framerate=" + video.Fps + "/1";
            }

            Link(sb, caps);
            // Rotation comes after the size caps, so a 90-degree flip hands the encoder swapped
            // dimensions, such as 720x1280 from 1280x720.
            var flip = GetVideoFlipMethod(mediaSource?.Rotation);
            if (flip != null)
            {
                Link(sb, "videoflip method=" + flip);
            }

            var overlay = mediaSource?.VideoOverlay;
            // Custom text needs the overlay enabled, its switch on and a non-empty text; the
            // cursor switch is used by the screen capture instead.
            if (overlay != null && overlay.IsEnabled && overlay.IsCustomText && !string.IsNullOrEmpty(overlay.CustomText))
            {
                Link(sb, "textoverlay text=\"" + Escape(overlay.CustomText) + "\" valignment=top halignment=left");
            }

            if (overlay != null && overlay.IsEnabled && overlay.IsTimestamp)
            {
                Link(sb, "clockoverlay time-format=\"%Y-%m-%d %H:%M:%S\" valignment=bottom halignment=right");
            }

            if (isTrial)
            {
                Link(sb, "textoverlay text=\"TRIAL\" valignment=center halignment=center font-desc=\"Sans 36\"");
            }

            // A last videoconvert lets the overlays' output format meet what the encoder accepts.
            Link(sb, "videoconvert");
            Link(sb, GetVideoEncoder(video, useOpenh264));
            Link(sb, GetVideoPayloader(video.Encoding, "pay0", aggregationMode));
            // Audio comes last as a separate chain, only when AppendSourceAudio's conditions hold.
            AppendSourceAudio(sb, mediaSource, profile);
            return sb.ToString();
        }

        /// <summary>
        /// Pass-through: the captured stream is already in the profile's encoding; it is parsed
        /// and payloaded only.
        /// </summary>
        public static string BuildPipelineNoTranscoding(IMediaSource mediaSource, string capturePipeline, IMediaProfile profile, RtpAggregationMode aggregationMode)
        {
            // The profile must have a video encoder configuration, of which only the encoding is
            // used; an encoding with no parser case goes straight to the default JPEG payloader.
            var encoding = profile.VideoEncoderConfiguration.Encoding;
            var sb = new StringBuilder(capturePipeline.Replace(DecoderInsertionMarker, string.Empty).TrimEnd());
            var parser = GetVideoParser(encoding);
            if (parser != null)
            {
                Link(sb, parser);
            }

            Link(sb, GetVideoPayloader(encoding, "pay0", aggregationMode));
            AppendSourceAudio(sb, mediaSource, profile);
            return sb.ToString();
        }

        /// <summary>
        /// Microphone branch encoded for the profile: pay1 beside video, pay0 when it is the
        /// only stream.
        /// </summary>
        public static string BuildAudioPipelineString(IMediaSource mediaSource, IMediaProfile profile, ICameraLaunchingSettings launchingSettings)
        {
            var audio = profile.AudioEncoderConfiguration;
            // pay1 only when the profile has both a video source and a video encoder; otherwise
            // the audio is the single stream and takes pay0.
            var payloaderName = profile.HasVideoSource && profile.HasVideoEncoder ? "pay1" : "pay0";
            // GetMicPipeline ends with "! ", so plain concatenation is enough: AAC at SampleRate
            // 16 gives "... audioresample ! audio/x-raw,rate=16000 ! avenc_aac bitrate=... !
            // rtpmp4gpay name=pay1 pt=97".
            return GetMicPipeline(mediaSource, launchingSettings) + GetAudioEncoder(audio) + " ! " + GetAudioPayloader(audio.Encoding, payloaderName);
        }

        /// <summary>
        /// Microphone capture, converted and resampled, open for the next element ("... ! ").
        /// </summary>
        public static string GetMicPipeline(IMediaSource mediaSource, ICameraLaunchingSettings launchingSettings)
        {
            var mic = mediaSource?.AudioSource as MicAudioSource;
            // A source that is not a MicAudioSource, or one without DeviceId, leaves out the
            // device property, so wasapisrc opens its default device.
            var device = mic == null || string.IsNullOrEmpty(mic.DeviceId) ? string.Empty : " device=\"" + Escape(mic.DeviceId) + "\"";
            return "wasapisrc low-latency=true do-timestamp=true" + device + " ! audioconvert ! audioresample ! ";
        }

        /// <summary>
        /// Decoder for an encoded video stream; empty for raw video or an unknown encoding.
        /// </summary>
        public static string GetVideoDecodePipeline(EncodingType? encodingType)
        {
            // A null encoding falls to the default and returns empty, so no decoder is inserted.
            switch (Codec(encodingType))
            {
                case "h264": return "h264parse ! avdec_h264";
                case "h265": return "h265parse ! avdec_h265";
                case "jpeg":
                case "mjpeg": return "jpegparse ! jpegdec";
                case "mpeg4": return "mpeg4videoparse ! avdec_mpeg4";
                case "mpeg2": return "mpegvideoparse ! avdec_mpeg2video";
                default: return string.Empty;
            }
        }

        public static string GetAudioDecodePipeline(AudioEncodingType audioEncodingType)
        {
            // An unknown encoding falls back to decodebin, which picks a decoder at run time.
            switch (Codec(audioEncodingType))
            {
                case "aac":
                case "adtsaaclc": return "aacparse ! avdec_aac";
                case "mp3": return "mpegaudioparse ! avdec_mp3";
                case "g711":
                case "pcm_mulaw": return "mulawdec";
                case "alaw":
                case "pcm_alwaw": return "alawdec";
                case "opus": return "opusparse ! opusdec";
                case "g726": return "avdec_g726";
                case "wav":
                case "rawpcm": return "audioconvert";
                default: return "decodebin";
            }
        }

        /// <summary>
        /// Webcam capture in the connection mode; an encoded mode that will be re-encoded gets the
        /// decoder marker.
        /// </summary>
        public static string GetWebcamCapturePipeline(WebcamVideoSource webcamVideoSource, VideoModeEx videoMode, bool useModeCaps,
            string captureElement, bool shouldEncode, bool withMarkers)
        {
            var sb = new StringBuilder(captureElement.TrimEnd());
            // A capture element that contains decodebin already yields raw video, so the mode caps
            // and the marker are skipped.
            if (captureElement.Contains("decodebin"))
            {
                // The element decodes by itself (Media Foundation source).
                Link(sb, "videoconvert");
                return sb.ToString();
            }

            if (useModeCaps && videoMode?.Resolution != null)
            {
                Link(sb, GetModeCaps(videoMode));
            }

            // The marker is added only for encoded modes about to be re-encoded and asked with
            // markers; it is appended with no separator, and the caller replaces it with a decoder
            // link or with nothing.
            if (withMarkers && shouldEncode && videoMode?.EncodingType != null)
            {
                sb.Append(DecoderInsertionMarker);
            }

            return sb.ToString();
        }

        public static string GetSoftwareScreenCapturePipeline(IMediaSource mediaSource, IMediaProfile mediaProfile, string captureElement, bool withMarkers)
        {
            // The source's video must be a ScreenVideoSource; any other type throws on this cast.
            var screen = (ScreenVideoSource)mediaSource.VideoSource;
            // Frame rate: the profile's encoder first, then the screen's default mode, else 0,
            // which leaves framerate out of the caps.
            var fps = mediaProfile?.VideoEncoderConfiguration?.Fps ?? screen.DefaultVideoMode?.Fps ?? 0;
            var isCursor = mediaSource.VideoOverlay != null && mediaSource.VideoOverlay.IsCursor;
            // Timestamps are off when the profile takes audio, and on when there is no profile.
            var doTimestamp = mediaProfile == null || !mediaProfile.HasAudioSource;
            // Resolution comes from the screen's default mode, not the profile;
            // BuildPipelineWithEncoder scales again to the encoder size.
            return GetSoftwareScreenCapturePipeline(screen, screen.DefaultVideoMode?.Resolution, isCursor, fps, doTimestamp, captureElement, withMarkers);
        }

        /// <summary>
        /// Screen capture of one monitor (the source number) at the given frame rate, scaled to
        /// the given resolution. The GDI and Direct3D 11 elements name their properties differently.
        /// </summary>
        public static string GetSoftwareScreenCapturePipeline(ScreenVideoSource screenVideoSource, VideoResolution resolution, bool isCursor, int fps,
            bool doTimestamp, string captureElement, bool withMarkers)
        {
            var element = captureElement.Trim();
            // For example, "d3d11screencapturesrc" with source 1, cursor on and 10 fps at
            // 1920x1080 gives "d3d11screencapturesrc monitor-index=1 show-cursor=true
            // do-timestamp=true ! d3d11download ! videoconvert ! videorate ! videoscale !
            // video/x-raw,width=1920,height=1080,framerate=10/1"; other elements get monitor= and
            // cursor= instead.
            var isD3D11 = element.StartsWith("d3d11", StringComparison.Ordinal);
            var sb = new StringBuilder(element);
            sb.Append(isD3D11 ? " monitor-index=" : " monitor=").Append(screenVideoSource.SourceNumber);
            sb.Append(isD3D11 ? " show-cursor=" : " cursor=").Append(isCursor ? "true" : "false");
            sb.Append(" do-timestamp=").Append(doTimestamp ? "true" : "false");
            if (isD3D11)
            {
                // d3d11download copies frames from GPU to system memory so the software elements
                // after it can read them.
                Link(sb, "d3d11download");
            }

            Link(sb, "videoconvert ! videorate ! videoscale");
            var caps = "video/x-raw";
            if (resolution != null)
            {
                caps += ",width=" + resolution.Width + ",height=" + resolution.Height;
            }

            if (fps > 0)
            {
                caps += ",framerate=" + fps + "/1";
            }

            Link(sb, caps);
            return sb.ToString();
        }

        /// <summary>
        /// A media file decoded by uridecodebin; only its video is taken.
        /// </summary>
        public static string GetFileCapturePipeline(UrlVideoSource urlVideoSource, bool withMarkers)
        {
            return "uridecodebin uri=\"" + Escape(ToUri(urlVideoSource.Url)) + "\" caps=video/x-raw name=" + SourceName + " ! videoconvert";
        }

        /// <summary>
        /// A still image repeated at the frame rate; a watched image is read from its stable mirror
        /// (overridePath) on every frame, so replacements show.
        /// </summary>
        public static string GetImageCapturePipeline(UrlVideoSource urlVideoSource, bool withMarkers, int? fps, int? width, int? height, string overridePath)
        {
            var path = string.IsNullOrEmpty(overridePath) ? urlVideoSource.Url : overridePath;
            // No frame rate, or one of zero or less, gives one frame per second.
            var rate = fps.HasValue && fps.Value > 0 ? fps.Value : 1;
            var sb = new StringBuilder();
            // Without a mirror the file is decoded once and imagefreeze repeats it; with one,
            // multifilesrc with loop=true reads the file again for every frame, typed by its
            // extension.
            if (string.IsNullOrEmpty(overridePath))
            {
                sb.Append("filesrc location=\"").Append(Escape(path)).Append("\" ! decodebin ! imagefreeze");
            }
            else
            {
                sb.Append("multifilesrc location=\"").Append(Escape(path)).Append("\" loop=true caps=\"")
                  .Append(GetImageCaps(path)).Append(",framerate=").Append(rate).Append("/1\" ! decodebin");
            }

            Link(sb, "videoconvert ! videorate ! videoscale");
            var caps = "video/x-raw";
            // Size is set only when both values are positive; otherwise the caps fix only the
            // frame rate.
            if (width.HasValue && height.HasValue && width.Value > 0 && height.Value > 0)
            {
                caps += ",width=" + width.Value + ",height=" + height.Value;
            }

            Link(sb, caps + ",framerate=" + rate + "/1");
            return sb.ToString();
        }

        /// <summary>
        /// HTTP camera: a multipart (MJPEG) stream is split by multipartdemux, any other stream is
        /// parsed; the video stays encoded.
        /// </summary>
        public static string GetHttpCapturePipeline(HttpVideoSource httpVideoSource, VideoModeEx videoMode, bool captureAudio, bool withMarkers)
        {
            var sb = new StringBuilder("souphttpsrc location=\"" + Escape(httpVideoSource.Url) + "\" is-live=true do-timestamp=true");
            AppendCredentials(sb, httpVideoSource.UserName, httpVideoSource.Password);
            if (httpVideoSource.UseMultipartdemux)
            {
                Link(sb, "multipartdemux");
                // With no encoding in the mode the caps default to image/jpeg; with a resolution
                // they also carry width, height and, when positive, the frame rate.
                Link(sb, GetModeCaps(videoMode, "jpeg"));
            }
            else
            {
                // parsebin is named src, and "src. ! queue" links one of its pads onward, leaving
                // the name for an audio branch to take another.
                Link(sb, "parsebin name=" + SourceName + " " + SourceName + ". ! queue");
            }

            AppendDecoderMarker(sb, withMarkers);
            return sb.ToString();
        }

        /// <summary>
        /// RTSP camera: its video RTP stream depayloaded, still encoded; the source is named so an
        /// audio branch can follow.
        /// </summary>
        public static string GetRtspCapturePipeline(RtspVideoSource rtspVideoSource, VideoModeEx videoMode, bool captureAudio, bool withMarkers)
        {
            var sb = new StringBuilder(GetRtspSource(rtspVideoSource));
            // This caps filter takes only the video RTP pad of rtspsrc; the audio pad stays free
            // for a branch starting at "src.".
            Link(sb, "application/x-rtp,media=video");
            // Known encodings get their depayloader; anything else gets decodebin.
            Link(sb, GetVideoDepayloader(videoMode?.EncodingType));
            AppendDecoderMarker(sb, withMarkers);
            return sb.ToString();
        }

        /// <summary>
        /// RTSP camera re-streamed without transcoding: its video is depayloaded and payloaded
        /// again; its audio, when captured, is encoded for the profile.
        /// </summary>
        public static string GetRtspPassThroughPipeline(RtspVideoSource rtspVideoSource, IMediaProfile profile, bool captureAudio)
        {
            // The camera's own default mode decides the encoding before the profile's encoder,
            // since nothing is re-encoded here.
            var encoding = rtspVideoSource.DefaultVideoMode?.EncodingType ?? profile.VideoEncoderConfiguration?.Encoding;
            var sb = new StringBuilder(GetRtspSource(rtspVideoSource));
            Link(sb, "application/x-rtp,media=video");
            Link(sb, GetVideoDepayloader(encoding));
            var parser = GetVideoParser(encoding);
            if (parser != null)
            {
                Link(sb, parser);
            }

            // Aggregation is always None here, whatever the settings say.
            Link(sb, GetVideoPayloader(encoding, "pay0", RtpAggregationMode.None));
            // Unlike AppendSourceAudio, the audio source type is not checked: captureAudio with an
            // audio source and an audio encoder in the profile is enough.
            if (captureAudio && profile.HasAudioSource && profile.HasAudioEncoder)
            {
                sb.Append(' ').Append(GetSourceAudioBranch(profile));
            }

            return sb.ToString();
        }

        private static void AppendSourceAudio(StringBuilder sb, IMediaSource mediaSource, IMediaProfile profile)
        {
            // Four conditions: the profile takes audio, has an audio encoder, the source's audio
            // is an ExternalAudioSource, and the pipeline names an element "src" followed by a
            // space, as the rtspsrc, parsebin and uridecodebin pieces here do.
            if (profile.HasAudioSource && profile.HasAudioEncoder && mediaSource?.AudioSource is ExternalAudioSource
                && sb.ToString().Contains("name=" + SourceName + " "))
            {
                // Appended after a space, not through Link, so it starts a new chain at "src."
                // instead of linking onto the payloader.
                sb.Append(' ').Append(GetSourceAudioBranch(profile));
            }
        }

        private static string GetSourceAudioBranch(IMediaProfile profile)
        {
            var audio = profile.AudioEncoderConfiguration;
            // The source's audio is decoded whatever its codec and re-encoded for the profile as
            // pay1.
            return SourceName + ". ! queue ! decodebin ! audioconvert ! audioresample ! " + GetAudioEncoder(audio) + " ! " + GetAudioPayloader(audio.Encoding, "pay1");
        }

        private static string GetRtspSource(RtspVideoSource source)
        {
            // rtspsrc takes latency in milliseconds; do-rtcp and keep-alive follow the source's
            // switches.
            var sb = new StringBuilder("rtspsrc location=\"" + Escape(source.Url) + "\" latency=" + source.Latency
                + " do-rtcp=" + (source.EnableRtcp ? "true" : "false") + " do-rtsp-keep-alive=" + (source.EnableKeepAlive ? "true" : "false"));
            AppendCredentials(sb, source.UserName, source.Password);
            // Ends with "name=src src." so the next Link starts from a pad of this element.
            sb.Append(" name=").Append(SourceName).Append(' ').Append(SourceName).Append('.');
            return sb.ToString();
        }

        private static void AppendCredentials(StringBuilder sb, string userName, string password)
        {
            // With no user name no credentials are written; a null password becomes an empty one.
            if (!string.IsNullOrEmpty(userName))
            {
                sb.Append(" user-id=\"").Append(Escape(userName)).Append("\" user-pw=\"").Append(Escape(password ?? string.Empty)).Append('"');
            }
        }

        private static void AppendDecoderMarker(StringBuilder sb, bool withMarkers)
        {
            if (withMarkers)
            {
                sb.Append(DecoderInsertionMarker);
            }
        }

        private static string GetVideoEncoder(IEncoderConfigurationForVideo video, bool useOpenh264)
        {
            // A GovLength of 0 or below becomes 1, a key frame on every frame.
            var gop = Math.Max(1, video.GovLength);
            switch (Codec(video.Encoding))
            {
                // Bitrate is in kbit/s, as x264enc and x265enc take it, while openh264enc and
                // avenc_mpeg4 take bit/s, hence the factor 1000; 2048 gives bitrate=2048 for
                // x264enc and bitrate=2048000 for openh264enc.
                case "h264":
                    return useOpenh264
                        ? "openh264enc bitrate=" + video.Bitrate * 1000 + " gop-size=" + gop + " ! video/x-h264,profile=baseline ! h264parse"
                        : "x264enc tune=zerolatency speed-preset=ultrafast bitrate=" + video.Bitrate + " key-int-max=" + gop + " ! video/x-h264,profile=baseline ! h264parse";
                case "h265":
                    return "x265enc tune=zerolatency speed-preset=ultrafast bitrate=" + video.Bitrate + " key-int-max=" + gop + " ! h265parse";
                case "mpeg4":
                    return "avenc_mpeg4 bitrate=" + video.Bitrate * 1000 + " gop-size=" + gop + " ! mpeg4videoparse";
                // Any other encoding, a null one included, is encoded as JPEG at quality 85.
                default:
                    return "jpegenc quality=85";
            }
        }

        private static string GetVideoParser(EncodingType? encoding)
        {
            switch (Codec(encoding))
            {
                // config-interval=-1 makes the parser insert the parameter sets before every key
                // frame, so a client joining mid-stream can start decoding.
                case "h264": return "h264parse config-interval=-1";
                case "h265": return "h265parse config-interval=-1";
                case "mpeg4": return "mpeg4videoparse";
                case "jpeg":
                case "mjpeg": return "jpegparse";
                default: return null;
            }
        }

        private static string GetVideoDepayloader(EncodingType? encoding)
        {
            switch (Codec(encoding))
            {
                case "h264": return "rtph264depay";
                case "h265": return "rtph265depay";
                case "mpeg4": return "rtpmp4vdepay";
                case "jpeg":
                case "mjpeg": return "rtpjpegdepay";
                // Unknown encodings get decodebin, which outputs raw video rather than a
                // depayloaded stream.
                default: return "decodebin";
            }
        }

        private static string GetVideoPayloader(EncodingType? encoding, string name, RtpAggregationMode aggregationMode)
        {
            switch (Codec(encoding))
            {
                // 96 is a dynamic payload type and 26 the static one for JPEG; config-interval=1
                // resends the parameter sets every second.
                case "h264": return "rtph264pay name=" + name + " pt=96 config-interval=1" + GetAggregateMode(aggregationMode);
                case "h265": return "rtph265pay name=" + name + " pt=96 config-interval=1" + GetAggregateMode(aggregationMode);
                case "mpeg4": return "rtpmp4vpay name=" + name + " pt=96 config-interval=1";
                default: return "rtpjpegpay name=" + name + " pt=26";
            }
        }

        private static string GetAggregateMode(RtpAggregationMode aggregationMode)
        {
            switch (aggregationMode)
            {
                // Only the H.264 and H.265 payloaders take the mode; MPEG-4 and JPEG ignore it.
                case RtpAggregationMode.HikvisionZeroLatency: return " aggregate-mode=zero-latency";
                case RtpAggregationMode.MaxStap: return " aggregate-mode=max-stap";
                default: return string.Empty;
            }
        }

        private static string GetAudioEncoder(IEncoderConfigurationForAudio audio)
        {
            // SampleRate is in kHz: 16 gives rate=16000, and 0 or less gives 8000. A-law, G.726
            // and the μ-law default are fixed at 8000 Hz mono and Opus at 48000 whatever the
            // setting.
            var rate = audio.SampleRate > 0 ? audio.SampleRate * 1000 : 8000;
            switch (Codec(audio.Encoding))
            {
                case "aac":
                // avenc_aac and opusenc take bit/s, hence the factor 1000; lamemp3enc takes kbit/s
                // as given.
                case "adtsaaclc": return "audio/x-raw,rate=" + rate + " ! avenc_aac bitrate=" + audio.Bitrate * 1000;
                case "mp3": return "audio/x-raw,rate=" + rate + " ! lamemp3enc bitrate=" + audio.Bitrate;
                case "alaw":
                case "pcm_alwaw": return "audio/x-raw,rate=8000,channels=1 ! alawenc";
                case "opus": return "audio/x-raw,rate=48000 ! opusenc bitrate=" + audio.Bitrate * 1000;
                case "g726": return "audio/x-raw,rate=8000,channels=1 ! avenc_g726 bitrate=" + audio.Bitrate * 1000;
                case "wav":
                // Raw PCM gets no encoder element, only big-endian 16-bit caps, the format
                // rtpL16pay takes.
                case "rawpcm": return "audio/x-raw,format=S16BE,rate=" + rate;
                default: return "audio/x-raw,rate=8000,channels=1 ! mulawenc";
            }
        }

        private static string GetAudioPayloader(AudioEncodingType encoding, string name)
        {
            // Static payload types 0, 8 and 14 for μ-law, A-law and MPEG audio; the others use the
            // dynamic 97.
            switch (Codec(encoding))
            {
                case "aac":
                case "adtsaaclc": return "rtpmp4gpay name=" + name + " pt=97";
                case "mp3": return "rtpmpapay name=" + name + " pt=14";
                case "alaw":
                case "pcm_alwaw": return "rtppcmapay name=" + name + " pt=8";
                case "opus": return "rtpopuspay name=" + name + " pt=97";
                case "g726": return "rtpg726pay name=" + name + " pt=97";
                case "wav":
                case "rawpcm": return "rtpL16pay name=" + name + " pt=97";
                default: return "rtppcmupay name=" + name + " pt=0";
            }
        }

        private static string GetModeCaps(VideoModeEx videoMode, string defaultCodec = null)
        {
            string media;
            // A known encoding in the mode wins over defaultCodec; both null give raw video caps.
            switch (Codec(videoMode?.EncodingType) ?? defaultCodec)
            {
                case "h264": media = "video/x-h264"; break;
                case "h265": media = "video/x-h265"; break;
                case "jpeg":
                case "mjpeg": media = "image/jpeg"; break;
                case "mpeg4": media = "video/mpeg,mpegversion=4"; break;
                default: media = "video/x-raw"; break;
            }

            if (videoMode?.Resolution == null)
            {
                return media;
            }

            // For example, an H.264 mode at 1920x1080 and 30 fps gives
            // "video/x-h264,width=1920,height=1080,framerate=30/1"; Fps 0 leaves the framerate
            // out.
            var caps = media + ",width=" + videoMode.Resolution.Width + ",height=" + videoMode.Resolution.Height;
            return videoMode.Fps > 0 ? caps + ",framerate=" + videoMode.Fps + "/1" : caps;
        }

        private static string GetImageCaps(string path)
        {
            // The extension is compared lower-cased; a missing or unknown extension is treated as
            // JPEG.
            switch ((Path.GetExtension(path) ?? string.Empty).ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".tif":
                case ".tiff": return "image/tiff";
                default: return "image/jpeg";
            }
        }

        private static string GetVideoFlipMethod(VideoRotation? rotation)
        {
            // Matched by enum member name; null or any other rotation gives no videoflip.
            switch (rotation?.ToString())
            {
                case "R90": return "clockwise";
                case "L90": return "counterclockwise";
                case "RL180": return "rotate-180";
                case "FlipH": return "horizontal-flip";
                case "FlipV": return "vertical-flip";
                default: return null;
            }
        }

        private static string ToUri(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.AbsoluteUri : url;
        }

        private static string Codec(Enum value)
        {
            // A null enum gives null, which every switch sends to its default case.
            return value?.ToString().ToLowerInvariant();
        }

        private static string Escape(string text)
        {
            // Backslashes are doubled before quotes are escaped, since the other order would
            // double the backslash just added: C:\a"b becomes C:\\a\"b.
            return text.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Links the next element with one "!", unless the text already ends with an open link.
        /// </summary>
        private static void Link(StringBuilder sb, string element)
        {
            // Trailing spaces are cut first so the check sees the real last character: "a ! "
            // becomes "a !" and then "a ! b", "a" becomes "a ! b", and an empty builder gets just
            // "b".
            var text = sb.ToString().TrimEnd();
            sb.Length = text.Length;
            if (text.Length > 0 && !text.EndsWith("!", StringComparison.Ordinal))
            {
                sb.Append(" !");
            }

            sb.Append(text.Length > 0 ? " " : string.Empty).Append(element);
        }
    }
}
