/*
 * Holds the checked inputs for applying a migration: the running camera mode, the snapshot,
 * per-user media sources and marker paths, a media sources provider, a write lock timeout, an
 * attempt count and a flag to apply regardless of the marker. The constructor checks each argument
 * in turn and throws on the first bad one. As a result, no instance can have an undefined mode,
 * blank paths, a null provider, or a timeout or attempt count below one. All properties have
 * private setters and are set only in the constructor, so they cannot change after construction.
 */
using System;
using System.Security.Cryptography;
using Camera.Common;
using Microsoft.Win32;
using log4net;
using Camera.GstLiveStreamerAndEncoder;

namespace Camera.UI
{
    internal sealed class ApplyContext
    {
        public ApplyContext(
            CameraInstanceMode currentMode,
            string snapshotPath,
            string perUserMediaSourcesPath,
            string markerPath,
            IInternalMediaSourcesProvider provider,
            int writeLockTimeoutMs = 2000,
            int maxAttempts = 1,
            bool forceApplyIgnoringMarker = false)
        {
            // A value outside the enum is rejected because the migration depends on which mode is running.
            if (Enum.IsDefined(typeof(CameraInstanceMode), currentMode)) CurrentMode = currentMode;
            else throw new ArgumentException("Current mode must be known to apply a migration.", nameof(currentMode));
            
            // Null, empty and whitespace-only strings such as " " are all rejected. The same rule
            // applies to the two paths that follow.
            if (string.IsNullOrWhiteSpace(snapshotPath)) throw new ArgumentException("Snapshot path must be provided.", nameof(snapshotPath));
            else SnapshotPath = snapshotPath;
            
            if (string.IsNullOrWhiteSpace(perUserMediaSourcesPath)) throw new ArgumentException("Per-user media sources path must be provided.", nameof(perUserMediaSourcesPath));
            else PerUserMediaSourcesPath = perUserMediaSourcesPath;
            
            if (string.IsNullOrWhiteSpace(markerPath)) throw new ArgumentException("Marker path must be provided.", nameof(markerPath));
            else MarkerPath = markerPath;
            
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            else Provider = provider;
            
            // Zero fails as well as negative values, so the timeout must be at least 1 ms. The
            // default is 2000 ms.
            if (writeLockTimeoutMs <= 0) throw new ArgumentOutOfRangeException(nameof(writeLockTimeoutMs));
            else WriteLockTimeoutMs = writeLockTimeoutMs;
            
            // The default of 1 allows a single try. Zero is rejected, so at least one attempt
            // always remains.
            if (maxAttempts <= 0) throw new ArgumentOutOfRangeException(nameof(maxAttempts));
            else MaxAttempts = maxAttempts;

            // This flag needs no check and is false unless the caller sets it.
            ForceApplyIgnoringMarker = forceApplyIgnoringMarker;
        }

        public CameraInstanceMode CurrentMode { get; private set; }
        public string SnapshotPath { get; private set; }
        public string PerUserMediaSourcesPath { get; private set; }
        public string MarkerPath { get; private set; }
        public IInternalMediaSourcesProvider Provider { get; private set; }
        public int WriteLockTimeoutMs { get; private set; }
        public int MaxAttempts { get; private set; }
        public bool ForceApplyIgnoringMarker { get; private set; }
    }
}
