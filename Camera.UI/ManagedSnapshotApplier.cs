/*
 * Installs a snapshot file as the per-user media-sources file, then records the snapshot's SHA-256
 * hash in a marker file so later calls can skip it. Apply reads the snapshot, hashes it and,
 * unless forced, compares the hash with the marker. It validates the bytes by deserializing them
 * with the context's provider, then writes them to the per-user path and writes the marker last.
 * An exception from the per-user write is not caught here, so it reaches the caller and the marker
 * is left unchanged.
 */
namespace Camera.UI
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;
    using Camera.Common;
    using log4net;

    /// <summary>Applies a managed media-sources snapshot to the per-user media-sources file.</summary>
    internal sealed class ManagedSnapshotApplier
    {
        /// <summary>
        /// Size cap of 16 MiB (16 × 1024 × 1024), used for both the snapshot and the marker.
        /// </summary>
        private const int MaxSnapshotBytes = 16777216;

        private static readonly ILog Log =
            LogManager.GetLogger(typeof(ManagedSnapshotApplier));

        public ApplyOutcome Apply(ApplyContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            byte[] bytes;
            try
            {
                bytes = context.SnapshotPath.ReadAllBytesAllowingReplace(MaxSnapshotBytes);
            }
            catch (FileNotFoundException)
            {
                // A missing snapshot file or directory means there is nothing to apply, so this
                // returns without logging.
                return ApplyOutcome.SkippedNoSnapshot;
            }
            catch (DirectoryNotFoundException)
            {
                return ApplyOutcome.SkippedNoSnapshot;
            }
            catch (IOException ioEx)
            {
                Log.Warn(@"Failed to read snapshot from disambiguated path", ioEx);
                // Any other read error leaves the per-user file untouched.
                return ApplyOutcome.FailedNoChange;
            }
            catch (UnauthorizedAccessException uaEx)
            {
                Log.Warn(@"Failed to read snapshot from disambiguated path", uaEx);
                return ApplyOutcome.FailedNoChange;
            }

            var snapshotHash = ManagedSnapshotMarker.ComputeSnapshotHashHex(bytes);
            // A forced apply skips the marker check and always rewrites both files when the
            // content is valid.
            if (!context.ForceApplyIgnoringMarker)
            {
                var existingHash = ReadMarkerHashOrEmpty(context.MarkerPath);
                // If the per-user file was deleted, the snapshot is applied again even when the
                // marker hash matches.
                var hadExistingMediaSources = File.Exists(context.PerUserMediaSourcesPath);
                // An unreadable or missing marker yields an empty string, which never equals a
                // 64-character hash, so the snapshot is applied.
                if ((existingHash.Equals(snapshotHash, StringComparison.Ordinal)) && hadExistingMediaSources)
                {
                    return ApplyOutcome.SkippedAlreadyApplied;
                }
            }

            List<IMediaSource> mediaSources;
            MediaSourcesDeserializeFailure payloadFailure;
            // Deserialization only validates the payload; mediaSources is not used afterward.
            if (!MediaSourcesSerialization.TryDeserialize(
                    bytes,
                    context.Provider,
                    out mediaSources,
                    out payloadFailure))
            {
                // A type-load failure returns FailedNoChange rather than InvalidBaseline, because
                // the content itself could not be judged.
                if (payloadFailure == MediaSourcesDeserializeFailure.TypeLoadFailed)
                {
                    Log.Warn("Media source providers unavailable for snapshot load; snapshot left unchanged; protocol compatibility cannot be validated");
                    return ApplyOutcome.FailedNoChange;
                }

                if (payloadFailure == MediaSourcesDeserializeFailure.InvalidContent)
                {
                    Log.Error("Snapshot content at '" + context.SnapshotPath + "' is invalid under media source providers; snapshot left unchanged");
                    return ApplyOutcome.InvalidBaseline;
                }

                Log.Error("Snapshot did not deserialize (" + payloadFailure.ToString() + "); snapshot left unchanged");
                return ApplyOutcome.InvalidBaseline;
            }

            // The original snapshot bytes are written unchanged, not a re-serialized copy of
            // mediaSources.
            context.PerUserMediaSourcesPath.WriteBytesAtomically(bytes, context.WriteLockTimeoutMs, context.MaxAttempts);

            try
            {
                var markerBytes = ManagedSnapshotMarker.ToBytes(snapshotHash);
                context.MarkerPath.WriteBytesAtomically(markerBytes, context.WriteLockTimeoutMs, context.MaxAttempts);
            }
            catch (Exception markerEx)
            {
                // A failed marker write still counts as Applied; the next non-forced call finds no
                // matching hash and writes the same bytes again.
                Log.Warn(@"Applied snapshot to per-user media-sources.xml but failed to write marker", markerEx);
            }

            return ApplyOutcome.Applied;
        }

        /// <summary>
        /// Returns an empty string for a missing, empty or unreadable marker, so any failure leads
        /// to applying the snapshot rather than skipping it.
        /// </summary>
        private static string ReadMarkerHashOrEmpty(string markerPath)
        {
            try
            {
                var bytes = markerPath.ReadAllBytesAllowingReplace(MaxSnapshotBytes);
                var serializer = new DataContractSerializer(typeof(ManagedSnapshotMarker));
                using (var memory = new MemoryStream(bytes))
                {
                    var marker = (ManagedSnapshotMarker)serializer.ReadObject(memory);
                    if (marker == null || string.IsNullOrEmpty(marker.LastAppliedSnapshotHash))
                    {
                        return string.Empty;
                    }

                    // Trimming and upper-casing let a marker edited by hand, with spaces or
                    // lowercase hex, still match under the ordinal comparison in Apply.
                    return marker.LastAppliedSnapshotHash.Trim().ToUpperInvariant();
                }
            }
            catch (FileNotFoundException)
            {
                return string.Empty;
            }
            catch (DirectoryNotFoundException)
            {
                return string.Empty;
            }
            catch (Exception markerReadEx)
            {
                Log.Warn(@"Marker file could not be read; proceeding with snapshot apply", markerReadEx);
                return string.Empty;
            }
        }
    }
}
