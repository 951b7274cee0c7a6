using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Camera.Common
{
	public static class ProtocolIdentityHelpers
	{
		/// <summary>
		/// Name as exposed in onvif protocols
		/// </summary>
		public static string GetProtocolIdentityName(this IMediaSource mediaSource)
		{
			if (mediaSource == null)
				return null;

			if (!String.IsNullOrWhiteSpace(mediaSource.ProtocolIdentityName))
				return mediaSource.ProtocolIdentityName;

			// A configured ProtocolIdentityName wins; otherwise the video source name is used only
			// when one exists and HasVideo is true, else the media source name.
			return mediaSource.VideoSource == null 
				? mediaSource.Name 
				: mediaSource.HasVideo 
					? mediaSource.VideoSource.Name
					: mediaSource.Name;
		}

		/// <summary>
		/// Video token compatible with onvif tokens
		/// Transient RDP aliases get a token generated from their name
		/// </summary>
		/// <param name="limitOnvifTokenLength">Reduces the max lenght to 30, as often used by onvif code</param>
		public static string GetProtocolVideoSourceToken(this IMediaSource mediaSource, bool limitOnvifTokenLength)
		{
			// Non-alias sources use their video source token as is, never truncated; null when
			// there is no video source.
			if (mediaSource == null)
				return null;
			if (!mediaSource.IsTransientRdpAlias)
				return mediaSource.VideoSource?.Token;
			// For an alias named "Desk", the token is "DeskVideo", then cut to 30 characters when
			// requested.
			var token = GetProtocolIdentityName(mediaSource) + "Video";
			return limitOnvifTokenLength ? UniqueStringGenerator.ReduceLenght(token, 30) : token;

		}
		
		/// <summary>
		/// Checks run in order: alias runtime permission, enabled flag, then approval; an eligible
		/// source also needs a streaming session configuration.
		/// </summary>
		public static bool IsLaunchEligibleForCurrentSettings(IMediaSource mediaSource, ICameraSettings settings)
		{
			if (mediaSource == null)
				return false;

			// Transient RDP aliases must be allowed at runtime
			if (mediaSource.IsTransientRdpAlias && !mediaSource.RuntimeLaunchAllowed)
				return false;

			// Low level enabled
			if (!mediaSource.IsEnabled)
				return false;

			// If approved or approval not required
			if (mediaSource.IsApproved || !settings.RequireMediaApproval)
				return mediaSource.StreamingConfiguration?.StreamingSessionConfiguration != null; // otherwise must be configured

			return false;
		}

		public static bool IsScreenAreaEligibleForRdpAlias(IMediaSource mediaSource, string liveRdpScreenName)
		{
			return IsScreenAreaEligibleForRdpAlias(mediaSource, CreateRdpScreenNameSet(new[] { liveRdpScreenName }));
		}

		public static bool IsScreenAreaEligibleForRdpAlias(IMediaSource mediaSource, ISet<string> liveRdpScreenNames)
		{
			// Sources that are not screen areas are always eligible; screen areas need a live RDP
			// screen name match.
			var screenArea = mediaSource?.VideoSource as ScreenAreaVideoSource;
			if (screenArea == null)
				return true;
			if (liveRdpScreenNames == null)
				return false;
			// Names are trimmed the same way as in CreateRdpScreenNameSet so the comparison lines
			// up.
			return liveRdpScreenNames.Contains(Extensions.TrimExtraSymbols(screenArea.GdiName ?? string.Empty));
		}

		public static ISet<string> CreateRdpScreenNameSet(IEnumerable<string> liveRdpScreenNames)
		{
			// Null input becomes an empty set and null names become empty strings; matching
			// ignores case.
			return new HashSet<string>(
				(liveRdpScreenNames ?? Enumerable.Empty<string>())
					.Select(n => (n ?? string.Empty).TrimExtraSymbols()),
				StringComparer.OrdinalIgnoreCase);
		}

		public static bool IsRdpDisplayFamilyName(string trimmedName)
		{
			if (trimmedName == null)
				return false;

			// Matches DISPLAY1, display12 and so on, but not DISPLAY0 or DISPLAY01.
			return Regex.IsMatch(trimmedName, "^DISPLAY[1-9][0-9]*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		}

		/// <summary>Windows <c>shadow</c> RDP \spaces and <c>Console / Display</c> if screen areas consume them.</summary>
		public static bool IsReservedSourceName(string trimmedName)
		{
			if (trimmedName == null)
				return false;

			// Session names like "RDP-Tcp#3"; the trailing part must be letters or digits.
			if (Regex.IsMatch(trimmedName, "^RDP-Tcp#[A-Za-z0-9]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
				return true;

			return IsRdpDisplayFamilyName(trimmedName);
		}
	}
}
