/*
 * Keeps a machine-wide registry file that assigns TCP ports to camera launches: one RTSP port and
 * a list of ONVIF slot ports per owner, where the owner is either the shared one-box key or the
 * current Windows SID. Each write path, whether reserving, seeding from legacy settings or
 * confirming, reads the file, changes the deserialized registry in memory and returns new bytes,
 * or null to leave the file as it is, from a transform passed to Extensions.AtomicReadModifyWrite.
 * Reservation checks ports against this launch's earlier picks, against other owners of the same
 * kind and against active OS listeners. A binding becomes sticky once it is seeded or confirmed.
 * The shared-ports query reads the file without the write lock and falls back to the static
 * configuration when the read fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Principal;
using log4net;

namespace Camera.Common
{
    /// <summary>
    /// <see cref="IPortReservationService"/> backed by a cross-process registry file. Every registry
    /// read-modify-write runs entirely inside one atomic transform of
    /// <c>Extensions.AtomicReadModifyWrite</c>; logging never runs inside a transform.
    /// </summary>
    public sealed class PortReservationService : IPortReservationService
    {
        /// <summary>
        /// One logger for every instance; the atomic calls are started on static paths, so no
        /// per-instance state is involved.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(PortReservationService));

        /// <summary>
        /// A file with a higher version is refused, and a lower version is raised to this value in
        /// memory.
        /// </summary>
        private const int CurrentSchemaVersion = 1;

        /// <summary>
        /// Confirmation waits only 2000 ms for the write lock and makes a single attempt, while
        /// reserve and seed default to 10000 ms and three attempts.
        /// </summary>
        private const int ConfirmWriteLockTimeoutMs = 2000;

        /// <summary>
        /// A 16 MiB limit (16 * 1024 * 1024 bytes) passed to every read of the registry file,
        /// locked or lock-free.
        /// </summary>
        private const int MaxRegistryFileBytes = 16 * 1024 * 1024;

        /// <summary>
        /// The default value of the launch-mode enum; BuildSlotKeys gives this mode at most one
        /// unindexed ONVIF slot key.
        /// </summary>
        private const CameraLaunchMode SingleSlotLaunchMode = default(CameraLaunchMode);

        /// <summary>
        /// These strings are stored in each entry's OwnerKind and OwnerId, so entries already on
        /// disk match only while the values stay the same.
        /// </summary>
        private const string OwnerKindShared = "Shared";
        private const string OwnerKindSid = "Sid";
        private const string SharedOwnerId = "SHARED";

        /// <summary>
        /// Built again on every access from the configured file name, so each failure message shows
        /// the same path the atomic write used.
        /// </summary>
        private static string RegistryPath
        {
            get { return Constants.PortReservationsFileName.GetFullPath(); }
        }

        // ------------------------------------------------------------------
        // Owner key derivation
        // ------------------------------------------------------------------

        /// <summary>
        /// OneBox → Shared/"SHARED" regardless of identity. Any other mode → Sid/&lt;SID&gt; from
        /// <see cref="WindowsIdentity.GetCurrent"/>. Throws if no identity is available or the SID
        /// string is empty.
        /// </summary>
        public static OwnerKey ResolveOwnerKey(CameraInstanceMode mode)
        {
            // OneBox ignores the caller's identity, so every process in that mode shares one
            // registry entry.
            switch (mode)
            {
                case CameraInstanceMode.OneBox:
                    return new OwnerKey { Kind = OwnerKindShared, Id = SharedOwnerId };
                default:
                    // Any mode other than OneBox keys the entry by the user SID, which gives each
                    // Windows account its own entry.
                    var current = WindowsIdentity.GetCurrent();
                    var sid = current?.User;
                    var sidValue = sid?.Value;
                    // A null identity, a null User or an empty SID string all end here as one
                    // PortReservationException.
                    if (string.IsNullOrEmpty(sidValue))
                        throw new PortReservationException("Attended mode requires a resolvable Windows identity to derive the port reservation owner key, but none could be read.");
                    return new OwnerKey { Kind = OwnerKindSid, Id = sidValue };
            }
        }

        // ------------------------------------------------------------------
        // ReserveForLaunch
        // ------------------------------------------------------------------

        /// <summary>
        /// Computes the final per-slot port plan for a launch and persists it in one atomic write.
        /// Rewrites the owner's entry <see cref="PortReservationEntry.LaunchMode"/> and
        /// <see cref="PortReservationEntry.CameraInstanceMode"/> to the current request's values.
        /// </summary>
        public LaunchPortPlan ReserveForLaunch(PortReservationRequest request)
        {
            // The owner is needed before the transform runs, because the entry lookup, the family
            // filter and the failure messages all read it.
            if (request == null)
                throw new ArgumentNullException("request");
            if (request.Owner == null)
                throw new ArgumentNullException("request", "request.Owner is required.");

            try
            {
                // Reading, planning and writing happen under one lock, so two launches cannot both
                // pick the same free port.
                return Extensions.AtomicReadModifyWrite(
                    RegistryPath,
                    current => ReserveTransform(current, request),
                    writeLockTimeoutMs: 10000,
                    maxAttempts: 3,
                    maxFileBytes: MaxRegistryFileBytes);
            }
            catch (PortReservationException)
            {
                // A PortReservationException is rethrown unchanged so that its Kind, IsRtsp, Port
                // and range fields reach the caller intact.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, from I/O or the serializer for example, is logged once here
                // and wrapped, with the owner redacted.
                var message = BuildFailureMessage("Unable to reserve launch ports.", request.Owner, request.Mode, request.LaunchMode);
                Log.Error(message, ex);
                throw new PortReservationException(message, ex);
            }
        }

        /// <summary>
        /// Runs inside the atomic read-modify-write: the registry is rebuilt from the current
        /// bytes, this owner's entry is updated in place and the whole registry is serialized back.
        /// Throwing from here aborts the write.
        /// </summary>
        private AtomicWriteDecision<LaunchPortPlan> ReserveTransform(byte[] current, PortReservationRequest request)
        {
            // Returns null for a missing or empty file, so the first launch on a machine starts
            // from an empty version-1 registry.
            var registry = DeserializeOrThrow(current, request.Owner, request.Mode, request.LaunchMode);
            if (registry == null)
                registry = NewRegistry();

            // Hard-fail if the same port appears on more than one entry inside this owner's family.
            var activeFamily = registry.Entries.Where(e => IsActiveFamily(e, request.Owner)).ToList();
            // The family is every entry with the same OwnerKind, so this owner's own entry is
            // checked together with the other owners of its kind.
            ValidateNoDuplicatePortsInFamily(activeFamily, request.Owner, request.Mode, request.LaunchMode);

            // Ports held by the other owners of the same family.
            var otherOwnerPorts = CollectPorts(activeFamily.Where(e => !EntryMatchesOwner(e, request.Owner)));
            // A snapshot taken once per reservation; every binding in this launch is checked
            // against the same listener set.
            var osActive = GetActiveOsListenerPorts();

            // One entry per owner — every launch reuses the same entry for its owner.
            var entry = registry.Entries.FirstOrDefault(e => EntryMatchesOwner(e, request.Owner));
            // The first launch for an owner adds an entry with no bindings; its Rtsp stays null
            // until ResolveRtspBinding below assigns it.
            if (entry == null)
            {
                entry = new PortReservationEntry
                {
                    OwnerKind = request.Owner.Kind,
                    OwnerId = request.Owner.Id,
                    OnvifSlots = new List<OnvifPortSlot>()
                };
                registry.Entries.Add(entry);
            }

            // The same keys are built again inside ResolveOnvifSlots; here they only decide which
            // stored sticky ports are claimed in advance.
            var slotKeys = BuildSlotKeys(request.LaunchMode, request.OnvifCameraCount);
            var chosen = new HashSet<int>();
            // One context object is shared by the RTSP binding and every ONVIF slot, and its
            // Chosen set grows as each binding is resolved.
            var ctx = new ReserveContext
            {
                Request = request,
                OtherOwnerPorts = otherOwnerPorts,
                OsActive = osActive,
                Chosen = chosen
            };

            // This owner's sticky ports for this launch's RTSP binding and ONVIF slot keys are claimed first.
            foreach (var surviving in EnumerateSurvivingStickyPorts(entry, slotKeys))
                chosen.Add(surviving);

            // RTSP is resolved before ONVIF. Sticky ports were already added to Chosen, so a fresh
            // or static pick for one binding cannot take a port that another of this owner's
            // bindings keeps.
            entry.Rtsp = ResolveRtspBinding(entry.Rtsp, ctx);
            entry.OnvifSlots = ResolveOnvifSlots(entry.OnvifSlots, ctx);
            // Mode and launch mode are overwritten with this request's values, whatever the
            // previous launch used.
            entry.CameraInstanceMode = request.Mode;
            entry.LaunchMode = request.LaunchMode;

            // Set on every reservation, including when no port changes, so each launch writes the
            // file.
            entry.LastUpdatedUtc = DateTime.UtcNow;

            // ONVIF ports are ordered by Ordinal, which ConfirmTransform relies on when it
            // compares a bound plan with the stored slots.
            var result = new LaunchPortPlan
            {
                Rtsp = new PortBindingPlan { Port = entry.Rtsp.Port, IsDynamic = entry.Rtsp.IsDynamic },
                OnvifPorts = entry.OnvifSlots.OrderBy(s => s.Ordinal).Select(s => new PortBindingPlan { Port = s.Binding.Port, IsDynamic = s.Binding.IsDynamic }).ToArray(),
                HasUnconfirmedBinding = AnyUnconfirmed(entry)
            };

            // The decision returns the plan and the new bytes together, so the caller gets the
            // plan only along with the write that records it.
            return new AtomicWriteDecision<LaunchPortPlan>
            {
                Result = result,
                NewBytesOrNull = Serialize(registry)
            };
        }

        // ------------------------------------------------------------------
        // Binding resolution, shared by the RTSP binding and each ONVIF slot.
        // ------------------------------------------------------------------

        private sealed class ReserveContext
        {
            /// <summary>
            /// The request whose owner, windows, static ports and current streamer port every
            /// resolver reads.
            /// </summary>
            public PortReservationRequest Request;
            /// <summary>
            /// Ports held by other owners of the same kind; it is fixed for the whole transform.
            /// </summary>
            public HashSet<int> OtherOwnerPorts;
            /// <summary>
            /// TCP listener ports seen when the transform began.
            /// </summary>
            public HashSet<int> OsActive;
            /// <summary>
            /// Ports already taken in this launch: sticky ports claimed first, then each resolved
            /// binding. Its contents depend on the order in which bindings are resolved.
            /// </summary>
            public HashSet<int> Chosen;
        }

        /// <summary>
        /// The stored binding is passed in so that a sticky or still-free earlier port can be kept
        /// instead of allocating a new one.
        /// </summary>
        private PortBinding ResolveRtspBinding(PortBinding existing, ReserveContext ctx)
        {
            PortBinding resolved;
            // The dynamic path may keep or allocate from the RTSP window; the static path either
            // gets StaticRtspPort or throws.
            if (ctx.Request.UseDynamicRtsp)
                resolved = ResolveDynamicBinding(existing, ctx, isRtsp: true, range: RtspRange(ctx.Request.RtspWindow), label: "RTSP");
            else
                resolved = ResolveStaticBinding(existing, ctx.Request.StaticRtspPort, ctx, isRtsp: true, label: "RTSP");

            // Adding the port to Chosen stops any ONVIF slot resolved after this from being given
            // the same port.
            ctx.Chosen.Add(resolved.Port);
            return resolved;
        }

        /// <summary>
        /// Builds a new slot list, so stored slots whose key is not in this launch's keys are
        /// dropped from the entry.
        /// </summary>
        private List<OnvifPortSlot> ResolveOnvifSlots(List<OnvifPortSlot> existingSlots, ReserveContext ctx)
        {
            var request = ctx.Request;
            var slotKeys = BuildSlotKeys(request.LaunchMode, request.OnvifCameraCount);
            var slots = new List<OnvifPortSlot>();

            // Slots are resolved in key order, and each loop index becomes the slot's Ordinal.
            for (int i = 0; i < slotKeys.Count; i++)
            {
                var slotKey = slotKeys[i];
                // A stored slot is matched by key, not position, so a slot's port survives when
                // the camera count changes but its key stays the same.
                var existingBinding = existingSlots?.FirstOrDefault(s => s.SlotKey.IsEqual(slotKey))?.Binding;

                PortBinding binding;
                // The policy call decides whether ONVIF is dynamic for this launch mode, so it can
                // differ from the UseDynamicOnvif flag alone.
                if (PortReservationPolicy.IsEffectiveOnvifDynamic(request.LaunchMode, request.UseDynamicOnvif))
                    binding = ResolveDynamicBinding(existingBinding, ctx, isRtsp: false, range: OnvifRange(request.OnvifWindow), label: "ONVIF " + slotKey);
                else
                    binding = ResolveStaticBinding(existingBinding, request.StaticOnvifPort, ctx, isRtsp: false, label: "ONVIF " + slotKey);

                // Claiming each slot's port right away makes the next slot skip it. With a range
                // starting at 8000 and nothing else held, three fresh slots get 8000, 8001 and
                // 8002.
                ctx.Chosen.Add(binding.Port);
                // Ordinal is the position in the key list, which is the order in which the plan
                // reports ONVIF ports.
                slots.Add(new OnvifPortSlot { SlotKey = slotKey, Ordinal = i, Binding = binding });
            }

            return slots;
        }

        /// <summary>
        /// Resolution order: a sticky binding keeps its port, an unconfirmed dynamic binding is
        /// kept if still available, and otherwise the first free port in the range is allocated.
        /// The result is always flagged dynamic.
        /// </summary>
        private PortBinding ResolveDynamicBinding(PortBinding existing, ReserveContext ctx, bool isRtsp, IEnumerable<int> range, string label)
        {
            // A sticky binding is kept even if another owner or an OS listener now holds its port;
            // only RTSP gets a bind test.
            if (existing != null)
            {
                // A sticky (confirmed or legacy-seeded) binding keeps its port.
                if (IsSticky(existing))
                {
                    // Throws if the kept RTSP port cannot be bound and is not the running
                    // streamer's own port, and returns quietly for ONVIF.
                    EnsureStickyRtspPortNotHeldByAnotherProgram(existing.Port, ctx, isRtsp, label);
                    return new PortBinding
                    {
                        Port = existing.Port,
                        IsDynamic = true,
                        SeededFromLegacy = existing.SeededFromLegacy,
                        ConfirmedUtc = existing.ConfirmedUtc
                    };
                }

                // An unconfirmed dynamic binding is reused while its port is still available.
                if (existing.IsDynamic && IsAvailableForReuse(existing.Port, ctx, isRtsp))
                    return existing;
            }

            // Fresh allocation from the configured range.
            var allocated = AllocateFresh(range, ctx);
            // AllocateFresh returns 0 when the range is empty or every candidate is taken, so any
            // value of 0 or below means the range is exhausted.
            if (allocated <= 0)
            {
                var message = BuildFailureMessage("No free " + label + " port in range after skipping ports held by other owners and OS listeners.", ctx.Request.Owner, ctx.Request.Mode, ctx.Request.LaunchMode);
                Log.Error(message);
                int rangeFirst, rangeLast;
                RangeBounds(isRtsp, ctx.Request, out rangeFirst, out rangeLast);
                // The range bounds are attached so a caller can report exactly which window ran
                // out.
                throw new PortReservationException(message) { Kind = PortConflictKind.RangeExhausted, IsRtsp = isRtsp, RangeFirst = rangeFirst, RangeLast = rangeLast };
            }

            // A new allocation is neither seeded nor confirmed, so the plan's
            // HasUnconfirmedBinding becomes true.
            return new PortBinding { Port = allocated, IsDynamic = true, SeededFromLegacy = false, ConfirmedUtc = null };
        }

        /// <summary>
        /// The port is always the configured static port: an existing sticky binding on that same
        /// port keeps its state, a free port gets a new unconfirmed binding, and anything else
        /// throws with a conflict kind.
        /// </summary>
        private PortBinding ResolveStaticBinding(PortBinding existing, int staticPort, ReserveContext ctx, bool isRtsp, string label)
        {
            // A sticky binding already on the static port keeps its state.
            if (existing != null && existing.Port == staticPort && IsSticky(existing))
            {
                EnsureStickyRtspPortNotHeldByAnotherProgram(staticPort, ctx, isRtsp, label);
                return new PortBinding { Port = staticPort, IsDynamic = false, SeededFromLegacy = existing.SeededFromLegacy, ConfirmedUtc = existing.ConfirmedUtc };
            }

            // A sticky binding on another port is not reused here: once the static port changes,
            // the stored port is replaced if the new static port is available.
            if (IsAvailableForReuse(staticPort, ctx, isRtsp))
                return new PortBinding { Port = staticPort, IsDynamic = false, SeededFromLegacy = false, ConfirmedUtc = null };

            // Only reached once the availability check has failed, and that check rejects every
            // value of 0 or below, so a non-positive static port always ends here without a
            // conflict kind.
            if (staticPort <= 0)
            {
                var invalid = BuildFailureMessage("Static " + label + " port is not a valid port number.", ctx.Request.Owner, ctx.Request.Mode, ctx.Request.LaunchMode, staticPort);
                Log.Error(invalid);
                throw new PortReservationException(invalid);
            }

            string reason;
            PortConflictKind kind;
            // The causes are checked in this order: this launch first, then other owners, and
            // otherwise an OS listener. A port both chosen here and held by another owner is
            // reported as AlreadyAssignedThisLaunch.
            if (ctx.Chosen.Contains(staticPort))
            {
                kind = PortConflictKind.AlreadyAssignedThisLaunch;
                reason = "was already assigned to another binding in this launch";
            }
            else if (ctx.OtherOwnerPorts.Contains(staticPort))
            {
                kind = PortConflictKind.UsedByAnotherInstance;
                reason = "is reserved by another active instance";
            }
            else
            {
                kind = PortConflictKind.UsedByAnotherProgram;
                reason = "is already in use by another program on this machine";
            }

            var failure = BuildFailureMessage("Static " + label + " port " + reason + ".", ctx.Request.Owner, ctx.Request.Mode, ctx.Request.LaunchMode, staticPort);
            Log.Error(failure);
            // Kind, IsRtsp and Port are set so the caller can tell which binding failed and why.
            throw new PortReservationException(failure) { Kind = kind, IsRtsp = isRtsp, Port = staticPort };
        }

        /// <summary>
        /// Only the RTSP port gets a bind test, because the registry does not protect a kept port
        /// from being taken by another program since it was last confirmed.
        /// </summary>
        private void EnsureStickyRtspPortNotHeldByAnotherProgram(int port, ReserveContext ctx, bool isRtsp, string label)
        {
            if (!isRtsp)
                return;

            // Out-of-range values skip the bind test instead of reaching IPEndPoint.
            if (port <= 0 || port > 65535)
                return;

            // The running streamer already holds its own RTSP port.
            if (ctx.Request.CurrentStreamerRtspPort.HasValue && ctx.Request.CurrentStreamerRtspPort.Value == port)
                return;

            // A successful bind is released right away; it only shows that the port is free at
            // this moment.
            if (CanBindRtspPort(port))
                return;

            var failure = BuildFailureMessage("Sticky " + label + " port is already in use by another program on this machine.", ctx.Request.Owner, ctx.Request.Mode, ctx.Request.LaunchMode, port);
            Log.Error(failure);
            throw new PortReservationException(failure) { Kind = PortConflictKind.UsedByAnotherProgram, IsRtsp = isRtsp, Port = port };
        }

        /// <summary>
        /// A port is available when it is positive, not yet chosen in this launch, not held by
        /// another owner, and either not listening or the RTSP port the running streamer already
        /// holds.
        /// </summary>
        private bool IsAvailableForReuse(int port, ReserveContext ctx, bool isRtsp)
        {
            // Ports of 0 or below are never available, which also turns an unset static port into
            // the invalid-port error.
            if (port <= 0)
                return false;
            if (ctx.Chosen.Contains(port))
                return false;
            if (ctx.OtherOwnerPorts.Contains(port))
                return false;
            // For example, with OS listeners on 8554 and CurrentStreamerRtspPort 8554, RTSP may
            // reuse 8554 but an ONVIF slot may not.
            if (!ctx.OsActive.Contains(port))
                return true;
            // An OS listener on the running streamer's own RTSP port does not make that port unavailable.
            return isRtsp && ctx.Request.CurrentStreamerRtspPort.HasValue && ctx.Request.CurrentStreamerRtspPort.Value == port;
        }

        /// <summary>
        /// Scans the range in order and returns the lowest candidate that passes every check, so
        /// allocation is deterministic for a given registry and listener state.
        /// </summary>
        private static int AllocateFresh(IEnumerable<int> range, ReserveContext ctx)
        {
            // Candidates held by another owner, listening in the OS or already chosen are skipped;
            // none of them throws.
            foreach (var candidate in range)
            {
                if (candidate <= 0)
                    continue;
                if (ctx.OtherOwnerPorts.Contains(candidate))
                    continue;
                if (ctx.OsActive.Contains(candidate))
                    continue;
                if (ctx.Chosen.Contains(candidate))
                    continue;
                return candidate;
            }
            // Zero means nothing free; ResolveDynamicBinding turns it into a RangeExhausted
            // failure.
            return 0;
        }

        // ------------------------------------------------------------------
        // Legacy one-time seed
        // ------------------------------------------------------------------

        public SeedOutcome SeedFromLegacy(LegacySeedRequest request, int writeLockTimeoutMs = 10000, int maxAttempts = 3)
        {
            // The seed runs under the same lock as reservation. The default write-lock timeout of
            // 10000 ms and three attempts can be overridden by the caller.
            if (request == null)
                throw new ArgumentNullException("request");
            if (request.Owner == null)
                throw new ArgumentNullException("request", "request.Owner is required.");

            try
            {
                // The outcome is logged outside the transform, after the atomic call returns.
                var outcome = Extensions.AtomicReadModifyWrite(
                    RegistryPath,
                    current => SeedTransform(current, request),
                    writeLockTimeoutMs: writeLockTimeoutMs,
                    maxAttempts: maxAttempts,
                    maxFileBytes: MaxRegistryFileBytes);

                var summary = "Legacy port seed outcome=" + outcome + " Mode=" + request.Mode + " LaunchMode=" + request.LaunchMode + " LegacyRtspSeed=" + request.LegacyRtspSeed + " UseDynamicRtsp=" + request.UseDynamicRtsp + " LegacyOnvifSeed=" + request.LegacyOnvifSeed + " UseDynamicOnvif=" + request.UseDynamicOnvif + ".";
                // Only a committed seed is logged at Info; the no-write outcomes go to Debug.
                if (outcome == SeedOutcome.Committed)
                    Log.Info(summary);
                else
                    Log.Debug(summary);

                return outcome;
            }
            catch (PortReservationException)
            {
                // Same error policy as ReserveForLaunch: typed failures pass through and anything
                // else is logged and wrapped.
                throw;
            }
            catch (Exception ex)
            {
                var failure = BuildFailureMessage("Unable to seed legacy port registry.", request.Owner, request.Mode, request.LaunchMode);
                Log.Error(failure, ex);
                throw new PortReservationException(failure, ex);
            }
        }

        /// <summary>
        /// Adds an entry built from legacy single-port settings, only when this owner has no entry
        /// yet and at least one legacy port can be used.
        /// </summary>
        private AtomicWriteDecision<SeedOutcome> SeedTransform(byte[] current, LegacySeedRequest request)
        {
            var registry = DeserializeOrThrow(current, request.Owner, request.Mode, request.LaunchMode);
            if (registry == null)
                registry = NewRegistry();

            // The duplicate check runs before the existing-entry test, so a registry with a
            // duplicate port fails the seed even for an owner that already has an entry.
            var family = registry.Entries.Where(e => IsActiveFamily(e, request.Owner)).ToList();
            ValidateNoDuplicatePortsInFamily(family, request.Owner, request.Mode, request.LaunchMode);
            // Any existing entry, seeded or not, ends the seed with no write, so legacy values are
            // applied at most once per owner.
            if (registry.Entries.Any(e => EntryMatchesOwner(e, request.Owner)))
                return NoWrite(SeedOutcome.AlreadyHadEntry);

            // This owner has no entry at this point, so these are the ports of the other owners of
            // the same kind.
            var existingPorts = CollectPorts(family);
            // RTSP is seeded only in dynamic mode, with a legacy value above 1 that no other owner
            // of the same kind holds.
            var seedRtsp = request.UseDynamicRtsp && request.LegacyRtspSeed > 1 && !existingPorts.Contains(request.LegacyRtspSeed);
            // ONVIF uses the same policy call as reservation, so launch modes that force dynamic
            // ONVIF can seed even when UseDynamicOnvif is false.
            var seedOnvif = PortReservationPolicy.IsEffectiveOnvifDynamic(request.LaunchMode, request.UseDynamicOnvif) && request.LegacyOnvifSeed > 1 && !existingPorts.Contains(request.LegacyOnvifSeed);

            // RTSP and ONVIF never share one seeded port; RTSP keeps it.
            if (seedRtsp && seedOnvif && request.LegacyRtspSeed == request.LegacyOnvifSeed)
                seedOnvif = false;

            // When neither port qualifies, nothing is written and the owner's first reservation
            // creates the entry instead.
            if (!seedRtsp && !seedOnvif)
                return NoWrite(SeedOutcome.NothingToSeed);

            // The entry's Rtsp stays null when only ONVIF is seeded; ResolveRtspBinding then sees
            // no existing binding and allocates normally.
            var entry = new PortReservationEntry
            {
                OwnerKind = request.Owner.Kind,
                OwnerId = request.Owner.Id,
                CameraInstanceMode = request.Mode,
                LaunchMode = request.LaunchMode,
                Rtsp = seedRtsp ? new PortBinding { Port = request.LegacyRtspSeed, IsDynamic = true, SeededFromLegacy = true } : null,
                OnvifSlots = new List<OnvifPortSlot>(),
                LastUpdatedUtc = DateTime.UtcNow
            };

            // The single seeded slot takes the first key this launch mode would build, "ONVIF" for
            // the single-slot mode or "ONVIF:0" otherwise, so a later reservation finds it by key.
            if (seedOnvif)
                entry.OnvifSlots.Add(new OnvifPortSlot { SlotKey = BuildSlotKeys(request.LaunchMode, 1)[0], Ordinal = 0, Binding = new PortBinding { Port = request.LegacyOnvifSeed, IsDynamic = true, SeededFromLegacy = true } });

            registry.Entries.Add(entry);

            return new AtomicWriteDecision<SeedOutcome>
            {
                Result = SeedOutcome.Committed,
                NewBytesOrNull = Serialize(registry)
            };
        }

        // ------------------------------------------------------------------
        // ConfirmLaunchSuccess
        // ------------------------------------------------------------------

        public bool ConfirmLaunchSuccess(OwnerKey owner, LaunchPortPlan boundPlan)
        {
            // No try/catch here: unlike reserve and seed, any exception from the atomic call
            // reaches the caller unwrapped.
            if (owner == null)
                throw new ArgumentNullException("owner");
            if (boundPlan == null)
                throw new ArgumentNullException("boundPlan");

            // One attempt with a 2000 ms lock timeout.
            return Extensions.AtomicReadModifyWrite(
                RegistryPath,
                current => ConfirmTransform(current, owner, boundPlan),
                writeLockTimeoutMs: ConfirmWriteLockTimeoutMs,
                maxAttempts: 1,
                maxFileBytes: MaxRegistryFileBytes);
        }

        /// <summary>
        /// Stamps the same UTC time as ConfirmedUtc on the RTSP binding and every ONVIF slot, which
        /// makes all of them sticky. Any mismatch returns false and leaves the file unchanged.
        /// </summary>
        private AtomicWriteDecision<bool> ConfirmTransform(byte[] current, OwnerKey owner, LaunchPortPlan boundPlan)
        {
            // No mode is passed, so failure messages from this path show "<unknown>" for both
            // modes.
            var registry = DeserializeOrThrow(current, owner);
            if (registry == null)
                return NoWrite(false);

            var entry = registry.Entries.FirstOrDefault(e => EntryMatchesOwner(e, owner));
            // An entry with no RTSP binding, such as one seeded for ONVIF only, cannot be
            // confirmed.
            if (entry == null || entry.Rtsp == null)
                return NoWrite(false);

            // Confirm only if the RTSP port and every ONVIF slot port still match the bound plan.
            if (entry.Rtsp.Port != boundPlan.Rtsp.Port)
                return NoWrite(false);

            // Slots are sorted by Ordinal to line up with the plan, whose ONVIF ports
            // ReserveTransform emitted in the same order.
            var slots = (entry.OnvifSlots ?? new List<OnvifPortSlot>()).OrderBy(s => s.Ordinal).ToList();
            var plannedOnvif = boundPlan.OnvifPorts ?? new PortBindingPlan[0];
            // A different slot count means a newer reservation has changed the entry since this
            // plan was issued.
            if (slots.Count != plannedOnvif.Length)
                return NoWrite(false);

            // Only port numbers are compared. For example, stored slots 8000 and 8001 against a
            // plan of 8000 and 8002 return false without a write.
            for (int i = 0; i < slots.Count; i++)
            {
                if (slots[i].Binding == null || slots[i].Binding.Port != plannedOnvif[i].Port)
                    return NoWrite(false);
            }

            // A single timestamp is used for every binding in the entry.
            var now = DateTime.UtcNow;
            entry.Rtsp.ConfirmedUtc = now;
            foreach (var slot in slots)
                slot.Binding.ConfirmedUtc = now;
            entry.LastUpdatedUtc = now;

            return new AtomicWriteDecision<bool>
            {
                Result = true,
                NewBytesOrNull = Serialize(registry)
            };
        }

        // ------------------------------------------------------------------
        // GetExpectedSharedPorts
        // ------------------------------------------------------------------

        public SharedExpectedPorts GetExpectedSharedPorts(SharedPortFallback fallback)
        {
            // The fallback is needed up front because it supplies every port the registry lacks or
            // fails to provide.
            if (fallback == null)
                throw new ArgumentNullException("fallback");

            // A dynamic port has no configured value, so 0 stands for "no expected port" and
            // becomes null or an empty array below.
            var fallbackRtsp = fallback.UseDynamicRtsp ? 0 : fallback.StaticRtspPort;
            var fallbackOnvif = PortReservationPolicy.IsEffectiveOnvifDynamic(fallback.LaunchMode, fallback.UseDynamicOnvif) ? 0 : fallback.StaticOnvifPort;

            PortReservationEntry sharedEntry = null;
            try
            {
                // Reads without taking the write lock, so the result can be out of date by the
                // time the caller uses it.
                var registry = ReadRegistryLockFree();
                if (registry != null && registry.Entries != null)
                {
                    // The lookup uses the fixed Shared/SHARED key directly, whatever the caller's
                    // identity.
                    sharedEntry = registry.Entries.FirstOrDefault(e => e.OwnerKind.IsEqual(OwnerKindShared) && e.OwnerId.IsEqual(SharedOwnerId));
                }
            }
            catch (Exception ex)
            {
                // Degraded path: fall back to the static configuration ports below.
                Log.Warn("GetExpectedSharedPorts failed reading the registry; falling back to static configuration.", ex);
            }

            // Only the machine-wide SHARED entry is read.
            if (sharedEntry != null)
            {
                // Without an RTSP binding, the entry's RTSP port falls back to the configured
                // value.
                var rtspPort = sharedEntry.Rtsp != null ? sharedEntry.Rtsp.Port : fallbackRtsp;
                // True only for an RTSP binding seeded from legacy settings that has not yet been
                // confirmed by a launch.
                var rtspSeededUnconfirmed = sharedEntry.Rtsp != null && sharedEntry.Rtsp.SeededFromLegacy && !sharedEntry.Rtsp.ConfirmedUtc.HasValue;
                // ONVIF ports are taken in stored list order; slots without a binding or with a
                // port of 0 or below are skipped.
                var onvifPorts = sharedEntry.OnvifSlots?
                    .Where(s => s.Binding != null && s.Binding.Port > 0)
                    .Select(s => s.Binding.Port)
                    .ToArray() ?? new int[0];

                // A legacy-seeded, unconfirmed entry without ONVIF ports still expects the configured ONVIF port.
                if (onvifPorts.Length == 0 && rtspSeededUnconfirmed && fallbackOnvif > 0)
                    onvifPorts = new[] { fallbackOnvif };

                // The port is returned as null rather than 0, so callers do not treat 0 as a real
                // port.
                return new SharedExpectedPorts { RtspPort = rtspPort > 0 ? rtspPort : (int?)null, OnvifPorts = onvifPorts };
            }

            // Reached when no shared entry exists or the read failed. For example, with static
            // RTSP 8554 and dynamic ONVIF the result is RtspPort 8554 with no ONVIF ports.
            return new SharedExpectedPorts { RtspPort = fallbackRtsp > 0 ? fallbackRtsp : (int?)null, OnvifPorts = fallbackOnvif > 0 ? new[] { fallbackOnvif } : new int[0] };
        }

        // ------------------------------------------------------------------
        // DeleteRegistryForReset
        // ------------------------------------------------------------------

        public void DeleteRegistryForReset()
        {
            // The delete uses a 10000 ms lock timeout and three attempts, the same values as
            // ReserveForLaunch.
            try
            {
                Extensions.DeleteFileAtomically(RegistryPath, 10000, 3);
            }
            catch (Exception ex)
            {
                // Reset must succeed even when the registry delete fails: log, swallow.
                Log.Warn("DeleteRegistryForReset failed: registry delete threw.", ex);
            }
        }

        // ------------------------------------------------------------------
        // Registry serialization helpers
        // ------------------------------------------------------------------

        private static PortReservations NewRegistry()
        {
            // Used when the file is missing or empty; entries are added by the transform that
            // created the registry.
            return new PortReservations { SchemaVersion = CurrentSchemaVersion, Entries = new List<PortReservationEntry>() };
        }

        /// <summary>
        /// Mode and launch mode are optional and only feed failure messages. Every unreadable case
        /// throws, so a transform never overwrites bytes it could not parse.
        /// </summary>
        private PortReservations DeserializeOrThrow(byte[] current, OwnerKey owner, CameraInstanceMode? mode = null, CameraLaunchMode? launchMode = null)
        {
            // No bytes is the one case treated as "no registry yet"; callers turn null into a new
            // registry or a no-write false.
            if (current == null || current.Length == 0)
                return null;

            try
            {
                using (var stream = new MemoryStream(current))
                {
                    // The registry is stored as DataContractSerializer XML; Serialize uses the
                    // same serializer type, so a write always produces bytes this line can read.
                    var registry = (PortReservations)new DataContractSerializer(typeof(PortReservations)).ReadObject(stream);
                    // A null result also throws, so it is never taken for an empty registry and
                    // overwritten.
                    if (registry == null)
                    {
                        var errorMessage = BuildFailureMessage("Port reservation registry could not be deserialized; refusing to overwrite a value that may be intact.", owner, mode, launchMode);
                        Log.Error(errorMessage);
                        throw new PortReservationException(errorMessage);
                    }
                    // A newer schema is refused rather than rewritten, so data this version does
                    // not know about is not lost.
                    if (registry.SchemaVersion > CurrentSchemaVersion)
                    {
                        var migrationError = "Unsupported port registry schema version " + registry.SchemaVersion + " (expected " + CurrentSchemaVersion + "); refusing to overwrite.";
                        var errorMessage = BuildFailureMessage(migrationError, owner, mode, launchMode);
                        Log.Error(errorMessage);
                        throw new PortReservationException(errorMessage);
                    }
                    // An older schema is raised only in memory; the file changes only if the
                    // transform goes on to write.
                    if (registry.SchemaVersion < CurrentSchemaVersion)
                        registry.SchemaVersion = CurrentSchemaVersion;
                    // A missing Entries element becomes an empty list, so the LINQ queries in the
                    // transforms need no null check.
                    if (registry.Entries == null)
                        registry.Entries = new List<PortReservationEntry>();
                    return registry;
                }
            }
            catch (PortReservationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Parse failures are wrapped as PortReservationException so the outer catch blocks
                // rethrow them unchanged.
                var failure = BuildFailureMessage("Port reservation registry is corrupt or unreadable; refusing to overwrite a value that may be intact.", owner, mode, launchMode);
                Log.Error(failure, ex);
                throw new PortReservationException(failure, ex);
            }
        }

        // Reads the current on-disk bytes for a read-only query without taking the registry's
        // write lock. Returns null when the registry file or its folder doesn't exist yet or the
        // file is empty; any other failure propagates to the caller.
        private static PortReservations ReadRegistryLockFree()
        {
            // Unlike DeserializeOrThrow, this path does not check the schema version or fill in a
            // null Entries list, so its caller checks Entries for null.
            byte[] bytes;
            try
            {
                // The same 16 MiB limit as the locked paths.
                bytes = Extensions.ReadAllBytesAllowingReplace(RegistryPath, MaxRegistryFileBytes);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }

            // An empty file counts as no registry, which puts the caller on its fallback path.
            if (bytes == null || bytes.Length == 0)
                return null;

            // Any exception from deserialization propagates, and GetExpectedSharedPorts catches it
            // and falls back.
            using (var stream = new MemoryStream(bytes))
                return (PortReservations)new DataContractSerializer(typeof(PortReservations)).ReadObject(stream);
        }

        /// <summary>
        /// A new serializer is built for each call, as on the read side; the returned array becomes
        /// the file contents when a transform writes.
        /// </summary>
        private static byte[] Serialize(PortReservations registry)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractSerializer(typeof(PortReservations)).WriteObject(stream, registry);
                return stream.ToArray();
            }
        }

        // Decision that leaves the bytes on disk unchanged.
        private static AtomicWriteDecision<T> NoWrite<T>(T result)
        {
            // A null NewBytesOrNull leaves the file untouched while the result still reaches the
            // caller.
            return new AtomicWriteDecision<T> { Result = result, NewBytesOrNull = null };
        }

        // ------------------------------------------------------------------
        // Entry lookups
        // ------------------------------------------------------------------

        private static bool IsActiveFamily(PortReservationEntry entry, OwnerKey owner)
        {
            // The family is every entry of the same OwnerKind; the id is ignored, so all SID
            // owners compete for one pool and the shared entry is its own pool.
            if (entry == null)
                return false;
            return Extensions.IsEqual(entry.OwnerKind, owner.Kind);
        }

        /// <summary>
        /// Null ids on either side count as empty strings, so a stored null id matches an owner
        /// whose Id is null or empty.
        /// </summary>
        private static bool EntryMatchesOwner(PortReservationEntry entry, OwnerKey owner)
        {
            if (entry == null)
                return false;
            return Extensions.IsEqual(entry.OwnerKind, owner.Kind) && Extensions.IsEqual(entry.OwnerId ?? string.Empty, owner.Id ?? string.Empty);
        }

        /// <summary>
        /// A binding is sticky once it has been seeded from legacy settings or confirmed; sticky
        /// ports are kept ahead of any availability check.
        /// </summary>
        private static bool IsSticky(PortBinding binding)
        {
            if (binding == null)
                return false;
            return binding.SeededFromLegacy || binding.ConfirmedUtc.HasValue;
        }

        /// <summary>
        /// Yields only this owner's sticky ports that this launch will keep: the RTSP port and the
        /// ports of slots whose key is among this launch's keys.
        /// </summary>
        private static IEnumerable<int> EnumerateSurvivingStickyPorts(PortReservationEntry entry, List<string> survivingOnvifSlotKeys)
        {
            if (entry.Rtsp != null && IsSticky(entry.Rtsp) && entry.Rtsp.Port > 0)
                yield return entry.Rtsp.Port;

            // Only slots whose key is used by this launch keep their sticky ports.
            if (entry.OnvifSlots != null)
            {
                foreach (var slot in entry.OnvifSlots)
                {
                    if (slot.SlotKey == null)
                        continue;
                    // A sticky slot for a key this launch no longer builds is not claimed, so its
                    // port is free for fresh allocation.
                    if (survivingOnvifSlotKeys.Any(k => k.IsEqual(slot.SlotKey)) == false)
                        continue;
                    if (slot.Binding != null && IsSticky(slot.Binding) && slot.Binding.Port > 0)
                        yield return slot.Binding.Port;
                }
            }
        }

        /// <summary>
        /// Runs after resolution, so it sees only the slots this launch kept; any binding that is
        /// neither seeded nor confirmed counts as unconfirmed.
        /// </summary>
        private static bool AnyUnconfirmed(PortReservationEntry entry)
        {
            if (entry.Rtsp != null && IsSticky(entry.Rtsp) == false)
                return true;

            if (entry.OnvifSlots != null)
            {
                foreach (var slot in entry.OnvifSlots)
                {
                    if (slot.Binding != null && IsSticky(slot.Binding) == false)
                        return true;
                }
            }

            return false;
        }

        // ------------------------------------------------------------------
        // Port set helpers
        // ------------------------------------------------------------------

        private static HashSet<int> CollectPorts(IEnumerable<PortReservationEntry> entries)
        {
            // Merges every positive port of the given entries; duplicates collapse here, so
            // checking for them is ValidateNoDuplicatePortsInFamily's job.
            var set = new HashSet<int>();
            foreach (var entry in entries)
            foreach (var port in EnumerateEntryPorts(entry))
                set.Add(port);
            return set;
        }

        /// <summary>
        /// Hard-fails if the exact same port number shows up more than once within a single
        /// owner's active family.
        /// </summary>
        private void ValidateNoDuplicatePortsInFamily(IEnumerable<PortReservationEntry> activeFamily, OwnerKey owner, CameraInstanceMode? mode = null, CameraLaunchMode? launchMode = null)
        {
            // One set covers the whole family, so a port repeated inside one entry, such as RTSP
            // and an ONVIF slot both on 8000, fails the same way as one shared by two entries.
            var seenPorts = new HashSet<int>();
            foreach (var entry in activeFamily)
            {
                foreach (var port in EnumerateEntryPorts(entry))
                {
                    if (seenPorts.Add(port) == false)
                    {
                        var message = BuildFailureMessage("Port " + port + " is reserved more than once for the same owner; refusing to launch rather than silently sharing a port within one owner.", owner, mode, launchMode, port);
                        Log.Error(message);
                        throw new PortReservationException(message);
                    }
                }
            }
        }

        /// <summary>
        /// Ports of 0 or below and slots without a binding are left out, so an unset binding never
        /// counts as a duplicate or a held port.
        /// </summary>
        private static IEnumerable<int> EnumerateEntryPorts(PortReservationEntry entry)
        {
            if (entry.Rtsp != null && entry.Rtsp.Port > 0)
                yield return entry.Rtsp.Port;
            if (entry.OnvifSlots != null)
            {
                foreach (var slot in entry.OnvifSlots)
                {
                    if (slot.Binding != null && slot.Binding.Port > 0)
                        yield return slot.Binding.Port;
                }
            }
        }

        /// <summary>
        /// Single-slot mode gives ["ONVIF"] when the count is positive. Other modes give indexed
        /// keys, so a count of 3 gives "ONVIF:0", "ONVIF:1" and "ONVIF:2". A count of 0 or below
        /// gives no keys.
        /// </summary>
        private static List<string> BuildSlotKeys(CameraLaunchMode launchMode, int onvifCameraCount)
        {
            var keys = new List<string>();
            if (launchMode == SingleSlotLaunchMode)
            {
                if (onvifCameraCount > 0)
                    keys.Add("ONVIF");
                return keys;
            }

            for (int i = 0; i < onvifCameraCount; i++)
                keys.Add("ONVIF:" + i);
            return keys;
        }

        /// <summary>
        /// The count is the absolute gap between the two ends, always counted upward from Start.
        /// For example, Start 8554 and FinishExclusive 8564 give 8554 through 8563.
        /// </summary>
        private static IEnumerable<int> RtspRange(RtspWindow window)
        {
            int count = Math.Abs(window.FinishExclusive - window.Start);
            if (count <= 0)
                return Enumerable.Empty<int>();
            return Enumerable.Range(window.Start, count);
        }

        /// <summary>
        /// For example, FirstPort 8000 and Count 4 give 8000 through 8003; a count of 0 or below
        /// gives an empty range.
        /// </summary>
        private static IEnumerable<int> OnvifRange(OnvifWindow window)
        {
            if (window.Count <= 0)
                return Enumerable.Empty<int>();
            return Enumerable.Range(window.FirstPort, window.Count);
        }

        /// <summary>
        /// Reports the same first and last ports that RtspRange and OnvifRange enumerate, for the
        /// RangeExhausted exception.
        /// </summary>
        private static void RangeBounds(bool isRtsp, PortReservationRequest request, out int first, out int last)
        {
            if (isRtsp)
            {
                first = request.RtspWindow.Start;
                last = request.RtspWindow.Start + Math.Abs(request.RtspWindow.FinishExclusive - request.RtspWindow.Start) - 1;
                return;
            }

            first = request.OnvifWindow.FirstPort;
            last = request.OnvifWindow.FirstPort + request.OnvifWindow.Count - 1;
        }

        /// <summary>
        /// Collects TCP listener ports on every local address, with no distinction between IPv4 and
        /// IPv6 or between addresses.
        /// </summary>
        private static HashSet<int> GetActiveOsListenerPorts()
        {
            var set = new HashSet<int>();
            var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
            for (int i = 0; i < listeners.Length; i++)
                set.Add(listeners[i].Port);
            return set;
        }

        /// <summary>
        /// Tests only an IPv4 bind on all interfaces; only a SocketException counts as "in use",
        /// and any other exception propagates.
        /// </summary>
        private static bool CanBindRtspPort(int port)
        {
            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                    socket.Bind(new IPEndPoint(IPAddress.Any, port));
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Failure/message helpers
        // ------------------------------------------------------------------

        private static string RedactOwner(OwnerKey owner)
        {
            // The placeholder keeps failure messages readable when a caller passes no owner.
            if (owner == null)
                return "<no owner>";
            // A Sid owner is a real Windows principal: only the last segment of the SID is shown.
            // Shared ("SHARED") carries no personal data and is left readable.
            if (Extensions.IsEqual(owner.Kind, OwnerKindSid))
            {
                // Only the part after the last dash is kept; a SID ending in "-1001" shows as
                // twenty asterisks, a dash and 1001. An id with no dash or ending in a dash shows
                // "?".
                var dashIndex = string.IsNullOrEmpty(owner.Id) ? -1 : owner.Id.LastIndexOf('-');
                var suffix = (dashIndex >= 0 && dashIndex < owner.Id.Length - 1)
                    ? owner.Id.Substring(dashIndex + 1)
                    : "?";
                var redactedId = "********************-" + suffix;
                return owner.Kind + "/" + redactedId;
            }
            return owner.Kind + "/" + owner.Id;
        }

        /// <summary>
        /// Every failure message has the same fields in the same order, and missing values appear
        /// as "&lt;unknown&gt;" or "&lt;n/a&gt;" so the log line is never cut short.
        /// </summary>
        private static string BuildFailureMessage(string summary, OwnerKey owner, CameraInstanceMode? mode, CameraLaunchMode? launchMode, int? conflictedPort = null)
        {
            var modeText = mode.HasValue ? mode.Value.ToString() : "<unknown>";
            var launchModeText = launchMode.HasValue ? launchMode.Value.ToString() : "<unknown>";
            var portText = conflictedPort.HasValue ? conflictedPort.Value.ToString() : "<n/a>";
            return summary + " Registry=" + RegistryPath + " Owner=" + RedactOwner(owner) + " Mode=" + modeText + " LaunchMode=" + launchModeText + " ConflictedPort=" + portText + ".";
        }
    }
}
