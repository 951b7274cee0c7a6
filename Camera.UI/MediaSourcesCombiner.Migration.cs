/*
 * Moves saved per-source settings onto live screen sources when saved rows are loaded.
 * MigrateDirect pairs one saved row with one live source, applies the saved settings through
 * ApplySavedConfiguration and records the old GDI name against the live slot's GDI name in
 * result.GdiToSlot. ApplySavedConfiguration rebuilds the streaming configuration through the saved
 * controller type and, when an old GDI name is given, passes the saved session through
 * RewriteMigratedSession so factory tokens follow the slot name. TryResolveAreaParent takes a map
 * of old GDI names to slot names to find the parent screen of a screen area during slot boot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.GstLiveStreamerAndEncoder.MediaConfiguration;
using log4net;
using StreamingConfiguration = Camera.GstLiveStreamerAndEncoder.MediaConfiguration.StreamingConfiguration;

namespace Camera.UI
{
    internal partial class MediaSourcesCombiner : INotifyPropertyChanged, IMediaSourcesCombiner
    {
        /// <summary>
        /// Both live and savedRow must carry a ScreenVideoSource, or the casts throw
        /// InvalidCastException. Adding the row to consumed and removing live from unmatched leaves
        /// the caller's sets showing both as paired.
        /// </summary>
        private void MigrateDirect(MediaSource live, IMediaSource savedRow, ISet<IMediaSource> consumed,
            ISet<MediaSource> unmatched, UpdateResult result, string rule)
        {
            // When this GDI name is null, ApplySavedConfiguration keeps the saved session as it is
            // instead of rewriting its tokens.
            var oldGdi = ((ScreenVideoSource)savedRow.VideoSource).GdiName;
            ApplySavedConfiguration(live, savedRow, oldGdi, ((ScreenVideoSource)live.VideoSource).GdiName);
            consumed.Add(savedRow);
            unmatched.Remove(live);
            // The indexer overwrites, so if two saved rows share an old GDI name, the last
            // migrated one decides the mapping.
            result.GdiToSlot[oldGdi] = ((ScreenVideoSource)live.VideoSource).GdiName;
            result.MigratedDirectCount++;
            Log.Info("Migrated direct saved row " + rule + ": gdi=" + oldGdi + " slot=" + ((ScreenVideoSource)live.VideoSource).GdiName +
                     " (area=" + (live.VideoSource is ScreenAreaVideoSource) + ")");
        }

        private void ApplySavedConfiguration(MediaSource item,
            IMediaSource savedItem, string oldGdi, string slotName)
        {
            item.IsEnabled = savedItem.IsEnabled;
            item.IsApproved = savedItem.IsApproved;
            item.Rotation = savedItem.Rotation;
            item.AudioSource = GetActualAudioSource(savedItem);
            // Enabled, approval, rotation and audio are always overwritten; the three optional
            // settings overwrite only when saved, so a null keeps the live item's current value.
            if (savedItem.ProtocolIdentityName != null)
                item.ProtocolIdentityName = savedItem.ProtocolIdentityName;
            if (savedItem.VideoOverlay != null)
                item.VideoOverlay = savedItem.VideoOverlay;
            if (savedItem.MotionEvent != null)
                item.MotionEvent = savedItem.MotionEvent;
            // Without a controller type or a session, the item keeps the streaming configuration
            // it already has.
            if (savedItem.StreamingConfiguration?.ControllerType == null)
                return;
            if (savedItem.StreamingConfiguration.StreamingSessionConfiguration == null)
                return;
            var encoders = savedItem.StreamingConfiguration.StreamingSessionConfiguration.VideoEncoderConfigurations;
            // A session that lists the source itself among its own encoders is dropped whole, so
            // the source keeps its newly defaulted streaming state.
            if (encoders != null && encoders.Any(encoder => ReferenceEquals(encoder, savedItem)))
            {
                Log.Error("Saved streaming session of a source listens to the source itself; configuration skipped");
                return;
            }

            // Any exception is logged and swallowed; the properties set above stay applied, and a
            // throw after the configuration is created leaves that new configuration on the item.
            try
            {
                // A saved configuration of another concrete type makes this return without
                // changing the item's streaming configuration.
                var streaming = savedItem.StreamingConfiguration as StreamingConfiguration;
                if (streaming?.ControllerType == null)
                    return;
                if (streaming.StreamingSessionConfiguration == null)
                    return;
                // A fresh configuration is built for the live item, and only the arguments,
                // connection mode and session are copied from the saved one.
                item.StreamingConfiguration = streaming.ControllerType
                    .CreateStreamingConfiguration(item, cameraLaunchingSettings);
                var restored = (StreamingConfiguration) item.StreamingConfiguration;
                restored.FfmpegArgs = streaming.FfmpegArgs;
                restored.ParentArgs = streaming.ParentArgs;
                var connectionMode = streaming.SourceConnectionMode;
                // Only screen sources have their saved mode checked; a null list of supported
                // modes accepts any saved mode. If the saved mode is missing from a non-null list,
                // the controller's default replaces it and the change is logged.
                if (item.VideoSource.DeviceType == VideoDeviceType.Screen)
                {
                    var supportedModes = restored.ControllerType.GetSupportedConnectionModes(item);
                    if (supportedModes != null && !supportedModes.Contains(connectionMode))
                    {
                        var defaultMode = restored.ControllerType.PickDefaultConnectionMode(item);
                        Log.Info(string.Format("Saved video mode of {0} ({1}) is not supported, using {2}",
                            item.Name, connectionMode, defaultMode));
                        connectionMode = defaultMode;
                    }
                }

                restored.SetSourceConnectionMode(connectionMode);
                // With no old GDI name, the saved session object itself is reused; otherwise a
                // rebuilt copy is keyed onto slotName.
                restored.SetStreamingSessionConfiguration(oldGdi == null
                    ? streaming.StreamingSessionConfiguration
                    : RewriteMigratedSession(streaming.StreamingSessionConfiguration, oldGdi, slotName));
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        /// <summary>
        /// Re-key migrated preview + sender sessions onto the resolved
        /// slot GDI string so squash templates (token-keyed) actually find their source.
        /// </summary>
        private IStreamingSessionConfiguration RewriteMigratedSession(
            IStreamingSessionConfiguration savedSession, string oldGdi, string slotName)
        {
            // A null saved session yields null, which is then set as the session.
            if (savedSession == null)
                return null;
            // Keyed by each encoder's saved token, so profiles that still hold the old token can
            // find the rebuilt copy.
            var copyByToken = new Dictionary<string, IEncoderConfigurationForVideo>(StringComparer.Ordinal);
            var rebuiltEncoders = new List<IEncoderConfigurationForVideo>();
            // Missing encoder or profile arrays count as empty, so the rebuilt session has no
            // encoders or profiles instead of failing.
            var savedEncoders = savedSession.VideoEncoderConfigurations ?? new IEncoderConfigurationForVideo[0];
            foreach (var savedEncoder in savedEncoders)
            {
                var key = savedEncoder.Token;
                bool nameRecognized = !string.IsNullOrEmpty(savedEncoder.Name) &&
                                      string.Equals(savedEncoder.Name, "Camera_" + oldGdi,
                                          StringComparison.OrdinalIgnoreCase);
                // The seed is the saved name plus "Camera_Preview". For example, with oldGdi "D1"
                // and the name "camera_d1", the name test passes case-insensitively, and the token
                // must be the factory token for "camera_d1Camera_Preview".
                bool tokenRecognized = IsFactoryToken(key, savedEncoder.Name + "Camera_Preview");
                var copy = savedEncoder;
                // An encoder is re-keyed only when both its name is "Camera_" plus the old GDI
                // name (case-insensitive) and its UID is the factory token for that name; anything
                // else is kept as saved, even if only one test matches.
                if (nameRecognized && tokenRecognized)
                {
                    var newName = RewriteBaseName(savedEncoder.Name, oldGdi, slotName);
                    // The new token comes from the rewritten name plus "Camera_Preview" through
                    // EnsureLen; every other encoder setting is copied unchanged.
                    copy = new EncoderConfigurationForVideo(newName, EnsureLen(newName + "Camera_Preview"),
                        savedEncoder.Encoding, savedEncoder.RtpTimeout, savedEncoder.Bitrate,
                        savedEncoder.EncodingInterval, savedEncoder.Fps, savedEncoder.GovLength,
                        savedEncoder.Quality, savedEncoder.Resolution);
                    Log.Info("Re-keyed recognized listener " + key + " -> " + copy.Token + ".");
                }
                else
                {
                    Log.Info("Kept saved listener " + key + " unchanged");
                }

                // Only the first encoder per UID is kept for profile lookup; later duplicates
                // still go to the rebuilt list but profiles bind to the first copy.
                if (key != null && !copyByToken.ContainsKey(key))
                    copyByToken.Add(key, copy);

                rebuiltEncoders.Add(copy);
            }

            // A null profile array gives a session with no profiles.
            var profiles = savedSession.Profiles ?? new IMediaProfile[0];
            var rewrittenProfiles = new List<IMediaProfile>();
            for (var i = 0; i < profiles.Length; ++i)
            {
                var profile = profiles[i];
                // A profile is recognized only by a default role name and a factory token for
                // oldGdi + "_" + name + "Camera_Preview". For example, oldGdi "G1", slot "S2" and
                // profile "Main" check the seed "G1_MainCamera_Preview" and move the token to
                // EnsureLen("S2_MainCamera_Preview").
                var recognized = IsRecognizedDefaultRole(profile.Name) &&
                                 IsFactoryToken(profile.Token, oldGdi + "_" + profile.Name + "Camera_Preview");
                var newToken = recognized
                    ? EnsureLen(slotName + "_" + profile.Name + "Camera_Preview")
                    : profile.Token;
                if (recognized)
                    Log.Info("Migrated controller profile " + profile.Token + " -> " + newToken + ".");
                else
                    Log.Info("Kept controller profile " + profile.Token + " as saved");

                // Every profile is rebuilt, recognized or not, so the returned session shares no
                // profile objects with the saved one.
                var rewrittenProfile = new MediaProfile(profile.Name, newToken, profile.HasVideoSource, profile.HasAudioSource);
                rewrittenProfile.RtspUrlNaming = profile.RtspUrlNaming;
                rewrittenProfile.AudioEncoderConfiguration = profile.AudioEncoderConfiguration;
                // Profiles point at the rebuilt encoder copies by the saved UID, so a re-keyed
                // stream is followed; a profile whose stream UID matches no encoder keeps no
                // stream.
                if (profile.HasVideoEncoder && profile.VideoEncoderConfiguration?.Token != null &&
                    copyByToken.TryGetValue(profile.VideoEncoderConfiguration.Token, out var encoderCopy))
                    rewrittenProfile.VideoEncoderConfiguration = encoderCopy;
                rewrittenProfiles.Add(rewrittenProfile);
            }
            // Audio encoder configurations are passed on as saved, without re-keying.
            return new StreamingSessionConfiguration(rebuiltEncoders, savedSession.AudioEncoderConfigurations, rewrittenProfiles);
        }

        /// <summary>
        /// Returns true with parent set when a live screen is found. forbiddenSlotReference is true
        /// only when a protected load outside slot boot meets a saved slot number.
        /// </summary>
        private bool TryResolveAreaParent(ScreenAreaVideoSource area, bool slotBoot, bool protectThisLoad,
            IDictionary<string, string> gdiToSlot, out ScreenVideoSource parent, out bool forbiddenSlotReference)
        {
            parent = null;
            forbiddenSlotReference = false;
            // Candidates are only ScreenVideoSource entries whose device type is Screen.
            var screens = VideoSources.OfType<ScreenVideoSource>().Where(s => s.DeviceType == VideoDeviceType.Screen).ToList();
            // Outside slot boot, a saved slot reference (SlotNumber) is either refused when this load is
            // protected, or logged and ignored so the parent is matched by source type.
            if (!slotBoot)
            {
                if (area.SlotNumber.HasValue && protectThisLoad)
                {
                    forbiddenSlotReference = true;
                    return false;
                }
                if (area.SlotNumber.HasValue)
                    Log.Error("Ignored slot reference of area " + area.Name + " outside slot boot");
                parent = screens.FirstOrDefault(d => string.Equals(d.GdiName, area.GdiName, StringComparison.Ordinal));
                return parent != null;
            }
            // In slot boot, a saved slot number decides alone; if no screen has that slot, there
            // is no fallback to the GDI name.
            if (area.SlotNumber.HasValue)
            {
                parent = screens.FirstOrDefault(d => d.SlotNumber == area.SlotNumber);
            }
            else if (!string.IsNullOrEmpty(area.GdiName) && gdiToSlot.TryGetValue(area.GdiName, out var slotName))
            {
                // Without a slot number, the saved GDI name is mapped, for example "G1" to "S2",
                // and the screen whose GdiName is "S2" is taken. A GDI name missing from the map
                // finds no parent, since slot boot never matches GdiName directly.
                parent = screens.FirstOrDefault(d => string.Equals(d.GdiName, slotName, StringComparison.Ordinal));
                if (parent != null)
                {
                    Log.Info("Resolved area parent " + area.GdiName + " -> " + slotName + ".");
                    return true;
                }
            }
            // Every failed lookup in slot boot ends here and is logged with the expected GDI name.
            if (parent == null)
                Log.Error("No matching live parent for " + area.Name + " (expected " + area.GdiName + ")");
            return parent != null;
        }

        /// <summary>
        /// True only for a concrete MediaSource whose video device type is Screen.
        /// </summary>
        private static bool IsDirectSavedScreen(IMediaSource item)
        {
            return item != null && item is MediaSource &&
                   item.VideoSource?.DeviceType == VideoDeviceType.Screen;
        }

        /// <summary>
        /// Rebuilds the saved source's own streaming configuration in place through its controller
        /// type. Unlike ApplySavedConfiguration, it checks no connection mode and rewrites no
        /// tokens; exceptions are logged and swallowed.
        /// </summary>
        private void UpdateStreamingConfigurationIfAny(MediaSource savedMediaSource)
        {
            try
            {
                if (savedMediaSource.StreamingConfiguration?.ControllerType != null &&
                    savedMediaSource.StreamingConfiguration?.StreamingSessionConfiguration != null)
                {
                    var configuration = savedMediaSource.StreamingConfiguration as StreamingConfiguration;
                    savedMediaSource.StreamingConfiguration = configuration.ControllerType
                        .CreateStreamingConfiguration(savedMediaSource, cameraLaunchingSettings);

                    var rebuiltConfiguration =
                        (StreamingConfiguration) savedMediaSource.StreamingConfiguration;
                    rebuiltConfiguration.FfmpegArgs = configuration.FfmpegArgs;
                    rebuiltConfiguration.ParentArgs = configuration.ParentArgs;
                    // The saved session object is reused unchanged on the rebuilt configuration.
                    rebuiltConfiguration.SetStreamingSessionConfiguration(configuration.StreamingSessionConfiguration);
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }
    }
}
