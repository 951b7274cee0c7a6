/*
 * Parses a JSON patch body for a media profile into a MediaPatch, and turns the result of applying
 * such a patch into an HTTP status code and a JSON body. TryParse checks the type of each
 * recognized field in a fixed order and stops at the first bad one. It then requires at least one
 * field and forbids mixing a controller type with encoder fields. ToHttp picks one outcome by a
 * fixed precedence. Error responses carry error, reason and status, while success and
 * unpersisted-save responses carry durability, status and the source snapshot.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

using Camera.Common;

namespace Camera.UI.LocalControl
{
    /// <summary>HTTP-facing result for a media-profile patch.</summary>
    internal sealed class MediaPatchResult
    {
        /// <summary>
        /// Read only after the four flags above; only the three rejection values get their own
        /// statuses, and any other value falls through to the Error and SaveNotPersisted checks.
        /// </summary>
        public WriteOutcome Outcome;
        public bool NotFound;
        public bool BadRequest;
        public bool CameraRunning;
        public bool CorrelationLost;
        public bool SaveNotPersisted;
        public string Error;        // null on success
        public string Reason;
        public string Durability;
        public MediaSourceSnapshot Source;

        /// <summary>
        /// The first matching case returns, so precedence decides conflicts: with both NotFound and
        /// CameraRunning set, the result is 404. The status out value is also written into the
        /// body.
        /// </summary>
        public string ToHttp(out int status)
        {
            if (NotFound) { status = 404; return Err("media profile not found", "unknown_profile", 404); }
            if (BadRequest) { status = 400; return Err(Error ?? "bad request", Reason ?? "bad_request", 400); }
            if (CameraRunning) { status = 409; return Err("camera_running", "stopped_running_session", 409); }
            if (CorrelationLost) { status = 409; return Err("uncorrelated_live_session", "live_correlation_unproven", 409); }
            switch (Outcome)
            {
                case WriteOutcome.RejectedManaged:
                    status = 403; return Err("MANAGED_DENIED", "managed_runtime_denied", 403);
                case WriteOutcome.RejectedReadOnlyAlias:
                    status = 409; return Err("READ_ONLY_ALIAS", "read_only_alias", 409);
                case WriteOutcome.RejectedMediaReadOnly:
                    // Shares the READ_ONLY_ALIAS error text with the alias case and differs only
                    // by reason.
                    status = 409; return Err("READ_ONLY_ALIAS", "camera_not_writable", 409);
            }
            // Any Error not already handled becomes 409, with Reason or "rejected" as the reason.
            if (Error != null) { status = 409; return Err(Error, Reason ?? "rejected", 409); }
            // Still returns the source body rather than an error body, but with 409 and a reason
            // key.
            if (SaveNotPersisted) { status = 409; return WriteSource(Reason ?? "SAVE_NOT_PERSISTED", 409); }
            status = 200; return WriteSource(null, 200);
        }

        /// <summary>
        /// The reason key is written only when non-null, so a 200 body has just durability, status
        /// and source. A missing Source is written as JSON null.
        /// </summary>
        private string WriteSource(string reason, int status)
        {
            StringBuilder sb = new StringBuilder(384);
            sb.Append('{');
            if (reason != null) { JsonUtil.Str(sb, "reason", reason); sb.Append(','); }
            JsonUtil.Str(sb, "durability", Durability);
            sb.Append(',');
            JsonUtil.Num(sb, "status", status);
            sb.Append(',');
            sb.Append("\"source\":"); if (Source != null) Source.Write(sb); else sb.Append("null");
            sb.Append('}');
            return sb.ToString();
        }

        private static string Err(string msg, string reason, int status)
        {
            StringBuilder sb = new StringBuilder(128);
            sb.Append('{');
            JsonUtil.Str(sb, "error", msg);
            sb.Append(','); JsonUtil.Str(sb, "reason", reason);
            sb.Append(','); JsonUtil.Num(sb, "status", status);
            sb.Append('}');
            return sb.ToString();
        }
    }

    /// <summary>
    /// Parser for a media-profile patch body: a JSON object with at least one recognized field.
    /// A controller type cannot be combined with encoder fields.
    /// </summary>
    internal static class MediaPatchParser
    {
        public static bool TryParse(string body, out MediaPatch patch, out string error)
        {
            patch = new MediaPatch();
            error = null;
            if (string.IsNullOrWhiteSpace(body)) { error = "empty body"; return false; }
            Dictionary<string, object> fields;
            // The as cast yields null for valid JSON that isn't an object, such as "[1]" or "5",
            // and the check below catches that. A syntax error reports the exception message
            // instead.
            try { fields = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>; }
            catch (Exception ex) { error = "body parse error: " + ex.Message; return false; }
            if (fields == null) { error = "body must be a JSON object"; return false; }

            object value;
            if (fields.TryGetValue("profileToken", out value))
            {
                string token = value as string;
                // A present but null or non-string token also fails here, because the as cast
                // gives null.
                if (string.IsNullOrWhiteSpace(token)) { error = "profileToken must be a non-empty string"; return false; }
                patch.HasProfileToken = true;
                patch.ProfileToken = token;
            }
            if (fields.TryGetValue("enabled", out value))
            {
                // Only JSON true or false passes; the string "true" is rejected.
                if (!(value is bool)) { error = "enabled must be boolean"; return false; }
                patch.HasEnabled = true; patch.Enabled = (bool)value;
            }
            if (fields.TryGetValue("approved", out value))
            {
                if (!(value is bool)) { error = "approved must be boolean"; return false; }
                patch.HasApproved = true; patch.Approved = (bool)value;
            }
            if (fields.TryGetValue("controllerType", out value))
            {
                string controller = value as string;
                if (string.IsNullOrWhiteSpace(controller)) { error = "controllerType must be a non-empty string"; return false; }
                patch.HasControllerType = true;
                patch.ControllerType = controller;
            }
            object f;
            if (fields.TryGetValue("fps", out f))
            {
                int fpsV;
                if (!TryInt(f, out fpsV)) { error = "fps must be an integer"; return false; }
                patch.HasFps = true; patch.Fps = fpsV;
            }
            object bVal;
            if (fields.TryGetValue("bitrate", out bVal))
            {
                int br;
                if (!TryInt(bVal, out br)) { error = "bitrate must be an integer"; return false; }
                patch.HasBitrate = true; patch.Bitrate = br;
            }
            object res;
            if (fields.TryGetValue("resolution", out res))
            {
                Dictionary<string, object> r = res as Dictionary<string, object>;
                if (r == null) { error = "resolution must be an object"; return false; }
                object pw, ph;
                int w, h;
                // A resolution object needs both keys, and width is checked first. For example,
                // {"height":480} fails on width.
                if (!r.TryGetValue("width", out pw)) { error = "resolution width is required"; return false; }
                if (!TryInt(pw, out w)) { error = "width must be an integer"; return false; }
                if (!r.TryGetValue("height", out ph)) { error = "resolution height is required"; return false; }
                if (!TryInt(ph, out h)) { error = "height must be an integer"; return false; }
                patch.HasResolution = true; patch.Width = w; patch.Height = h;
            }
            // Unknown keys are ignored, so {"foo":1} parses but fails here.
            if (!patch.HasAnyField) { error = "no recognized field"; return false; }
            // Runs only after every field has passed its type check, so a malformed field is
            // reported ahead of this conflict.
            if (patch.HasControllerType && patch.HasEncoderFields)
            { error = "controllerType cannot be combined with encoder fields"; return false; }
            return true;
        }

        private static bool TryInt(object value, out int n)
        {
            n = 0;
            // Booleans and strings are excluded so that true or "30" are not converted by
            // Convert.ToInt32.
            if (value == null || value is bool || value is string) return false;
            // Values outside the int range throw OverflowException, which is caught and turned
            // into false.
            try { n = Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture); return true; }
            catch { return false; }
        }
    }
}
