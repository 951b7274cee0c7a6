/*
 * Turns raw display-path rows into monitor numbers keyed by view device name, and builds a text
 * log of the resulting table. SettingsDisplayNumberingV1.Project groups the rows into adapters and
 * their targets and orders the adapters and targets. It gives each available target the next
 * number starting at 1, then maps each active row's normalized view device name to its target's
 * number. DisplaySlotMap carries the result: either a case-insensitive name-to-number dictionary
 * with diagnostic text, or an unavailable result with a reason. The remaining classes are plain
 * data holders for the inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder
{
    internal sealed class DisplaySlotMap
    {
        public readonly bool Available;
        public readonly string Reason;
        public readonly IReadOnlyDictionary<string, int> SlotByGdiName;
        public readonly string LogTable;

        /// <summary>
        /// The slots are copied into a new dictionary with case-insensitive keys, so lookups ignore
        /// case whatever comparer the caller's dictionary used. A null reason, slot set or log
        /// table becomes an empty value, never null.
        /// </summary>
        internal DisplaySlotMap(bool available, string reason, IDictionary<string, int> slots, string logTable)
        {
            this.Available = available;
            this.Reason = reason ?? string.Empty;
            SlotByGdiName = new Dictionary<string, int>(
                slots ?? new Dictionary<string, int>(),
                StringComparer.OrdinalIgnoreCase);
            LogTable = logTable ?? string.Empty;
        }

        /// <summary>
        /// Builds a failed result with an empty slot dictionary; details, when given, become the
        /// LogTable text.
        /// </summary>
        internal static DisplaySlotMap Unavailable(string reason, string details = null)
        {
            return new DisplaySlotMap(false, reason, null, details ?? string.Empty);
        }
    }

    internal sealed class LiveScreenRow
    {
        public readonly int SourceNumber;
        public readonly string DeviceName;
        public readonly bool Primary;
        public readonly int X;
        public readonly int Y;
        public readonly int W;
        public readonly int H;

        internal LiveScreenRow(int sourceNumber, string deviceName, bool primary, int x, int y, int width, int height)
        {
            this.SourceNumber = sourceNumber;
            this.DeviceName = deviceName;
            this.Primary = primary;
            this.X = x;
            this.Y = y;
            this.W = width;
            this.H = height;
        }
    }

    /// <summary>
    /// Mutable record of one display path. Project identifies targets by TargetAdapterLuid and
    /// TargetId, reads Active and TargetAvailable for availability, and uses ViewGdiDeviceName and
    /// the geometry fields for the result and the log.
    /// </summary>
    internal sealed class RawPathRow
    {
        public int PathIndex;
        public ulong SourceAdapterLuid;
        public uint SourceId;
        public ulong TargetAdapterLuid;
        public uint TargetId;
        public bool Active;
        public bool TargetAvailable;
        public uint OutputTechnology;
        public bool VirtualModeFlag;
        public uint ModeIdx;
        public string ViewGdiDeviceName;
        public bool HasSourceMode;
        public int X;
        public int Y;
        public int W;
        public int H;
    }

    internal sealed class NativeQueryAttempt
    {
        public uint Flags;
        public int Error;
        public IList<RawPathRow> Rows;
        public string FailureReason;
    }

    internal sealed partial class SettingsDisplayNumberingV1 : IDisplayNumberingAlgorithm
    {
        public string Id { get { return "settings_dialog_database_v1"; } }

        /// <summary>
        /// Fails early when either list is null; apart from that check, liveScreens plays no part
        /// in the projection.
        /// </summary>
        public DisplaySlotMap Project(IList<RawPathRow> allRows, IList<LiveScreenRow> liveScreens)
        {
            if (allRows == null || liveScreens == null)
                return DisplaySlotMap.Unavailable("Windows CCD QueryDisplayConfig is unavailable");

            var adapters = new List<Adapter>();
            var targetsById = new Dictionary<string, Target>(StringComparer.Ordinal);

            foreach (var row in allRows)
            {
                // Adapters keep the order in which their LUIDs first appear, found by a linear
                // search.
                var adapter = adapters.FirstOrDefault(a => a.Luid == row.TargetAdapterLuid);
                if (adapter == null)
                {
                    adapter = new Adapter { Luid = row.TargetAdapterLuid };
                    adapters.Add(adapter);
                }

                var id = TargetKey(row.TargetAdapterLuid, row.TargetId);
                Target target;
                // The first row seen for a target fixes its technology and initial flags; later
                // rows for the same adapter and id only adjust the flags below.
                if (!targetsById.TryGetValue(id, out target))
                {
                    target = new Target
                    {
                        Adapter = row.TargetAdapterLuid,
                        Id = row.TargetId,
                        Technology = row.OutputTechnology,
                        Available = row.TargetAvailable,
                        Active = row.Active
                    };
                    targetsById.Add(id, target);
                    adapter.Targets.Add(target);
                }
                // Flags are only ever raised, never cleared. An active row marks its target both
                // active and available, so a target on any active path gets a slot even if its
                // first row reported it unavailable.
                if (row.Active)
                    target.Active = true;
                if (row.Active)
                    target.Available = true;
            }

            // An adapter counts as having an internal panel if any of its targets uses one of the
            // technology values that IsInternalVideoOutput accepts.
            foreach (var adapter in adapters)
                adapter.HasInternalPanel = adapter.Targets.Any(t => IsInternalVideoOutput(t.Technology));

            // Internal-panel adapters come first, then adapters are sorted by the high 32 bits of
            // the LUID read as a signed int, then by the low 32 bits unsigned. For example,
            // 0x0000000100000002 sorts by 1, then 2.
            var orderedAdapters = adapters
                .OrderByDescending(a => a.HasInternalPanel)
                .ThenBy(a => (int)(a.Luid >> 32))
                .ThenBy(a => (uint)a.Luid)
                .ToList();

            var slotByTargetId = new Dictionary<string, int>(StringComparer.Ordinal);
            var usedSlots = new HashSet<int>();
            var nextSlot = 0;
            foreach (var adapter in orderedAdapters)
            {
                // Within an adapter, targets are ordered by OutputTechnologyPriority and then by
                // target id. Unavailable targets are skipped, keep Slot 0, and get no entry in
                // slotByTargetId.
                foreach (var target in adapter.Targets.OrderBy(t => OutputTechnologyPriority(t.Technology)).ThenBy(t => t.Id))
                {
                    if (!target.Available)
                        continue;

                    // Numbers run 1, 2, … 99. The hundredth available target computes (99 + 1) %
                    // 100 = 0, so the whole projection is reported unavailable.
                    var projected = (nextSlot + 1) % 100;
                    nextSlot++;
                    if (projected <= 0 || !usedSlots.Add(projected))
                        return DisplaySlotMap.Unavailable("QueryDisplayConfig projection has no free slot");

                    target.Slot = projected;
                    slotByTargetId.Add(TargetKey(target.Adapter, target.Id), projected);
                }
            }

            // Only active rows reach the result, taken in their original order.
            var activeRows = allRows.Where(r => r.Active).ToList();
            var slotByGdi = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in activeRows)
            {
                int slot;
                if (!slotByTargetId.TryGetValue(TargetKey(row.TargetAdapterLuid, row.TargetId), out slot))
                    return DisplaySlotMap.Unavailable("QueryDisplayConfig target is missing from projection");
                // A null device name is stored under the empty key. When two active rows normalize
                // to the same name, the later row's slot overwrites the earlier one.
                slotByGdi[Normalize(row.ViewGdiDeviceName) ?? string.Empty] = slot;
            }

            var sb = new StringBuilder();
            sb.AppendFormat(
                "[MonitorNumbering] Windows numbering count diagnostic: availableTargets={0}, activePaths={1}.",
                targetsById.Values.Count(t => t.Available),
                activeRows.Count);

            foreach (var adapter in orderedAdapters)
            {
                // Targets are listed per adapter in adapter order and sorted by slot within each
                // adapter.
                foreach (var target in adapter.Targets.Where(t => t.Available).OrderBy(t => t.Slot))
                {
                    // The column header is appended again before every target line, not once per
                    // table.
                    sb.Append("[MonitorNumbering] Numbering table columns: slot, adapter, targetId, active, technology.");
                    sb.AppendFormat(
                        "[MonitorNumbering] slot={0}, adapter=0x{1:X16}, targetId={2}, active={3}, technology=0x{4:X8}; " ,
                        target.Slot,
                        target.Adapter,
                        target.Id,
                        target.Active,
                        target.Technology);
                }
            }

            // Rows are looked up by the normalized name; a null name is looked up under the
            // empty key, as stored above.
            var orderedActiveRows = activeRows.OrderBy(r => slotByGdi[Normalize(r.ViewGdiDeviceName) ?? string.Empty]).ToList();
            foreach (var row in orderedActiveRows)
            {
                sb.Append("[MonitorNumbering] v4 path table columns: slot, gdi, sourceAdapter, sourceId, x, y, w, h.");
                var gdiName = Normalize(row.ViewGdiDeviceName) ?? string.Empty;
                sb.AppendFormat(
                    "[MonitorNumbering] v4 path slot={0}, gdi={1}, sourceAdapter=0x{2:X16}, sourceId={3}, x={4}, y={5}, w={6}, h={7}; ",
                    slotByGdi[gdiName],
                    gdiName,
                    row.SourceAdapterLuid,
                    row.SourceId,
                    row.X,
                    row.Y,
                    row.W,
                    row.H);
            }

            return new DisplaySlotMap(true, "QueryDisplayConfig projected table", slotByGdi, sb.ToString());
        }

        /// <summary>
        /// Holds the merged state of one adapter-and-id target across all rows; Slot is filled only
        /// for available targets.
        /// </summary>
        private sealed class Target
        {
            public ulong Adapter;
            public uint Id;
            public uint Technology;
            public bool Available;
            public bool Active;
            public int Slot;
        }

        private sealed class Adapter
        {
            public ulong Luid;
            public readonly List<Target> Targets = new List<Target>();
            public bool HasInternalPanel;
        }

        /// <summary>
        /// Treats exactly these three technology values as internal outputs; every other value is
        /// not.
        /// </summary>
        internal static bool IsInternalVideoOutput(uint technology)
        {
            return technology == 0x80000000 || technology == 11 || technology == 13;
        }

        private static string Normalize(string value)
        {
            // Null passes through so callers can substitute the empty key themselves.
            return value == null ? null : value.TrimExtraSymbols();
        }

        /// <summary>
        /// Builds the dictionary key as the adapter LUID in 16 hex digits, a colon, then the
        /// decimal id; adapter 0x1A with id 3 gives "000000000000001A:3".
        /// </summary>
        private static string TargetKey(ulong adapter, uint id)
        {
            return adapter.ToString("X16") + ":" + id.ToString();
        }
    }
}
