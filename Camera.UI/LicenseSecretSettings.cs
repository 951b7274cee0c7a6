/*
 * Carries the non-secret parameters of a subscription secret as a plain data object: every member
 * is an auto-implemented read-write property with no validation and no defaults beyond the type's
 * own, so null strings are stored as given.
 */
using Camera.Common;

namespace Camera.UI
{
	/// <summary>
	/// Несекретные параметры секрета подписки.
	/// </summary>
	public class LicenseSecretSettings
	{
		public string Version { get; set; }

		public string SubscriptionSerial { get; set; }

		public string SubscriptionSecretKeyHash { get; set; }

		public string LicenseServerAddress { get; set; }

		public string LicenseServerRequestId { get; set; }

		public bool IsAutoLicenseReimportFromServer { get; set; }

		public LicenseImportOption LicenseImportOption { get; set; }

		public bool IsLocalSubscriptionServer { get; set; }

		public string LocalSubscriptionServerAddress { get; set; }
	}
}
