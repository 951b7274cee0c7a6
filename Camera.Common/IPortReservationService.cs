/*
 * Port reservation contract. It reserves ports for a launch, seeds entries from legacy settings
 * within a lock wait and a retry bound, confirms a bound plan, and deletes the registry for a
 * reset.
 */
namespace Camera.Common
{
    public interface IPortReservationService
    {
        LaunchPortPlan ReserveForLaunch(PortReservationRequest request);

        /// <summary>
        /// By default it waits up to 10000 ms for the write lock and makes 3 attempts.
        /// </summary>
        SeedOutcome SeedFromLegacy(LegacySeedRequest request,
                                   int writeLockTimeoutMs = 10000,
                                   int maxAttempts = 3);

        bool ConfirmLaunchSuccess(OwnerKey owner, LaunchPortPlan boundPlan);

        SharedExpectedPorts GetExpectedSharedPorts(SharedPortFallback fallback);

        void DeleteRegistryForReset();
    }
}
