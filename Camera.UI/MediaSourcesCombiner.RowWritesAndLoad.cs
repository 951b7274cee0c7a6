/*
 * Writes changed media-source rows back to the per-user or shared remote file, checking them
 * against a snapshot of the rows as last read, and loads the sources with a migration write-back.
 * WriteRemoteRowsCore compares each live row's serialized bytes with the baseline stored in the
 * snapshot. Inside an atomic read-modify-write of the file, it refuses the whole write if any
 * target row on disk no longer matches its baseline, and only then replaces, removes or appends
 * rows. Baselines are adopted only after a successful write, so a refused or failed write keeps
 * comparing against the old bytes. Load and ExecuteWithSaveLock hold saveLockObject, the lock Save
 * uses, so migration writes and dialog edits do not interleave with other saves.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Windows;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;

namespace Camera.UI
{
    internal partial class MediaSourcesCombiner : INotifyPropertyChanged, IMediaSourcesCombiner
    {
        /// <summary>
        /// Change is null for a plain save of edited rows, or Edit, Remove or Add for a single
        /// target row; the two ints are handed unchanged to AtomicReadModifyWrite.
        /// </summary>
        private void WriteRemoteRowsCore(
            RemoteRowChange? change,
            MediaSource row,
            CameraInstanceMode currentMode,
            int writeLockTimeoutMs,
            int maxAttempts)
        {
            // The field is read once into a local, so every check and the later baseline updates
            // all use the same snapshot object.
            var snapshot = remoteFileSnapshot;
            if (snapshot == null)
            {
                throw RefuseRemoteChange("no remote-file snapshot", change, row);
            }
            if (snapshot.IsRetired)
            {
                throw RefuseRemoteChange("the remote-file snapshot is already retired", change, row);
            }
            // A mode switch means the snapshot describes a different file than the one this save
            // would target, so the snapshot is retired before refusing.
            if (currentMode != snapshot.Mode)
            {
                RetireAndNotify(snapshot);
                throw RefuseRemoteChange(
                    $"connection lost (shared file mode {snapshot.Mode}; now {currentMode})",
                    change, row);
            }

            if ((change == RemoteRowChange.Edit || change == RemoteRowChange.Remove)
                && !CanChangeOverRdp(snapshot, row))
            {
                throw RefuseRemoteChange("the row cannot be changed over RDP", change, row);
            }
            // Edit and Remove need CanChangeOverRdp, but an Add is judged only by the row's video
            // source type; a null row gives a null type here.
            if (change == RemoteRowChange.Add
                && !RemoteFileEdit.IsRdpDialogType(row?.VideoSource))
            {
                throw RefuseRemoteChange("only RDP dialog rows can be added remotely", change, row);
            }

            // The position comes from the snapshot, not from the disk file; it stays -1 for other
            // changes, and a -1 or stale index is rejected later as an ambiguous target.
            int removeIndex = change == RemoteRowChange.Remove ? snapshot.IndexOf(row) : -1;

            // Existence reads the in-memory MediaSources rather than
            // re-reading and deserializing the whole file again.
            var existing = new HashSet<IMediaSource>(
                MediaSources.ToList(),
                ReferenceComparer<IMediaSource>.Instance);

            // Failures and pending bytes are keyed by snapshot index; the sorted order makes the
            // lowest index the first failure reported.
            var failures = new SortedDictionary<int, Exception>();
            var pendingBytes = new SortedDictionary<int, byte[]>();
            var writtenChoicesForIndex = new Dictionary<int, int>();
            for (int i = 0; i < snapshot.Entries.Length; i++)
            {
                var persisted = snapshot.Entries[i];
                // Snapshot entries whose live row is no longer among MediaSources (compared by
                // reference) are left untouched on disk.
                if (persisted.Live == null || !existing.Contains(persisted.Live))
                {
                    continue;
                }

                var noneChoices = persisted.NoneChoices;
                byte[] bytes;
                // A row that cannot be serialized consistently is only recorded and skipped; the
                // other rows are still written.
                if (!TrySerializeRowConsistently(persisted.Live, out bytes))
                {
                    failures[i] = new Exception(
                        $"Render is transiently unreadable after {ConsistentSnapshotBudgetMs}ms for row {persisted.Name}; omitting it from the shared-file write.");
                    continue;
                }
                // A row is unchanged only if both its NoneChoices and its serialized bytes match
                // what was last written. An entry without a baseline is always treated as changed.
                if (noneChoices == persisted.WrittenNoneChoices
                    && persisted.Baseline != null
                    && bytes.SequenceEqual(persisted.Baseline))
                {
                    continue;
                }

                pendingBytes[i] = bytes;
                writtenChoicesForIndex[i] = noneChoices;
            }

            byte[] addBytes = null;
            // The added row must serialize before anything is written, because its bytes drive
            // both the duplicate check and the appended row.
            if (change == RemoteRowChange.Add && !TrySerializeRowConsistently(row, out addBytes))
            {
                throw new Exception(
                    "Unable to serialize the added row " + row.Name + " consistently; nothing was written.");
            }

            // With nothing to write, a plain save or an Edit ends here; it rethrows a recorded
            // failure if there is one. Remove and Add still go on with no pending rows.
            if ((!change.HasValue || change == RemoteRowChange.Edit) && pendingBytes.Count == 0)
            {
                ThrowFirstRemoteRowFailure(failures);
                return;
            }

            // Only OneBox mode writes the shared file; every other mode writes the per-user file.
            var isSharedModeForSave = currentMode == CameraInstanceMode.OneBox;
            var filePath = isSharedModeForSave ? GetSharedMediaSourcesPath() : PerUserMediaSourcesPath;

            // The file mutation runs under the write lock of AtomicReadModifyWrite.
            try
            {
                filePath.AtomicReadModifyWrite(
                serialized =>
                {
                    var knownTypes = snapshot.KnownTypes;
                    List<IMediaSource> diskRows;
                    // An empty file reads as zero rows; then any pending index is out of range and
                    // the save is refused below.
                    if (serialized.Length == 0)
                    {
                        diskRows = new List<IMediaSource>();
                    }
                    else
                    {
                        using (var stream = new MemoryStream(serialized))
                        {
                            diskRows = (List<IMediaSource>)new DataContractSerializer(
                                typeof(List<IMediaSource>), knownTypes).ReadObject(stream);
                        }
                    }

                    // Every index is checked before any row is touched, so a shrunken file refuses
                    // the write without a partial mutation.
                    foreach (var index in pendingBytes.Keys)
                    {
                        if (index >= diskRows.Count)
                        {
                            throw RefuseRemoteChange("row count changed during save", change, null);
                        }
                    }
                    // Optimistic concurrency: the disk row at each pending index must still
                    // serialize to the snapshot baseline. For example, if another writer changed
                    // row 3 after the snapshot was read, row 3's bytes differ and the whole write
                    // is refused.
                    foreach (var pending in pendingBytes)
                    {
                        var baseline = snapshot.Entries[pending.Key].Baseline;
                        if (baseline != null
                            && !SerializeRows(new List<IMediaSource>(new[] { diskRows[pending.Key] }), knownTypes)
                                .SequenceEqual(baseline))
                        {
                            throw RefuseRemoteChange("conflicting disk edit during save", change, null);
                        }
                    }

                    // Removal also requires an exact baseline match, so it never deletes a row it
                    // cannot identify with certainty.
                    if (change == RemoteRowChange.Remove)
                    {
                        var removeBaseline = removeIndex >= 0 ? snapshot.Entries[removeIndex].Baseline : null;
                        if (removeBaseline == null
                            || removeIndex >= diskRows.Count
                            || !SerializeRows(new List<IMediaSource>(new[] { diskRows[removeIndex] }), knownTypes)
                                .SequenceEqual(removeBaseline))
                        {
                            throw RefuseRemoteChange("ambiguous target", change, null);
                        }
                    }

                    // Replacements happen before RemoveAt, so the pending indices still line up
                    // with the snapshot's positions when they are applied.
                    foreach (var index in pendingBytes.Keys.ToList())
                    {
                        diskRows[index] = DeserializeRow(pendingBytes[index], knownTypes);
                    }

                    if (change == RemoteRowChange.Remove)
                    {
                        diskRows.RemoveAt(removeIndex);
                    }
                    else if (change == RemoteRowChange.Add)
                    {
                        // Only append a row that is genuinely absent — a failover
                        // re-add must not duplicate rows already in the file.
                        if (!diskRows.Any(diskRow => SerializeRows(new List<IMediaSource>(new[] { diskRow }), knownTypes)
                                .SequenceEqual(addBytes)))
                        {
                            // Duplicates are detected by comparing serialized bytes with every
                            // disk row, not by reference or name.
                            diskRows.Add(DeserializeRow(addBytes, knownTypes));
                        }
                    }

                    // Removing the last row writes a zero-length file, which the read path above
                    // treats as an empty list.
                    var newSerialized = diskRows.Count == 0 ? new byte[0] : SerializeRows(diskRows, knownTypes);
                    return new AtomicWriteDecision<bool>(newSerialized, true, newSerialized.Length);
                },
                writeLockTimeoutMs,
                maxAttempts,
                16 * 1024 * 1024);
            }
            catch (RemoteChangeRefusedException)
            {
                // Any refusal raised inside the write retires the snapshot. The returned exception
                // is only used for its warning log, and the original exception is rethrown.
                RetireAndNotify(snapshot);
                RefuseRemoteChange("The shared-file revision or bytes no longer match the snapshot", change, row);
                throw;
            }

            // Adopt the written bytes as the new baselines only once the
            // write has succeeded.
            foreach (var pending in pendingBytes)
            {
                // Until this point the old baselines stay in place, so a thrown write leaves every
                // row still marked as changed.
                snapshot.Entries[pending.Key].Baseline = pending.Value;
                snapshot.Entries[pending.Key].WrittenNoneChoices = writtenChoicesForIndex[pending.Key];
            }

            // Logged after every completed write, with the path, the change and target row if any,
            // and the number of rows left out.
            Log.Info(
                string.Concat(
                    string.Format(
                        "A remote-file changed-row serialization failed for {0}",
                        filePath,
                        pendingBytes.Count),
                    !change.HasValue
                        ? string.Empty
                        : string.Format("; change was {0}; target row was {1}", change, row?.Name),
                    string.Format("; {0} serialization/preservation refusals were counted", failures.Count)));

            // Rows that were left out surface only after the write, so a single failing row does
            // not block saving the rest. A targeted change wraps the failure in
            // RemoteRowsNotWrittenException, while a plain save rethrows the failure itself.
            if (failures.Count > 0)
            {
                if (change.HasValue)
                {
                    throw new RemoteRowsNotWrittenException(FirstRemoteRowFailure(failures));
                }
                ThrowFirstRemoteRowFailure(failures);
            }
        }

        /// <summary>
        /// Logs the reason and returns the exception instead of throwing it, so callers write
        /// "throw RefuseRemoteChange(...)" and the compiler sees the path end.
        /// </summary>
        private static RemoteChangeRefusedException RefuseRemoteChange(string reason, RemoteRowChange? change, IMediaSource row)
        {
            Log.Warn(
            string.Concat(
                " SAFETY: refusing a remote-file change (change=",
                change.HasValue ? change.GetValueOrDefault().ToString() : "null",
                "; row=",
                row != null ? row.Name : null,
                "): ",
                reason));

            return new RemoteChangeRefusedException();
        }

        private static Exception FirstRemoteRowFailure(SortedDictionary<int, Exception> failures)
        {
            // An IOException anywhere wins; otherwise the lowest-index failure is used. Failures
            // {2: Exception, 5: IOException} give the one at 5. An empty map gives null.
            return failures.Values.FirstOrDefault(e => e is IOException) ?? failures.Values.FirstOrDefault();
        }

        private static void ThrowFirstRemoteRowFailure(SortedDictionary<int, Exception> failures)
        {
            var first = FirstRemoteRowFailure(failures);
            if (first != null)
            {
                // ExceptionDispatchInfo rethrows with the failure's original stack trace intact;
                // with no failures nothing is thrown.
                ExceptionDispatchInfo.Capture(first).Throw();
            }
        }

        /// <summary>
        /// Deserializes the single row held in a serialized one-row list.
        /// </summary>
        private static IMediaSource DeserializeRow(byte[] bytes, Type[] knownTypes)
        {
            var serializer = new DataContractSerializer(typeof(List<IMediaSource>), knownTypes);
            using (var stream = new MemoryStream(bytes))
            {
                // Single() throws unless the bytes hold exactly one row, which matches how
                // SerializeRows is called with one-row lists.
                return ((List<IMediaSource>)serializer.ReadObject(
                    stream)).Single();
            }
        }

        /// <summary>
        /// Serializes rows as a data-contract list.
        /// </summary>
        private static byte[] SerializeRows(List<IMediaSource> rows, Type[] knownTypes)
        {
            // The known types are the ones DeserializeRow reads with. Baseline comparisons rely on
            // this producing the same bytes for the same row each time.
            var serializer = new DataContractSerializer(typeof(List<IMediaSource>), knownTypes);
            using (var stream = new MemoryStream())
            {
                // Serializing one-row lists lets a single row's bytes be compared byte-for-byte
                // with a baseline or with other disk rows.
                serializer.WriteObject(stream, rows);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Loads the sources. If the load produced migration work, it saves the migrated rows and
        /// then, best effort, captures the console primary screen and archives the old rows.
        /// </summary>
        public void Load()
        {
            PendingMigrationWrites pending = null;

            // Hold the save lock while loading and writing back the migrated sources.
            lock (saveLockObject)
            {
                // A null result means no migration writes are needed, so nothing beyond the load
                // happens.
                pending = LoadInternal();
                if (pending == null)
                {
                    return;
                }

                WarnIfInstanceModeDriftedDuringMigration(pending.IsSharedMode, "Remote sources");
                try
                {
                    // Save is called while already holding saveLockObject; a C# lock is reentrant
                    // on the same thread, so Save taking it again does not deadlock.
                    Save(2000, 3);
                }
                catch (Exception e)
                {
                    Log.Warn("Unable to save media sources after the remote-file migration", e);
                    // Serve the migrated rows read-only and stop following
                    // configuration updates.
                    UnSubscribeToConfigurationUpdates();
                    // A failed migration save keeps the migrated rows in memory but read-only, and
                    // both properties are raised so bound views pick up the new state.
                    mediaSourcesReadOnly = true;
                    OnPropertyChanged(nameof(MediaSources));
                    OnPropertyChanged(nameof(MediaSource));
                    return;
                }

                // Preserve the console primary screen captured by the migration.
                if (pending.ConsolePrimaryName != null)
                {
                    WarnIfInstanceModeDriftedDuringMigration(pending.IsSharedMode, "Console screen migration");
                    // The capture is skipped when the settings object is not a Settings1.
                    var settings = cameraLaunchingSettings as Settings1;
                    settings?.TryCaptureConsolePrimaryScreenName(
                        pending.ConsolePrimaryName, true, 3, 2000);
                }

                WarnIfInstanceModeDriftedDuringMigration(pending.IsSharedMode, "Archive migration");
                // Archiving is a side write; a failure must not fail Load().
                try
                {
                    // Failures here are logged and swallowed because the sources have already been
                    // saved.
                    ArchiveSerializedMediaSources(
                        pending.ArchiveRows, pending.IsSharedMode, "remote-file migration",
                        PerUserArchivedMediaSourcesPath, null, 3, 2000);
                }
                catch (Exception e)
                {
                    Log.Warn("Unable to archive schedules during the remote-file migration; continuing", e);
                }
            }
        }

        /// <summary>
        /// Warns when the instance mode changed between a migration stage's
        /// snapshot reads and its writes.
        /// </summary>
        private void WarnIfInstanceModeDriftedDuringMigration(bool snapshotIsShared, string stage)
        {
            // Only the shared (OneBox) versus non-shared distinction matters here; the method only
            // logs and never blocks the write.
            bool liveIsShared =
                cameraLaunchingSettings.CameraInstanceMode == CameraInstanceMode.OneBox;
            if (snapshotIsShared == liveIsShared)
            {
                return;
            }
            Log.Warn(
            string.Concat(
                "SAFETY: CameraInstanceMode changed between ",
                stage,
                "'s snapshot reads and its writes (snapshot shared=",
                string.Format("{0}, live shared={1}); the destination file may not hold the",
                snapshotIsShared,
                liveIsShared),
                " rows the migration decisions were based on."));
        }

        /// <summary>
        /// Runs an action on the UI thread while holding the same lock as
        /// Save(). Used by configuration dialogs to serialize a whole
        /// read-modify-write (re-read, mutate, save) against concurrent writers.
        /// </summary>
        internal void ExecuteWithSaveLock(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var dispatcher = Application.Current?.Dispatcher;
            // The action must run on the UI thread, and with no current Application there is no
            // dispatcher, so the call is rejected either way.
            if (dispatcher == null || !dispatcher.CheckAccess()) throw new InvalidOperationException("dispatcher");
            lock (saveLockObject)
            {
                action();
            }
        }
    }
}
