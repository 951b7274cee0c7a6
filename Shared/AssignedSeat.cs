/*
 * Pairs a seat assignment status with the license information and trusted time returned for it.
 * Both are set only by the constructor and serialized as data members.
 */
using System.Runtime.Serialization;

namespace Shared
{
    [DataContract]
    public class AssignedSeat
    {
        public AssignedSeat(
            SeatAssignmentStatus status,
            LicenseInformationWithTrustedDateTime license)
        {
            License = license;
            Status = status;
        }

        [DataMember]
        public LicenseInformationWithTrustedDateTime License { get; private set; }

        [DataMember]
        public SeatAssignmentStatus Status { get; private set; }
    }
}
