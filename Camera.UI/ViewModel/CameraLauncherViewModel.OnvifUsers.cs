/*
 * Serves a read-only snapshot of ONVIF users and applies user edits, running both on the WPF
 * dispatcher thread when one exists and is reachable. GetOnvifUsers and ApplyOnvifUsers run their
 * work directly when there is no dispatcher or the caller is already on its thread, and otherwise
 * marshal it with a blocking Invoke. Separate helpers work on streaming profiles. One picks the
 * encoder token a patch targets. Another stops the started profiles that use that encoder and
 * returns them. A third restarts such a list and counts the failures.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.OnvifProtocol;
using Camera.UI.LocalControl;
using log4net;

namespace Camera.UI.ViewModel
{
    internal partial class CameraLauncherViewModel
    {
        /// <summary>
        /// Picks the encoder a patch targets. A profile token that matches a profile exactly
        /// (case-sensitive) yields that profile's encoder token, which may be null. With no token,
        /// or no matching profile, it falls back to the first video encoder configuration.
        /// </summary>
        private static string ResolveTargetEncoderToken(IMediaSource source, MediaPatch patch)
        {
            var sessionConfiguration = source?.StreamingConfiguration?.StreamingSessionConfiguration;
            var videoEncoders = sessionConfiguration?.VideoEncoderConfigurations;
            var profiles = sessionConfiguration?.Profiles;

            if (patch.HasProfileToken && profiles != null)
            {
                foreach (var profile in profiles)
                    if (profile != null && string.Equals(profile.Token, patch.ProfileToken, StringComparison.Ordinal))
                        return profile.VideoEncoderConfiguration?.Token;
            }

            // No encoders, or no session configuration at all, gives null.
            if (videoEncoders == null || videoEncoders.Length == 0)
                return null;
            return videoEncoders[0]?.Token;
        }

        private IList<IMediaProfile> StopProfilesWithEncoderToken(
            IStreamingController controller, string encToken)
        {
            var affected = new List<IMediaProfile>();
            var profiles = controller?.StreamingConfiguration?.StreamingSessionConfiguration?.Profiles;
            if (profiles is null)
                return affected;

            // The matches are gathered in full before any Stop call. The encoder token comparison
            // here ignores case, unlike the profile token match in ResolveTargetEncoderToken.
            for (int idx = 0; idx < profiles.Length; idx++)
            {
                var profile = profiles[idx];
                if (profile is null)
                    continue;
                // Only started profiles are stopped and returned, so StartProfiles restarts
                // exactly the streams that ran before.
                if (!profile.IsStarted)
                    continue;
                if (profile.VideoEncoderConfiguration == null ||
                    !string.Equals(profile.VideoEncoderConfiguration.Token, encToken,
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                affected.Add(profile);
            }

            // A failing Stop is only logged, and the profile stays in the returned list, so
            // StartProfiles still tries it later.
            foreach (var profile in affected)
            {
                try
                {
                    controller.Stop(profile);
                }
                catch (Exception ex)
                {
                    Log.Warn("Error stopping profile " + profile.Token + ".", ex);
                }
            }
            return affected;
        }

        /// <summary>
        /// Returns the number of profiles whose Start threw. Zero means every profile restarted,
        /// and an empty list also gives zero.
        /// </summary>
        private int StartProfiles(IStreamingController controller, IList<IMediaProfile> profiles)
        {
            int failures = 0;
            foreach (var profile in profiles)
            {
                try
                {
                    controller.Start(profile);
                }
                catch (Exception ex)
                {
                    failures++;
                    Log.Warn("Error restarting profile " + profile.Token + ".", ex);
                }
            }
            return failures;
        }

        internal OnvifUsersSnapshot GetOnvifUsers()
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // With no application dispatcher, or when already on its thread, the snapshot is built
            // on the calling thread.
            if (dispatcher is null || dispatcher.CheckAccess())
                return BuildOnvifUsersSnapshot();
            // Once dispatcher shutdown has started, the snapshot is built on the calling thread
            // instead of being dispatched.
            if (dispatcher.HasShutdownStarted)
                return BuildOnvifUsersSnapshot();
            return dispatcher.Invoke(BuildOnvifUsersSnapshot);
        }

        private OnvifUsersSnapshot BuildOnvifUsersSnapshot()
        {
            // When no settings are present, the mode defaults to PerUser. Users are editable
            // only in that mode and while not suspended.
            var mode = Settings?.CameraInstanceMode ?? CameraInstanceMode.PerUser;
            // For example, with Settings null the mode is PerUser, and if not suspended, Editable
            // is true.
            var snapshot = new OnvifUsersSnapshot
            {
                Mode = mode.ToString(),
                Suspended = isSuspendedForSharedCameraInstance,
                Editable = mode == CameraInstanceMode.PerUser && !isSuspendedForSharedCameraInstance
            };

            var combiner = UsersCombiner;
            List<CameraUser> users = null;
            // Users are copied into a new list before iterating. Any exception while reading them
            // is swallowed, leaving a snapshot with Mode, Suspended and Editable set but no users.
            try
            {
                var loaded = combiner?.Users;
                if (loaded != null)
                    users = new List<CameraUser>(loaded);
            }
            catch
            {
                users = null;
            }
            if (users != null)
            {
                foreach (var user in users)
                {
                    if (user == null)
                        continue;
                    // Only whether a password exists is reported, never the password itself.
                    snapshot.Users.Add(new OnvifUserView
                    {
                        Username = user.Username,
                        UserLevel = user.UserLevel.ToString(),
                        IsFixed = user.IsFixed,
                        HasPassword = !string.IsNullOrEmpty(user.Password)
                    });
                }
            }
            return snapshot;
        }

        internal OnvifUsersPutResult ApplyOnvifUsers(OnvifUsersInput input)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
                return ApplyOnvifUsersCore(input);
            // During shutdown nothing is applied. The caller gets an unconfirmed "unavailable"
            // result whose durability is "unknown".
            if (dispatcher.HasShutdownStarted)
                return new OnvifUsersPutResult
                {
                    Unconfirmed = true,
                    Error = "unavailable",
                    Reason = "The application is shutting down.",
                    Durability = "unknown"
                };
            // Invoke blocks the caller until ApplyOnvifUsersCore finishes on the dispatcher
            // thread, then returns its result.
            return dispatcher.Invoke(() => ApplyOnvifUsersCore(input));
        }
    }
}
