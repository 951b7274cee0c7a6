/*
 * Subscription statuses with fixed numeric values from 0 to 6.
 */
namespace Shared
{
    public enum SubscriptionStatus 
    {
        Pending = 0,
        Active = 1,
        OnHold = 2,
        PendingCancel = 3,
        Cancelled = 4,
        Expired = 5,
        Other = 6
    }
}
