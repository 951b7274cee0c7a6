/*
 * Possible outcomes of trying to assign a subscription seat.
 */
namespace Shared
{
    public enum SeatAssignmentStatus
    {
        SubscriptionNotActive,
        Assigned,
        DeviceLimitReached
    }
}
