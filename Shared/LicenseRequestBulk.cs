/*
 * Extends LicenseRequest with a short Amount giving how many licenses to generate in one bulk
 * request.
 */
using System.Runtime.Serialization;

namespace Shared
{
    [DataContract]
    public sealed class LicenseRequestBulk : LicenseRequest
    {
        /// <summary>
        /// Bulk generation amount.
        /// </summary>
        [DataMember]
        public short Amount { get; set; }
    }
}
