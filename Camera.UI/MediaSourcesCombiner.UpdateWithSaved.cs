/*
 * Reconciles saved media source rows with the live media sources during a load, and returns an
 * UpdateResult that collects rows to archive. Live direct screens are first matched to saved
 * direct screen rows: by slot on a slot boot, then by screen name or a single leftover row, or by
 * screen name alone when there is no slot boot. RDP sessions skip this matching. Live webcams are
 * then matched to compatible saved video rows. Unmatched saved screen and webcam rows are archived
 * once per identity. Saved area sources are rebound to current parent screens before combined
 * mixer sources are resolved against them. The consumed set, the mandatoryLive set and the toSkip
 * list carry ownership and rejection decisions from each step to the later ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;

using log4net;

namespace Camera.UI
{
    /// <summary>
    /// Coordinates source reconfiguration between saved and currently configured media sources.
    /// </summary>
    internal partial class MediaSourcesCombiner : INotifyPropertyChanged, IMediaSourcesCombiner
    {
        #region Update With Saved
        private MediaSourcesCombiner.UpdateResult UpdateWithSaved(IList<IMediaSource> savedMediaSources, IList<IMediaSource> mainRows, IList<IMediaSource> archiveRows, bool slotBoot, bool isRdpSession, bool protectThisLoad)
        {
            // The result collects rows to archive, and its GdiToSlot map is passed to both the
            // area and the combined-source resolution below.
            MediaSourcesCombiner.UpdateResult result = new MediaSourcesCombiner.UpdateResult();

            // Null inputs become empty arrays, so every later LINQ query runs over an empty
            // sequence instead of throwing.
            IList<IMediaSource> savedRows = savedMediaSources ?? new IMediaSource[0];
            IList<IMediaSource> mainMediaSources = mainRows ?? new IMediaSource[0];
            IList<IMediaSource> archiveMediaSources = archiveRows ?? new IMediaSource[0];
            List<IMediaSource> persistedRows = mainMediaSources.Concat(archiveMediaSources).ToList();
            // Reference comparison keeps two distinct row objects apart even if they compare equal
            // by value; the final MediaSources.Add step uses this set to select only rows that
            // came from the main list.
            HashSet<IMediaSource> mainRowsSet = new HashSet<IMediaSource>(mainMediaSources, ReferenceComparer<IMediaSource>.Instance);

            // Ownership tracking for this load pass.
            // - A saved row consumed once cannot be reused by another live source within the same load pass.
            HashSet<IMediaSource> consumed = new HashSet<IMediaSource>(ReferenceComparer<IMediaSource>.Instance);

            // Direct screen candidates are drawn from both main and archive rows, and are split by
            // whether the saved screen carries a slot number.
            List<IMediaSource> directSavedScreenRows = persistedRows.Where(IsDirectSavedScreen).ToList();
            List<IMediaSource> directSavedScreenRowsWithSlot = directSavedScreenRows.Where(r => ((ScreenVideoSource)r.VideoSource).SlotNumber.HasValue).ToList();
            List<IMediaSource> directSavedScreenRowsWithoutSlot = directSavedScreenRows.Where(r => !((ScreenVideoSource)r.VideoSource).SlotNumber.HasValue).ToList();

            // Null entries and entries without a video source are dropped before the screen
            // filter; the Cast requires every entry of MediaSources to be a
            // GstLiveStreamerAndEncoder.MediaSource.
            List<GstLiveStreamerAndEncoder.MediaSource> liveDirectScreens = MediaSources.Cast<GstLiveStreamerAndEncoder.MediaSource>().Where(m => m != null && m.VideoSource != null && m.VideoSource.DeviceType == VideoDeviceType.Screen).ToList();
            // Every live direct screen starts here, and each one that receives a saved row is
            // removed, so the set ends up holding only the screens that are still unmatched.
            HashSet<GstLiveStreamerAndEncoder.MediaSource> mandatoryLive = new HashSet<GstLiveStreamerAndEncoder.MediaSource>(liveDirectScreens, ReferenceComparer<GstLiveStreamerAndEncoder.MediaSource>.Instance);

            // A slot boot outside an RDP session allows slot matching. An RDP session skips both
            // branches, so every live screen stays in mandatoryLive and is only logged.
            if (!isRdpSession && slotBoot)
            {
                // Phase 1: direct GST screen becomes the owner when saved rows match directly by slot.
                foreach (GstLiveStreamerAndEncoder.MediaSource live in liveDirectScreens)
                {
                    // Live screens are handled in list order, so an earlier live screen wins when
                    // two of them match the same saved slot.
                    IMediaSource savedRow =
                        directSavedScreenRowsWithSlot.FirstOrDefault(r =>
                        {
                            ScreenVideoSource saved = (ScreenVideoSource)r.VideoSource;
                            ScreenVideoSource liveScreen = (ScreenVideoSource)live.VideoSource;
                            // A saved row that is already consumed is skipped, so one saved row
                            // never configures two live screens.
                            return !consumed.Contains(r)
                                && liveScreen?.SlotNumber.HasValue == true
                                && EqualsBySlot(saved, liveScreen);
                        });

                    if (savedRow == null)
                        continue;

                    ScreenVideoSource savedScreen = (ScreenVideoSource)savedRow.VideoSource;
                    ScreenVideoSource currentScreen = (ScreenVideoSource)live.VideoSource;

                    // The saved configuration is applied first; the row is then marked consumed
                    // and the live screen removed from the unmatched set, which keeps the three
                    // steps consistent.
                    ApplySavedConfiguration(live, savedRow, null, null);
                    consumed.Add(savedRow);
                    mandatoryLive.Remove(live);

                    Log.Debug(
                        "Pass1 accepted direct GST over saved direct screen row." +
                        " saved=" + savedRow.VideoSource.Name +
                        " live=" + live.VideoSource.Name +
                        ".");

                    // A matching slot with a different screen name is still accepted; the rename
                    // is only logged.
                    if (savedScreen.Name != currentScreen.Name)
                    {
                        Log.Info(
                            "Pass1 screen name changed for " + currentScreen.Name +
                            ". savedScreen=" + savedScreen.Name +
                            " liveScreen=" + currentScreen.Name +
                            ".");
                    }
                }

                // When the load is protected, only exact slot matches are applied, and the
                // name-based and single-leftover fallbacks are skipped.
                if (!protectThisLoad)
                {
                    // Phase 2: unmatched direct GST screens fall back to saved rows without slot, matched by screen name.
                    foreach (GstLiveStreamerAndEncoder.MediaSource live in liveDirectScreens.Where(mandatoryLive.Contains).ToList())
                    {
                        ScreenVideoSource liveScreen = (ScreenVideoSource)live.VideoSource;
                        IMediaSource saved = directSavedScreenRowsWithoutSlot.FirstOrDefault(delegate (IMediaSource r)
                        {
                            return !consumed.Contains(r)
                                && EqualsByScreenName(
                                    (ScreenVideoSource)r.VideoSource,
                                    liveScreen);
                        });

                        if (saved == null)
                        {
                            continue;
                        }

                        // The consumed set, the unmatched set and the result are handed to
                        // MigrateDirect, so its changes are seen by the leftover check below.
                        MigrateDirect(live, saved, consumed, mandatoryLive, result, "Pass2.1");
                    }

                    // Only slotless saved rows that no earlier pass consumed remain candidates for
                    // the generic fallback.
                    List<IMediaSource> directSavedScreenRowsLeft = directSavedScreenRowsWithoutSlot.Where(r => !consumed.Contains(r)).ToList();

                    // Only use generic regrouped slot when there is exactly one mandatory projection.
                    if (mandatoryLive.Count == 1 && directSavedScreenRowsLeft.Count == 1)
                    {
                        // Single cannot throw here because the count was just checked to be 1.
                        GstLiveStreamerAndEncoder.MediaSource live = mandatoryLive.Single();
                        IMediaSource saved = directSavedScreenRowsLeft[0];

                        MigrateDirect(live, saved, consumed, mandatoryLive, result, "Pass2.2");

                        Log.Info(
                            "Pass2.2 accepted generic direct GST over saved direct screen row." +
                            " saved=" + saved.VideoSource.Name +
                            " live=" + live.VideoSource.Name +
                            " screen=" + ((ScreenVideoSource)live.VideoSource).Name +
                            ".");
                    }
                }
            }
            else if (!isRdpSession)
            {
                // Without slot boot, direct GST screens are matched by screen name only.
                foreach (GstLiveStreamerAndEncoder.MediaSource live in liveDirectScreens)
                {
                    ScreenVideoSource liveScreen = (ScreenVideoSource)live.VideoSource;
                    IMediaSource saved = directSavedScreenRowsWithoutSlot.FirstOrDefault(r =>
                        !consumed.Contains(r) &&
                        EqualsByScreenName((ScreenVideoSource)r.VideoSource, liveScreen));

                    if (saved == null)
                        continue;

                    ApplySavedConfiguration(live, saved, null, null);
                    consumed.Add(saved);
                    mandatoryLive.Remove(live);

                    Log.Debug(
                        "Accepted direct GST over saved direct screen row by screen name." +
                        " saved=" + saved.VideoSource.Name +
                        " screen=" + liveScreen.Name +
                        ".");
                }
            }

            // Fail safe: direct GST screens still without a saved row are only logged;
            // no live projections are created speculatively.
            foreach (GstLiveStreamerAndEncoder.MediaSource live in mandatoryLive)
            {
                // Unmatched live screens get no default row here; they keep whatever configuration
                // they already had.
                Log.Debug("No saved direct screen row was applied to direct GST: " + live.VideoSource.Name + ".");
            }

            // Exact webcam/video identity.
            foreach (GstLiveStreamerAndEncoder.MediaSource liveWebcam in MediaSources.Cast<GstLiveStreamerAndEncoder.MediaSource>().Where(
                m => m != null && m.VideoSource != null && m.VideoSource.DeviceType == VideoDeviceType.Webcam))
            {
                // Webcams are matched against the saved rows only, not the archive rows. The
                // consumed check stops one saved video row from configuring two webcams.
                IMediaSource savedVideo = savedRows.FirstOrDefault(r => !consumed.Contains(r) && IsDirectSavedVideo(r) && IsCompatibleDirectVideoForLive(r, liveWebcam));
                if (savedVideo == null)
                    continue;

                ApplySavedConfiguration(liveWebcam, savedVideo, null, null);
                consumed.Add(savedVideo);
            }

            // Archive unconsumed saved screen and webcam rows, each identity only once.
            HashSet<string> addedSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int duplicates = 0;

            // Iterates over a copy of the main and archive rows. Rows consumed by live screens or
            // webcams are skipped, so only unmatched screen and webcam rows are archived.
            foreach (IMediaSource savedSource in persistedRows.ToList())
            {
                if (savedSource == null)
                    continue;

                VideoSource videoSource = savedSource.VideoSource;
                if (videoSource == null)
                    continue;

                VideoDeviceType sourceType = videoSource.DeviceType;
                if (sourceType != VideoDeviceType.Screen && sourceType != VideoDeviceType.Webcam)
                    continue;

                if (consumed.Contains(savedSource))
                    continue;

                string address = videoSource.Name;
                // A row whose video source has no name cannot form an identity, so it is archived
                // without a duplicate check.
                if (string.IsNullOrEmpty(address))
                {
                    result.ArchiveRows.Add(savedSource);
                    continue;
                }

                ScreenVideoSource screen = videoSource as ScreenVideoSource;
                int? slot = screen != null ? screen.SlotNumber : null;

                // The identity is made of device type, row name, slot and address. A row "Left" on
                // slot 2 at address "D1" yields "<type>:Left:2:D1", and a row without a slot
                // yields "<type>:Left:n/a:D1". Comparison ignores case, so a second "left" row at
                // "d1" counts as a duplicate.
                string identity =
                    ((int)sourceType).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
                    (savedSource.Name ?? "n/a") + ":" +
                    (slot.HasValue ? slot.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "n/a") + ":" +
                    address;

                if (addedSources.Add(identity))
                {
                    result.ArchiveRows.Add(savedSource);
                    continue;
                }

                // Duplicates are counted and logged but never archived a second time.
                duplicates++;

                Log.Debug(
                    "ArchiveEvalSource=" +
                    savedSource.Name +
                    " skipped as duplicate " +
                    string.Format(
                        "(address={0}, type={1}, area={2})",
                        address,
                        sourceType,
                        slot.HasValue ? slot.Value.ToString() : "n/a"));
            }

            if (duplicates > 0)
            {
                Log.Info(string.Format("{0} duplicate saved sources", duplicates) + " were not archived again.");
            }

            // Area sources are all saved rows that are not screen, webcam or mixer rows. The Cast
            // throws if such a row is not a GstLiveStreamerAndEncoder.MediaSource.
            List<GstLiveStreamerAndEncoder.MediaSource> areaMediaSources = savedRows.Where(item =>
                item != null &&
                item.VideoSource != null &&
                item.VideoSource.DeviceType != VideoDeviceType.Screen &&
                item.VideoSource.DeviceType != VideoDeviceType.Webcam &&
                item.VideoSource.DeviceType != VideoDeviceType.VideoMixer).Cast<GstLiveStreamerAndEncoder.MediaSource>().ToList();

            // Saved sources that must not be taken over as live sources.
            List<GstLiveStreamerAndEncoder.MediaSource> toSkip = new List<GstLiveStreamerAndEncoder.MediaSource>();

            // Rebind saved screen areas to the current parent screens.
            foreach (GstLiveStreamerAndEncoder.MediaSource mediaSource in areaMediaSources)
            {
                // The saved audio source is kept so that a skipped or archived area can get it
                // back instead of the resolved live audio source.
                Camera.Common.AudioSource savedAudioSource = mediaSource.AudioSource;
                mediaSource.AudioSource = GetActualAudioSource(mediaSource);

                ScreenAreaVideoSource screen = mediaSource.VideoSource as ScreenAreaVideoSource;
                if (screen != null)
                {
                    // On success, the area is rebuilt against the resolved current parent screen.
                    if (TryResolveAreaParent(screen, slotBoot, protectThisLoad, result.GdiToSlot, out ScreenVideoSource effectiveParent, out bool skipArea))
                    {
                        mediaSource.VideoSource = GetFixedScreenAreaVideoSource(screen, effectiveParent);
                    }
                    else if (skipArea)
                    {
                        // An area flagged for skipping is left out of this load but is not
                        // archived.
                        toSkip.Add(mediaSource);
                        mediaSource.AudioSource = savedAudioSource;
                        Log.Info("Area source " + mediaSource.Name + " is skipped for this load.");
                        continue;
                    }
                    else if (slotBoot && screen.SlotNumber.HasValue)
                    {
                        toSkip.Add(mediaSource);
                        mediaSource.AudioSource = savedAudioSource;
                        result.ArchiveRows.Add(mediaSource);
                        Log.Warn("Unable to resolve split parent screen. name=" + mediaSource.Name + " screen=" +
                                 screen.ScreenName + " RdpSession=" + (protectThisLoad || isRdpSession ? "!!! RDP Session !!! " : string.Empty));
                        continue;
                    }
                }

                // Only areas that were rebound or left unchanged reach this call.
                UpdateStreamingConfigurationIfAny(mediaSource);
            }

            List<GstLiveStreamerAndEncoder.MediaSource> combinedMediaSources = savedRows.Where(item =>
                item != null &&
                item.VideoSource?.DeviceType == VideoDeviceType.VideoMixer).Cast<GstLiveStreamerAndEncoder.MediaSource>().ToList();

            // Candidates for combined sources are the current video sources plus the rebound areas
            // that were not skipped. For this reason combined sources are set up only after the
            // area loop.
            List<VideoSource> videoSources = new System.Collections.Generic.List<VideoSource>(VideoSources);
            videoSources.AddRange(areaMediaSources.Where(m => !toSkip.Contains(m)).Select(m => m.VideoSource));

            // Set up combined sources only after all area sources have been rebound.
            foreach (GstLiveStreamerAndEncoder.MediaSource combinedSource in combinedMediaSources)
            {
                Camera.Common.AudioSource savedAudioSource = combinedSource.AudioSource;
                combinedSource.AudioSource = GetActualAudioSource(combinedSource);

                CombinedVideoSource combinedVideoSource = combinedSource.VideoSource as CombinedVideoSource;
                // A mixer row without a CombinedVideoSource or without grouped sources is skipped
                // but not archived.
                if (combinedVideoSource == null || combinedVideoSource.GroupedVideoSources == null)
                {
                    toSkip.Add(combinedSource);
                    Log.Warn("Combined media source " + combinedSource.Name + " has no grouped video sources.");
                    continue;
                }

                // When the grouped sources cannot all be set up, the combined row gets back its
                // saved audio source and is archived instead of being loaded.
                if (!TrySetupActualVideoSources(combinedVideoSource, videoSources, slotBoot, protectThisLoad, result.GdiToSlot))
                {
                    toSkip.Add(combinedSource);
                    combinedSource.AudioSource = savedAudioSource;
                    result.ArchiveRows.Add(combinedSource);
                    Log.Warn("Combined media source " + combinedSource.Name + " appended to archive rows " + (protectThisLoad || isRdpSession ? "!!! RDP Session !!! " : string.Empty));
                    continue;
                }

                UpdateStreamingConfigurationIfAny(combinedSource);
            }

            // Only area and combined rows that came from the main list, compared by reference, and
            // were not skipped are added to MediaSources; archive rows are never made live here.
            areaMediaSources.Concat(combinedMediaSources)
                .Where(m => mainRowsSet.Contains(m) && !toSkip.Contains(m))
                .ToList()
                .ForEach(delegate (GstLiveStreamerAndEncoder.MediaSource ms) { MediaSources.Add(ms); });

            return result;
        }
        #endregion
    }
}
