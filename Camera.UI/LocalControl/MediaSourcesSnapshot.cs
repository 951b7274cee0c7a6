/*
 * Builds a JSON view of the media sources and their profiles. MediaSnapshotBuilder turns each
 * IMediaSource into a MediaSourceSnapshot, reading profiles from the live configuration when
 * given, else the saved one, and BuildProfile fills each ProfileSnapshot with encoder values and
 * the matching capability ranges. MediaSourcesSnapshot wraps the list with instance-wide flags and
 * serializes it by passing one StringBuilder down through each Write method. Find looks up a
 * source by the same protocol identity that the JSON reports as videoSourceName.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Camera.Common;

namespace Camera.UI.LocalControl
{
    /// <summary>Whether a profile's encoding can be previewed.</summary>
    internal static class PreviewPolicy
    {
        /// <summary>
        /// These two strings are the only values BuildProfile writes into a profile's previewable
        /// field.
        /// </summary>
        public const string Hls = "hls";
        public const string None = "none";
        /// <summary>The host of the preview URLs: they are meant for this machine only.</summary>
        public const string LoopbackHost = "127.0.0.1";
        /// <summary>
        /// Only Jpeg and Mpeg4 map to Hls; every other encoding maps to None.
        /// </summary>
        public static bool IsPreviewable(EncodingType encoding) => encoding == EncodingType.Jpeg || encoding == EncodingType.Mpeg4;
        public static string PreviewableFor(EncodingType encoding) => IsPreviewable(encoding) ? Hls : None;
    }

    /// <summary>One entry of a profile's resolution list.</summary>
    internal sealed class ResolutionDto
    {
        public ResolutionDto(int width, int height, string name) { Width = width; Height = height; Name = name; }
        public int Width { get; }
        public int Height { get; }
        public string Name { get; }
    }

    /// <summary>
    /// Address details handed to BuildSource; a null connection yields a null host and zero ports
    /// in the snapshot.
    /// </summary>
    internal sealed class SourceConnection
    {
        public string Host;
        public int OnvifPort;
        public int RtspPort;
    }

    /// <summary>
    /// One media profile: identity and runtime state, the active encoder settings and the capability flags
    /// and ranges that bound them, plus the profile's resolution list.
    /// </summary>
    internal sealed class ProfileSnapshot
    {
        /// <summary>
        /// Starts empty, so a profile with no matching capability still serializes an empty
        /// resolutions array instead of null.
        /// </summary>
        public IList<ResolutionDto> Resolutions = new List<ResolutionDto>();
        public string Token;
        public string Name;
        public bool IsStarted;
        public string StreamName;
        /// <summary>"hls" or "none", see <see cref="PreviewPolicy"/>.</summary>
        public string Previewable;
        /// <summary>
        /// Gates both the encoder and capabilities objects in Write; when false, the encoder and
        /// capability fields below stay at their defaults and are not written.
        /// </summary>
        public bool HasEncoder;
        public string EncoderToken;
        public int Fps;
        public int Bitrate;
        public string Encoding;
        public int Width;
        public int Height;
        public bool CanChangeFps;
        public bool CanChangeBitrate;
        public bool CanChangeResolution;
        /// <summary>
        /// Remain zero when no capability matches the encoder's encoding.
        /// </summary>
        public int FpsMin, FpsMax;
        public int BitrateMin, BitrateMax;

        /// <summary>
        /// Appends one JSON object with no surrounding separator; the caller writes commas between
        /// elements. Every key/value pair is followed by a manual comma, so a new field needs its
        /// own separator.
        /// </summary>
        public void Write(StringBuilder sb)
        {
            sb.Append('{');
            JsonUtil.Str(sb, "token", Token); sb.Append(',');
            JsonUtil.Str(sb, "name", Name); sb.Append(','); JsonUtil.Bool(sb, "isStarted", IsStarted); sb.Append(',');
            JsonUtil.Str(sb, "streamName", StreamName); sb.Append(','); JsonUtil.Str(sb, "previewable", Previewable); sb.Append(',');
            sb.Append("\"encoder\":");
            // Without an encoder the key is written as "encoder":null rather than being omitted.
            if (HasEncoder)
            {
                sb.Append('{');
                JsonUtil.Str(sb, "encoderToken", EncoderToken); sb.Append(',');
                JsonUtil.Num(sb, "fps", Fps); sb.Append(','); JsonUtil.Num(sb, "bitrate", Bitrate); sb.Append(',');
                JsonUtil.Str(sb, "encoding", Encoding); sb.Append(','); JsonUtil.Num(sb, "width", Width); sb.Append(',');
                JsonUtil.Num(sb, "height", Height);
                sb.Append('}');
            }
            else sb.Append("null");
            sb.Append(',');
            sb.Append("\"capabilities\":");
            // With an encoder but no matching capability, this object still appears, with false
            // flags, zero ranges and an empty resolutions array.
            if (HasEncoder)
            {
                sb.Append('{');
                JsonUtil.Bool(sb, "canChangeFps", CanChangeFps); sb.Append(','); JsonUtil.Bool(sb, "canChangeBitrate", CanChangeBitrate); sb.Append(',');
                JsonUtil.Bool(sb, "canChangeResolution", CanChangeResolution); sb.Append(',');
                sb.Append("\"fpsRange\":{"); JsonUtil.Num(sb, "min", FpsMin); sb.Append(','); JsonUtil.Num(sb, "max", FpsMax); sb.Append("},");
                sb.Append("\"bitrateRange\":{"); JsonUtil.Num(sb, "min", BitrateMin); sb.Append(','); JsonUtil.Num(sb, "max", BitrateMax); sb.Append("},");
                sb.Append("\"resolutions\":[");
                for (int i = 0; i < Resolutions.Count; i++)
                {
                    // A comma goes before every element but the first, so the array never has a
                    // trailing comma.
                    if (i > 0) sb.Append(',');
                    var r = Resolutions[i];
                    sb.Append('{'); JsonUtil.Num(sb, "width", r.Width); sb.Append(','); JsonUtil.Num(sb, "height", r.Height); sb.Append(','); JsonUtil.Str(sb, "name", r.Name); sb.Append('}');
                }
                sb.Append(']');
                sb.Append('}');
            }
            else sb.Append("null");
            sb.Append('}');
        }
    }

    /// <summary>Per-source snapshot with its profiles nested inside.</summary>
    internal sealed class MediaSourceSnapshot
    {
        /// <summary>
        /// Copied from source.Name; the id used by Find is VideoSourceName, not this.
        /// </summary>
        public string Name;
        public string VideoSourceName;
        public bool Enabled;
        public bool Approved;
        public bool HasVideo;
        public bool HasAudio;
        public bool IsTransientRdpAlias;
        public bool Editable;
        public bool CanEditEncoder;
        public string ControllerType;
        public string Host;
        public int OnvifPort;
        public int RtspPort;
        public IList<ProfileSnapshot> Profiles = new List<ProfileSnapshot>();

        public void Write(StringBuilder sb)
        {
            sb.Append('{');
            JsonUtil.Str(sb, "videoSourceName", VideoSourceName); sb.Append(','); JsonUtil.Str(sb, "name", Name); sb.Append(',');
            JsonUtil.Bool(sb, "enabled", Enabled); sb.Append(','); JsonUtil.Bool(sb, "approved", Approved); sb.Append(',');
            JsonUtil.Bool(sb, "hasVideo", HasVideo); sb.Append(',');
            JsonUtil.Bool(sb, "hasAudio", HasAudio); sb.Append(',');
            JsonUtil.Bool(sb, "isTransientRdpAlias", IsTransientRdpAlias); sb.Append(',');
            JsonUtil.Bool(sb, "editable", Editable); sb.Append(','); JsonUtil.Bool(sb, "canEditEncoder", CanEditEncoder); sb.Append(',');
            JsonUtil.Str(sb, "controllerType", ControllerType); sb.Append(','); JsonUtil.Str(sb, "host", Host); sb.Append(',');
            JsonUtil.Num(sb, "onvifPort", OnvifPort); sb.Append(','); JsonUtil.Num(sb, "rtspPort", RtspPort);
            sb.Append(',');
            sb.Append("\"profiles\":[");
            // Each profile appends into the same builder, so the whole source is built without
            // intermediate strings.
            for (int i = 0; i < Profiles.Count; i++) { if (i > 0) sb.Append(','); Profiles[i].Write(sb); }
            sb.Append(']');
            sb.Append('}');
        }

        /// <summary>
        /// Serializes a single source on its own; the capacity of 768 is only an initial sizing
        /// hint.
        /// </summary>
        public string ToJson() { var sb = new StringBuilder(768); Write(sb); return sb.ToString(); }
    }

    internal sealed class MediaSourcesSnapshot
    {
        /// <summary>
        /// A null list is replaced with an empty one, so ToJson and Find need no null checks.
        /// </summary>
        public MediaSourcesSnapshot(string mode, bool anyTransientRdpAlias, bool requireApproval, IList<MediaSourceSnapshot> sources)
        {
            Mode = mode;
            AnyTransientRdpAlias = anyTransientRdpAlias;
            RequireApproval = requireApproval;
            Sources = sources ?? new List<MediaSourceSnapshot>();
        }

        public string Mode { get; }
        public bool AnyTransientRdpAlias { get; }
        public bool RequireApproval { get; }
        public IList<MediaSourceSnapshot> Sources { get; }

        /// <summary>
        /// Produces {"mode":...,"anyTransientRdpAlias":...,"requireApproval":...,"sources":[...]}
        /// with each source written by MediaSourceSnapshot.Write.
        /// </summary>
        public string ToJson()
        {
            var sb = new StringBuilder(2048);
            sb.Append('{');
            JsonUtil.Str(sb, "mode", Mode); sb.Append(',');
            JsonUtil.Bool(sb, "anyTransientRdpAlias", AnyTransientRdpAlias); sb.Append(',');
            JsonUtil.Bool(sb, "requireApproval", RequireApproval); sb.Append(',');
            sb.Append("\"sources\":[");
            for (int i = 0; i < Sources.Count; i++) { if (i > 0) sb.Append(','); Sources[i].Write(sb); }
            // Closes the sources array and the root object together.
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Compares against VideoSourceName with an ordinal, case-sensitive match and returns the
        /// first hit; a null id or no match returns null.
        /// </summary>
        public MediaSourceSnapshot Find(string id)
        {
            if (id == null) return null;
            foreach (var source in Sources)
                if (string.Equals(source.VideoSourceName, id, StringComparison.Ordinal)) return source;
            return null;
        }
    }

    internal static class MediaSnapshotBuilder
    {
        /// <summary>
        /// One row of GET /media-sources: the source is named by its protocol identity (the id
        /// PATCH /media-sources/{id} takes), its profiles are read from the live configuration
        /// when the camera serves it, else from the saved one. A suspended instance edits nothing;
        /// an editable remote row stays editable in a read-only list; while launched the encoder
        /// can only be edited through a live configuration.
        /// </summary>
        public static MediaSourceSnapshot BuildSource(IMediaSource source, bool shareMode, bool sourcesReadOnly, bool launched,
            bool suspended, SourceConnection connection, IStreamingConfiguration liveConfiguration, bool editableRemoteRow)
        {
            // A live configuration takes precedence; the saved configuration is used only when
            // none is passed.
            var configuration = liveConfiguration ?? source.StreamingConfiguration;
            // Suspension always wins; otherwise an editable remote row overrides a read-only list.
            // For example, suspended false, sourcesReadOnly true and editableRemoteRow true gives
            // true.
            var editable = !suspended && (editableRemoteRow || !sourcesReadOnly);
            // CanEditEncoder needs Editable, and while launched also a live configuration, and no
            // NVR change lock; a null configuration does not block it. For example, launched with
            // liveConfiguration null gives false even when Editable is true.
            var snapshot = new MediaSourceSnapshot
            {
                Name = source.Name,
                VideoSourceName = source.GetProtocolIdentityName(),
                Enabled = source.IsEnabled,
                Approved = source.IsApproved,
                HasVideo = source.HasVideo,
                HasAudio = source.HasAudio,
                IsTransientRdpAlias = source.IsTransientRdpAlias,
                Editable = editable,
                CanEditEncoder = editable && (!launched || liveConfiguration != null)
                                 && (configuration == null || !configuration.LockNvrChanges),
                ControllerType = configuration == null || configuration.ControllerType == null ? null : configuration.ControllerType.Name,
                Host = connection == null ? null : connection.Host,
                OnvifPort = connection == null ? 0 : connection.OnvifPort,
                RtspPort = connection == null ? 0 : connection.RtspPort
            };

            // A missing configuration or session configuration leaves profiles null, and the
            // source is returned with an empty profile list.
            var profiles = configuration == null || configuration.StreamingSessionConfiguration == null
                ? null
                : configuration.StreamingSessionConfiguration.Profiles;
            if (profiles == null)
                return snapshot;
            // Profiles keep the configuration's order; null entries are skipped rather than
            // written as null.
            foreach (var profile in profiles)
            {
                if (profile != null)
                    snapshot.Profiles.Add(BuildProfile(profile, configuration));
            }

            return snapshot;
        }

        /// <summary>
        /// Reads the profile's identity and runtime state, then, if there is an encoder, its
        /// current settings and the first capability whose encoding matches.
        /// </summary>
        private static ProfileSnapshot BuildProfile(IMediaProfile profile, IStreamingConfiguration configuration)
        {
            var encoder = profile.VideoEncoderConfiguration;
            var row = new ProfileSnapshot
            {
                Token = profile.Token,
                Name = profile.Name,
                IsStarted = profile.IsStarted,
                StreamName = profile.RuntimeInfo == null ? null : profile.RuntimeInfo.StreamName,
                Previewable = encoder == null ? PreviewPolicy.None : PreviewPolicy.PreviewableFor(encoder.Encoding),
                HasEncoder = encoder != null
            };
            // Previewable is already None here, and HasEncoder false makes Write emit null encoder
            // and capabilities.
            if (encoder == null)
                return row;

            row.EncoderToken = encoder.Token;
            row.Fps = encoder.Fps;
            row.Bitrate = encoder.Bitrate;
            // The encoding is reported as the enum member's name.
            row.Encoding = encoder.Encoding.ToString();
            // A missing resolution is reported as 0 by 0.
            row.Width = encoder.Resolution == null ? 0 : encoder.Resolution.Width;
            row.Height = encoder.Resolution == null ? 0 : encoder.Resolution.Height;

            VideoEncoderCapability[] capabilities = null;
            // Any exception from the capability lookup is caught here, so BuildSource goes on with
            // the remaining profiles; the row keeps HasEncoder true with zero ranges and false
            // flags.
            try
            {
                capabilities = configuration.GetVideoEncoderCapabilities(encoder.Token);
            }
            catch (Exception)
            {
                // Without capabilities the row reports nothing as changeable.
            }

            // A null capability array leaves the row as it is after the encoder values.
            if (capabilities == null)
                return row;
            // Only the first non-null capability whose EncodingType equals the encoder's encoding
            // is used; the break stops at it, so later matches are ignored.
            foreach (var capability in capabilities)
            {
                if (capability == null || capability.EncodingType != encoder.Encoding)
                    continue;
                row.FpsMin = capability.FpsRange.Min;
                row.FpsMax = capability.FpsRange.Max;
                row.BitrateMin = capability.BitrateRange.Min;
                row.BitrateMax = capability.BitrateRange.Max;
                // A value counts as changeable only when its range spans more than one value: min
                // 1 and max 30 gives true, min 25 and max 25 gives false.
                row.CanChangeFps = row.FpsMax > row.FpsMin;
                row.CanChangeBitrate = row.BitrateMax > row.BitrateMin;
                if (capability.Resolutions != null)
                {
                    foreach (var resolution in capability.Resolutions)
                    {
                        if (resolution != null)
                            row.Resolutions.Add(new ResolutionDto(resolution.Width, resolution.Height, resolution.Name));
                    }
                }
                // Choosing a resolution needs at least two entries; null entries were skipped, so
                // one real entry plus a null gives a count of 1 and false.
                row.CanChangeResolution = row.Resolutions.Count > 1;
                break;
            }

            return row;
        }
    }
}
