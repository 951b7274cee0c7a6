/*
 * Decides whether custom input sources may be added, edited or removed in the Sources list, and
 * carries out those changes either directly at the console or, when the list is read-only, against
 * a snapshot of the console's file. SaveDialogChange and Remove first ask CheckDialogChange or
 * CheckRemove for a verdict. SaveAtConsole changes combiner.MediaSources and calls
 * SaveAfterRowChange, SaveRemotely passes the change to the combiner's
 * ApplyAndSaveRemoteCustomRowChange, and any other verdict becomes a refusal message. Apply
 * rebuilds a row list from snapshot rows, pending copies and one add or remove, and throws when
 * the rows no longer match the snapshot. RemoteChangeMessage turns the outcome into user text,
 * where null means there is nothing to tell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder.MediaConfiguration;

namespace Camera.UI
{
    internal static class RemoteFileEdit
    {
        /// <summary>
        /// Audio source name that IsAudioChoiceOverRdp accepts for any row when the other rules do
        /// not decide the case.
        /// </summary>
        internal const string WindowsSoundsName = "Windows Sounds";

        /// <summary>
        /// Returns true for the eight listed types that the custom source dialog can build over
        /// RDP. A null source and every other type, such as Screen, Webcam, VNCServer or
        /// VideoMixer, return false.
        /// </summary>
        internal static bool IsRdpDialogType(VideoSource videoSource)
        {
            if (videoSource == null)
            {
                return false;
            }

            switch (videoSource.DeviceType)
            {
                case VideoDeviceType.Rtsp:
                case VideoDeviceType.Http:
                case VideoDeviceType.NoVideo:
                case VideoDeviceType.Udp:
                case VideoDeviceType.File:
                case VideoDeviceType.Rtmp:
                case VideoDeviceType.Hls:
                case VideoDeviceType.Image:
                   return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Editable over RDP is wider than the dialog types: VNC servers and qualifying combined
        /// sources also pass. Null returns false before any type is read.
        /// </summary>
        internal static bool IsRdpEditableType(VideoSource videoSource)
        {
            if (videoSource == null)
            {
                return false;
            }

            if (IsRdpDialogType(videoSource))
            {
                return true;
            }

            if (videoSource.DeviceType == VideoDeviceType.VNCServer)
            {
                return true;
            }

            // A combined source is editable only when it has at least one grouped source and every
            // grouped source is an RTSP, HTTP or audio-only source; one null or other member makes
            // the whole group non-editable.
            VideoSource[] groupedVideoSources = ((videoSource as CombinedVideoSource)?.GroupedVideoSources);
            if (groupedVideoSources == null || groupedVideoSources.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < groupedVideoSources.Length; i++)
            {
                VideoSource item = groupedVideoSources[i];
                if (item == null)
                {
                    return false;
                }

                VideoDeviceType deviceType = item.DeviceType;
                if (deviceType != VideoDeviceType.Rtsp && deviceType != VideoDeviceType.Http && deviceType != VideoDeviceType.NoVideo)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The runtime type's full name, compared with Entry.TypeName. A null row or a null video
        /// source gives null.
        /// </summary>
        internal static string TypeNameOf(IMediaSource row)
        {
            return row?.VideoSource?.GetType().FullName;
        }

        /// <summary>
        /// Null rows and null entries both count as zero, so a null list matches an empty one. Row
        /// i must match entry i by name and type name with case-sensitive ordinal comparison, so
        /// any reordering fails. For example, rows [A, B] against entries [B, A] fail at i = 0.
        /// </summary>
        internal static bool HasSnapshotLayout(IList<IMediaSource> rows, RemoteFileSnapshot.Entry[] entries)
        {
            int count = rows?.Count ?? 0;
            if (count != (entries?.Length ?? 0))
            {
                return false;
            }

            for (int i = 0; i < count; i++)
            {
                string name = rows[i]?.Name;
                if (!string.Equals(name, entries[i].Name, StringComparison.Ordinal))
                {
                    return false;
                }

                if (!string.Equals(TypeNameOf(rows[i]), entries[i].TypeName, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Throws RemoteChangeRefusedException unless rows still match the snapshot. The result
        /// then starts as a copy of rows, with null becoming an empty list. Each key of
        /// pendingCopies indexes both rows and entries, so every key must be a valid row index.
        /// </summary>
        internal static List<IMediaSource> Apply(IList<IMediaSource> rows, RemoteFileSnapshot.Entry[] entries, IDictionary<int, IMediaSource> pendingCopies, RemoteRowChange? kind, IMediaSource addCopy, int removeIndex)
        {
            if (!HasSnapshotLayout(rows, entries))
            {
                throw new RemoteChangeRefusedException("Editable Sources changed on the console. Reopen Sources and start again.");
            }

            List<IMediaSource> result = new List<IMediaSource>(rows ?? new IMediaSource[0]);
            if (pendingCopies != null)
            {
                foreach (KeyValuePair<int, IMediaSource> pair in pendingCopies)
                {
                    IMediaSource copy = pair.Value;
                    IMediaSource row = rows[pair.Key];
                    // A copy that lost its audio is asked to get the row's stored audio back, but
                    // only if the row had device audio rather than external audio and the snapshot
                    // does not record that the user chose no audio.
                    if (copy != null && copy.AudioSource == null && HasDeviceAudio(row) && !entries[pair.Key].UserChoseNone)
                    {
                        StreamingSessionConfiguration.RestoreStoredAudio(copy, row);
                    }

                    result[pair.Key] = copy;
                }
            }

            // A null kind is read as the enum's default value. removeIndex refers to positions in
            // the result after the pending copies have replaced rows, which are the same positions
            // as in rows.
            if (kind.GetValueOrDefault() == RemoteRowChange.Remove)
            {
                result.RemoveAt(removeIndex);
            }
            else if (kind == RemoteRowChange.Add)
            {
                // An added row always goes at the end. A null addCopy throws here rather than
                // adding a null row.
                result.Add(addCopy ?? throw new ArgumentNullException("addCopy"));
            }

            return result;
        }

        /// <summary>
        /// Only non-null audio that is not an ExternalAudioSource counts as the device's own audio.
        /// </summary>
        internal static bool HasDeviceAudio(IMediaSource row)
        {
            AudioSource audioSource = row?.AudioSource;
            return audioSource != null && !(audioSource is ExternalAudioSource);
        }

        internal static bool CheckType(IMediaSource built)
        {
            return IsRdpDialogType(built?.VideoSource);
        }

        /// <summary>
        /// With no snapshot, any name is accepted. Otherwise the trimmed name is compared
        /// case-insensitively with every entry except editedEntryIndex and with every tile name. A
        /// new row passes -1, so no entry is skipped. A null name becomes null after trimming and
        /// string.Equals treats two nulls as equal, so a null name clashes with any null entry
        /// name.
        /// </summary>
        internal static bool CheckName(RemoteFileSnapshot snapshot, string name, int editedEntryIndex)
        {
            if (snapshot == null)
            {
                return true;
            }

            string trimmedName = TrimNullSafe(name);
            RemoteFileSnapshot.Entry[] entries = snapshot.Entries;
            for (int i = 0; i < (entries?.Length ?? 0); i++)
            {
                if (i != editedEntryIndex && string.Equals(TrimNullSafe(entries[i].Name), trimmedName, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            foreach (string tileName in snapshot.TileNames)
            {
                if (string.Equals(TrimNullSafe(tileName), trimmedName, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        private static string TrimNullSafe(string value)
        {
            return value?.TrimExtraSymbols();
        }

        /// <summary>
        /// Decides whether an audio choice is allowed for a row over RDP. No audio is always
        /// allowed, and so is the row's current audio object, matched by reference.
        /// </summary>
        internal static bool IsAudioChoiceOverRdp(IMediaSource row, AudioSource value)
        {
            if (value == null)
            {
                return true;
            }

            if (row != null)
            {
                if (value == row.AudioSource)
                {
                    return true;
                }
            }

            // For a URL video source, an external audio choice is decided here and never reaches
            // the Windows Sounds check. It is allowed only when the URL source has Audio and the
            // audio name equals the source name, ignoring case. External audio on any other video
            // source falls through to that check.
            if (value is ExternalAudioSource)
            {
                UrlVideoSource urlVideoSource = row?.VideoSource as UrlVideoSource;
                if (urlVideoSource != null)
                {
                    UrlAudio audio = urlVideoSource.Audio;
                    if (audio == null)
                    {
                        return false;
                    }

                    return string.Equals(value.Name, urlVideoSource.Name, StringComparison.OrdinalIgnoreCase);
                }
            }

            return string.Equals(value.Name, "Windows Sounds", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Chooses the audio that an edited row keeps.
        /// </summary>
        internal static AudioSource KeepAudioOnRemoteEdit(IMediaSource original, IMediaSource built, bool overRdp)
        {
            AudioSource audio = built?.AudioSource;
            // At the console the built audio always wins, even when it is null, so removing audio
            // in the dialog clears it. Over RDP a null built audio keeps the original's audio
            // instead.
            if (!overRdp || audio != null)
            {
                return audio;
            }

            // The built source's type wins and the original's is the fallback. A remote RTSP source
            // that arrives without audio drops an external audio source rather than keeping it.
            VideoDeviceType? videoDeviceType = built?.VideoSource?.DeviceType ?? original?.VideoSource?.DeviceType;
            if (videoDeviceType == VideoDeviceType.Rtsp && original?.AudioSource is ExternalAudioSource)
            {
                return null;
            }

            return original?.AudioSource;
        }

        /// <summary>
        /// Only a row that has a controller type can be vetoed, and only when it is an alias or an
        /// editable custom row. Without a controller type the result is false whatever the other
        /// two flags are.
        /// </summary>
        internal static bool VetoesRemoteControllerType(bool isAlias, bool isEditableCustomRow, bool hasControllerType)
        {
            if (hasControllerType)
            {
                return isAlias || isEditableCustomRow;
            }

            return false;
        }

        /// <summary>
        /// mediaSource must not be null, because HasVideo is read before anything else. A null
        /// mediaSources counts as empty, so every source passes.
        /// </summary>
        internal static bool IsNotALiveWallTile(IEnumerable<IMediaSource> mediaSources, IMediaSource mediaSource)
        {
            if (!mediaSource.HasVideo)
            {
                return true;
            }

            // A source is a live wall tile when a video mixer groups it by name, and
            // such tiles cannot be edited or removed here. A source without video never counts as
            // a tile.
            return (from item in mediaSources ?? new IMediaSource[0]
                    where item.HasVideo && item.VideoSource.DeviceType == VideoDeviceType.VideoMixer
                    select item.VideoSource as CombinedVideoSource).Where((CombinedVideoSource item) => item != null).SelectMany((CombinedVideoSource item) => item.GroupedVideoSources).ToList()
                .All((VideoSource item) => !item.Name.IsEqual(mediaSource.Name));
        }

        /// <summary>
        /// Both conditions must hold. The row count must be below maxMediaSources, so with a
        /// maximum of 8 and 8 rows nothing can be added. The list must also be editable at the
        /// console or allow custom rows over RDP. The non-short-circuit | evaluates both flags.
        /// </summary>
        internal static bool CanAddCustomSource(MediaSourcesCombiner combiner, int maxMediaSources)
        {
            if (combiner.MediaSources.Count < maxMediaSources && ((!combiner.MediaSourcesReadOnly) | combiner.RdpCustomRowsEditable))
            {
                return true;
            }

            return false;
        }

        internal static bool CanEditCustomSource(MediaSourcesCombiner combiner, object candidate)
        {
            Camera.GstLiveStreamerAndEncoder.MediaSource mediaSource = candidate as Camera.GstLiveStreamerAndEncoder.MediaSource;
            // The PC's own screens and webcams are no custom sources: the dialog has no page for them.
            VideoDeviceType? deviceType = mediaSource?.VideoSource?.DeviceType;
            if (mediaSource == null || deviceType == VideoDeviceType.Screen || deviceType == VideoDeviceType.Webcam || !IsNotALiveWallTile(combiner.MediaSources, mediaSource))
            {
                return false;
            }

            // At the console every remaining source can be edited. In read-only mode the combiner
            // must allow the change over RDP and the dialog must be able to build the source's
            // type.
            if (!combiner.MediaSourcesReadOnly)
            {
                return true;
            }

            if (combiner.CanChangeOverRdp(mediaSource))
            {
                return IsRdpDialogType(mediaSource.VideoSource);
            }

            return false;
        }

        /// <summary>
        /// Unlike editing, removal does not exclude screens or webcams and does not check the
        /// dialog type over RDP. It only refuses null rows and live wall tiles.
        /// </summary>
        internal static bool CanRemoveCustomSource(MediaSourcesCombiner combiner, object candidate)
        {
            Camera.GstLiveStreamerAndEncoder.MediaSource mediaSource = candidate as Camera.GstLiveStreamerAndEncoder.MediaSource;
            if (mediaSource == null || !IsNotALiveWallTile(combiner.MediaSources, mediaSource))
            {
                return false;
            }

            if (!combiner.MediaSourcesReadOnly)
            {
                return true;
            }

            return combiner.CanChangeOverRdp(mediaSource);
        }

        /// <summary>
        /// The checks run in order and the first one that fails decides the verdict.
        /// Console-editable lists save at the console even while the camera runs. In read-only mode
        /// a running camera, a missing snapshot, an original absent from the snapshot, a type the
        /// dialog cannot build, and a name clash refuse in turn.
        /// </summary>
        internal static RemoteDialogVerdict CheckDialogChange(MediaSourcesCombiner combiner, bool cameraLaunched, Camera.GstLiveStreamerAndEncoder.MediaSource original, IMediaSource built)
        {
            if (!combiner.MediaSourcesReadOnly)
            {
                return RemoteDialogVerdict.SaveAtConsole;
            }

            if (cameraLaunched)
            {
                return RemoteDialogVerdict.CameraRunning;
            }

            RemoteFileSnapshot remoteSnapshot = combiner.RemoteSnapshot;
            if (remoteSnapshot == null)
            {
                return RemoteDialogVerdict.ReadOnly;
            }

            // A null original means a new row, so index stays -1 and CheckName compares the name
            // against every entry.
            int index = ((original != null) ? remoteSnapshot.IndexOf(original) : (-1));
            if (original != null && index < 0)
            {
                return RemoteDialogVerdict.SourceReloaded;
            }

            if (!CheckType(built))
            {
                return RemoteDialogVerdict.WrongType;
            }

            if (!CheckName(remoteSnapshot, built?.Name, index))
            {
                return RemoteDialogVerdict.NameInUse;
            }

            return RemoteDialogVerdict.SaveRemotely;
        }

        /// <summary>
        /// Only in read-only mode can the list be replaced underneath an open dialog, so only there
        /// does an original missing from MediaSources count as gone.
        /// </summary>
        internal static bool IsEditedSourceGone(MediaSourcesCombiner combiner, Camera.GstLiveStreamerAndEncoder.MediaSource original)
        {
            if (original != null && combiner.MediaSourcesReadOnly)
            {
                return !combiner.MediaSources.Contains(original);
            }

            return false;
        }

        internal static RemoteDialogVerdict CheckRemove(MediaSourcesCombiner combiner, bool cameraLaunched, Camera.GstLiveStreamerAndEncoder.MediaSource row)
        {
            if (!combiner.MediaSourcesReadOnly)
            {
                return RemoteDialogVerdict.SaveAtConsole;
            }

            if (cameraLaunched)
            {
                return RemoteDialogVerdict.CameraRunning;
            }

            RemoteFileSnapshot remoteSnapshot = combiner.RemoteSnapshot;
            if (remoteSnapshot == null)
            {
                return RemoteDialogVerdict.ReadOnly;
            }

            if (remoteSnapshot.IndexOf(row) < 0)
            {
                return RemoteDialogVerdict.SourceReloaded;
            }

            return RemoteDialogVerdict.SaveRemotely;
        }

        /// <summary>
        /// Mutates original so that every holder of that object sees the edit. Because VideoSource
        /// is assigned first, the original-type fallback in KeepAudioOnRemoteEdit already sees the
        /// built video source.
        /// </summary>
        internal static void ApplyEditInPlace(Camera.GstLiveStreamerAndEncoder.MediaSource original, IMediaSource built, bool overRdp)
        {
            original.VideoSource = built.VideoSource;
            original.Name = built.Name;
            original.AudioSource = KeepAudioOnRemoteEdit(original, built, overRdp);
        }

        /// <summary>
        /// The custom input source dialog's OK: <paramref name="built"/> becomes a new row
        /// (<paramref name="original"/> null) or the edit of <paramref name="original"/>, saved at the
        /// console or over RDP as CheckDialogChange says. Returns what to tell the user, or null.
        /// </summary>
        internal static string SaveDialogChange(MediaSourcesCombiner combiner, bool cameraLaunched, Camera.GstLiveStreamerAndEncoder.MediaSource original, Camera.GstLiveStreamerAndEncoder.MediaSource built)
        {
            if (IsEditedSourceGone(combiner, original))
            {
                // The list was already reloaded, so the user is told only that, with wording that
                // depends on whether the media page is still editable.
                return RemoteChangeMessage(RemoteChangeOutcome.NotAttempted, null, false, true, false, false, false, combiner.MediaPageEditable);
            }

            RemoteDialogVerdict verdict = CheckDialogChange(combiner, cameraLaunched, original, built);
            if (verdict == RemoteDialogVerdict.SaveRemotely)
            {
                // An edit hands the combiner a closure that applies the change in place with
                // overRdp true. An add passes the built row and no closure.
                return original == null
                    ? SaveRemotely(combiner, RemoteRowChange.Add, built, null)
                    : SaveRemotely(combiner, RemoteRowChange.Edit, original, () => ApplyEditInPlace(original, built, true));
            }

            if (verdict != RemoteDialogVerdict.SaveAtConsole)
            {
                return Refusal(verdict);
            }

            if (original == null)
            {
                combiner.MediaSources.Add(built);
            }
            else
            {
                ApplyEditInPlace(original, built, false);
            }

            // SaveAfterRowChange receives the original for an edit and the built row for an add.
            combiner.SaveAfterRowChange(original ?? built);
            return null;
        }

        /// <summary>
        /// Removes a row at the console or over RDP as CheckRemove says. Returns what to tell the
        /// user, or null.
        /// </summary>
        internal static string Remove(MediaSourcesCombiner combiner, bool cameraLaunched, Camera.GstLiveStreamerAndEncoder.MediaSource row)
        {
            // The remote path passes no closure, so removing the row is left to the combiner.
            RemoteDialogVerdict verdict = CheckRemove(combiner, cameraLaunched, row);
            if (verdict == RemoteDialogVerdict.SaveRemotely)
            {
                return SaveRemotely(combiner, RemoteRowChange.Remove, row, null);
            }

            if (verdict != RemoteDialogVerdict.SaveAtConsole)
            {
                return Refusal(verdict);
            }

            combiner.MediaSources.Remove(row);
            combiner.SaveAfterRowChange(row);
            return null;
        }

        private static string Refusal(RemoteDialogVerdict verdict)
        {
            // The text ends with the verdict name in brackets, for example "... (NameInUse)". Only
            // SourceReloaded uses the text saying the layout changed.
            string reason = verdict == RemoteDialogVerdict.SourceReloaded ? RemoteChangeRefusedException.LayoutChangedText : RemoteChangeRefusedException.DefaultText;
            return RemoteChangeMessage(RemoteChangeOutcome.Refused, reason + " (" + verdict + ")", false, false, false, false, false, false);
        }

        /// <summary>
        /// Writes the change to the console's file. An added or removed row, and any refusal
        /// (which retires the snapshot), is followed by a reload, so the list shows the saved one.
        /// </summary>
        private static string SaveRemotely(MediaSourcesCombiner combiner, RemoteRowChange kind, Camera.GstLiveStreamerAndEncoder.MediaSource row, Action applyInPlace)
        {
            // Outcome stays None on success and when only other rows were not written.
            RemoteChangeOutcome outcome = RemoteChangeOutcome.None;
            string refusal = null;
            bool othersMayNotBeSaved = false;
            try
            {
                combiner.ApplyAndSaveRemoteCustomRowChange(kind, row, applyInPlace);
            }
            catch (RemoteChangeRefusedException e)
            {
                outcome = RemoteChangeOutcome.Refused;
                refusal = e.Message;
            }
            catch (RemoteRowsNotWrittenException)
            {
                othersMayNotBeSaved = true;
            }
            catch (Exception)
            {
                outcome = RemoteChangeOutcome.Failed;
            }

            // For example, a successful edit does not reload, a successful add or remove does, and
            // a refused or failed edit also reloads.
            bool reload = kind != RemoteRowChange.Edit || outcome != RemoteChangeOutcome.None;
            if (reload)
            {
                combiner.Load();
            }

            // SaveRemotely itself never reports a failed or skipped load or paused editing, so
            // those flags are false.
            return RemoteChangeMessage(outcome, refusal, othersMayNotBeSaved, reload, false, false, false, combiner.MediaPageEditable);
        }

        /// <summary>
        /// Sentences are collected in a fixed order and joined with single spaces. The result is
        /// null when no sentence applies.
        /// </summary>
        internal static string RemoteChangeMessage(RemoteChangeOutcome outcome, string refusal, bool othersMayNotBeSaved, bool reloaded, bool loadFailed, bool loadSkipped, bool editingPaused, bool editableAfterReload)
        {
            List<string> messages = new List<string>();
            switch (outcome)
            {
                case RemoteChangeOutcome.NotAttempted:
                    if (reloaded)
                    {
                        messages.Add(editableAfterReload ? "The list was reloaded and now shows the saved list." : "Sources has been closed; the saved list was reloaded when you reopen it.");
                    }

                    break;
                case RemoteChangeOutcome.Refused:
                    messages.Add(string.IsNullOrWhiteSpace(refusal) ? "The change was refused." : refusal);
                    if (reloaded)
                    {
                        messages.Add(editableAfterReload ? "The list was reloaded and now shows the saved list." : "Sources has been closed; the saved list was reloaded when you reopen it.");
                    }

                    break;
                case RemoteChangeOutcome.OthersNotWritten:
                    messages.Add("Nothing was saved on the console.");
                    break;
                case RemoteChangeOutcome.TimedOut:
                case RemoteChangeOutcome.Failed:
                    messages.Add("The save may not have completed on the console.");
                    break;
            }

            // The warning about other unsaved changes appears only with the default, NotAttempted
            // or Refused outcomes. Failed, TimedOut and OthersNotWritten already say the save is
            // uncertain, so the warning is left out there.
            if (othersMayNotBeSaved && (outcome == default(RemoteChangeOutcome) || outcome == RemoteChangeOutcome.NotAttempted || outcome == RemoteChangeOutcome.Refused))
            {
                messages.Add("Other changes on this computer may not have been saved.");
            }

            if (loadFailed)
            {
                messages.Add("The list on screen is the one you edited, not the saved one; close and reopen Sources to see the saved list.");
            }

            if (loadSkipped)
            {
                messages.Add("Sources has been closed; the saved list will be reloaded when you reopen it.");
            }

            // When loading was skipped and editing is paused, this sentence follows the one added
            // for loadSkipped, so the closed notice is given twice.
            if (loadSkipped && editingPaused)
            {
                messages.Add("Sources has been closed.");
            }

            if (messages.Count == 0)
            {
                return null;
            }

            return string.Join(" ", messages);
        }
    }
}
