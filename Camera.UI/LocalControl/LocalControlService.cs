using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Camera.UI.ViewModel;

namespace Camera.UI.LocalControl
{
    /// <summary>
    /// ILocalControlService implementation. Delegates all state changes to CameraLauncherViewModel.
    /// </summary>
    internal sealed class LocalControlService : ILocalControlService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int SessionTransitionRetrySeconds = 5;

        private readonly CameraLauncherViewModel launcher;
        /// <summary>
        /// Shared by PatchMediaSource and Run; only one of those operations holds it at a time,
        /// taken and released with Interlocked.
        /// </summary>
        private int inFlight; // 0 free, 1 busy
        /// <summary>
        /// Volatile because the background operation writes these while status requests read them
        /// on other threads.
        /// </summary>
        private volatile string lastOperationError;
        private volatile string lastAttemptId;

        public LocalControlService(CameraLauncherViewModel launcher)
        {
            this.launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        }

        public StatusResponse GetStatus()
        {
            var snapshot = launcher.GetStatusSnapshot();
            return new StatusResponse
            {
                IsLaunched = snapshot.IsLaunched,
                Suspended = snapshot.IsSuspended,
                RdpReloadActive = snapshot.IsRdpReloadActive,
                Mode = snapshot.Mode,
                LastOperationError = lastOperationError,
                LastAttemptId = lastAttemptId,
                StartedUtc = InstanceRecord.StartedUtcMs,
                ConfigVersion = snapshot.ConfigVersion,
                Endpoints = launcher.GetCameraEndpoints()
            };
        }

        public PullInfoResponse GetPullInfo(string profileToken)
        {
            var info = launcher.GetPreviewPullInfo(profileToken);
            string url = null;
            // A URL is built only when streaming is launched, the encoding is previewable, a port
            // is bound and a stream name exists; otherwise RtspUrl stays null.
            if (info.IsLaunched && PreviewPolicy.IsPreviewable(info.Encoding) && info.RtspPort > 0
                && !string.IsNullOrEmpty(info.StreamName))
            {
                // No URL without a bound video stream; a plain stream name gets its leading slash.
                var path = info.StreamName.StartsWith("/") ? info.StreamName : "/" + info.StreamName;
                // Always the loopback host, so the URL is usable only from the same machine.
                url = "rtsp://" + PreviewPolicy.LoopbackHost + ":" + info.RtspPort + path;
            }

            return new PullInfoResponse
            {
                IsLaunched = info.IsLaunched,
                RtspUrl = url,
                RtspUser = info.RtspUser,
                RtspPass = info.RtspPass,
                Previewable = PreviewPolicy.PreviewableFor(info.Encoding)
            };
        }

        /// <summary>
        /// GET /api/media-sources via the launcher's media-source snapshot.
        /// </summary>
        public MediaSourcesSnapshot GetMediaSources() => launcher.GetMediaSources();

        /// <summary>
        /// PATCH /api/media-sources/{id}: parse the body — unparseable bodies return a bad-request
        /// result WITHOUT serializing on the one-op gate — then delegate to the launcher.
        /// Returns a busy result when another op already runs.
        /// </summary>
        public MediaPatchResult PatchMediaSource(string id, string body)
        {
            MediaPatch patch;
            string parseError;
            // Parsing happens before the gate so a bad body never occupies the slot or blocks
            // other operations.
            if (!MediaPatchParser.TryParse(body, out patch, out parseError))
            {
                return new MediaPatchResult { BadRequest = true, Error = parseError, Reason = "invalid-media-patch" };
            }

            // Fails fast instead of waiting; the caller gets a busy result and must retry.
            if (Interlocked.CompareExchange(ref inFlight, 1, 0) != 0)
            {
                return new MediaPatchResult
                {
                    Error = "Another operation is already in progress. Retry the request.",
                    Reason = "one-op-busy",
                    Durability = "business-ok-window-unchanged"
                };
            }
            try
            {
                return launcher.ApplyMediaPatch(id, patch);
            }
            finally
            {
                // Released in finally so an exception from the launcher cannot leave the gate
                // held.
                Interlocked.Exchange(ref inFlight, 0);
            }
        }

        /// <summary>
        /// GET /api/onvif-users via the launcher's onvif-user snapshot.
        /// </summary>
        public OnvifUsersSnapshot GetOnvifUsers() => launcher.GetOnvifUsers();

        /// <summary>
        /// PUT /api/onvif-users: parse the desired-user document — unparseable bodies return a
        /// bad-request result — then delegate to the launcher.
        /// </summary>
        public OnvifUsersPutResult PutOnvifUsers(string body)
        {
            OnvifUsersInput input;
            string parseError;
            if (!OnvifUsersParser.TryParse(body, out input, out parseError))
            {
                return new OnvifUsersPutResult { BadRequest = true, Error = parseError, Reason = "invalid-onvif-users" };
            }

            // This path does not take the one-op gate, so it can run alongside a start, stop or
            // patch.
            return launcher.ApplyOnvifUsers(input);
        }

        public AckResponse Start()
        {
            return Run("start", () => launcher.Launch(false, null, suppressBrowser: true));
        }

        public AckResponse Stop()
        {
            return Run("stop", () => launcher.Stop());
        }

        public AckResponse Restart()
        {
            return Run("restart", () =>
            {
                // Stop runs before Launch inside a single gated body, so no other operation can
                // slip in between them.
                launcher.Stop();
                launcher.Launch(false, null, suppressBrowser: true);
            });
        }

        // One-op gate + ack, then run the op on a thread-pool thread and record its outcome for
        // /api/status lastOperationError/lastAttemptId.
        private AckResponse Run(string op, Action body)
        {
            // Suspension and RDP reload are checked before the gate so a blocked request never
            // holds the slot.
            var snapshot = launcher.GetStatusSnapshot();
            if (snapshot.IsSuspended)
            {
                return new AckResponse
                {
                    Accepted = false,
                    AttemptId = null,
                    RetryAfterSeconds = SessionTransitionRetrySeconds,
                    Message = "Launch/Stop is blocked until in-place RDP reload completes."
                };
            }
            if (snapshot.IsRdpReloadActive)
            {
                return new AckResponse
                {
                    Accepted = false,
                    AttemptId = null,
                    RetryAfterSeconds = SessionTransitionRetrySeconds,
                    Message = "RDP session transition in progress. Retry after the session is ready."
                };
            }
            // Busy replies carry no RetryAfterSeconds, unlike the session-transition replies
            // above.
            if (Interlocked.CompareExchange(ref inFlight, 1, 0) != 0)
            {
                return new AckResponse
                {
                    Accepted = false,
                    AttemptId = null,
                    Message = "Another operation is already in progress. Retry the request."
                };
            }

            var attemptId = Guid.NewGuid().ToString("n");
            // The request returns at once with the attempt id; the outcome shows up later through
            // GetStatus.
            Task.Run(() =>
            {
                try
                {
                    body();
                    // A success clears any error left by an earlier attempt.
                    lastOperationError = null;
                }
                catch (Exception ex)
                {
                    lastOperationError = ex.GetType().Name + ": " + ex.Message;
                    Log.Error("localControl " + op + " failed (attempt " + attemptId + ")", ex);
                }
                finally
                {
                    // Set in finally and before releasing the gate, so once the gate is free the
                    // status already names this attempt.
                    lastAttemptId = attemptId;
                    Interlocked.Exchange(ref inFlight, 0);
                }
            });

            return new AckResponse { Accepted = true, AttemptId = attemptId, Message = "accepted" };
        }
    }
}
