/*
 * Builds a snapshot of the configured media sources for local control, and applies media patches
 * to those sources on the application's dispatcher thread. The snapshot is built in two passes.
 * The first collects the stream controllers of the launched cameras, and the second pairs each
 * source row with one of them so the row can carry live connection and streaming data. A patch is
 * marshalled to the dispatcher, refused while the app is suspended for a shared camera instance or
 * has no concrete combiner, and otherwise applied under the combiner's save lock. All of this
 * reads the shared state cameras, isLaunched, isSuspendedForSharedCameraInstance, factory and
 * Settings.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using Camera.Common;
using log4net;
using Camera.UI.LocalControl;

namespace Camera.UI.ViewModel
{
    internal partial class CameraLauncherViewModel : ViewModelBase
    {
        #region LocalControl snapshot

        /// <summary>
        /// Gathers the settings and combiner flags first, then the running controllers, then one
        /// snapshot row per non-null source in the combiner's order.
        /// </summary>
        private MediaSourcesSnapshot BuildMediaSourcesSnapshot()
        {
            ICameraSettings settings = Settings;
            // With no settings, the mode is null and share mode is false.
            string mode = settings == null ? null : settings.CameraInstanceMode.ToString();
            bool shareMode = settings != null && settings.CameraInstanceMode == CameraInstanceMode.OneBox;
            bool suspended = isSuspendedForSharedCameraInstance;
            bool launched = isLaunched;
            IMediaSourcesCombiner combinerInterface = factory.Resolve<IMediaSourcesCombiner>();
            // The concrete type is needed for the RDP alias flag, the read-only flag and the
            // per-row editable check. If the cast fails, all three are false, but rows are still
            // listed through the interface.
            MediaSourcesCombiner combiner = combinerInterface as MediaSourcesCombiner;
            bool anyTransientRdpAliasPresent = combiner != null && combiner.AnyTransientRdpAliasPresent;
            bool sourcesReadOnly = combiner != null && combiner.MediaSourcesReadOnly;

            var running = new List<LaunchedSourceOverlay>();
            // Running controllers are collected only once the cameras are launched. Before launch
            // the list stays empty, so no row gets a connection or live configuration.
            ObservableCollection<ICamera> camsRef = launched ? cameras : null;
            if (camsRef != null)
            {
                foreach (ICamera c in camsRef)
                {
                    CameraInformation liveCfg = c == null ? null : c.Info;
                    IList<IStreamingController> liveCtrls = c == null ? null : c.MediaControllers;
                    // A camera without Info or without controllers contributes no running entries.
                    if (liveCfg == null || liveCtrls == null) continue;

                    // One connection object is shared by every controller of this camera.
                    SourceConnection liveConn = new SourceConnection
                    {
                        Host = liveCfg.IpAddress,
                        OnvifPort = liveCfg.Port,
                        RtspPort = liveCfg.RtspPort
                    };

                    foreach (IStreamingController sc in liveCtrls)
                    {
                        IStreamingConfiguration liveCfgOfRow = sc == null ? null : sc.StreamingConfiguration;
                        IMediaSource liveSource = liveCfgOfRow == null ? null : liveCfgOfRow.MediaSource;
                        if (liveSource == null) continue;
                        running.Add(new LaunchedSourceOverlay
                        {
                            Source = liveSource,
                            Key = SourceKey(liveSource),
                            Conn = liveConn,
                            LiveConfig = liveCfgOfRow
                        });
                    }
                }
            }

            List<MediaSourceSnapshot> items = new List<MediaSourceSnapshot>();
            IList<IMediaSource> sources = null;
            if (combinerInterface != null)
            {
                sources = combinerInterface.MediaSources;
            }

            // These counters only feed the debug log lines after the loop.
            int keyMatched = 0;
            int ambiguousMatches = 0;
            if (sources != null)
            {
                foreach (IMediaSource src in sources)
                {
                    if (src == null) continue;

                    SourceConnection conn = null;
                    IStreamingConfiguration liveCfgRow = null;
                    LaunchedSourceOverlay found = null;
                    // The same object instance is tried first. Claimed stops a running entry from
                    // being attached to a second row, so when two rows hold the same instance,
                    // only the first one gets the live data.
                    foreach (LaunchedSourceOverlay r in running)
                    {
                        if (ReferenceEquals(r.Source, src) && !r.Claimed) { found = r; break; }
                    }
                    if (found == null)
                    {
                        // Falls back to the protocol identity name only when no instance match was
                        // found. Rows with a null or empty key never match this way.
                        string key = SourceKey(src);
                        if (!string.IsNullOrEmpty(key))
                        {
                            LaunchedSourceOverlay keyMatch = null;
                            int claims = 0;
                            foreach (LaunchedSourceOverlay r in running)
                            {
                                // keyMatch ends up holding the last unclaimed match, but it is
                                // used only when exactly one match exists.
                                if (string.Equals(r.Key, key, StringComparison.Ordinal) && !r.Claimed) { keyMatch = r; claims++; }
                            }
                            // For example, if two unclaimed running entries share the row's key,
                            // claims is 2, so the row stays unmatched and is counted as ambiguous
                            // instead of being attached to an arbitrary instance.
                            if (claims == 1)
                            {
                                found = keyMatch;
                                keyMatched++;
                            }
                            else if (claims > 1)
                            {
                                ambiguousMatches++;
                            }
                        }
                    }
                    if (found != null)
                    {
                        // Marking the entry claimed stops a later row from matching it by key as
                        // well.
                        found.Claimed = true;
                        conn = found.Conn;
                        liveCfgRow = found.LiveConfig;
                    }

                    // An unmatched row is built with a null connection and null live
                    // configuration. The editable flag is false whenever there is no concrete
                    // combiner.
                    items.Add(MediaSnapshotBuilder.BuildSource(src, shareMode, sourcesReadOnly, launched, suspended, conn,
                        liveCfgRow, combiner != null && combiner.IsEditableRemoteRow(src)));
                }
            }

            if (keyMatched > 0)
            {
                Log.Debug("BuildMediaSourcesSnapshot: rows matched to running instances by key: " + keyMatched);
            }
            if (ambiguousMatches > 0)
            {
                Log.Debug("BuildMediaSourcesSnapshot: rows with ambiguous running-instance key matches: " + ambiguousMatches);
            }

            // Approval is required only when settings exist and ask for it.
            bool requireApproval = settings != null && settings.RequireMediaApproval;
            return new MediaSourcesSnapshot(mode, anyTransientRdpAliasPresent, requireApproval, items);
        }

        /// <summary>
        /// Sources are keyed by the name they have in the ONVIF protocols, the id the media-source
        /// snapshot gives them; null input gives null, which never key-matches.
        /// </summary>
        private static string SourceKey(IMediaSource m)
        {
            if (m == null) return null;
            return m.GetProtocolIdentityName();
        }

        /// <summary>
        /// Callable from any thread. It blocks the caller until the patch has run on the dispatcher
        /// thread and returns that run's result.
        /// </summary>
        internal MediaPatchResult ApplyMediaPatch(string id, MediaPatch patch)
        {
            Application app = Application.Current;
            Dispatcher dispatcher = app == null ? null : app.Dispatcher;
            // Once the dispatcher is missing or shutting down, nothing is touched, and the result
            // reports that no change was made durable.
            if (dispatcher == null || dispatcher.HasShutdownStarted)
            {
                return new MediaPatchResult
                {
                    Error = "dispatcher_unavailable",
                    Reason = "application dispatcher unavailable",
                    Durability = "none"
                };
            }

            // On the dispatcher thread the core runs directly rather than being queued through
            // Invoke.
            if (dispatcher.CheckAccess())
            {
                return ApplyMediaPatchCore(id, patch);
            }

            return dispatcher.Invoke<MediaPatchResult>(delegate
            {
                return ApplyMediaPatchCore(id, patch);
            });
        }

        /// <summary>
        /// Fills one result object and returns it. Refusals and exceptions become error fields
        /// rather than exceptions for the caller.
        /// </summary>
        private MediaPatchResult ApplyMediaPatchCore(string id, MediaPatch patch)
        {
            MediaPatchResult result = new MediaPatchResult();

            // Edits are refused while suspended for a shared camera instance.
            if (isSuspendedForSharedCameraInstance)
            {
                result.Error = "media_sources_read_only";
                result.Reason = "local server suspended while this app still hosts remote shared cameras";
                return result;
            }

            IMediaSourcesCombiner combinerInterface = factory.Resolve<IMediaSourcesCombiner>();
            MediaSourcesCombiner combiner = combinerInterface as MediaSourcesCombiner;
            // Editing needs the concrete combiner, because the save lock and the patch helper work
            // on that type.
            if (combiner == null)
            {
                result.Error = "media_sources_read_only";
                result.Reason = "no editable media-sources source resolved";
                result.Durability = "none";
                return result;
            }

            try
            {
                // Applying and saving happen under one save lock so no other save can interleave
                // between them.
                combiner.ExecuteWithSaveLock(delegate
                {
                    ApplyMediaPatchOnUiThread(combiner, id, patch, result);
                });
            }
            catch (Exception ex)
            {
                // Any exception from applying or saving is logged. It overwrites Error, Reason and
                // Durability, so whatever the patch step had already written is lost.
                Log.Warn("ApplyMediaPatch failed for " + id, ex);
                result.Error = ex.GetType().Name + ":" + ex.Message;
                result.Reason = "media source update failed";
                result.Durability = "none";
            }

            return result;
        }

        /// <summary>
        /// Returns the first controller, across all cameras, whose streaming configuration holds
        /// exactly this source object, or null if there is none. Unlike the snapshot, it does not
        /// check whether the cameras are launched.
        /// </summary>
        private IStreamingController FindCameraControllerForSource(IMediaSource source, out SourceConnection conn)
        {
            conn = null;
            ObservableCollection<ICamera> camsRef = cameras;
            if (camsRef == null) return null;

            foreach (ICamera cam in camsRef)
            {
                if (cam == null) continue;
                IList<IStreamingController> ctrls = cam.MediaControllers;
                if (ctrls == null) continue;
                foreach (IStreamingController sc in ctrls)
                {
                    if (sc == null) continue;
                    IStreamingConfiguration cfg = sc.StreamingConfiguration;
                    // Because both operands are interface-typed, this is a reference comparison,
                    // so an equal but separate source object does not match.
                    if (cfg == null || cfg.MediaSource != source) continue;

                    CameraInformation inf = cam.Info;
                    // When the camera has no Info, the controller is still returned but conn stays
                    // null.
                    if (inf != null)
                    {
                        conn = new SourceConnection
                        {
                            Host = inf.IpAddress,
                            OnvifPort = inf.Port,
                            RtspPort = inf.RtspPort
                        };
                    }
                    return sc;
                }
            }
            return null;
        }
        #endregion
    }
}
