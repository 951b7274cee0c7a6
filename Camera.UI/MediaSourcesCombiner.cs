/*
 * Holds the media sources collection and keeps each combined video source's per-tile controller
 * types in step with it. It subscribes to the collection and to each row's property changes, and
 * recomputes those types when rows are added or removed or when a row's RdpPath or Description
 * changes. It also tracks remote-session state: volatile flags plus a remote file snapshot decide
 * which rows can be edited over RDP. Remote row writes and snapshot retirement run under one save
 * lock, so they never interleave. The constructor checks its arguments, resolves the launch
 * settings from the factory and calls Load last.
 */
using Autofac;
using Autofac.Core;
using log4net;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using FirstFloor.ModernUI;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;
using Shared;
using FirstFloor.ModernUI.Presentation;
using FirstFloor.ModernUI.Windows.Controls;
using Camera.UI.LocalControl;


namespace Camera.UI
{
    internal partial class MediaSourcesCombiner : INotifyPropertyChanged, IMediaSourcesCombiner
    {
        private const string FileName = Constants.MediaSourcesFileName;
        private const string ArchivedFileName = Constants.ArchivedMediaSourcesFileName;
        private readonly IFactory factory;
        private IList<AudioSource> audioSources;
        private ObservableCollection<IMediaSource> mediaSources;
        private IList<VideoSource> videoSources;
        private readonly ICameraLaunchingSettings cameraLaunchingSettings;
        private readonly Func<bool> rdpSessionProbe;
        internal bool ManagedSnapshotApplyFailed;
        /// <summary>
        /// Volatile so the property getters below read the latest value written on another thread
        /// without taking the save lock.
        /// </summary>
        private volatile bool anyTransientRdpAliasPresent;
        private volatile bool mediaSourcesReadOnly;
        private volatile bool rdpAliasEditable;
        private volatile RemoteFileSnapshot remoteFileSnapshot;
        internal const int ConsistentSnapshotBudgetMs = 200;
        public bool AnyTransientRdpAliasPresent { get { return anyTransientRdpAliasPresent; } }
        public bool MediaSourcesReadOnly { get { return mediaSourcesReadOnly; } }
        public bool RdpAliasEditable { get { return rdpAliasEditable; } }
        /// <summary>
        /// The page stays editable while sources are writable, or while RDP aliases or custom rows
        /// are editable. For example, read-only sources with a live, unretired snapshot still leave
        /// the page editable.
        /// </summary>
        public bool MediaPageEditable { get { return !mediaSourcesReadOnly || rdpAliasEditable || RdpCustomRowsEditable; } }
        internal bool IsEditableRdpAlias(IMediaSource m)
        {
            return rdpAliasEditable && m != null && m.IsTransientRdpAlias;
        }
        internal RemoteFileSnapshot RemoteSnapshot { get { return remoteFileSnapshot; } }
        public bool RdpCustomRowsEditable { get { return IsLive(remoteFileSnapshot); } }
        internal bool IsEditableRdpCustomRow(IMediaSource m)
        {
            // The volatile field is read once, so the live check and the entry lookup use the same
            // snapshot even if another thread replaces it in between.
            RemoteFileSnapshot snapshot = remoteFileSnapshot;
            return IsLive(snapshot) && snapshot.EntryOf(m) != null;
        }
        private static bool IsLive(RemoteFileSnapshot snapshot)
        {
            return snapshot != null && !snapshot.IsRetired;
        }
        /// <summary>
        /// Passes the field to the static overload so every check in one call sees the same
        /// snapshot.
        /// </summary>
        internal bool CanChangeOverRdp(IMediaSource m) { return CanChangeOverRdp(remoteFileSnapshot, m); }
        private static bool CanChangeOverRdp(RemoteFileSnapshot snapshot, IMediaSource m)
        {
            if (!IsLive(snapshot)) return false;
            // While the snapshot is live, a row with an entry in it is always changeable.
            if (snapshot.EntryOf(m) != null) return true;
            IMediaSource alias = m != null && m.IsTransientRdpAlias ? m : null;
            string normalized = alias != null ? MediaSourceName(alias) : null;
            // A row with no snapshot entry is changeable only when it is an RDP display alias with a
            // non-null name that is not one of the snapshot's tile names. A null TileNames set
            // blocks no alias.
            return normalized != null && (snapshot.TileNames == null || !snapshot.TileNames.Contains(normalized));
        }
        internal bool IsEditableRemoteRow(IMediaSource m)
        {
            return IsEditableRdpAlias(m) || IsEditableRdpCustomRow(m);
        }
        internal void SaveRemoteCustomRowChange(RemoteRowChange kind, MediaSource row)
        {
            ApplyAndSaveRemoteCustomRowChange(kind, row, null);
        }
        internal void ApplyAndSaveRemoteCustomRowChange(RemoteRowChange kind, MediaSource row, Action applyInPlace)
        {
            lock (saveLockObject)
            {
                // The in-place edit and the write run under the same lock, so no other save or
                // retirement can slip between them. The write uses a 10000 ms lock timeout and 3
                // attempts.
                if (applyInPlace != null) applyInPlace();
                WriteRemoteRows(kind, row, cameraLaunchingSettings.CameraInstanceMode, 10000, 3);
            }
        }
        internal void RetireRemoteSnapshot(string reason)
        {
            lock (saveLockObject)
            {
                RemoteFileSnapshot snapshot = remoteFileSnapshot;
                // Only the first retirement logs and notifies; a missing or already retired
                // snapshot returns at once.
                if (snapshot == null || snapshot.IsRetired) return;
                Log.Warn(String.Format("Log7: remote inventory snapshot retired (reason={0}); all custom rows removed from the Media Sources page.", reason));
                RetireAndNotify(snapshot);
            }
        }
        private void RetireAndNotify(RemoteFileSnapshot snapshot)
        {
            // The snapshot is retired before the notice is raised or queued, so a handler reading
            // RdpCustomRowsEditable sees the state after retirement.
            snapshot.Retire();
            Application app = Application.Current;
            Dispatcher dispatcher = app == null ? null : app.Dispatcher;
            // The change notice is queued on the UI dispatcher only when called from another
            // thread. On the UI thread, or with no application or dispatcher, it is raised
            // directly here.
            if (dispatcher != null && !dispatcher.CheckAccess())
                dispatcher.BeginInvoke(new Action(() => OnPropertyChanged("RdpCustomRowsEditable")));
            else
                OnPropertyChanged("RdpCustomRowsEditable");
        }
        internal void SaveAfterRowChange(IMediaSource changedRow, int writeLockTimeoutMs = 10000, int maxAttempts = 3)
        {
            // The third argument tells Save whether the changed row is an editable custom row of
            // the live snapshot.
            Save(writeLockTimeoutMs, maxAttempts, IsEditableRdpCustomRow(changedRow));
        }
        private static string RdpDisplayPath(bool isSharedMode, int ordinal)
        {
            // Shared mode resolves the file through SharedRdpDisplayPath. Otherwise it sits in the
            // per-user working folder under local application data. Both use the file name for the
            // given ordinal.
            return isSharedMode
                ? SharedRdpDisplayPath(Constants.GetRdpDisplayFileName(ordinal))
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Camera.Common.Extensions.WorkingFolder, Constants.GetRdpDisplayFileName(ordinal));
        }
        /// <summary>
        /// A replaceable delegate that defaults to MediaSourcesSerialization.GetKnownTypes.
        /// </summary>
        internal System.Func<IInternalMediaSourcesProvider, Type[]> knownTypesFactory = MediaSourcesSerialization.GetKnownTypes;
        private static int RdpRowAttemptTimeoutMs(int remainingMs, int rowsLeft, int maxAttempts)
        {
            // Splits the remaining time evenly across rows and attempts, with a floor of 250 ms.
            // Negative time counts as 0, and zero rows or attempts count as 1. For example, 10000
            // ms, 4 rows and 3 attempts give 10000 / 12 = 833 ms, while 1000 ms gives 83, which is
            // raised to 250.
            return Math.Max(250, Math.Max(0, remainingMs) / (Math.Max(1, rowsLeft) * Math.Max(1, maxAttempts)));
        }
        private string PerUserMediaSourcesPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    Camera.Common.Extensions.WorkingFolder,
                                    FileName);
            }
        }

        private string PerUserArchivedMediaSourcesPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    Camera.Common.Extensions.WorkingFolder,
                                    ArchivedFileName);
            }
        }
        private string PerUserManagedSnapshotMarkerPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    Camera.Common.Extensions.WorkingFolder,
                                    Constants.ManagedSnapshotMarkerFileName);
            }
        }
        /// <summary>
        /// The public constructor uses Windows Forms' TerminalServerSession as the remote-session
        /// probe.
        /// </summary>
        public MediaSourcesCombiner(IFactory factory)
            : this(factory, () => System.Windows.Forms.SystemInformation.TerminalServerSession)
        {
        }
        private readonly object saveLockObject = new object();
        private readonly Dictionary<MediaSource, byte[]> rdpRowBaselines = new Dictionary<MediaSource, byte[]>();
        internal MediaSourcesCombiner(IFactory factory, Func<bool> rdpSessionProbe)
        {
            // Both arguments are required; null throws before any state is set.
            if (factory == null) throw new ArgumentNullException("factory");
            if (rdpSessionProbe == null) throw new ArgumentNullException("rdpSessionProbe");
            this.factory = factory;
            this.rdpSessionProbe = rdpSessionProbe;
            cameraLaunchingSettings = factory.Resolve<ICameraSettings>();
            // Load runs only after the factory, the probe and the settings are assigned.
            Load();
        }
        public IList<AudioSource> AudioSources
        {
            get
            {
                return audioSources;
            }
            private set
            {
                // Reference comparison: assigning the same list instance raises no notice.
                if (value != AudioSources)
                {
                    audioSources = value;
                    OnPropertyChanged("AudioSources");
                }
            }
        }
        public IList<IMediaSource> MediaSources
        {
            get
            {
                return mediaSources;
            }
            private set
            {
                if (value != MediaSources)
                {
                    if (mediaSources != null)
                    {
                        // The old collection and its rows are unhooked before the switch, so they
                        // stop triggering recomputation and change tracking.
                        mediaSources.CollectionChanged -= OnMediaSourcesCollectionChanged;
                        foreach (MediaSource ms in mediaSources.OfType<MediaSource>())
                            UnhookMaster(ms);
                    }

                    // The value must be an ObservableCollection<IMediaSource> or null; any other
                    // list type throws InvalidCastException.
                    mediaSources = (ObservableCollection<IMediaSource>)value;

                    if (mediaSources != null)
                    {
                        mediaSources.CollectionChanged += OnMediaSourcesCollectionChanged;
                        foreach (MediaSource ms in mediaSources.OfType<MediaSource>())
                            HookMaster(ms);
                        // Recomputes once after hooking, so combined sources reflect the new rows
                        // at once.
                        RepopulateAllWallTileControllerTypes();
                    }

                    OnPropertyChanged("MediaSources");
                }
            }
        }

        private void HookMaster(MediaSource ms)
        {
            // Removing before adding means a repeated hook leaves exactly one subscription.
            ms.PropertyChanged -= OnMasterPropertyChanged;
            ms.PropertyChanged += OnMasterPropertyChanged;
        }
        private void UnhookMaster(MediaSource ms)
        {
            ms.PropertyChanged -= OnMasterPropertyChanged;
        }

        private void OnMediaSourcesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Every collection change counts as a change, including resets and moves.
            ChangeTracker.Bump();
            if (e.OldItems != null)
            {
                foreach (MediaSource ms in e.OldItems.OfType<MediaSource>())
                    UnhookMaster(ms);
            }
            if (e.NewItems != null)
            {
                foreach (MediaSource ms in e.NewItems.OfType<MediaSource>())
                    HookMaster(ms);
            }
            // All combined sources are recomputed, because adding or removing one row can change
            // which master a tile of another row resolves to.
            RepopulateAllWallTileControllerTypes();
        }

        private void OnMasterPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ChangeTracker.Bump();
            // Every property change bumps the tracker, but only RdpPath or Description trigger
            // recomputation. A null argument makes both checks false.
            if (e?.PropertyName == "RdpPath" || e?.PropertyName == "Description")
                RepopulateAllWallTileControllerTypes();
        }
        private void RepopulateAllWallTileControllerTypes()
        {
            if (mediaSources == null) return;
            foreach (var ms in mediaSources)
                PopulateWallTileControllerTypes(ms);
        }


        /// <summary>
        /// Maps each named, non-webcam tile of a combined source to the controller type of the
        /// first row whose VideoSource is that same tile. Tiles with no such row, or with no
        /// streaming configuration or controller type, are left out.
        /// </summary>
        public void PopulateWallTileControllerTypes(IMediaSource ms)
        {
            if (ms == null) return;
            var combined = ms.VideoSource as CombinedVideoSource;
            if (combined == null) return;
            if (combined.GroupedVideoSources == null) return;

            Dictionary<string, IStreamingControllerType> tileControllerTypes = null;

            foreach (var tile in combined.GroupedVideoSources)
            {
                // Webcam tiles and tiles with no name get no controller entry.
                if (tile is WebcamVideoSource) 
                    continue;
                if (string.IsNullOrEmpty(tile.Name))
                    continue;

                // For interface-typed values this equality compares references unless the runtime
                // type overrides equality.
                IMediaSource master = mediaSources == null ? null : mediaSources.FirstOrDefault(m => m.VideoSource == tile);
                IStreamingConfiguration streamingConfiguration = master == null ? null : master.StreamingConfiguration;
                IStreamingControllerType controllerType = streamingConfiguration == null ? null : streamingConfiguration.ControllerType;
                if (controllerType == null)
                    continue;

                // Lookups by tile name ignore case. When the same id appears twice, the later
                // tile overwrites the earlier one.
                if (tileControllerTypes == null)
                    tileControllerTypes = new Dictionary<string, IStreamingControllerType>(StringComparer.OrdinalIgnoreCase);
                tileControllerTypes[tile.Name] = controllerType;
            }

            // When no tile produced an entry, null is passed rather than an empty dictionary.
            combined.SetTileControllerTypes(tileControllerTypes);
        }
    }
}
