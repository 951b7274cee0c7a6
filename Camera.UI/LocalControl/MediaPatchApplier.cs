/*
 * Applies a parsed media patch to a live media source in a fixed order: first a controller swap,
 * then the encoder fields, then the enabled and approved flags. It returns a failure string at the
 * first problem and null when every step passed. The same file holds hand-built JSON views of a
 * device user list and of a user update's outcome. OnvifUsersPutResult.ToHttp picks the HTTP
 * status from its flags and, on success or an unconfirmed save, embeds the snapshot's ToJson,
 * which calls each user view's Write.
 */
using System;
using System.Linq;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.GstLiveStreamerAndEncoder.MediaConfiguration;

namespace Camera.UI.LocalControl
{
    /// <summary>
    /// Applies a parsed <see cref="MediaPatch"/> to an existing <see cref="MediaSource"/>
    /// in-process. A failure on WHAT to change is reported by returning a non-null failure string.
    /// </summary>
    internal static class MediaPatchApplier
    {
        /// <returns>null on success, else a failure message.</returns>
        public static string Apply(
            IMediaSource source,
            MediaPatch patch,
            IStreamingControllerType[] supportedControllers,
            ICameraLaunchingSettings settings)
        {
            if (patch.HasControllerType)
            {
                // A null controller list is treated as empty, so any controllerType then fails
                // with the "not a supported controller" message. The name must match exactly,
                // including case.
                var controller = (supportedControllers ?? new IStreamingControllerType[0])
                    .FirstOrDefault(t => t != null && t.IsMediaSourceSupported(source)
                                          && string.Equals(t.Name, patch.ControllerType, StringComparison.Ordinal));
                if (controller == null)
                    return "controllerType: \'" + patch.ControllerType + "\' is not a supported controller";

                // The source must be a MediaSource, or this cast throws. The swap replaces the
                // whole streaming configuration object.
                var ms = (MediaSource) source;
                var oldSc = ms.StreamingConfiguration;
                // AutoGop and LockNvrChanges are read before the replacement, so the new
                // configuration keeps them instead of whatever CreateStreamingConfiguration set.
                bool autoGop = oldSc.AutoGop, lockNvr = oldSc.LockNvrChanges;
                ms.StreamingConfiguration = controller.CreateStreamingConfiguration(source, settings);
                // The cast assumes the controller returned a StreamingConfiguration.
                var newSc = (StreamingConfiguration) ms.StreamingConfiguration;
                newSc.AutoGop = autoGop;
                newSc.LockNvrChanges = lockNvr;
            }

            if (patch.HasEncoderFields)
            {
                // This is read after any controller swap above, so the encoder patch targets the
                // new configuration. If sc is null, session is null and ve stays null, so the
                // method returns a failure before sc is used.
                var sc = source.StreamingConfiguration;
                var session = sc?.StreamingSessionConfiguration;
                IEncoderConfigurationForVideo ve = null;

                // The first non-null profile whose token matches exactly, case included, supplies
                // the encoder. If that profile has no VideoEncoderConfiguration, the result is the
                // same "not a known profile" failure.
                if (patch.HasProfileToken)
                {
                    var profiles = session?.Profiles;
                    if (profiles != null)
                    {
                        foreach (var profile in profiles)
                        {
                            if (profile == null) continue;
                            if (!string.Equals(profile.Token, patch.ProfileToken, StringComparison.Ordinal))
                                continue;

                            ve = profile.VideoEncoderConfiguration;
                            break;
                        }
                    }
                    if (ve == null)
                        return "profileToken: \'" + patch.ProfileToken + "\' is not a known profile";
                }
                else
                {
                    // Without a profile token, only the first video encoder configuration of the
                    // session is patched.
                    var encoders = session?.VideoEncoderConfigurations;
                    if (encoders != null && encoders.Length > 0)
                        ve = encoders[0];
                    if (ve == null)
                        return "no video encoder configuration to patch";
                }

                // Fields absent from the patch keep the encoder's current values. For example, a
                // patch with only fps 15 on an encoder at 30 fps and 4000 bitrate sends 15 and
                // 4000.
                int fps = patch.HasFps ? patch.Fps : ve.Fps;
                int bitrate = patch.HasBitrate ? patch.Bitrate : ve.Bitrate;

                // A width and height that no capability matches silently keep the current
                // resolution rather than failing.
                VideoResolution resolution = patch.HasResolution
                    ? ResolveResolution(sc, ve, patch.Width, patch.Height)
                    : ve.Resolution;

                try
                {
                    // Every other encoder parameter is passed back unchanged from ve. Only
                    // StreamingConfigurationException is turned into a failure string; other
                    // exceptions propagate.
                    sc.UpdateVideoEncoderConfiguration(ve.Token, bitrate, ve.Encoding, ve.EncodingInterval,
                        fps, ve.GovLength, ve.Quality, resolution, ve.RtpTimeout);
                }
                catch (StreamingConfigurationException ex)
                {
                    return ex.Message;
                }
            }

            // The flags are set only when the earlier steps succeeded. A controller swap already
            // made is not undone when a later encoder step fails.
            if (patch.HasEnabled)
                ((MediaSource) source).IsEnabled = patch.Enabled;
            if (patch.HasApproved)
                ((MediaSource) source).IsApproved = patch.Approved;
            return null;
        }

        /// <summary>Picks the supported resolution of the encoder's encoding that exactly matches
        /// the requested width/height, falling back to the encoder's current one.</summary>
        private static VideoResolution ResolveResolution(IStreamingConfiguration sc, IEncoderConfigurationForVideo ve,
            int w, int h)
        {
            // Any exception while reading capabilities is swallowed and leads to the current
            // resolution.
            try
            {
                var caps = sc.GetVideoEncoderCapabilities();
                if (caps != null)
                    foreach (var c in caps)
                    {
                        // Only capabilities with the same encoding as the encoder are searched,
                        // and the first exact width and height match wins. For example, a 1280x720
                        // request on an H264 encoder returns the H264 capability's own 1280x720
                        // entry.
                        if (c == null || c.EncodingType != ve.Encoding) continue;
                        var resolutions = c.Resolutions;
                        if (resolutions == null) continue;
                        foreach (var r in resolutions)
                            if (r != null && r.Width == w && r.Height == h)
                                return r;
                    }
            }
            catch { /* fall through to current resolution */ }
            return ve.Resolution;
        }
    }

    /// <summary>The user list of a device as the JSON body describes it.</summary>
    internal sealed class OnvifUsersSnapshot
    {
        public string Mode;
        public bool Editable;
        public bool Suspended;

        public string ToJson()
        {
            // Keys are written in a fixed order: mode, editable, suspended, users. A comma goes
            // only between users, so an empty list yields "users":[].
            var sb = new System.Text.StringBuilder(256);
            sb.Append('{');
            JsonUtil.Str(sb, "mode", Mode);
            sb.Append(',');
            JsonUtil.Bool(sb, "editable", Editable);
            sb.Append(',');
            JsonUtil.Bool(sb, "suspended", Suspended);
            sb.Append(',');
            sb.Append("\"users\":[");
            for (int i = 0; i < Users.Count; i++)
            {
                if (i > 0) sb.Append(',');
                Users[i].Write(sb);
            }
            sb.Append("]}");
            return sb.ToString();
        }

        public System.Collections.Generic.List<OnvifUserView> Users =
            new System.Collections.Generic.List<OnvifUserView>();
    }

    /// <summary>One user as the JSON body describes it; it holds no password.</summary>
    internal sealed class OnvifUserView
    {
        public string Username;
        public string UserLevel;
        public bool IsFixed;
        public bool HasPassword;

        /// <summary>
        /// Only these four fields are written; no password value is ever part of the output.
        /// </summary>
        public void Write(System.Text.StringBuilder sb)
        {
            sb.Append('{');
            JsonUtil.Str(sb, "username", Username);
            sb.Append(',');
            JsonUtil.Str(sb, "user_level", UserLevel);
            sb.Append(',');
            JsonUtil.Bool(sb, "is_fixed", IsFixed);
            sb.Append(',');
            JsonUtil.Bool(sb, "has_password", HasPassword);
            sb.Append('}');
        }
    }

    /// <summary>One user of an update request: name, privilege level and an optional
    /// new password (<see cref="HasPassword"/> tells whether <see cref="Password"/> is set).</summary>
    internal sealed class OnvifUserInputItem
    {
        public string Username;

        public bool HasPassword;
        public string Password;

        public CameraUserLevel UserLevel;
    }

    internal sealed class OnvifUsersInput
    {
        public System.Collections.Generic.List<OnvifUserInputItem> Users =
            new System.Collections.Generic.List<OnvifUserInputItem>();
    }

    /// <summary>Outcome of a user update, rendered as JSON with an HTTP status.</summary>
    internal sealed class OnvifUsersPutResult
    {
        /// <summary>
        /// The flags are tested in ToHttp in declaration order, and the first true one decides the
        /// status.
        /// </summary>
        public bool BadRequest;
        public bool Vetoed;
        public bool Suspended;
        /// <summary>The save committed but could not be confirmed; rendered as HTTP 409
        /// together with the snapshot.</summary>
        public bool Unconfirmed;
        public string Error;
        public string Reason;
        public string Durability;
        public OnvifUsersSnapshot Snapshot;

        /// <summary>The JSON body for the outcome; <paramref name="status"/> receives its HTTP status.</summary>
        public string ToHttp(out int status)
        {
            // Checks run in the order BadRequest, Vetoed, Suspended, Unconfirmed. For example, a
            // result with both Vetoed and Suspended set renders as 403.
            if (BadRequest)
            {
                status = 400;
                // Error and Reason, when set, replace the default error key and the long default
                // explanation.
                return Err(Error ?? "bad_request", Reason ?? "a username was missing, too long, contained a colon/space/control character, or mixed case", 400);
            }
            if (Vetoed)
            {
                status = 403;
                return Err("vetoed", "the device refused the write", 403);
            }
            if (Suspended)
            {
                status = 409;
                // Error can replace the "suspended" error value, while the reason text stays
                // fixed.
                return Err(Error ?? "suspended", "credentials_rejected_suspended", 409);
            }
            if (Unconfirmed)
            {
                status = 409;
                // An unconfirmed save still returns the snapshot, but with reason
                // written_not_confirmed and status 409.
                return WriteSnapshot("written_not_confirmed", 409);
            }
            status = 200;
            return WriteSnapshot(null, 200);
        }

        /// <summary>
        /// The reason key is omitted when reason is null, so a success body holds only durability,
        /// status and snapshot. The status in the body mirrors the HTTP status given.
        /// </summary>
        private string WriteSnapshot(string reason, int status)
        {
            var sb = new System.Text.StringBuilder(384);
            sb.Append('{');
            if (reason != null)
            {
                JsonUtil.Str(sb, "reason", reason);
                sb.Append(',');
            }
            JsonUtil.Str(sb, "durability", Durability);
            sb.Append(',');
            JsonUtil.Num(sb, "status", status);
            sb.Append(',');
            sb.Append("\"snapshot\":");
            // A missing snapshot is written as a JSON null rather than leaving the key out.
            if (Snapshot != null)
                sb.Append(Snapshot.ToJson());
            else
                sb.Append("null");
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Error bodies share one shape, error then reason then status, and carry no snapshot.
        /// </summary>
        private static string Err(string msg, string reason, int status)
        {
            var sb = new System.Text.StringBuilder(128);
            sb.Append('{');
            JsonUtil.Str(sb, "error", msg);
            sb.Append(',');
            JsonUtil.Str(sb, "reason", reason);
            sb.Append(',');
            JsonUtil.Num(sb, "status", status);
            sb.Append('}');
            return sb.ToString();
        }
    }
}
