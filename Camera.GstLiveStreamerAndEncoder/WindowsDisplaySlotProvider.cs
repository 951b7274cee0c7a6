/*
 * Builds a map from Windows GDI display device names to slot numbers by querying the Windows
 * display configuration API and passing checked path rows to a numbering algorithm. GetOrDiscover
 * is the entry point: it returns the cached map, refuses RDP sessions, or runs Discover on a
 * background task with a timeout and caches the result so later calls reuse it. Discover checks
 * the session, reads paths through QueryWithRetry, which falls back to older flag sets, and hands
 * them to ProjectWithValidation, which makes the whole map unavailable on any inconsistency.
 * TryResolveConsoleIdentity turns a device name into a "Display N" label using such a map.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder
{
    internal sealed class WindowsDisplaySlotProvider
    {
        /// <summary>
        /// QueryDisplayConfig flags QDC_ALL_PATHS, QDC_VIRTUAL_MODE_AWARE and
        /// QDC_VIRTUAL_REFRESH_RATE_AWARE; QueryWithRetry combines them from newest to oldest.
        /// </summary>
        internal const uint AllPaths = 1, VirtualModeAware = 16, VirtualRefreshRateAware = 64;
        /// <summary>
        /// Win32 error codes that drive QueryWithRetry: 87 moves on to an older flag set, and 122
        /// repeats the same flags.
        /// </summary>
        internal const int ErrorInvalidParameter = 87, ErrorInsufficientBuffer = 122;
        private readonly IDisplayNumberingAlgorithm numbering;
        /// <summary>
        /// Read with Volatile.Read and written only by the CompareExchange in GetOrDiscover, so
        /// once it is set, nothing in this class replaces it.
        /// </summary>
        private DisplaySlotMap map;
        /// <summary>
        /// Set by the first RDP call; only after that do transient console failures skip caching.
        /// </summary>
        private bool rdpResultSeen;
        private int unstoredConsoleFailures;
        /// <summary>
        /// With the post-increment in GetOrDiscover, failures 0 and 1 are returned uncached, and
        /// the third transient failure is cached.
        /// </summary>
        private const int MaxUnstoredConsoleFailures = 2;
        // Injection seams (internal): tests stub these instead of calling native.
        internal Func<int> SessionId = () => Process.GetCurrentProcess().SessionId;
        /// <summary>
        /// Defaults to the native QueryDisplayConfigAttempt in the constructor; QueryWithRetry
        /// calls it once per flag set and retry.
        /// </summary>
        internal Func<uint, NativeQueryAttempt> QueryAttempt;
        /// <summary>
        /// How long GetOrDiscover waits for the discovery task before giving up with
        /// discovery_timeout.
        /// </summary>
        internal int DiscoveryTimeoutMs = 2000;

        internal WindowsDisplaySlotProvider(IDisplayNumberingAlgorithm numbering = null)
        {
            this.numbering = numbering ?? new SettingsDisplayNumberingV1();
            QueryAttempt = QueryDisplayConfigAttempt;
        }

        internal bool HasCachedMap { get { return GetCachedMap() != null; } }
        /// <summary>
        /// Volatile read, so a map published by CompareExchange on another thread is seen.
        /// </summary>
        internal DisplaySlotMap GetCachedMap() { return Volatile.Read(ref map); }

        /// <summary>
        /// Returns a cached map when there is one; otherwise an RDP call returns unavailable
        /// without caching. A console call runs Discover and usually caches the result, even an
        /// unavailable one, so a failure also sticks for later calls.
        /// </summary>
        internal DisplaySlotMap GetOrDiscover(bool isRdpSession, IList<LiveScreenRow> screens)
        {
            var existing = GetCachedMap();
            if (existing != null) return existing;

            // RDP-once rule / transient fail-fast rule.
            if (isRdpSession)
            {
                rdpResultSeen = true;
                return DisplaySlotMap.Unavailable("session_type_rdp");
            }

            // LongRunning gives the native enumeration its own thread, and any exception becomes
            // an unavailable map instead of faulting the caller.
            var task = Task.Factory.StartNew(() =>
            {
                try { return Discover(isRdpSession, screens); }
                catch (Exception ex) { return DisplaySlotMap.Unavailable("enumeration_error_" + ex.GetType().Name); }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

            DisplaySlotMap result;
            // A timeout does not cancel the task, which can keep running in the background; its
            // result is then ignored.
            if (!task.Wait(DiscoveryTimeoutMs))
                result = DisplaySlotMap.Unavailable("discovery_timeout");
            else
                result = task.Result;

            // Only after an RDP call, a transient first console failure goes uncached so a later
            // call can retry, for example after a session switch.
            if (rdpResultSeen && IsTransientFirstConsoleFailure(result.Reason))
            {
                // Post-increment: the first failure sees 0 and logs "console_retry_consumed=1/2",
                // the second sees 1 and logs "2/2", and the third sees 2 and falls through to the
                // cached store.
                var failures = unstoredConsoleFailures++;
                if (failures < MaxUnstoredConsoleFailures)
                {
                    string detail = string.Format("console_retry_consumed={0}/{1}", unstoredConsoleFailures, MaxUnstoredConsoleFailures);
                    // Agent-thread race: a concurrent discovery may have cached a map already — prefer it.
                    return GetCachedMap() ?? DisplaySlotMap.Unavailable(result.Reason,
                        string.IsNullOrEmpty(result.LogTable) ? detail : result.LogTable + ";" + detail);
                }
            }
            // Atomic first-store: CompareExchange keeps the FIRST stored map; a concurrent loser returns the winner.
            return Interlocked.CompareExchange(ref map, result, null) ?? result;
        }

        // Bounded fail-fast for the documented settle races: ERROR_INVALID_PARAMETER (87),
        // ERROR_GEN_FAILURE (31), ERROR_INSUFFICIENT_BUFFER (122) and sizing-api_failed_ (probe transport).
        private static bool IsTransientFirstConsoleFailure(string reason)
        {
            // Matches the exact error_ reasons and any sizing-api_failed_ reason except the one
            // excluded string; for example sizing-api_failed_31 matches, while query-api_failed_87
            // and buffer_cap_exceeded do not.
            return reason == "error_87" || reason == "error_31" || reason == "error_122"
                || (reason != null
                    && reason.StartsWith("sizing-api_failed_", StringComparison.Ordinal)
                    && reason != "sizing-api_failed_87-after-sizing_query-invalid_id");
        }

        /// <summary>
        /// Runs the session and input guards first, so no native call is made for RDP, session 0 or
        /// an empty screen list.
        /// </summary>
        internal DisplaySlotMap Discover(bool isRdpSession, IList<LiveScreenRow> screens)
        {
            if (isRdpSession) return DisplaySlotMap.Unavailable("session_type_rdp");
            if (SessionId() == 0) return DisplaySlotMap.Unavailable("session_zero");
            if (screens == null || screens.Count == 0) return DisplaySlotMap.Unavailable("live_screens_null");

            int error; uint flags; string reason;
            // On failure, reason carries the attempt's FailureReason; when that is null, the
            // fallback below builds sizing-api_failed_ plus the last error.
            var rows = QueryWithRetry(QueryAttempt, out error, out flags, out reason);
            string os = Environment.OSVersion.VersionString;
            if (rows == null)
            {
                // The log table still records the algorithm, OS string and last tried flags (for
                // example 0x1 after every set failed with 87).
                return DisplaySlotMap.Unavailable(reason ?? "sizing-api_failed_" + error,
                    string.Format("algorithm={0},os={1},flags=0x{2:X}", numbering.Id, os, flags));
            }

            var projected = ProjectWithValidation(numbering, rows, screens);
            string logTable = string.Format("algorithm={0},os={1},flags=0x{2:X}", numbering.Id, os, flags);
            // The slot entries are copied into a case-insensitive dictionary, so
            // TryResolveConsoleIdentity can look up names regardless of case.
            return new DisplaySlotMap(projected.Available, projected.Reason,
                projected.SlotByGdiName.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase),
                string.IsNullOrEmpty(projected.LogTable) ? logTable : logTable + ";" + projected.LogTable);
        }

        /// <summary>
        /// Checks the raw rows against the live screens, runs the algorithm, and then checks the
        /// algorithm's map. Every failure returns an unavailable map with ValidationDetails, never
        /// a partial map.
        /// </summary>
        internal static DisplaySlotMap ProjectWithValidation(IDisplayNumberingAlgorithm algorithm,
            IList<RawPathRow> allRows, IList<LiveScreenRow> liveScreens)
        {
            if (allRows == null) return DisplaySlotMap.Unavailable("validation_requires_rows");
            if (liveScreens == null) return DisplaySlotMap.Unavailable("validation_requires_rows");
            // Only active paths are compared with live screens; inactive rows from QDC_ALL_PATHS
            // are still passed to the algorithm.
            var active = allRows.Where(r => r.Active).ToList();
            // A usable active path must have a view name, a source mode and unique identities,
            // or the whole map fails closed — unavailable_, never a partial_ map.
            if (active.Count != liveScreens.Count) return DisplaySlotMap.Unavailable("active_live_count_mismatch_",
                    ValidationDetails(liveScreens, active));
            if (active.Any(r => string.IsNullOrWhiteSpace(r.ViewGdiDeviceName))) return DisplaySlotMap.Unavailable("unavailable_null_gdi_name_",
                    ValidationDetails(liveScreens, active));
            if (active.Any(r => !r.HasSourceMode)) return DisplaySlotMap.Unavailable("unavailable_invalid_source_mode_",
                    ValidationDetails(liveScreens, active));
            if (HasDuplicates(active.Select(r => Normalize(r.ViewGdiDeviceName)))) return DisplaySlotMap.Unavailable("duplicate_gdi_name_",
                    ValidationDetails(liveScreens, active));
            if (HasDuplicates(active.Select(r => SourceKey(r.SourceAdapterLuid, r.SourceId)))) return DisplaySlotMap.Unavailable("duplicate_source_identity_",
                    ValidationDetails(liveScreens, active));
            if (HasDuplicates(active.Select(r => TargetKey(r.TargetAdapterLuid, r.TargetId)))) return DisplaySlotMap.Unavailable("duplicate_target_identity_",
                    ValidationDetails(liveScreens, active));
            // Two active paths at the same desktop origin, such as both at 0,0, count as a
            // duplicate.
            if (HasDuplicates(active.Select(r => r.X + "," + r.Y))) return DisplaySlotMap.Unavailable("duplicate_source_position_",
                    ValidationDetails(liveScreens, active));
            var liveNames = liveScreens.Select(s => Normalize(s.DeviceName)).ToList();
            var names = active.Select(r => Normalize(r.ViewGdiDeviceName)).ToList();
            if (liveNames.Any(string.IsNullOrWhiteSpace)) return DisplaySlotMap.Unavailable("gdi_name_mismatch_",
                    ValidationDetails(liveScreens, active));
            if (HasDuplicates(liveNames)) return DisplaySlotMap.Unavailable("gdi_name_mismatch_",
                    ValidationDetails(liveScreens, active));
            // Live and active name sets must match exactly, compared case-insensitively after the
            // same normalization.
            if (new HashSet<string>(liveNames, StringComparer.OrdinalIgnoreCase).SetEquals(names) == false) return DisplaySlotMap.Unavailable("gdi_name_mismatch_",
                    ValidationDetails(liveScreens, active));
            DisplaySlotMap result = algorithm.Project(allRows, liveScreens);
            if (result == null) return DisplaySlotMap.Unavailable("no_available_console_projection");
            // An unavailable algorithm result is passed through unchanged, keeping its own reason.
            if (!result.Available) return result;
            // The map must have one entry per active path, with keys equal to the active names.
            // For example, slots {1,2,2} fail the distinct check below, and a slot of 0 fails the
            // positive check.
            if (result.SlotByGdiName.Count != active.Count) return DisplaySlotMap.Unavailable("algorithm_map_count_mismatch_",
                    ValidationDetails(liveScreens, active));
            if (new HashSet<string>(result.SlotByGdiName.Keys.Select(Normalize), StringComparer.OrdinalIgnoreCase).SetEquals(names) == false) return DisplaySlotMap.Unavailable("algorithm_map_count_mismatch_",
                    ValidationDetails(liveScreens, active));
            if (result.SlotByGdiName.Values.Any(slot => slot <= 0)) return DisplaySlotMap.Unavailable("algorithm_map_count_mismatch_",
                    ValidationDetails(liveScreens, active));
            if (result.SlotByGdiName.Values.Distinct().Count() != result.SlotByGdiName.Count) return DisplaySlotMap.Unavailable("algorithm_map_count_mismatch_",
                    ValidationDetails(liveScreens, active));
            return result;
        }

        /// <summary>
        /// Applies the same TrimExtraSymbols normalization as TryResolveConsoleIdentity, so
        /// validated keys and lookups agree.
        /// </summary>
        private static string Normalize(string value) { return value == null ? null : value.TrimExtraSymbols(); }

        private static bool HasDuplicates(IEnumerable<string> values)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Null counts as the empty string, so two null names are duplicates; Any stops at the
            // first repeated value.
            return values.Any(value => !set.Add(value ?? string.Empty));
        }

        /// <summary>
        /// Adapter LUID as 16 hex digits plus the id; for example, adapter 0x1A2B with id 3 gives
        /// "0000000000001A2B:3".
        /// </summary>
        private static string TargetKey(ulong adapter, uint id) { return adapter.ToString("X16") + ":" + id; }
        private static string SourceKey(ulong adapter, uint id) { return adapter.ToString("X16") + ":" + id; }

        /// <summary>
        /// Builds a diagnostic string listing screen names, active names and target keys, attached
        /// to every validation failure.
        /// </summary>
        private static string ValidationDetails(IEnumerable<LiveScreenRow> screens, IEnumerable<RawPathRow> active)
        {
            return "screens=" + string.Join(",", screens.Select(s => Normalize(s.DeviceName))) +
                   ";active=" + string.Join(",", active.Select(r => Normalize(r.ViewGdiDeviceName))) +
                   ";targets=" + string.Join(",", active.Select(r => TargetKey(r.TargetAdapterLuid, r.TargetId)));
        }

        /// <summary>
        /// Convenience overload that drops the failure reason.
        /// </summary>
        internal static IList<RawPathRow> QueryWithRetry(Func<uint, NativeQueryAttempt> attempt,
            out int error, out uint effectiveFlags)
        { string reason; return QueryWithRetry(attempt, out error, out effectiveFlags, out reason); }

        /// <summary>
        /// Queries with the newest flags first; a Windows that does not know a flag refuses it
        /// with ERROR_INVALID_PARAMETER and the next older set is tried. A display change between
        /// sizing and query (ERROR_INSUFFICIENT_BUFFER) is retried with the same flags. Null rows
        /// come with the last error and failure reason.
        /// </summary>
        internal static IList<RawPathRow> QueryWithRetry(Func<uint, NativeQueryAttempt> attempt,
            out int error, out uint effectiveFlags, out string reason)
        {
            const int maxBufferRetries = 3;
            // With the constants above, these are 0x51, 0x11 and 0x1.
            uint[] flagSets = { AllPaths | VirtualModeAware | VirtualRefreshRateAware, AllPaths | VirtualModeAware, AllPaths };
            error = 0;
            reason = null;
            effectiveFlags = flagSets[0];
            foreach (var flags in flagSets)
            {
                effectiveFlags = flags;
                // Within one flag set, only error 122 retries, up to three attempts; any other
                // error leaves the loop at once.
                for (var i = 0; i < maxBufferRetries; i++)
                {
                    var result = attempt(flags);
                    // An attempt with Error 0 but null Rows counts as a failure, and
                    // QueryWithRetry then returns null with error 0.
                    if (result != null && result.Error == 0 && result.Rows != null)
                    {
                        error = 0;
                        reason = null;
                        return result.Rows;
                    }

                    // A null attempt is recorded as error -1, which stops the search because it is
                    // neither 122 nor 87.
                    error = result == null ? -1 : result.Error;
                    reason = result == null ? "no_query_result" : result.FailureReason;
                    if (error != ErrorInsufficientBuffer)
                    {
                        break;
                    }
                }

                // Only error 87 moves on to the next older flag set. For example, 0x51 gives 87,
                // then 0x11 gives 122, then 0x11 succeeds and returns its rows with effectiveFlags
                // 0x11.
                if (error != ErrorInvalidParameter)
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns false only when an available map lacks the name; with no usable map, it falls
        /// back to the trimmed GDI name and no slot.
        /// </summary>
        internal static bool TryResolveConsoleIdentity(string gdiName, DisplaySlotMap map, out string name, out int? slot)
        {
            string key = (gdiName ?? string.Empty).TrimExtraSymbols();
            if (map == null || !map.Available)
            {
                name = key;
                slot = null;
                return true;
            }
            int value;
            if (!map.SlotByGdiName.TryGetValue(key, out value))
            {
                name = null;
                slot = null;
                return false;
            }
            // For example, a slot value of 2 gives the name "Display 2".
            name = "Display " + value;
            slot = value;
            return true;
        }

        #region Native mapping
        [DllImport("user32.dll")]
        private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPaths, out uint numModes);

        /// <summary>
        /// topologyId is passed as IntPtr.Zero, which the API expects for flags other than
        /// QDC_DATABASE_CURRENT.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int QueryDisplayConfig(uint flags, ref uint numPaths,
            [Out] PathInfo[] paths, ref uint numModes, [Out] ModeInfo[] modes, IntPtr topologyId);

        [DllImport("user32.dll")]
        private static extern int DisplayConfigGetDeviceInfo(ref SourceName request);

        /// <summary>
        /// Sequential mirrors of the Win32 DISPLAYCONFIG structures; field order and types must
        /// match the native layout exactly for marshalling.
        /// </summary>
        private struct Luid { public uint LowPart; public int HighPart; }
        private struct Rational { public uint Numerator; public uint Denominator; }
        private struct PathSource { public Luid AdapterId; public uint Id; public uint ModeInfoIdx; public uint StatusFlags; }
        private struct PathTarget
        {
            public Luid AdapterId; public uint Id; public uint ModeInfoIdx;
            public uint OutputTechnology; public uint Rotation; public uint Scaling;
            public Rational RefreshRate; public uint ScanLineOrdering; public int TargetAvailable; public uint StatusFlags;
        }
        private struct PathInfo { public PathSource SourceInfo; public PathTarget TargetInfo; public uint Flags; }
        [StructLayout(LayoutKind.Sequential)]
        private struct DeviceInfoHeader { public uint Type; public uint Size; public Luid AdapterId; public uint Id; }
        /// <summary>
        /// 32 UTF-16 characters match the fixed viewGdiDeviceName buffer of
        /// DISPLAYCONFIG_SOURCE_DEVICE_NAME.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SourceName { public DeviceInfoHeader Header; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string ViewGdiDeviceName; }
        /// <summary>
        /// Mirrors the 64-byte DISPLAYCONFIG_MODE_INFO; the fields from offset 16 are its
        /// source-mode union, which is only meaningful when InfoType is 1 (source).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 64)]
        private struct ModeInfo
        {
            [FieldOffset(0)] public uint InfoType; [FieldOffset(4)] public uint Id; [FieldOffset(8)] public Luid AdapterId;
            [FieldOffset(16)] public uint SourceWidth; [FieldOffset(20)] public uint SourceHeight;
            [FieldOffset(28)] public int SourceX; [FieldOffset(32)] public int SourceY;
        }

        /// <summary>
        /// Sizes the buffers, queries the paths, and builds one RawPathRow per returned path,
        /// filling the name, position and size only for active paths.
        /// </summary>
        private static NativeQueryAttempt QueryDisplayConfigAttempt(uint flags)
        {
            uint numPaths, numModes;
            int sizeResult = GetDisplayConfigBufferSizes(flags, out numPaths, out numModes);
            if (sizeResult != 0) return new NativeQueryAttempt
            { Flags = flags, Error = sizeResult, FailureReason = "sizing-api_failed_" + sizeResult };

            // Buffer cap: a nonsense sizing value must not drive a huge allocation.
            if (numPaths > 4096 || numModes > 16384)
                return new NativeQueryAttempt { Flags = flags, Error = -2, FailureReason = "buffer_cap_exceeded" };

            var paths = new PathInfo[numPaths]; var modes = new ModeInfo[numModes];
            // On success, numPaths holds the count actually filled, which the loop below uses.
            int queryResult = QueryDisplayConfig(flags, ref numPaths, paths, ref numModes, modes, IntPtr.Zero);
            if (queryResult != 0) return new NativeQueryAttempt
            { Flags = flags, Error = queryResult, FailureReason = "query-api_failed_" + queryResult };

            var rows = new List<RawPathRow>((int)numPaths);
            for (var i = 0; i < numPaths; i++)
            {
                var path = paths[i];
                // Path flag 1 is DISPLAYCONFIG_PATH_ACTIVE, and 8 is
                // DISPLAYCONFIG_PATH_SUPPORT_VIRTUAL_MODE, which changes how ModeInfoIdx is
                // decoded.
                bool active = (path.Flags & 1u) != 0;
                bool virtualMode = (path.Flags & 8u) != 0;
                var row = new RawPathRow
                {
                    PathIndex = i,
                    SourceAdapterLuid = ToUInt64(path.SourceInfo.AdapterId), SourceId = path.SourceInfo.Id,
                    TargetAdapterLuid = ToUInt64(path.TargetInfo.AdapterId), TargetId = path.TargetInfo.Id,
                    Active = active,
                    TargetAvailable = path.TargetInfo.TargetAvailable != 0,
                    OutputTechnology = path.TargetInfo.OutputTechnology,
                    VirtualModeFlag = virtualMode,
                    ModeIdx = path.SourceInfo.ModeInfoIdx,
                };
                if (active)
                {
                    var source = path.SourceInfo;
                    // Type 1 is DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME; Size must be the whole
                    // request's marshalled size. On failure, ViewGdiDeviceName keeps the row's
                    // default.
                    var name_request = new SourceName { Header = new DeviceInfoHeader { Type = 1, Size = (uint)Marshal.SizeOf(typeof(SourceName)), AdapterId = source.AdapterId, Id = source.Id } };
                    if (DisplayConfigGetDeviceInfo(ref name_request) == 0)
                        row.ViewGdiDeviceName = name_request.ViewGdiDeviceName;
                    bool srcInvalid;
                    int srcIndex = ResolveSourceModeIndex(source.ModeInfoIdx, virtualMode, out srcInvalid);
                    // Bounds-checks the resolved index, since a negative or out-of-range value
                    // must not index the modes array.
                    if (!srcInvalid && srcIndex >= 0 && srcIndex < numModes)
                    {
                        var mode = modes[srcIndex];
                        // The mode must be a source mode for this same adapter and source id;
                        // otherwise HasSourceMode stays false and validation rejects the row.
                        if (mode.InfoType == 1 && SameLuid(mode.AdapterId, source.AdapterId) && mode.Id == source.Id)
                        {
                            row.HasSourceMode = true; row.X = mode.SourceX; row.Y = mode.SourceY; row.W = (int)mode.SourceWidth; row.H = (int)mode.SourceHeight;
                        }
                    }
                }
                rows.Add(row);
            }
            return new NativeQueryAttempt { Flags = flags, Error = 0, Rows = rows };
        }

        /// <summary>
        /// Packs the high part above the low part; for example, HighPart 1 and LowPart 0x2A give
        /// 0x000000010000002A.
        /// </summary>
        private static ulong ToUInt64(Luid luid) { return ((ulong)(uint)luid.HighPart << 32) | luid.LowPart; }

        /// <summary>
        /// Resolves a DISPLAYCONFIG_PATH_SOURCE_INFO.ModeInfoIdx to a source-mode array index.
        /// Flag-dependent: without virtual mode support the raw value is already the array index; with it,
        /// the valid index is in the high 16 bits; MaxValue or a high-16-bits value of 0xFFFF means
        /// "no mode" (unresolvable), never a sentinel the caller treats as a resolvable index.
        /// </summary>
        internal static int ResolveSourceModeIndex(uint rawModeIndex, bool virtualMode, out bool invalid)
        {
            // Without virtual mode, the raw value is the index; for example, 5 gives 5, and
            // 0xFFFFFFFF is marked invalid.
            if (!virtualMode) { invalid = rawModeIndex == uint.MaxValue; return (int)rawModeIndex; }
            // With virtual mode, for example, raw 0x00030002 gives index 3, and 0xFFFF0001 gives
            // 65535, which is marked invalid.
            var index = (int)((rawModeIndex >> 16) & 0xFFFF);
            // High-16-bits value of 0xFFFF is "no mode" even when the low 16 bits are non-zero
            // (nonsense values like 0xFFFF0001 must not resolve to mode 65535).
            invalid = index == 65535;
            return index;
        }

        private static bool SameLuid(Luid left, Luid right)
        {
            // LUIDs are compared field by field, because the struct has no equality of its own.
            return left.HighPart == right.HighPart && left.LowPart == right.LowPart;
        }
        #endregion
    }
}
