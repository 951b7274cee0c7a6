using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder.MediaConfiguration;
using log4net;

namespace Camera.UI
{
    /// <summary>
    /// Combines camera-published live media sources with already-saved
    /// sources, preserving the saved encoder-token identity.
    /// </summary>
    internal partial class MediaSourcesCombiner : INotifyPropertyChanged, IMediaSourcesCombiner
    {
        /// <summary>
        /// Builds a new video encoder configuration for a mapped encoder that keeps
        /// the saved encoder's token and name, stores it in place of the mapped
        /// encoder and records it under the old encoder token.
        /// </summary>
        private static IEncoderConfigurationForVideo ReuseSavedEncoderToken(
            IEncoderConfigurationForVideo mappedVe,
            IMediaProfile savedProfile,
            string oldEncoderToken,
            List<IEncoderConfigurationForVideo> newVideoEncoders,
            Dictionary<string, IEncoderConfigurationForVideo> oldToNewVideoEnc,
            IEncoderConfigurationForVideo rowVe,
            IStreamingControllerType controller,
            bool carryDonorValues)
        {
            var savedVe = savedProfile?.VideoEncoderConfiguration;
            // When no row values are given, the saved encoder supplies bitrate, frame rate,
            // quality and GOV length only if carryDonorValues is set; otherwise the mapped encoder
            // supplies them.
            var donorVe = rowVe ?? (carryDonorValues && savedVe != null ? savedVe : mappedVe);

            // A row encoding the controller does not list among its capabilities is dropped in
            // favour of the mapped encoding, so the First lookup below always finds a match when
            // rowVe is set.
            var encoding = rowVe != null && controller.VideoEncoderCapabilities.Any(cap => cap.EncodingType == rowVe.Encoding)
                ? rowVe.Encoding
                : mappedVe.Encoding;

            // GOV length is capped at the capability maximum for the chosen encoding, e.g. a row
            // value of 120 against a GOV range maximum of 60 gives 60.
            var govLength = rowVe != null
                ? Math.Min(controller.VideoEncoderCapabilities.First(cap => cap.EncodingType == encoding).GovRange.Max, rowVe.GovLength)
                : donorVe.GovLength;

            // Name and token come from the saved encoder when there is one, so the reused entry
            // keeps the saved identity while the RTP timeout stays the mapped one.
            var reused = new EncoderConfigurationForVideo(
                savedVe != null ? savedVe.Name : mappedVe.Name,
                savedVe != null ? savedVe.Token : mappedVe.Token,
                encoding,
                mappedVe.RtpTimeout,
                donorVe.Bitrate,
                donorVe.EncodingInterval,
                donorVe.Fps,
                govLength,
                donorVe.Quality,
                rowVe?.Resolution ?? mappedVe.Resolution);

            // The replacement is found by IndexOf, so a mapped encoder absent from the list leaves
            // the list unchanged while the token map is still updated.
            var index = newVideoEncoders.IndexOf(mappedVe);
            if (index >= 0)
                newVideoEncoders[index] = reused;

            oldToNewVideoEnc[oldEncoderToken] = reused;
            return reused;
        }

        /// <summary>
        /// Keeps one encoder per token (preferring the one referenced by a
        /// profile) and removes the other encoders sharing that token.
        /// </summary>
        private static void RemoveDuplicateEncoderTokens(List<IEncoderConfigurationForVideo> encoders, IList<IMediaProfile> profiles)
        {
            // Membership is by reference, so separate encoder objects with equal values are
            // treated as distinct.
            var keep = new HashSet<IEncoderConfigurationForVideo>(ReferenceComparer<IEncoderConfigurationForVideo>.Instance);

            foreach (var group in encoders.GroupBy(e => e.Token, StringComparer.Ordinal))
            {
                var members = new HashSet<IEncoderConfigurationForVideo>(group, ReferenceComparer<IEncoderConfigurationForVideo>.Instance);
                // The first profile whose encoder belongs to this token group wins; when no
                // profile uses any member, the first encoder in list order is kept.
                keep.Add(profiles.Select(p => p.VideoEncoderConfiguration).FirstOrDefault(members.Contains) ?? group.First());
            }

            // Exactly one encoder per distinct token (ordinal comparison) remains, and the
            // relative order of the kept encoders is unchanged.
            encoders.RemoveAll(e => !keep.Contains(e));
        }

        /// <summary>
        /// Normalises the rotation segment (the third '_'-separated part) of a
        /// name when it matches a VideoRotation member name; otherwise the
        /// original string is returned unchanged.
        /// </summary>
        private static string NormaliseRotationSegmentForAlias(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;

            var baseParts = name.Split('_');
            if (baseParts.Length < 3)
                return name;

            var candidate = baseParts[2];
            var rotationNames = Enum.GetNames(typeof(VideoRotation));
            // The segment must match an enum member name ignoring case and is rewritten in the
            // member's casing; anything else leaves the name untouched.
            var match = rotationNames.FirstOrDefault(n => string.Equals(n, candidate, StringComparison.OrdinalIgnoreCase));
            if (match == null)
                return name;

            baseParts[2] = match;
            return string.Join("_", baseParts);
        }

        /// <summary>
        /// Rewrites a name ending in the live name into the saved identity by
        /// replacing that trailing live name with protocolIdentity; otherwise
        /// the old name is returned.
        /// </summary>
        private static string RewriteBaseName(string oldName, string liveNameTrimmed, string protocolIdentity)
        {
            if (!string.IsNullOrEmpty(oldName) && !string.IsNullOrEmpty(liveNameTrimmed))
            {
                var andName = liveNameTrimmed;
                // The match ignores case, but the prefix before the live name is kept in its
                // original casing, e.g. "Cam_Front" with live name "front" and identity "X" gives
                // "Cam_X".
                if (oldName.EndsWith(andName, StringComparison.OrdinalIgnoreCase))
                {
                    // Replace only the trailing live name, preserving the leading base prefix.
                    var baseLen = oldName.Length - andName.Length;
                    return oldName.Substring(0, baseLen) + protocolIdentity;
                }

                Log.DebugFormat("RewriteBaseName: falling back to old name '{0}' (liveNameTrimmed '{1}')", oldName, liveNameTrimmed);
            }

            return oldName;
        }

        /// <summary>
        /// True when the profile name carries one of the recognized default
        /// role aliases.
        /// </summary>
        private static bool IsRecognizedDefaultRole(string profileName)
        {
            if (string.IsNullOrWhiteSpace(profileName)) return false;
            if (profileName == "Default Preview") return true;
            // Only the recording alias is a prefix test ignoring case; the other two aliases must
            // match exactly.
            if (profileName.StartsWith("Default Recording", StringComparison.OrdinalIgnoreCase)) return true;
            return profileName == "Default Stream 1";
        }

        /// <summary>
        /// A saved encoder token is a factory token when it equals (ordinal) the
        /// raw factory token or its 30-char-truncated form.
        /// </summary>
        private static bool IsFactoryToken(string savedToken, string rawFactoryToken)
        {
            // Both the full token and its 30-character form are accepted, so a saved token
            // shortened on storage still counts as a factory token.
            return savedToken == rawFactoryToken || savedToken == rawFactoryToken.EnsureLen(30);
        }

        /// <summary>
        /// Truncates the raw token to 30 chars when the launching settings ask
        /// for it; otherwise returns the raw token unchanged.
        /// </summary>
        private string EnsureLen(string raw)
        {
            return cameraLaunchingSettings.LimitOnvifTokenLength
                ? raw.EnsureLen(30)
                : raw;
        }
    }
}
