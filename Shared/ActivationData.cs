/*
 * Immutable record of one activation that ties a license serial to a device, supplier and setup ID
 * at a UTC time. Extensions.ActivationDataToString reads its SignedData Signature.
 */
using System;
using System.Runtime.Serialization;

namespace Shared
{
    [DataContract]
    public sealed class ActivationData : SignedData
    {
        public ActivationData(
            string deviceId,
            string licenseSerial,
            DateTime activationDateUtc,
            string supplier,
            string setupId)
        {
            DeviceId = deviceId;
            LicenseSerial = licenseSerial;
            ActivationDateUtc = activationDateUtc;
            Supplier = supplier;
            SetupId = setupId;
        }

        /// <summary>
        /// Private setters keep the values fixed after construction, although the data contract
        /// serializer can still fill them in during deserialization.
        /// </summary>
        [DataMember]
        public string Supplier { get; private set; }

        [DataMember]
        public string SetupId { get; private set; }

        [DataMember]
        public string LicenseSerial { get; private set; }

        [DataMember]
        public DateTime ActivationDateUtc { get; private set; }

        [DataMember]
        public string DeviceId { get; private set; }
    }

}
