/*
 * Streams watched image sources from a mirrored copy of the image rather than the source file
 * itself. On the first StartStreaming or GetTestPipeline call it lazily creates a
 * StableImageFileMirror from the source URL's local path into a GUID-named file under an
 * "image-mirror" folder. GetImageOverridePath then hands that copy's StablePath to the base
 * capture builder. Creation is double-checked under a lock against a volatile field. Dispose
 * clears that field and sets a flag under the same lock, so no mirror is built afterwards. If
 * creation is skipped or fails, nothing is cached and the next call tries again.
 */
using System;
using System.ComponentModel;
using System.IO;
using Camera.Common;
using log4net;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.External
{
    /// <summary>
    /// External-source pipeline controller for image sources whose
    /// image-change watching is enabled. Builds a <see cref="StableImageFileMirror"/>
    /// the first time the pipeline starts (or its test pipeline is built) and
    /// hands its <c>StablePath</c> to the capture-pipeline builder.
    /// </summary>
    [LicenseProvider(typeof(AppLicenseProvider))]
    internal sealed class ExternalImageWatchController : ExternalController
    {
        private static readonly TimeSpan FirstCopyTimeout = StableImageFileMirror.DefaultFirstCopyTimeout;

        /// <summary>
        /// Volatile so the unlocked check in EnsureImageMirror sees a mirror published by another
        /// thread. controllerDisposed is only touched inside mirrorInitLock.
        /// </summary>
        private volatile StableImageFileMirror imageMirror;
        private bool controllerDisposed;
        private readonly object mirrorInitLock = new object();

        public ExternalImageWatchController(string cameraName,
            Common.IStreamingConfiguration streamingConfiguration,
            IRtspInformationProvider rtspInformationProvider,
            ICameraLaunchingSettings cameraLaunchingSettings)
            : base(cameraName, streamingConfiguration, rtspInformationProvider, cameraLaunchingSettings)
        {
        }

        protected override MediaProfileRuntimeInfo StartStreaming(
            IMediaProfile profile, string streamName, IRtspInformationProvider rtspInformationProvider)
        {
            // Has to run before the base call, because building the capture pipeline reads
            // GetImageOverridePath.
            EnsureImageMirror();
            return base.StartStreaming(profile, streamName, rtspInformationProvider);
        }

        public override string GetTestPipeline()
        {
            // Make sure the mirror exists before GetCapturePipeline reads
            // GetImageOverridePath().
            EnsureImageMirror();
            return base.GetTestPipeline();
        }

        protected override string GetImageOverridePath()
        {
            // Null until a mirror exists, in which case the base image capture keeps the camera's
            // configured URL.
            return imageMirror?.StablePath;
        }

        private void EnsureImageMirror()
        {
            if (imageMirror != null)
            {
                return;
            }

            lock (mirrorInitLock)
            {
                // Checked under the lock so a call racing Dispose cannot create a mirror after
                // Dispose has taken and cleared the field.
                if (controllerDisposed)
                {
                    return;
                }

                if (imageMirror != null)
                {
                    return;
                }

                Common.ImageVideoSource imageSource = StreamingConfiguration.MediaSource.VideoSource as Common.ImageVideoSource;

                // Non-image sources, or image sources without WatchImageChange, get no mirror and
                // stream from their URL.
                if (imageSource == null || !imageSource.WatchImageChange)
                {
                    return;
                }

                string localPath = imageSource.Url;
                Uri uri;

                // The URL must parse as an absolute URI; its LocalPath turns a file URI into the
                // filesystem path the mirror copies from.
                if (string.IsNullOrWhiteSpace(localPath)
                    || !Uri.TryCreate(localPath, UriKind.Absolute, out uri)
                    || string.IsNullOrWhiteSpace(uri.LocalPath))
                {
                    return;
                }

                localPath = uri.LocalPath;

                string imageFormat = imageSource?.ImageFormat;

                // A missing format defaults to "jpg", which serves both as the mirror's format and
                // as the copy's file extension.
                if (string.IsNullOrWhiteSpace(imageFormat))
                {
                    imageFormat = "jpg";
                }

                StableImageFileMirror mirror = null;

                try
                {
                    string folder = "image-mirror".GetFullPath();
                    Directory.CreateDirectory(folder);

                    // A fresh GUID name per mirror keeps controllers that share the folder from
                    // writing the same copy.
                    string stablePath = Path.Combine(folder, $"{Guid.NewGuid()}.{imageFormat}");

                    mirror = new StableImageFileMirror(localPath, stablePath, imageFormat, Log);

                    // The mirror is kept even when the first copy times out, so the pipeline still
                    // points at the stable path and picks the image up once it is copied.
                    if (mirror.WaitForFirstCopy(FirstCopyTimeout))
                    {
                        Log.Info("Image watch mode: streaming from stable mirror " + stablePath + " (camera source: " + localPath + ")");
                    }
                    else
                    {
                        Log.Warn(string.Format(
                            "Image watch mode: source file did not appear within {0}s — streaming may stall until the file shows up at {1}.",
                            FirstCopyTimeout.TotalSeconds, localPath));
                    }

                    // The field is set only after the wait, so the fast path never sees a mirror
                    // that is still being set up.
                    imageMirror = mirror;
                }
                catch (Exception ex)
                {
                    Log.Warn("Image watch mode: failed to start stable mirror; falling back to the camera's source path.", ex);
                    // A half-built mirror is disposed and the field stays null, so the capture
                    // pipeline uses the source path and a later call retries.
                    if (mirror != null)
                    {
                        try { mirror.Dispose(); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// The base class is disposed first. The mirror is then detached under the lock and
        /// disposed outside it, and any failure is logged rather than thrown.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                StableImageFileMirror mirrorToDispose;

                lock (mirrorInitLock)
                {
                    controllerDisposed = true;
                    mirrorToDispose = imageMirror;
                    imageMirror = null;
                }

                if (mirrorToDispose != null)
                {
                    try
                    {
                        mirrorToDispose.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("ExternalImageWatchController: dispose", ex);
                    }
                }
            }
        }
    }
}
