/*
 * Extension helpers for video sources, resolutions, device paths and media-type GUIDs. Resolution
 * helpers look sizes up in Constants.AllVideoResolutions and build a new VideoResolution when no
 * entry matches, taking orientation from the side lengths. The wall helpers split a wall
 * resolution into per-tile size limits and pass them to one shared selector that picks a mode from
 * a source's VideoModes. Device paths are compared after lowercasing, removing a prefix and
 * removing GUIDs, and media-type GUIDs are matched by their uppercase string form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Camera.Common
{
    public static class MediaExtensions
    {
        private const string GuidRegPattern = @"[({]?[a-fA-F0-9]{8}[-]?([a-fA-F0-9]{4}[-]?){3}[a-fA-F0-9]{12}[})]?";

        /// <summary>
        /// Forwards the width and height of the given resolution, so the result may hold the
        /// catalog entry of that size rather than this instance.
        /// </summary>
        public static VideoModeEx CreateVideoMode(VideoResolution resolution, int fps, EncodingType? encodingType)
        {
            return CreateVideoMode(resolution.Width, resolution.Height, fps, encodingType);
        }

        /// <summary>
        /// Uses the catalog entry with exactly this width and height if there is one; otherwise
        /// builds a new resolution, where width &gt;= height counts as landscape, so a square size
        /// such as 600x600 is landscape and 720x1280 is portrait.
        /// </summary>
        public static VideoModeEx CreateVideoMode(int width, int height, int fps, EncodingType? encodingType)
        {
            var resolution = Constants.AllVideoResolutions.
                                       FirstOrDefault(item => item.Width == width && item.Height == height);

            if (resolution == null)
            {
                resolution = new VideoResolution("generated", width, height,
                                                 width >= height
                                                     ? VideoSourceOrientation.Landscape
                                                     : VideoSourceOrientation.Portrait);
            }

            return new VideoModeEx(resolution, fps, encodingType);
        }

        /// <summary>
        /// Builds a hex hash of the concatenated strings (an ONVIF token, so no NUL character, which
        /// XML cannot carry). A null list of extra strings counts as empty.
        /// </summary>
        public static string ToToken(this string baseString, params string[] alteredStrings)
        {
            // Concatenation treats null elements as empty, so ("a", null, "b") joins to "ab", the
            // same as ("a", "b").
            var joined = baseString + string.Concat(alteredStrings ?? new string[0]);
            return joined.GetHashCode().ToString("X");
        }

        /// <summary>
        /// Returns one byte per character plus a trailing zero byte, so "ab" gives three bytes;
        /// Convert.ToByte(char) throws OverflowException for any character above 255.
        /// </summary>
        public static byte[] ToLPTStr(this string str)
        {
            int j;
            var array = new byte[str.Length + 1];

            for (j = 0; j < str.Length; j++)
            {
                array[j] = Convert.ToByte(str.ToCharArray()[j]);
            }

            // After the loop j equals str.Length, which is the last slot of the array and holds
            // the terminator.
            array[j] = Convert.ToByte('\0');

            return array;
        }

        /// <summary>
        /// Clamps into [Min, Max] with both ends inclusive; for Min 0 and Max 100, 150 gives 100,
        /// -5 gives 0 and 40 stays 40.
        /// </summary>
        public static int AdjustValue(this MaxMinRange range, int valueTocheck)
        {
            if (valueTocheck > range.Max)
            {
                return range.Max;
            }

            if (valueTocheck < range.Min)
            {
                return range.Min;
            }

            return valueTocheck;
        }

        public static VideoResolution[] GetLowerResolutions(this VideoResolution videoResolution)
        {
            // Size is compared by the sum width + height, not by area or by each side, so for
            // 1280x720 (sum 2000) the result includes 1024x768 (sum 1792) and every catalog entry
            // whose sum is at most 2000, including the entry itself.
            return Constants.AllVideoResolutions.Where(item => item.Width + item.Height <= videoResolution.Width + videoResolution.Height).ToArray();
        }

        /// <summary>
        /// Matches the catalog on exact width and height; without a match it builds a resolution
        /// with the same width &gt;= height orientation rule as CreateVideoMode.
        /// </summary>
        public static VideoResolution GetResolution(this int width, int height)
        {
            VideoResolution resolution = Constants.AllVideoResolutions.FirstOrDefault(item => item.Height == height && item.Width == width);

            if (resolution != null)
            {
                return resolution;
            }

            return new VideoResolution("generated", width, height,
                                              width >= height
                                                  ? VideoSourceOrientation.Landscape
                                                  : VideoSourceOrientation.Portrait);
        }

        /// <summary>
        /// For Auto the result is always landscape. For a quarter turn (R90, L90) the sides are
        /// always swapped. Any other rotation leaves the resolution as it is.
        /// </summary>
        public static VideoResolution RotateIfNeeded(this VideoResolution original, VideoRotation rotation)
        {
            if (rotation == VideoRotation.Auto)
            {
                // Rotate reuses the catalog entry with the swapped sides when there is one, so a
                // portrait 720x1280 under Auto becomes the 1280x720 entry.
                return original.Orientation == VideoSourceOrientation.Landscape ? original : original.Rotate();
            }

            if (rotation == VideoRotation.R90 || rotation == VideoRotation.L90)
            {
                return original.Rotate();
            }

            return original;
        }

        /// <summary>
        /// Keeps supported sizes of the same orientation whose width + height does not exceed the
        /// original's, and returns the original unchanged when none qualify.
        /// </summary>
        public static VideoResolution GetTheMostCloseResolution(this VideoResolution original, IList<VideoResolution> supported)
        {
            var adequate = supported.Where(item => item.Orientation == original.Orientation)
                                    .Where(item => item.Width + item.Height <= original.Width + original.Height)
                                    .ToList();

            if (!adequate.Any())
            {
                return original;
            }

            // Among the three candidates with the largest width + height, the one whose aspect
            // ratio is nearest the original's wins; for 1920x1080 (ratio 1.778) with 1280x720,
            // 1024x768 and 800x600 left, 1280x720 is chosen since its ratio matches exactly.
            var ratio = (float)original.Width / (float)original.Height;

            return
                adequate.OrderBy(item => item.Height + item.Width)
                        .Reverse()
                        .Take(3)
                        .OrderBy(item => Math.Abs(ratio - (float)item.Width / (float)item.Height))
                        .First();
        }

        /// <summary>
        /// Looks for a catalog entry of the opposite orientation with width and height swapped; if
        /// none exists a new resolution is built with swapped sides and the flipped orientation.
        /// </summary>
        public static VideoResolution Rotate(this VideoResolution original)
        {
            return Constants.AllVideoResolutions
                            .Where(item => item.Orientation != original.Orientation)
                            .FirstOrDefault(item => item.Width == original.Height && item.Height == original.Width) ??
                   new VideoResolution("asd", original.Height, original.Width,
                                       original.Orientation == VideoSourceOrientation.Landscape
                                           ? VideoSourceOrientation.Portrait
                                           : VideoSourceOrientation.Landscape);
        }

        public static bool IsDevicePathEquals(this string path1, string path2)
        {
            // Null, empty or whitespace on either side means "not equal", even when both are
            // blank.
            if (string.IsNullOrWhiteSpace(path1) || string.IsNullOrWhiteSpace(path2))
            {
                return false;
            }

            if (path1.IsEqual(path2))
            {
                return true;
            }

            // Both paths are lowercased and the \\?\ prefix is removed before GUIDs are stripped,
            // so paths that differ only in letter case, in that prefix or in the GUID part compare
            // as equal.
            string parsedPath1 = path1.ToLower().Replace("\\\\?\\", "").RemoveFirstGuid();
            string parsedPath2 = path2.ToLower().Replace("\\\\?\\", "").RemoveFirstGuid();
            return parsedPath1.IsEqual(parsedPath2);
        }

        /// <summary>
        /// The loose pattern matches GUIDs with or without braces, parentheses or hyphens.
        /// </summary>
        private static string RemoveFirstGuid(this string text)
        {
            const string GUID_REG_PATTERN = @"[({]?[a-fA-F0-9]{8}[-]?([a-fA-F0-9]{4}[-]?){3}[a-fA-F0-9]{12}[})]?";
            var matches = System.Text.RegularExpressions.Regex.Matches(text, GUID_REG_PATTERN);

            // With two or more matches only brace-wrapped GUIDs are removed, through RemoveGuids;
            // with exactly one match, that matched text is removed whatever its wrapping.
            if (matches.Count >= 2)
            {
                return text.RemoveGuids();
            }

            if (matches.Count == 0)
            {
                return text;
            }

            return text.Replace(matches[0].Value, "");
        }

        public static string RemoveGuids(this string text)
        {
            // Only the braced hyphenated form is matched, and IgnoreCase lets it apply to text
            // that is already lowercase.
            const string GUID_REG_PATTERN = @"[{][a-zA-Z0-9]{8}-[a-zA-Z0-9]{4}-[a-zA-Z0-9]{4}-[a-zA-Z0-9]{4}-[a-zA-Z0-9]{12}[}]";
            return System.Text.RegularExpressions.Regex.Replace(text, GUID_REG_PATTERN, "",
                                                                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Each tile may use half the wall in both directions; for a 1920x1080 wall the limits
        /// passed to MakeEven are 960 and 540.
        /// </summary>
        public static VideoModeEx CalculateWall2X2VideoMode(this VideoSource source, VideoResolution wallResolution)
        {
            return source.CalculateWallVideoMode(
                (wallResolution.Width / 2).MakeEven(),
                (wallResolution.Height / 2).MakeEven());
        }

        /// <summary>
        /// Full wall width with half the height, for tiles stacked one above the other.
        /// </summary>
        public static VideoModeEx CalculateWall1X1VideoMode(this VideoSource source, VideoResolution wallResolution)
        {
            return source.CalculateWallVideoMode(
                wallResolution.Width,
                (wallResolution.Height / 2).MakeEven());
        }

        /// <summary>
        /// Half the wall width with the full height, for tiles placed side by side.
        /// </summary>
        public static VideoModeEx CalculateWall1X1vVideoMode(this VideoSource source, VideoResolution wallResolution)
        {
            return source.CalculateWallVideoMode(
                (wallResolution.Width / 2).MakeEven(),
                wallResolution.Height);
        }

        /// <summary>
        /// The bottom source gets the full width of the lower half, while the other source gets a
        /// quarter-sized limit as in the 2x2 layout.
        /// </summary>
        public static VideoModeEx CalculateWall2X1VideoMode(this VideoSource source, VideoResolution wallResolution, bool isBottomSource)
        {
            return isBottomSource
                ? source.CalculateWallVideoMode(
                    wallResolution.Width,
                    (wallResolution.Height / 2).MakeEven())
                : source.CalculateWallVideoMode(
                    (wallResolution.Width / 2).MakeEven(),
                    (wallResolution.Height / 2).MakeEven());
        }

        private static VideoModeEx CalculateWallVideoMode(this VideoSource source, int sourceMaxWidth, int sourceMaxHeight)
        {
            if (source == null)
            {
                return null;
            }

            // For webcams only modes tagged "SHOUT" are considered; Cast throws if any mode is not
            // a VideoModeWebcam.
            var modes = source is WebcamVideoSource
                          ? source.VideoModes.Cast<VideoModeWebcam>()
                                  .Where(item => item.Tag == "SHOUT")
                                  .ToArray()
                          : source.VideoModes;

            // With fewer than two modes there is nothing to choose between, so the source's
            // default mode is returned.
            if (modes == null || modes.Length < 2)
            {
                return source.DefaultVideoMode;
            }

            // Picks the fitting mode with the largest width + height, then the highest Fps, then
            // prefers modes without an EncodingType, since false sorts before true.
            var mode =
                modes.Where(item => item.Resolution.Width <= sourceMaxWidth && item.Resolution.Height <= sourceMaxHeight)
                     .OrderByDescending(item => item.Resolution.Width + item.Resolution.Height).ThenByDescending(item => item.Fps).
                     ThenBy(item => item.EncodingType.HasValue).FirstOrDefault();
            if (mode != null)
            {
                return mode;
            }

            // If no mode fits within the limits, the fastest mode overall is returned; First
            // cannot fail here because at least two modes exist.
            return modes.OrderByDescending(item => item.Fps).First();
        }

        public static EncodingType? ToEncodingType(this Guid mediaType)
        {
            // Guid.ToString() gives lowercase hex with hyphens, so it is uppercased to match the
            // case labels.
            var token = mediaType.ToString().ToUpper();

            switch (token)
            {
                // H264
                case "8D2D71CB-243F-45E3-B2D8-5FD7967EC09B":
                    return EncodingType.H264;

                // JPEG
                case "31504D4A-0000-0010-8000-00AA00389B71":
                    return EncodingType.Jpeg;

                default:
                    // Any GUID not listed yields null rather than a default encoding.
                    return null;
            }
        }

        /// <summary>
        /// The GUID is uppercased as in ToEncodingType; several labels return resource placeholders
        /// of the form ${...} instead of literal text.
        /// </summary>
        public static string ToFriendlyName(this Guid mediaType)
        {
            var token = mediaType.ToString().ToUpper();

            switch (token)
            {
                // I420
                case "30323449-0000-0010-8000-00AA00389B71":
                    return "i420";

                // H264
                case "34363248-0000-0010-8000-00AA00389B71":
                    return "h264";

                // DV
                case "44545344-0000-0010-8000-00AA00389B71":
                case "64737664-0000-0010-8000-00AA00389B71":
                case "4753CFE4-3305-49A2-A723-78A247CE447D":
                case "C16692E4-9419-4FF3-A29D-982A25D5F7BD":
                case "6B646476-0000-0010-8000-00AA00389B71":
                case "435A52CE-A313-44DB-A5AC-494706107D90":
                case "DFD01136-9BDD-45B8-95E3-3E17686870C7":
                    return "${1017.MediaTypeDvVideo.DvCodecDv}";

                // DVCPRO HD
                case "F59AE836-8B88-40A1-AF79-52E806571F07":
                case "6D7DD78B-A515-412D-84A3-B7E19E74DF14":
                case "C32863FB-4724-45E1-B3B8-BAED36DCD9B8":
                case "FE1D6F0E-3639-451C-9BEA-7CB03103419C":
                case "64707664-0000-0010-8000-00AA00389B71":
                case "D2209CE6-FA9F-408A-957E-8864479D71FC":
                case "385142C7-C054-464D-B257-EEA2C52B71E9":
                case "286F6C95-32FF-4986-82C6-CF22D5B89244":
                    return "${1017.MediaTypeDvVideo.DvCodecDvcproHd}";

                // DVCPRO PAL
                case "CE6B9BEC-CEFA-486D-B973-549D7AC306E4":
                    return "${1017.MediaTypeDvVideo.DvCodecDvcproPal}";

                // DVSL
                case "739A76BF-113E-4E45-967B-AAF9DC181E12":
                    return "${1017.MediaTypeDvVideo.DvCodecDvsl}";

                // DVSD
                case "6C736476-786A-11D4-B5AE-006097129F52":
                    return "${1017.MediaTypeDvVideo.DvCodecDvsd}";

                // DVCPRO 25
                case "19646E34-8055-426D-8532-04FEE3781535":
                    return "${1017.MediaTypeDvVideo.DvCodecDvcpro25}";

                // MJPG
                case "47504A4D-0000-0010-8000-00AA00389B71":
                    return "${1017.MediaTypeMP4}";

                default:
                    // Unlisted GUIDs fall back to the literal "Unknown" rather than null.
                    return "Unknown";
            }
        }
    }
}
