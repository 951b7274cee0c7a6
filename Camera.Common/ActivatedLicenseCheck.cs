/*
 * Models the result of a license check: a rejection code plus a reason, and when nothing was
 * rejected, the accepted license and whether it needs renewal. The constructor enforces that
 * acceptance and a present license always go together. The reason text is flattened to a single
 * line before being stored.
 */
using System;
using Shared;

namespace Camera.Common
{
	public sealed class ActivatedLicenseCheck
	{
		internal ActivatedLicenseCheck(ActivatedLicenseRejection rejection, string reason,
			LicenseInformationWithTrustedDateTime acceptedLicense, bool requiresRenewal = false)
		{
			// Throws when exactly one side holds. For example, None with a null license gives true
			// != false and throws. A rejection with a non-null license also throws.
			if ((rejection == ActivatedLicenseRejection.None) != !(acceptedLicense == null))
			{
				throw new ArgumentException("Exactly one of rejection or acceptedLicense must be default", nameof(acceptedLicense));
			}
			Rejection = rejection;
			// Replaces each character that could break the text across lines. The length is
			// unchanged and null stays null.
			Reason = SingleLine(reason);
			this.AcceptedLicense = acceptedLicense;
			RequiresRenewal = requiresRenewal;
		}

		public ActivatedLicenseRejection Rejection { get; }

		public string Reason { get; }

		public bool IsAccepted => Rejection == ActivatedLicenseRejection.None;

		internal LicenseInformationWithTrustedDateTime AcceptedLicense { get; }

		internal bool RequiresRenewal { get; }

		private static string SingleLine(string text)
		{
			if (text == null)
			{
				return null;
			}
			var result = text.ToCharArray();
			for (var i = 0; i < result.Length; i++)
			{
				// Control characters include CR, LF and tab. U+2028 and U+2029 are the Unicode
				// line and paragraph separators.
				if (char.IsControl(result[i]) || result[i] == '\x2028' || result[i] == '\x2029')
				{
					result[i] = ' ';
				}
			}
			return new string(result);
		}
	}
}
