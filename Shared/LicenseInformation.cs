/*
 * Holds a signed license record that serializes through its data contract and is built only
 * through the static Create factory, since the constructor is private. Outside callers cannot
 * change any value after creation, and inside the class only Activate changes state, by attaching
 * ActivationData. ValidTill and IsActivated are computed from that attachment and are not
 * serialized themselves.
 */
using System;
using System.Runtime.Serialization;

namespace Shared
{
    #region Using Directives

    #endregion

    [DataContract]
    public sealed class LicenseInformation : SignedData
    {
        private LicenseInformation(string supplier, bool isTrial, string email, DateTime purchaseDateUtc,
            LicenseFeatures features, int usageDays, string version, string serial, string tag)
        {
            Supplier = supplier;
            IsTrial = isTrial;
            Email = email;
            PurchaseDateUtc = purchaseDateUtc;
            Features = features;
            UsageDays = usageDays;
            Version = version;
            Serial = serial;
            Tag = tag;
        }

        public static LicenseInformation Create(string supplier, bool isTrial, string email, DateTime purchaseDateUtc,
            LicenseFeatures features, int usageDays, string version, string serial, string tag)
            =>
                new LicenseInformation(supplier, isTrial, email, purchaseDateUtc, features, usageDays, version, serial,
                    tag);

        /// <summary>
        /// Rejects activation data issued for another serial with LicenseActivationException and
        /// leaves any earlier ActivationData in place; a match replaces it.
        /// </summary>
        internal void Activate(ActivationData activationData)
        {
            // The license expects an ActivationData with the same serial
            if (activationData.LicenseSerial != Serial)
                throw new LicenseActivationException();

            ActivationData = activationData;
        }

        [DataMember]
        public string Version { get; private set; }

        /// <summary>
        /// Null until activated; otherwise the activation date plus UsageDays, e.g. activation on
        /// the 1st with UsageDays 30 gives the 31st, and UsageDays 0 gives the activation instant
        /// itself.
        /// </summary>
        public DateTime? ValidTill => IsActivated ? (DateTime?) ActivationData.ActivationDateUtc + TimeSpan.FromDays(UsageDays) : null;

        [DataMember]
        public ActivationData ActivationData { get; private set; }

        [DataMember]
        public string Email { get; private set; }

        [DataMember]
        public LicenseFeatures Features { get; private set; }

        public bool IsActivated => ActivationData != null;

        [DataMember]
        public bool IsTrial { get; private set; }

        [DataMember]
        public DateTime PurchaseDateUtc { get; private set; }

        [DataMember]
        public string Supplier { get; private set; }

        [DataMember]
        public string Serial { get; private set; }

        [DataMember]
        public string Tag { get; private set; }

        [DataMember]
        public int UsageDays { get; private set; }
    }
}
