/*
 * Serializable record of a license serial, its last launch time in UTC and a trust flag. It
 * derives from SignedData.
 */
using System;
using System.Runtime.Serialization;
using Shared;

namespace Camera.Common
{
	[DataContract]
	internal class StoredDate : SignedData
	{
		public StoredDate(string licenseSerial, DateTime lastLaunchDateUtc, bool isTrusted)
		{
			LicenseSerial = licenseSerial;
			LastLaunchDateUtc = lastLaunchDateUtc;
			IsTrusted = isTrusted;
		}

		[DataMember]
		public string LicenseSerial { get; private set; }

		[DataMember]
		public DateTime LastLaunchDateUtc { get; private set; }

		[DataMember]
		public bool IsTrusted { get; private set; }
	}
}
