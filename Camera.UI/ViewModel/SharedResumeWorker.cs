/*
 * Runs one background worker at a time that replays a resume sequence for the most recent request.
 * Schedule records the latest sequence and trigger and bumps a generation counter. Only the call
 * that finds no worker active returns true, so its caller starts RunWorker. RunWorker repeats
 * RunPass on a snapshot of the latest request until a pass ends with no newer generation. External
 * launches are counted, and refused while a worker is active and the source is suspended. All
 * shared fields are read and written under gate.
 */
using System;

namespace Camera.UI.ViewModel;

internal sealed class SharedResumeWorker
{
    private readonly SharedResumeSteps steps;
    private readonly object gate = new object();
    /// <summary>
    /// Incremented by each Schedule; a pass whose generation no longer matches is treated as
    /// superseded.
    /// </summary>
    private int latestGeneration;
    private int latestSequence;
    private Microsoft.Win32.SessionSwitchReason latestTrigger;
    /// <summary>
    /// Set by the Schedule that returns true and cleared by a successful TryRetire, by
    /// AbandonWorker, or by the finally block in RunWorker.
    /// </summary>
    private bool workerActive;
    private int externalLaunches;
    /// <summary>
    /// Counts launches refused since the latest Schedule, reported when the worker retires.
    /// </summary>
    private int deferredLaunches;

    internal SharedResumeWorker(SharedResumeSteps steps)
    {
        this.steps = steps ?? throw new ArgumentNullException(nameof(steps));
    }

    internal bool IsWorkerActive
    {
        get
        {
            lock (gate)
            {
                return workerActive;
            }
        }
    }

    /// <summary>
    /// Two calls in a row while no worker runs yield generations 1 and 2; the first returns true
    /// and the second false, leaving the running worker to pick up generation 2.
    /// </summary>
    internal bool Schedule(int sequence, Microsoft.Win32.SessionSwitchReason trigger, out int generation)
    {
        lock (gate)
        {
            generation = ++latestGeneration;
            latestSequence = sequence;
            latestTrigger = trigger;
            deferredLaunches = 0;
            bool start = !workerActive;
            if (start)
            {
                workerActive = true;
            }

            return start;
        }
    }

    /// <summary>
    /// Clears the active flag without changing the generation, so the next Schedule returns true
    /// and can start a new worker.
    /// </summary>
    internal void AbandonWorker()
    {
        lock (gate)
        {
            workerActive = false;
            deferredLaunches = 0;
        }
    }

    internal bool IsSuperseded(int generation)
    {
        lock (gate)
        {
            return generation != latestGeneration;
        }
    }

    internal bool TryEnterExternalLaunch(Func<bool> isSuspendedLockFree)
    {
        lock (gate)
        {
            // The callback runs while gate is held; a refusal returns false and is counted for the
            // retirement warning.
            if (workerActive && isSuspendedLockFree())
            {
                deferredLaunches++;
                return false;
            }

            externalLaunches++;
            return true;
        }
    }

    /// <summary>
    /// Each successful TryEnterExternalLaunch should be matched by one call here; an unmatched call
    /// leaves the count at zero and warns outside the lock.
    /// </summary>
    internal void ExitExternalLaunch()
    {
        bool underflow;
        lock (gate)
        {
            underflow = externalLaunches == 0;
            if (!underflow)
            {
                externalLaunches--;
            }
        }

        if (underflow)
        {
            steps.Warn("external launch", null);
        }
    }

    /// <summary>
    /// If pass 1 is running and Schedule raises the generation to 2, TryRetire(1) fails and the
    /// loop runs again with the snapshot of generation 2.
    /// </summary>
    internal void RunWorker()
    {
        bool clean = false;
        try
        {
            int generation;
            int sequence;
            Microsoft.Win32.SessionSwitchReason trigger;
            while (true)
            {
                lock (gate)
                {
                    generation = latestGeneration;
                    sequence = latestSequence;
                    trigger = latestTrigger;
                }

                try
                {
                    RunPass(generation, sequence, trigger);
                }
                catch (Exception ex)
                {
                    // Logging failures are swallowed so a throwing pass still reaches TryRetire.
                    try
                    {
                        steps.Error($"shared resume worker {generation} threw", ex);
                    }
                    catch
                    {
                    }
                }

                if (TryRetire(generation, out int deferred))
                {
                    clean = true;
                    try
                    {
                        // Warns only when launches were refused and the source is still suspended
                        // with nothing launched.
                        if (deferred > 0 && !steps.IsLaunched() && steps.IsSuspended())
                        {
                            steps.Warn($"shared resume worker retired after {deferred} deferred auto launch signal(s)", null);
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        steps.Retired?.Invoke();
                    }
                    catch
                    {
                    }

                    return;
                }
            }
        }
        finally
        {
            // Any exit other than retirement clears the flag, so a later Schedule can start a
            // fresh worker.
            if (!clean)
            {
                lock (gate)
                {
                    workerActive = false;
                }
            }
        }
    }

    /// <summary>
    /// The generation check and the clearing of workerActive share one lock with Schedule. A
    /// concurrent Schedule either lands first, making the generation differ so the loop continues,
    /// or lands after, finding no active worker and returning true.
    /// </summary>
    private bool TryRetire(int generation, out int deferred)
    {
        lock (gate)
        {
            deferred = deferredLaunches;
            if (generation != latestGeneration)
            {
                return false;
            }

            workerActive = false;
            return true;
        }
    }

    /// <summary>
    /// The 250 ms poll step divides the 120000 ms warning interval evenly, so a warning is logged
    /// every 480 polls.
    /// </summary>
    internal const int ClearDeckStepMs = 250;
    internal const int ClearDeckWarnEveryMs = 120000;

    /// <summary>
    /// Returns Superseded or Stopped from a stage check, Aborted when preparation fails, otherwise
    /// Launched. Exceptions from Launch are not caught here and reach RunWorker.
    /// </summary>
    internal SharedResumePassEnd RunPass(
        int generation,
        int sequence,
        Microsoft.Win32.SessionSwitchReason trigger)
    {
        steps.Info(
            $"shared resume pass {generation} trigger={trigger} sequence={sequence}");

        SharedResumePassEnd? ended = CheckStage(generation, sequence, "entry");
        if (ended.HasValue)
        {
            return ended.Value;
        }

        ended = ClearTheDeck(generation, sequence);
        if (ended.HasValue)
        {
            return ended.Value;
        }

        steps.Settle();
        ended = CheckStage(generation, sequence, "after settle");
        if (ended.HasValue)
        {
            return ended.Value;
        }

        try
        {
            // A true result skips this check, but the check after it runs either way; a throwing
            // display wait is only logged and the pass continues.
            if (!steps.WaitForSettledDisplays(generation, () => IsSuperseded(generation) || StopReason(sequence) != null))
            {
                ended = CheckStage(generation, sequence, "after displays");
                if (ended.HasValue)
                {
                    return ended.Value;
                }
            }
        }
        catch (Exception ex)
        {
            steps.Warn($"shared resume pass {generation} display wait threw", ex);
        }

        ended = CheckStage(generation, sequence, "after console wake");
        if (ended.HasValue)
        {
            return ended.Value;
        }

        // Preparation is skipped when a launch or camera became active after the deck was cleared;
        // a false result from ReloadAndPrepare aborts the pass.
        if (!IsLaunchOrCameraInFlight() && !steps.ReloadAndPrepare(generation, sequence))
        {
            return SharedResumePassEnd.Aborted;
        }

        steps.WaitForPorts(generation, sequence, () => IsSuperseded(generation) || StopReason(sequence) != null);
        ended = CheckStage(generation, sequence, "after ports");
        if (ended.HasValue)
        {
            return ended.Value;
        }

        steps.Info($"shared resume pass {generation} launching sequence={sequence}");
        steps.Launch(sequence);
        try
        {
            // Failures after launching only warn, so the pass still reports Launched.
            steps.AfterLaunch(generation);
        }
        catch (Exception ex)
        {
            steps.Warn($"shared resume pass {generation} post-launch service refresh threw", ex);
        }

        return SharedResumePassEnd.Launched;
    }

    private string StopReason(int sequence)
    {
        // Disposal is checked first, then the end of the suspension, then a changed sequence. Only the first
        // matching reason is reported.
        if (steps.IsDisposed())
        {
            return "source_disposed";
        }

        if (!steps.IsSuspended())
        {
            return "source_not_suspended";
        }

        if (steps.CurrentSequence() != sequence)
        {
            return "sequence_changed";
        }

        return null;
    }

    /// <summary>
    /// Supersession is checked before stop reasons; null means the pass may continue.
    /// </summary>
    private SharedResumePassEnd? CheckStage(int generation, int sequence, string stage)
    {
        int latest;
        lock (gate)
        {
            latest = latestGeneration;
        }

        if (latest != generation)
        {
            steps.Info(
                $"shared resume pass {generation} superseded by {latest} after {stage}");
            return SharedResumePassEnd.Superseded;
        }

        string reason = StopReason(sequence);
        if (reason != null)
        {
            steps.Info(
                $"shared resume pass {generation} ended by {reason} after {stage}");
            return SharedResumePassEnd.Stopped;
        }

        return null;
    }

    /// <summary>
    /// Counts both launches entered through TryEnterExternalLaunch and whatever steps reports as
    /// launched.
    /// </summary>
    private bool IsLaunchOrCameraInFlight()
    {
        int external;
        lock (gate)
        {
            external = externalLaunches;
        }

        return external > 0 || steps.IsLaunched();
    }

    /// <summary>
    /// Returns null at once, without sleeping, when nothing is in flight; any stop or supersession
    /// found while polling returns early.
    /// </summary>
    private SharedResumePassEnd? ClearTheDeck(int generation, int sequence)
    {
        bool warned = false;
        SharedResumePassEnd? ended = null;
        int elapsedMs = 0;
        while (IsLaunchOrCameraInFlight())
        {
            if (!warned)
            {
                warned = true;
                steps.Info($"shared resume pass {generation} waiting for auto-only stop/UIA teardown");
            }

            steps.Sleep(ClearDeckStepMs);
            elapsedMs += ClearDeckStepMs;
            // After 480 polls, elapsedMs is 120000 and the warning reports elapsed=120s; the next
            // comes at 240s.
            if (elapsedMs % ClearDeckWarnEveryMs == 0)
            {
                steps.Warn(
                    $"shared resume pass {generation}: still waiting for auto-only stop/UIA teardown elapsed={elapsedMs / 1000}s",
                    null);
            }

            ended = CheckStage(generation, sequence, "clear deck");
            if (ended.HasValue)
            {
                return ended;
            }
        }

        return ended;
    }
}
