/*
 * Saves the combiner's media source rows in one of two ways: a conflict-checked save of the whole
 * list, or per-row writes into the Service config when the RDP alias or custom rows are editable.
 * Save runs everything under saveLockObject and retries once after an IOException. SaveRemoteRows
 * runs the display-row and custom-row passes independently and then rethrows a single collected
 * failure, preferring an IOException. SaveRdpDisplayRow writes only rows whose serialized bytes
 * differ from rdpRowBaselines, and updates a row's baseline only after that row's write succeeds.
 */
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Camera.UI
{
    internal partial class MediaSourcesCombiner : INotifyPropertyChanged, IMediaSourcesCombiner
    {
        /// <summary>
        /// Raises a change notification only when a different list instance is assigned, so
        /// mutating the current list or reassigning it raises nothing.
        /// </summary>
        public IList<VideoSource> VideoSources
        {
            get
            {
                return videoSources;
            }
            private set
            {
                if (!object.ReferenceEquals(value, videoSources))
                {
                    videoSources = value;
                    OnPropertyChanged("VideoSources");
                }
            }
        }

        /// <summary>
        /// The public overload passes reportCustomRowFailures as false, so custom-row write
        /// failures are dropped here rather than thrown to the caller.
        /// </summary>
        public void Save(int writeLockTimeoutMs = 10000, int maxAttempts = 3)
        {
            Save(writeLockTimeoutMs, maxAttempts, reportCustomRowFailures: false);
        }

        internal void Save(int writeLockTimeoutMs, int maxAttempts, bool reportCustomRowFailures)
        {
            lock (saveLockObject)
            {
                CameraInstanceMode cameraInstanceMode = cameraLaunchingSettings.CameraInstanceMode;
                // Only OneBox mode counts as shared for saving; every other mode passes false as
                // the shared-mode flag.
                bool isSharedModeForSave = cameraInstanceMode == CameraInstanceMode.OneBox;
                // When this flag is set, Save logs a warning and returns without writing anything.
                if (ManagedSnapshotApplyFailed)
                {
                    Log.Warn("Media sources settings file kept busy by Service.exe during consistent-snapshot reads for 200ms; falling back to the lag-tolerant snapshot re-capture.");
                    return;
                }
                // A read-only config is skipped only if neither RDP flag is editable; either flag
                // sends the save down the remote-rows path.
                if (MediaSourcesReadOnly && !RdpAliasEditable && !RdpCustomRowsEditable)
                {
                    Log.Debug("Skipped saving media sources changes to a read-only Current config.");
                    return;
                }
                // Allows at most two attempts. The first IOException sleeps
                // ConsistentSnapshotBudgetMs and loops; the second is rethrown. Any other
                // exception leaves at once.
                int retriesLeft = 1;
                // Declared outside the loop and passed by ref, so once a pass switches to a shared
                // budget, the retry keeps it.
                bool shareBudget = false;
                while (true)
                {
                    try
                    {
                        if (RdpAliasEditable || RdpCustomRowsEditable)
                        {
                            SaveRemoteRows(cameraInstanceMode, writeLockTimeoutMs, maxAttempts, reportCustomRowFailures, ref shareBudget);
                        }
                        else
                        {
                            // ToList gives the conflict check a fixed copy of the rows taken at
                            // this moment.
                            SaveWithConflictCheck(MediaSources.ToList(), isSharedModeForSave, FileName, PerUserMediaSourcesPath, null, maxAttempts, writeLockTimeoutMs);
                        }
                        return;
                    }
                    catch (IOException)
                    {
                        if (retriesLeft <= 0)
                        {
                            throw;
                        }
                        Thread.Sleep(ConsistentSnapshotBudgetMs);
                        retriesLeft--;
                    }
                }
            }
        }

        private void SaveRdpDisplayRow(bool isSharedModeForSave, int writeLockTimeoutMs, int maxAttempts, ref bool shareBudget)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Keyed and sorted by JSON position, so a later failure at the same position replaces
            // an earlier one, and First() returns the lowest position.
            SortedDictionary<int, Exception> failures = new SortedDictionary<int, Exception>();
            List<KeyValuePair<MediaSource, byte[]>> changedRows = new List<KeyValuePair<MediaSource, byte[]>>();
            // Rows without an ordinal sort last through int.MaxValue and are then skipped below.
            // ToList fixes the set of rows before the loop starts.
            foreach (MediaSource item in MediaSources.OfType<MediaSource>().Where(IsEditableRdpAlias)
                .OrderBy((MediaSource m) => m.RemoteDisplayOrdinal
                .GetValueOrDefault(int.MaxValue))
                .ToList())
            {
                int? ordinal = item.RemoteDisplayOrdinal;
                if (!ordinal.HasValue)
                {
                    Log.Warn($"Skipped writing RDP display row '{item.Name}' to Service config: no JsonPosition linkage.");
                    continue;
                }
                int position = ordinal.Value;
                try
                {
                    // A row that can't be captured is recorded as an IOException failure; it is
                    // not written and its baseline stays unchanged.
                    if (!TrySerializeRowConsistently(item, out var bytes))
                    {
                        failures[position] = new IOException($"RDP display row JSON position {position} could not be captured from a stable MediaSources snapshot within {200}ms.");
                        Log.Warn($"Skipped writing RDP display row JSON position {position} to Service config: could not capture a stable MediaSources snapshot within {200}ms, so the per-user file must settle before a display-name edit can be linked to a Service row.");
                    }
                    else if (!rdpRowBaselines.TryGetValue(item, out var value) || value == null || !bytes.SequenceEqual(value))
                    {
                        changedRows.Add(new KeyValuePair<MediaSource, byte[]>(item, bytes));
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"Couldn't serialize RDP display row JSON position {position} for the Service config: " + ex.Message + ". Skipping this aggregate row.", ex);
                    failures[position] = ex;
                }
            }
            // The budget is shared when it already was or when two or more rows changed; a lone
            // changed row gets the full writeLockTimeoutMs.
            shareBudget = shareBudget || changedRows.Count >= 2;
            // rowsLeft counts down after every row, whether its write succeeded or failed.
            int rowsLeft = changedRows.Count;
            int? firstRowTimeoutMs = null;
            foreach (KeyValuePair<MediaSource, byte[]> changed in changedRows)
            {
                MediaSource row = changed.Key;
                int? ordinal = row.RemoteDisplayOrdinal;
                // Safe to read .Value, because only rows that had an ordinal were added to
                // changedRows.
                int position = ordinal.Value;
                string path = RdpDisplayPath(isSharedModeForSave, position);
                try
                {
                    int timeoutMs;
                    if (shareBudget)
                    {
                        // The stopwatch started when the method was entered, so serialization time
                        // counts against the budget. Clamping keeps the cast to int from
                        // overflowing.
                        int elapsedMs = (int)Math.Min(int.MaxValue, stopwatch.ElapsedMilliseconds);
                        // Each row's timeout comes from what is left of writeLockTimeoutMs and the
                        // rows still pending (rowsLeft counts down). For example, 10000ms with 4000ms
                        // spent and 3 rows left gives the helper 6000ms across 3 rows.
                        timeoutMs = Camera.UI.MediaSourcesCombiner.RdpRowAttemptTimeoutMs(writeLockTimeoutMs - elapsedMs, rowsLeft, maxAttempts);
                        // Records the first shared timeout only for the summary log line.
                        if (!firstRowTimeoutMs.HasValue)
                        {
                            firstRowTimeoutMs = timeoutMs;
                        }
                    }
                    else
                    {
                        timeoutMs = writeLockTimeoutMs;
                    }
                    SaveRdpDisplayRowFile(path, changed.Value, timeoutMs, maxAttempts);
                    // Because the baseline changes only here, a row whose write failed still
                    // differs from its baseline on the next save and is tried again.
                    rdpRowBaselines[row] = changed.Value;
                    Log.Info("Updated RDP display row " + path + " in the Service config.");
                }
                catch (Exception ex)
                {
                    Log.Error($"Couldn't write RDP display row JSON position {position} to {path} for the Service config: " + ex.GetType().Name, ex);
                    failures[position] = ex;
                }
                rowsLeft--;
            }
            if (changedRows.Count > 0)
            {
                Log.Debug($"RDP display-row sync kept the JSON-position baselines of {changedRows.Count} rows with {failures.Count} failed rows recorded across the in-process re-store" + $" (bounded total wait {(shareBudget ? "shared" : "per row")}, first row timeout {firstRowTimeoutMs.GetValueOrDefault()}ms); a follow-up dump diffs the strip normally while a failed row keeps the conflict-aware path.");
            }
            if (failures.Count > 0)
            {
                // Thrown only after every row has been tried: the lowest-position IOException if
                // there is one, otherwise the lowest-position failure. Capture keeps the original
                // stack trace.
                ExceptionDispatchInfo.Capture(failures.Values.FirstOrDefault((Exception e) => e is IOException) ?? failures.Values.First()).Throw();
            }
        }

        private void SaveRemoteRows(CameraInstanceMode currentMode, int writeLockTimeoutMs, int maxAttempts, bool reportCustomRowFailures, ref bool shareBudget)
        {
            Exception displayRowFailure = null;
            Exception customRowFailure = null;
            if (RdpAliasEditable)
            {
                try
                {
                    // Display-row failures are held rather than thrown, so the custom-row pass
                    // still runs.
                    SaveRdpDisplayRow(currentMode == CameraInstanceMode.OneBox, writeLockTimeoutMs, maxAttempts, ref shareBudget);
                }
                catch (Exception e)
                {
                    displayRowFailure = e;
                }
            }
            if (RdpCustomRowsEditable)
            {
                try
                {
                    // Passes no specific change or row. When reportCustomRowFailures is false, the
                    // catch below swallows the exception; WriteRemoteRows has already logged it
                    // unless it was a RemoteChangeRefusedException.
                    WriteRemoteRows(null, null, currentMode, writeLockTimeoutMs, maxAttempts);
                }
                catch (Exception e) when (reportCustomRowFailures)
                {
                    customRowFailure = e;
                }
                catch (Exception)
                {
                }
            }
            // An IOException from either pass wins. For example, a display-row non-IO error plus a
            // custom-row IOException throws the custom-row IOException.
            Exception failure = (displayRowFailure as IOException) ?? (customRowFailure as IOException) ?? displayRowFailure ?? customRowFailure;
            if (failure != null)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        internal void WriteRemoteRows(RemoteRowChange? change, MediaSource row, CameraInstanceMode currentMode, int writeLockTimeoutMs, int maxAttempts)
        {
            // Takes the same lock as Save. Since C# lock is reentrant, the call from inside Save
            // does not deadlock.
            lock (saveLockObject)
            {
                try
                {
                    WriteRemoteRowsCore(change, row, currentMode, writeLockTimeoutMs, maxAttempts);
                }
                catch (RemoteChangeRefusedException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Error($"Couldn't write {(ex is RemoteRowsNotWrittenException ? $"change to custom MediaSources rows in the Service config(change =[{change}],row.Name={row?.Name})" : "media sources rows to Service config")}", ex);
                    throw;
                }
            }
        }
    }
}
