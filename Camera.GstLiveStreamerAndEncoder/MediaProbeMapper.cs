/*
 * Converts the native media probe's raw facts (integer flags, codec-name strings, a framerate
 * numerator and denominator) into a UrlProbeInfo. MapUrlProbeInfo logs a non-zero probe result as
 * text from FormatProbeResult. It then runs each stream's codec name through a first-match
 * substring matcher. A stream whose name matches nothing has its flag cleared and its encoder left
 * at the enum default. Nothing is stored between calls, and the logger comes from the caller.
 */
using System;
using Camera.Common;
using log4net;

namespace Camera.GstLiveStreamerAndEncoder
{
    /// <summary>
    /// Maps the native media probe facts to a Camera.Common.UrlProbeInfo and formats probe
    /// result codes. An unrecognized codec name marks the stream as having no video or no audio.
    /// </summary>
    public static class MediaProbeMapper
    {
        public static string FormatProbeResult(int code)
        {
            switch (code)
            {
                // Code 0 gives an empty string, and MapUrlProbeInfo does not log that code at all.
                case 0: return string.Empty;
                case 1: return "null";
                case 2: return "stop";
                case 3: return "error";
                case 4: return "invalidparam";
                // Codes outside the table still give readable text; for example, 7 gives "code=7".
                default: return string.Format("code={0}", code);
            }
        }

        /// <summary>
        /// Builds the probe info from the native fact strings. A non-successful probe result is
        /// logged; the reported facts are mapped as they are.
        /// </summary>
        public static UrlProbeInfo MapUrlProbeInfo(this MediaProbeInfo src, ILog logger)
        {
            if (src.Result != 0)
            {
                logger.Warn(string.Format("Media probe result '{0}' (hasVideo={1}, hasAudio={2}).",
                    FormatProbeResult(src.Result), src.HasVideo, src.HasAudio));
            }

            // The native flags are integers, and any non-zero value counts as present, so -1 and 2
            // both mean true.
            bool hasVideo = src.HasVideo != 0;
            bool hasAudio = src.HasAudio != 0;

            // A stream that is absent or unrecognized still gets a defined encoder value, so the
            // HasVideo or HasAudio flag, not the encoder, tells whether the stream exists.
            EncodingType videoEncoder = default(EncodingType);
            AudioEncodingType audioEncoder = default(AudioEncodingType);

            // The codec is only checked when the flag is set, so a stream that is already absent
            // logs no codec warning.
            if (hasVideo && !TryMapVideoEncoder(src.VideoEncoder, out videoEncoder))
            {
                hasVideo = false;
                logger.Warn("Unrecognized video codec '" + Safe(src.VideoEncoder) + "'; treated as video-less.");
            }

            if (hasAudio && !TryMapAudioEncoder(src.AudioEncoder, out audioEncoder))
            {
                hasAudio = false;
                logger.Warn("Unrecognized audio codec '" + Safe(src.AudioEncoder) + "'; treated as audio-less.");
            }

            return new UrlProbeInfo
            {
                HasVideo = hasVideo,
                HasAudio = hasAudio,
                VideoEncoder = videoEncoder,
                AudioEncoder = audioEncoder,
                Width = src.Width,
                Height = src.Height,
                Fps = ParseFps(src.FramerateN, src.FramerateD),
                AudioSampleRate = src.AudioSampleRate,
                AudioChannels = src.AudioChannels,
            };
        }

        private static int ParseFps(int n, int d)
        {
            // A non-positive numerator gives 0 fps, whatever the denominator is.
            if (n <= 0)
            {
                return 0;
            }

            // When the denominator is unusable, the numerator is taken as the rate; for example,
            // 25/0 gives 25.
            if (d <= 0)
            {
                return n;
            }

            // Away-from-zero rounding matters for exact halves: 25/2 = 12.5 gives 13, where the
            // default banker's rounding would give 12.
            return (int)Math.Round((double)n / (double)d, MidpointRounding.AwayFromZero); // half-up: 30/1=30, 29/1=29, 30000/1001=30, 25/1=25
        }

        private static bool TryMapVideoEncoder(string encoder, out EncodingType value)
        {
            value = default(EncodingType);
            string name = (encoder ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                return false;
            }

            name = name.ToLowerInvariant();

            // The checks run in order and the first substring hit wins, so a name containing both
            // "h264" and "hevc" maps to H264.
            if (name.Contains("h264") || name.Contains("h.264") || name.Contains("x264"))
            {
                value = EncodingType.H264;
                return true;
            }

            if (name.Contains("h265") || name.Contains("h.265") || name.Contains("x265") || name.Contains("hevc"))
            {
                value = EncodingType.H265;
                return true;
            }

            // MPEG-1 names are folded into MPEG2.
            if (name.Contains("mpeg2") || name.Contains("mpeg1") || name.Contains("mp2v") || name.Contains("mp1v"))
            {
                value = EncodingType.MPEG2;
                return true;
            }

            if (name.Contains("mpeg4") || name.Contains("mp4v"))
            {
                value = EncodingType.Mpeg4;
                return true;
            }

            return false;
        }

        private static bool TryMapAudioEncoder(string encoder, out AudioEncodingType value)
        {
            value = default(AudioEncodingType);
            string name = (encoder ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                return false;
            }

            name = name.ToLowerInvariant();

            if (name.Contains("mp3"))
            {
                value = AudioEncodingType.MP3;
                return true;
            }

            // The "aac" test already covers "faac".
            if (name.Contains("faac") || name.Contains("mp4a") || name.Contains("aac"))
            {
                value = AudioEncodingType.AAC;
                return true;
            }

            // Codecs that are known but not modelled map to OTHER, so the stream keeps audio. Any
            // name containing "raw" also lands here.
            if (name.Contains("opus") || name.Contains("vorbis") || name.Contains("ac-3") || name.Contains("eac3")
                || name.Contains("dts") || name.Contains("raw"))
            {
                value = AudioEncodingType.OTHER;
                return true;
            }

            return false;
        }

        private static string Safe(string text)
        {
            string trimmed = (text ?? string.Empty).Trim();
            // A blank or null name prints as "null", so the warning never shows empty quotes.
            return trimmed.Length == 0 ? "null" : trimmed;
        }
    }
}
