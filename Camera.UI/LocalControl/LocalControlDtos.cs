/*
 * Carries camera state out to a local control interface: two snapshot classes hold values captured
 * once, and three response classes with public fields turn themselves into JSON text by hand. Each
 * ToJson opens a StringBuilder, writes one name/value pair per field through JsonUtil, adds commas
 * between pairs and closes the object. StatusResponse passes its builder to
 * CameraEndpointDto.Write so that each endpoint object is written inline. Key names and their
 * order in the output come only from the order of these calls.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Camera.Common;

namespace Camera.UI.LocalControl
{
    /// <summary>
    /// Immutable snapshot for HTTP status.
    /// </summary>
    internal sealed class CameraStatusSnapshot
    {
        /// <summary>
        /// All values are set only here and the properties have no setters, so a snapshot cannot
        /// change after it is built.
        /// </summary>
        public CameraStatusSnapshot(bool isLaunched, bool isSuspended, bool isRdpReloadActive, string mode, long configVersion)
        {
            IsLaunched = isLaunched;
            IsSuspended = isSuspended;
            IsRdpReloadActive = isRdpReloadActive;
            Mode = mode;
            ConfigVersion = configVersion;
        }

        public bool IsLaunched { get; }
        public bool IsSuspended { get; }
        public bool IsRdpReloadActive { get; }
        public string Mode { get; }
        public long ConfigVersion { get; }
    }

    /// <summary>
    /// Immutable snapshot for RTSP forwarding info.
    /// </summary>
    internal sealed class CameraPullInfoSnapshot
    {
        public CameraPullInfoSnapshot(bool isLaunched, int rtspPort, string streamName, string rtspUser, string rtspPass, EncodingType encoding)
        {
            IsLaunched = isLaunched;
            RtspPort = rtspPort;
            StreamName = streamName;
            RtspUser = rtspUser;
            RtspPass = rtspPass;
            Encoding = encoding;
        }

        public bool IsLaunched { get; }
        public int RtspPort { get; }
        public string StreamName { get; }
        public string RtspUser { get; }
        public string RtspPass { get; }
        public EncodingType Encoding { get; }
    }

    /// <summary>
    /// Callers fill the public fields before calling ToJson, and any string field left null is
    /// written as JSON null.
    /// </summary>
    internal sealed class StatusResponse
    {
        public bool IsLaunched;
        public bool Suspended;
        public bool RdpReloadActive;
        public string Mode;
        public string LastOperationError;
        public string LastAttemptId;
        public long StartedUtc;
        public long ConfigVersion;
        public List<CameraEndpointDto> Endpoints;

        public string ToJson()
        {
            StringBuilder sb = new StringBuilder(256);
            sb.Append('{');
            // JsonUtil writes only the pair itself, so each separating comma is appended here, and
            // the last pair gets none.
            JsonUtil.Bool(sb, "isLaunched", IsLaunched); sb.Append(',');
            JsonUtil.Bool(sb, "suspended", Suspended); sb.Append(',');
            JsonUtil.Bool(sb, "rdpReloadActive", RdpReloadActive); sb.Append(',');
            JsonUtil.Str(sb, "mode", Mode); sb.Append(',');
            JsonUtil.Str(sb, "lastOperationError", LastOperationError); sb.Append(',');
            JsonUtil.Str(sb, "lastAttemptId", LastAttemptId); sb.Append(',');
            JsonUtil.Num(sb, "startedUtc", StartedUtc); sb.Append(',');
            JsonUtil.Num(sb, "configVersion", ConfigVersion); sb.Append(',');
            // Endpoints is the last key, so the comma that precedes it comes from the line above
            // and nothing follows the closing bracket except the brace.
            sb.Append("\"endpoints\":[");
            // A null list still produces an empty array, "endpoints":[], never null.
            if (Endpoints != null)
            {
                for (int i = 0; i < Endpoints.Count; i++)
                {
                    Endpoints[i].Write(sb);
                    // Commas go only between items: with three endpoints, a comma follows index 0
                    // and index 1 but not index 2.
                    if (i < Endpoints.Count - 1) sb.Append(',');
                }
            }
            sb.Append("]}");
            return sb.ToString();
        }
    }

    internal sealed class CameraEndpointDto
    {
        public string Host;
        public int OnvifPort;
        public int RtspPort;
        public string RtspPath;
        public string Label;

        /// <summary>
        /// Appends to the caller's builder with no leading or trailing comma; the caller places the
        /// separators.
        /// </summary>
        public void Write(StringBuilder sb)
        {
            sb.Append('{');
            JsonUtil.Str(sb, "host", Host); sb.Append(',');
            JsonUtil.Num(sb, "onvifPort", OnvifPort); sb.Append(',');
            JsonUtil.Num(sb, "rtspPort", RtspPort); sb.Append(',');
            JsonUtil.Str(sb, "rtspPath", RtspPath); sb.Append(',');
            JsonUtil.Str(sb, "label", Label);
            sb.Append('}');
        }
    }

    internal sealed class PullInfoResponse
    {
        public string RtspUrl;
        public bool IsLaunched;
        public string RtspUser;
        public string RtspPass;
        /// <summary>
        /// Previewable is a string field, so it comes out quoted or as null, never as a JSON
        /// boolean.
        /// </summary>
        public string Previewable;

        public string ToJson()
        {
            StringBuilder sb = new StringBuilder(192);
            sb.Append('{');
            JsonUtil.Str(sb, "rtspUrl", RtspUrl); sb.Append(',');
            JsonUtil.Bool(sb, "isLaunched", IsLaunched); sb.Append(',');
            JsonUtil.Str(sb, "rtspUser", RtspUser); sb.Append(',');
            JsonUtil.Str(sb, "rtspPass", RtspPass); sb.Append(',');
            JsonUtil.Str(sb, "previewable", Previewable); sb.Append('}');
            return sb.ToString();
        }
    }

    internal sealed class AckResponse
    {
        public bool Accepted;
        public string AttemptId;
        public string Message;
        public int RetryAfterSeconds;

        public string ToJson()
        {
            StringBuilder sb = new StringBuilder(96);
            sb.Append('{');
            JsonUtil.Bool(sb, "accepted", Accepted); sb.Append(',');
            JsonUtil.Str(sb, "attemptId", AttemptId); sb.Append(',');
            JsonUtil.Str(sb, "message", Message);
            sb.Append('}');
            return sb.ToString();
        }
    }

    internal static class JsonUtil
    {
        /// <summary>
        /// The name is appended without escaping, so callers must pass keys that are already valid
        /// inside a JSON string; only the value is escaped.
        /// </summary>
        public static void Str(StringBuilder sb, string name, string value)
        {
            sb.Append('"').Append(name).Append("\":");
            if (value == null)
            {
                sb.Append("null");
                return;
            }
            sb.Append('"');
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // A quote and a backslash get a backslash in front, and the five control
                // characters with short JSON escapes use them.
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        public static void Bool(StringBuilder sb, string name, bool value)
        {
            // Written as a bare true or false literal, without quotes.
            sb.Append('"').Append(name).Append("\":").Append(value ? "true" : "false");
        }

        public static void Num(StringBuilder sb, string name, long value)
        {
            // The invariant culture keeps the number free of culture-specific formatting, so it is
            // always plain digits with an optional leading minus sign.
            sb.Append('"').Append(name).Append("\":").Append(value.ToString(CultureInfo.InvariantCulture));
        }
    }
}
