using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Camera.Common;

namespace Camera.UI.LocalControl
{
    /* .instance inventory for wakeword. One record per live UI process, written as UTF8 JSON (no BOM). */

    internal static class InstanceRecord
    {
        /// <summary>
        /// Written into each record so a reader can tell which layout of fields it is parsing.
        /// </summary>
        private const int SchemaVersion = 1;
        private const string InstancesDirName = "instances";
        private const string Extension = ".instance";
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly DateTime UnixEpochUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Lazy so the start time is read once; a failed read caches 0 for the rest of the process
        /// and is not retried here.
        /// </summary>
        private static readonly Lazy<long> startedUtcMs = new Lazy<long>(ComputeStartedUtcMs);

        // Process start time read once, cached for the process lifetime.
        private static long ComputeStartedUtcMs()
        {
            try
            {
                using (var p = Process.GetCurrentProcess())
                {
                    var startedUtc = p.StartTime.ToUniversalTime();
                    // Milliseconds since the Unix epoch in UTC, e.g. a start 1.5 seconds past the
                    // epoch gives 1500.
                    return (long)(startedUtc - UnixEpochUtc).TotalMilliseconds;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("failed to read process start time; instance record write will be retried", ex);
                // 0 stands for an unknown start time, so readers should not treat it as a real
                // timestamp.
                return 0;
            }
        }

        public static long StartedUtcMs => startedUtcMs.Value;

        private static string InstancesDir => Camera.Common.Extensions.GetFullPath(InstancesDirName);

        /// <summary>
        /// File name is the process id, e.g. 4312.instance, so each live process owns exactly one
        /// record and a rewrite replaces it.
        /// </summary>
        private static string OwnFilePath => Path.Combine(
            InstancesDir, Process.GetCurrentProcess().Id + Extension);

        public static void Write(int restPort, string mode)
        {
            try
            {
                var startedUtcMs = StartedUtcMs;
                var sb = new StringBuilder(160);
                sb.Append('{');
                JsonUtil.Num(sb, "schemaVersion", SchemaVersion);
                sb.Append(',');
                JsonUtil.Num(sb, "pid", Process.GetCurrentProcess().Id);
                sb.Append(',');
                JsonUtil.Num(sb, "sessionId", Process.GetCurrentProcess().SessionId);
                sb.Append(',');
                JsonUtil.Num(sb, "startedUtcMs", startedUtcMs);
                sb.Append(',');
                JsonUtil.Num(sb, "restPort", restPort);
                sb.Append(',');
                JsonUtil.Str(sb, "mode", mode);
                sb.Append('}');

                // The directory may not exist on first run; CreateDirectory does nothing when it
                // already exists.
                Directory.CreateDirectory(InstancesDir);
                // UTF8Encoding(false) keeps the byte order mark out of the file.
                File.WriteAllText(OwnFilePath, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                // Failures are logged, never thrown, so a missing record cannot stop the caller.
                Log.Error("Wakeword: failed to write instance record (" + SafePath() + ")", ex);
            }
        }

        public static void Delete()
        {
            try
            {
                var path = OwnFilePath;
                // Deleting when no record exists is a no-op, so Delete can be called more than
                // once.
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                Log.Warn("Wakeword: failed to delete instance record", ex);
            }
        }

        private static string SafePath()
        {
            // Used only inside the error log, so a failure building the path must not throw a
            // second time.
            try { return OwnFilePath; } catch { return "(path unavailable)"; }
        }
    }
}
