using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.GstLiveStreamerAndEncoder.MediaConfiguration;

namespace Camera.UI
{
    internal partial class MediaSourcesCombiner : INotifyPropertyChanged, IMediaSourcesCombiner
    {
        /// <summary>
        /// The bytes of the sources file as this instance last read or wrote them; a save whose
        /// file no longer holds them was written by another instance in between.
        /// </summary>
        private byte[] loadedFileBytes;
        private string loadedFilePath;
        private bool followsConfigurationUpdates;

        /// <summary>
        /// Reads the saved sources of the current mode (shared or per user), combines them with the
        /// sources the PC offers now and sets the read-only, RDP alias and remote-snapshot state.
        /// Returns what the load migrated and must be written back, or null when nothing was.
        /// </summary>
        private PendingMigrationWrites LoadInternal()
        {
            CameraInstanceMode mode = cameraLaunchingSettings.CameraInstanceMode;
            bool isSharedMode = mode == CameraInstanceMode.OneBox;
            bool isRdpSession = rdpSessionProbe();
            ICameraSettings settings = cameraLaunchingSettings as ICameraSettings;
            IInternalMediaSourcesProvider provider = factory.Resolve<IInternalMediaSourcesProvider>();
            Type[] knownTypes = knownTypesFactory(provider);
            SubscribeToConfigurationUpdates();
            rdpRowBaselines.Clear();

            ManagedSnapshotApplyFailed = false;
            if (mode == CameraInstanceMode.ManagedPerUser)
            {
                ApplyOutcome outcome = new ManagedSnapshotApplier().Apply(new ApplyContext(mode,
                    Constants.ManagedMediaSourcesFileName.GetFullPath(), PerUserMediaSourcesPath,
                    PerUserManagedSnapshotMarkerPath, provider));
                ManagedSnapshotApplyFailed = outcome == ApplyOutcome.FailedNoChange || outcome == ApplyOutcome.InvalidBaseline;
            }

            AudioSources = provider.AudioSources;
            VideoSources = provider.GetVideoSourcesForLoad(isRdpSession).ToList();
            MediaSources = new ObservableCollection<IMediaSource>(VideoSources.Select(CreateLiveMediaSource));
            List<MediaSource> liveRows = MediaSources.OfType<MediaSource>().ToList();

            string filePath = isSharedMode ? GetSharedMediaSourcesPath() : PerUserMediaSourcesPath;
            string archivePath = isSharedMode ? Constants.ArchivedMediaSourcesFileName.GetFullPath() : PerUserArchivedMediaSourcesPath;
            ReadResult read = ReadSavedMediaSources(filePath, provider);
            ReadResult archived = ReadSavedMediaSources(archivePath, provider);
            bool readOnly = settings != null && settings.MediaSourcesReadOnly;
            if (read.Outcome != ReadOutcome.Success && read.Outcome != ReadOutcome.NotPresent)
            {
                // A file that could not be read is kept as it is: the list is served read-only, so
                // no save of this run replaces it.
                Log.Error("Media sources file " + filePath + " could not be read (" + read.Outcome + "); the list is read-only until it can.");
                readOnly = true;
            }

            List<IMediaSource> savedRows = read.MediaSources ?? new List<IMediaSource>();
            bool slotBoot = VideoSources.OfType<ScreenVideoSource>().Any(s => s.SlotNumber.HasValue);
            UpdateResult result = UpdateWithSaved(savedRows, savedRows, archived.MediaSources, slotBoot, isRdpSession, isRdpSession);

            mediaSourcesReadOnly = readOnly;
            if (isRdpSession && readOnly)
                MarkRdpDisplayAliases(liveRows);
            anyTransientRdpAliasPresent = MediaSources.Any(m => m.IsTransientRdpAlias);
            rdpAliasEditable = isRdpSession && readOnly && anyTransientRdpAliasPresent;
            foreach (MediaSource alias in MediaSources.OfType<MediaSource>().Where(m => m.IsTransientRdpAlias && m.RemoteDisplayOrdinal.HasValue).ToList())
            {
                bool rowUnhonoured;
                RdpRowValues values = TryLoadRdpRowValues(isSharedMode, knownTypes, alias, alias.RemoteDisplayOrdinal.Value, out rowUnhonoured);
                if (values != null)
                    ApplyRdpRowValues(alias, values);
                byte[] baseline;
                if (TrySerializeRowConsistently(alias, out baseline))
                    rdpRowBaselines[alias] = baseline;
            }
            remoteFileSnapshot = isRdpSession && readOnly && read.Outcome == ReadOutcome.Success
                ? CreateRemoteFileSnapshot(mode, knownTypes, savedRows, provider)
                : null;
            OnPropertyChanged(nameof(MediaPageEditable));

            if (readOnly || (result.MigratedDirectCount == 0 && result.ArchiveRows.Count == 0))
                return null;
            string consolePrimaryName = isRdpSession || result.MigratedDirectCount == 0
                ? null
                : VideoSources.OfType<ScreenVideoSource>()
                    .Where(s => s.DeviceType == VideoDeviceType.Screen
                        && string.Equals(s.GdiName, System.Windows.Forms.Screen.PrimaryScreen.DeviceName.TrimExtraSymbols(), StringComparison.OrdinalIgnoreCase))
                    .Select(s => s.Name).FirstOrDefault();
            return new PendingMigrationWrites(isSharedMode, result.ArchiveRows, consolePrimaryName);
        }

        private MediaSource CreateLiveMediaSource(VideoSource videoSource)
        {
            MediaSource mediaSource = new MediaSource(videoSource.Name) { VideoSource = videoSource };
            ILiveStreamer liveStreamer = factory.Resolve<ILiveStreamer>();
            IStreamingControllerType controllerType = liveStreamer == null ? null : liveStreamer.GetDefaultControllerType(mediaSource);
            if (controllerType != null)
                mediaSource.StreamingConfiguration = controllerType.CreateStreamingConfiguration(mediaSource, cameraLaunchingSettings);
            return mediaSource;
        }

        /// <summary>
        /// In a remote desktop session whose list is read-only, the session's own screens are
        /// transient aliases: RDP display n (1-based, in the provider's order) keeps its settings
        /// in its own RdpDisplay file, not in the console's list.
        /// </summary>
        private static void MarkRdpDisplayAliases(IEnumerable<MediaSource> liveRows)
        {
            int ordinal = 0;
            foreach (MediaSource live in liveRows.Where(m => m.VideoSource is ScreenVideoSource))
            {
                ordinal++;
                live.IsTransientRdpAlias = true;
                live.RemoteDisplayOrdinal = ordinal;
                live.ProtocolIdentityName = Constants.GetRdpDisplaySourceName(ordinal);
            }
        }

        /// <summary>
        /// Gives an RDP display alias the values its RdpDisplay file keeps; with a controller type
        /// the alias also streams through it, on its default session rebuilt under the alias name.
        /// </summary>
        private void ApplyRdpRowValues(MediaSource alias, RdpRowValues values)
        {
            alias.Rotation = values.Rotation;
            alias.VideoOverlay = values.VideoOverlay;
            alias.MotionEvent = values.MotionEvent;
            alias.IsEnabled = values.IsEnabled;
            alias.IsApproved = values.IsApproved;
            if (values.ControllerType == null)
                return;
            IStreamingConfiguration configuration = values.ControllerType.CreateStreamingConfiguration(alias, cameraLaunchingSettings);
            StreamingConfiguration streaming = configuration as StreamingConfiguration;
            if (streaming != null)
            {
                streaming.AutoGop = values.AutoGop;
                streaming.LockNvrChanges = values.LockNvrChanges;
            }
            if (configuration.StreamingSessionConfiguration != null)
                configuration.SetStreamingSessionConfiguration(ReconstructAliasSession(configuration.StreamingSessionConfiguration,
                    alias.VideoSource.Name.Trim(), alias.ProtocolIdentityName, null, values.EncodersByProfile, values.ControllerType, false));
            alias.StreamingConfiguration = configuration;
        }

        private ReadResult ReadSavedMediaSources(string path, IInternalMediaSourcesProvider provider)
        {
            byte[] bytes;
            try
            {
                bytes = path.ReadAllBytesAllowingReplace(16 * 1024 * 1024);
            }
            catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException)
            {
                RememberMainFile(path, new byte[0]);
                return new ReadResult { Outcome = ReadOutcome.NotPresent };
            }
            catch (InvalidDataException e)
            {
                Log.Warn("Couldn't read " + path, e);
                return new ReadResult { Outcome = ReadOutcome.CorruptContent };
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.Warn("Couldn't read " + path, e);
                return new ReadResult { Outcome = ReadOutcome.TransientIo };
            }

            RememberMainFile(path, bytes);
            List<IMediaSource> rows;
            MediaSourcesDeserializeFailure failure;
            if (bytes.Length == 0)
                return new ReadResult { Outcome = ReadOutcome.Success, MediaSources = new List<IMediaSource>() };
            if (MediaSourcesSerialization.TryDeserialize(bytes, provider, out rows, out failure))
                return new ReadResult { Outcome = ReadOutcome.Success, MediaSources = rows };
            return new ReadResult
            {
                Outcome = failure == MediaSourcesDeserializeFailure.TypeLoadFailed ? ReadOutcome.TypeLoadFailed : ReadOutcome.CorruptContent
            };
        }

        /// <summary>
        /// Keeps what the sources file of the current mode held when it was read (empty when it was
        /// missing) for the conflict check of the next save.
        /// </summary>
        private void RememberMainFile(string path, byte[] bytes)
        {
            string mainPath = cameraLaunchingSettings.CameraInstanceMode == CameraInstanceMode.OneBox ? GetSharedMediaSourcesPath() : PerUserMediaSourcesPath;
            if (path != mainPath)
                return;
            loadedFilePath = path;
            loadedFileBytes = bytes;
        }

        /// <summary>
        /// The snapshot of the console's file a remote (RDP) session may change: one entry per row of
        /// the file, in its order. A row of a type editable over RDP that this load shows is live,
        /// with the bytes the file holds for it as its baseline; the other rows are never written.
        /// </summary>
        private RemoteFileSnapshot CreateRemoteFileSnapshot(CameraInstanceMode mode, Type[] knownTypes, IList<IMediaSource> savedRows,
            IInternalMediaSourcesProvider provider)
        {
            List<IMediaSource> diskRows;
            MediaSourcesDeserializeFailure failure;
            if (loadedFileBytes == null || loadedFileBytes.Length == 0
                || !MediaSourcesSerialization.TryDeserialize(loadedFileBytes, provider, out diskRows, out failure)
                || diskRows.Count != savedRows.Count)
                diskRows = null;
            List<RemoteFileSnapshot.Entry> entries = new List<RemoteFileSnapshot.Entry>();
            for (int i = 0; i < savedRows.Count; i++)
            {
                IMediaSource row = savedRows[i];
                MediaSource live = row as MediaSource;
                bool editable = diskRows != null && live != null && MediaSources.Contains(live) && RemoteFileEdit.IsRdpEditableType(row.VideoSource);
                entries.Add(new RemoteFileSnapshot.Entry(row.Name, RemoteFileEdit.TypeNameOf(row), editable ? live : null,
                    editable ? SerializeRows(new List<IMediaSource> { diskRows[i] }, knownTypes) : null));
            }
            HashSet<string> tileNames = new HashSet<string>(savedRows
                .Select(m => m.VideoSource as CombinedVideoSource)
                .Where(c => c != null && c.GroupedVideoSources != null)
                .SelectMany(c => c.GroupedVideoSources)
                .Where(v => v != null)
                .Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
            return new RemoteFileSnapshot(mode, knownTypes, entries.ToArray(), tileNames);
        }

        /// <summary>
        /// Writes the rows to the sources file of the mode (the shared one under the working folder,
        /// else perUserPath) under the file's lock. When the file no longer holds what this instance
        /// last read or wrote, another instance changed it: the save is refused and the file kept.
        /// </summary>
        private void SaveWithConflictCheck(List<IMediaSource> rows, bool isSharedModeForSave, string sharedFileName, string perUserPath,
            Type[] knownTypes, int maxAttempts, int writeLockTimeoutMs)
        {
            string path = isSharedModeForSave ? sharedFileName.GetFullPath() : perUserPath;
            byte[] bytes = SerializeRows(rows, knownTypes ?? knownTypesFactory(factory.Resolve<IInternalMediaSourcesProvider>()));
            byte[] expected = path == loadedFilePath ? loadedFileBytes : null;
            bool written = path.AtomicReadModifyWrite(current =>
            {
                if (expected != null ? !current.SequenceEqual(expected) : current.Length != 0)
                    return new AtomicWriteDecision<bool>(null, false, 0);
                return new AtomicWriteDecision<bool>(bytes, true, bytes.Length);
            }, writeLockTimeoutMs, maxAttempts, 16 * 1024 * 1024);
            if (!written)
            {
                Log.Warn("Media sources file " + path + " was changed by another instance; the save is refused.");
                throw new RemoteChangeRefusedException(RemoteChangeRefusedException.LayoutChangedText);
            }
            loadedFilePath = path;
            loadedFileBytes = bytes;
        }

        private static void SaveRdpDisplayRowFile(string path, byte[] bytes, int writeLockTimeoutMs, int maxAttempts)
        {
            path.WriteBytesAtomically(bytes, writeLockTimeoutMs, maxAttempts);
        }

        private static string GetSharedMediaSourcesPath()
        {
            return FileName.GetFullPath();
        }

        private static string SharedRdpDisplayPath(string fileName)
        {
            return fileName.GetFullPath();
        }

        /// <summary>
        /// Writes the saved device rows no live source took up (from the main and the archive file,
        /// as UpdateWithSaved gathered them) as the archive file of the mode, so a later load can
        /// still match them.
        /// </summary>
        private void ArchiveSerializedMediaSources(IList<IMediaSource> rows, bool isSharedMode, string reason, string perUserPath,
            Type[] knownTypes, int maxAttempts, int writeLockTimeoutMs)
        {
            string path = isSharedMode ? ArchivedFileName.GetFullPath() : perUserPath;
            Type[] types = knownTypes ?? knownTypesFactory(factory.Resolve<IInternalMediaSourcesProvider>());
            path.WriteBytesAtomically(SerializeRows(rows.ToList(), types), writeLockTimeoutMs, maxAttempts);
            Log.Info(rows.Count + " media sources archived to " + path + " (" + reason + ").");
        }

        /// <summary>
        /// A change of the instance mode or of the read-only setting reloads the sources, since
        /// another file or another right to write it applies.
        /// </summary>
        private void SubscribeToConfigurationUpdates()
        {
            INotifyPropertyChanged notifier = cameraLaunchingSettings as INotifyPropertyChanged;
            if (notifier == null || followsConfigurationUpdates)
                return;
            notifier.PropertyChanged += OnConfigurationChanged;
            followsConfigurationUpdates = true;
        }

        private void UnSubscribeToConfigurationUpdates()
        {
            INotifyPropertyChanged notifier = cameraLaunchingSettings as INotifyPropertyChanged;
            if (notifier != null)
                notifier.PropertyChanged -= OnConfigurationChanged;
        }

        private void OnConfigurationChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ICameraSettings.CameraInstanceMode) || e.PropertyName == nameof(ICameraSettings.MediaSourcesReadOnly))
                Load();
        }

        /// <summary>
        /// The name a row is known by among the snapshot's names: trimmed of extra symbols, as
        /// RemoteFileEdit.CheckName compares them.
        /// </summary>
        private static string MediaSourceName(IMediaSource mediaSource)
        {
            return mediaSource.Name == null ? null : mediaSource.Name.TrimExtraSymbols();
        }

        /// <summary>
        /// The live name of an RDP display row: its display ordinal as text; null for other rows.
        /// </summary>
        private static string GetLiveName(IMediaSource row)
        {
            return row.RemoteDisplayOrdinal.HasValue ? row.RemoteDisplayOrdinal.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// Finds the video source a group entry stands for by its name.
        /// </summary>
        private sealed class LookupNameComparer
        {
            internal string lookupName;

            internal bool HasFoundMatdhingLogicalEntity(VideoSource videoSource)
            {
                return videoSource != null && string.Equals(videoSource.Name, lookupName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A current audio source stands for a saved one when both are of one kind with one name.
        /// </summary>
        private static bool ComparePersistenceMatching(AudioSource current, AudioSource saved)
        {
            return current != null && saved != null && current.GetType() == saved.GetType()
                && string.Equals(current.Name, saved.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A saved webcam row: a device the PC offers by itself, matched to the live one.
        /// </summary>
        private static bool IsDirectSavedVideo(IMediaSource item)
        {
            return item != null && item.VideoSource != null && item.VideoSource.DeviceType == VideoDeviceType.Webcam;
        }

        /// <summary>
        /// A saved webcam row stands for the live webcam of its name.
        /// </summary>
        private static bool IsCompatibleDirectVideoForLive(IMediaSource saved, MediaSource live)
        {
            return live.VideoSource != null && string.Equals(saved.VideoSource.Name, live.VideoSource.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Two screens are the same display slot when the saved one has a slot and both have it.
        /// </summary>
        private static bool EqualsBySlot(ScreenVideoSource saved, ScreenVideoSource live)
        {
            return saved != null && live != null && saved.SlotNumber.HasValue && saved.SlotNumber == live.SlotNumber;
        }

        private static bool EqualsByScreenName(ScreenVideoSource saved, ScreenVideoSource live)
        {
            return saved != null && live != null && string.Equals(saved.Name, live.Name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
