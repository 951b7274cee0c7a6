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
        public IList<VideoSource> VideoSources
        {
            get
            {
                return videoSources;
            }
            private set
            {
                // Only a different list instance raises the change event. Changing the current
                // list in place raises nothing.
                if (!object.ReferenceEquals(value, videoSources))
                {
                    videoSources = value;
                    OnPropertyChanged("VideoSources");
                }
            }
        }

        public void Save(int writeLockTimeoutMs = 10000, int maxAttempts = 3)
        {
            Save(writeLockTimeoutMs, maxAttempts, reportCustomRowFailures: false);
        }

        internal void Save(int writeLockTimeoutMs, int maxAttempts, bool reportCustomRowFailures)
        {
            lock (saveLockObject)
            {
                CameraInstanceMode cameraInstanceMode = cameraLaunchingSettings.CameraInstanceMode;
                bool isSharedModeForSave = cameraInstanceMode == CameraInstanceMode.OneBox;
                // When this flag is set, the save returns without writing or throwing, and only a
                // warning is logged.
                if (ManagedSnapshotApplyFailed)
                {
                    Log.Warn("Media sources settings file kept busy by Service.exe during consistent-snapshot reads for 200ms; falling back to the lag-tolerant snapshot re-capture.");
                    return;
                }
                // Saving is skipped only when the config is read-only and neither kind of remote
                // row is editable.
                if (MediaSourcesReadOnly && !RdpAliasEditable && !RdpCustomRowsEditable)
                {
                    Log.Debug("Skipped saving media sources changes to a read-only Current config.");
                    return;
                }
                int num2 = 1;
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
                            SaveWithConflictCheck(MediaSources.ToList(), isSharedModeForSave, FileName, PerUserMediaSourcesPath, null, maxAttempts, writeLockTimeoutMs);
                        }
                        return;
                    }
                    catch (IOException)
                    {
                        // Only IOException is retried: one more pass after sleeping
                        // ConsistentSnapshotBudgetMs, two passes in all. Other exceptions leave at
                        // once.
                        if (num2 <= 0)
                        {
                            throw;
                        }
                        Thread.Sleep(ConsistentSnapshotBudgetMs);
                        num2--;
                    }
                }
            }
        }

        private void SaveRdpDisplayRow(bool isSharedModeForSave, int writeLockTimeoutMs, int maxAttempts, ref bool shareBudget)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            SortedDictionary<int, Exception> sortedDictionary = new SortedDictionary<int, Exception>();
            List<KeyValuePair<MediaSource, byte[]>> list = new List<KeyValuePair<MediaSource, byte[]>>();
            // Rows without a JSON position sort last as int.MaxValue and are then skipped and
            // logged, not written.
            foreach (MediaSource item in MediaSources.OfType<MediaSource>().Where(IsEditableRdpAlias)
                .OrderBy((MediaSource m) => m.RemoteDisplayOrdinal
                .GetValueOrDefault(int.MaxValue))
                .ToList())
            {
                int? num = item.RemoteDisplayOrdinal;
                if (!num.HasValue)
                {
                    Log.Warn($"Skipped writing RDP display row '{item.Name}' to Service config: no JsonPosition linkage.");
                    continue;
                }
                int num2 = num.Value;
                try
                {
                    if (!TrySerializeRowConsistently(item, out var bytes))
                    {
                        sortedDictionary[num2] = new IOException($"RDP display row JSON position {num2} could not be captured from a stable MediaSources snapshot within {200}ms.");
                        Log.Warn($"Skipped writing RDP display row JSON position {num2} to Service config: could not capture a stable MediaSources snapshot within {200}ms, so the per-user file must settle before a display-name edit can be linked to a Service row.");
                    }
                    else if (!rdpRowBaselines.TryGetValue(item, out var value) || value == null || !bytes.SequenceEqual(value))
                    {
                        list.Add(new KeyValuePair<MediaSource, byte[]>(item, bytes));
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"Couldn't serialize RDP display row JSON position {num2} for the Service config: " + ex.Message + ". Skipping this aggregate row.", ex);
                    sortedDictionary[num2] = ex;
                }
            }
            // shareBudget is passed by ref and only ever turns on here. Once two or more rows have
            // changed, the retry in Save and later rows keep sharing one time budget.
            shareBudget = shareBudget || list.Count >= 2;
            int num3 = list.Count;
            int? num4 = null;
            foreach (KeyValuePair<MediaSource, byte[]> item2 in list)
            {
                MediaSource key = item2.Key;
                int? num = key.RemoteDisplayOrdinal;
                // Value cannot be null here, because only rows that had a position were added to
                // the list.
                int num5 = num.Value;
                // The target path depends on the instance mode and the row's JSON position.
                string text = RdpDisplayPath(isSharedModeForSave, num5);
                try
                {
                    int num6;
                    if (shareBudget)
                    {
                        // ElapsedMilliseconds is a long, so it is clamped before the int
                        // subtraction.
                        int num7 = (int)Math.Min(2147483647L, stopwatch.ElapsedMilliseconds);
                        // Each row's timeout comes from what is left of writeLockTimeoutMs and the
                        // rows still pending (num3 counts down). For example, 10000ms with 4000ms
                        // spent and 3 rows left gives the helper 6000ms across 3 rows.
                        num6 = Camera.UI.MediaSourcesCombiner.RdpRowAttemptTimeoutMs(writeLockTimeoutMs - num7, num3, maxAttempts);
                        if (!num4.HasValue)
                        {
                            num4 = num6;
                        }
                    }
                    else
                    {
                        num6 = writeLockTimeoutMs;
                    }
                    SaveRdpDisplayRowFile(text, item2.Value, num6, maxAttempts);
                    // The baseline moves only after a successful write, so a failed row still
                    // differs on the next save and is tried again.
                    rdpRowBaselines[key] = item2.Value;
                    Log.Info("Updated RDP display row " + text + " in the Service config.");
                }
                catch (Exception ex2)
                {
                    Log.Error($"Couldn't write RDP display row JSON position {num5} to {text} for the Service config: " + ex2.GetType().Name, ex2);
                    sortedDictionary[num5] = ex2;
                }
                num3--;
            }
            // The summary is logged only when at least one row was changed.
            if (list.Count > 0)
            {
                Log.Debug($"RDP display-row sync kept the JSON-position baselines of {list.Count} rows with {sortedDictionary.Count} failed rows recorded across the in-process re-store" + $" (bounded total wait {(shareBudget ? "shared" : "per row")}, first row timeout {num4.GetValueOrDefault()}ms); a follow-up dump diffs the strip normally while a failed row keeps the conflict-aware path.");
            }
            if (sortedDictionary.Count > 0)
            {
                // The exception rethrown is the first IOException, or else the failure at the
                // lowest JSON position, since the sorted dictionary orders by position.
                // Capture().Throw() keeps the original stack trace.
                ExceptionDispatchInfo.Capture(sortedDictionary.Values.FirstOrDefault((Exception e) => e is IOException) ?? sortedDictionary.Values.First()).Throw();
            }
        }

        private void SaveRemoteRows(CameraInstanceMode currentMode, int writeLockTimeoutMs, int maxAttempts, bool reportCustomRowFailures, ref bool shareBudget)
        {
            Exception ex = null;
            Exception ex2 = null;
            if (RdpAliasEditable)
            {
                try
                {
                    SaveRdpDisplayRow(currentMode == CameraInstanceMode.OneBox, writeLockTimeoutMs, maxAttempts, ref shareBudget);
                }
                catch (Exception ex3)
                {
                    ex = ex3;
                }
            }
            if (RdpCustomRowsEditable)
            {
                try
                {
                    WriteRemoteRows(null, null, currentMode, writeLockTimeoutMs, maxAttempts);
                }
                catch (Exception ex4) when (reportCustomRowFailures)
                {
                    ex2 = ex4;
                }
                catch (Exception)
                {
                }
            }
            // An IOException is preferred so that Save's IOException retry can see it. Display-row
            // errors win over custom-row errors of the same kind.
            Exception ex6 = (ex as IOException) ?? (ex2 as IOException) ?? ex ?? ex2;
            if (ex6 != null)
            {
                ExceptionDispatchInfo.Capture(ex6).Throw();
            }
        }

        internal void WriteRemoteRows(RemoteRowChange? change, MediaSource row, CameraInstanceMode currentMode, int writeLockTimeoutMs, int maxAttempts)
        {
            // Save already holds this lock when it reaches here. Monitor locks are re-entrant on
            // the same thread, so the nested call does not block.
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
