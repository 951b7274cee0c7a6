/*
 * Result returned by IPortReservationService.SeedFromLegacy.
 */
namespace Camera.Common
{
    public enum SeedOutcome
    {
        Committed = 0,
        NothingToSeed = 1,
        AlreadyHadEntry = 2,
    }
}
