/*
 * Base class for streaming controllers that start and stop media profiles on an RTSP server and
 * track which clients are reading each profile. Start checks that the profile belongs to the
 * configuration and has a source with an encoder, normalizes the configuration, builds a mount
 * path with CreateStreamName and hands off to the abstract StartStreaming; Stop hands off to
 * StopStreaming. Client lists come from the RTSP information provider, either once at construction
 * or on every change event. Each client's RTP-Info string is parsed for request paths under a
 * profile's stream name, and the matches are stored per profile and merged by IP and port. Start,
 * Stop and Dispose serialize on LockObject, but connection updates do not take it.
 */
namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text;

    using Camera.Common;
    using Camera.Common.Annotations;
    using Camera.GstLiveStreamerAndEncoder.MediaConfiguration;

    using log4net;

    using Shared;

    [LicenseProvider(typeof(AppLicenseProvider))]
    internal abstract class GStreamingControllerBase : DisposableBase, INotifyPropertyChanged, IStreamingController
    {
        #region Fields

        /// <summary>
        /// Taken from the license once at construction and fixed for the instance's lifetime.
        /// </summary>
        protected readonly bool IsTrial;

        /// <summary>
        /// Guards Start, Stop and Dispose; Start calls Stop while holding it, which works because
        /// Monitor locks are reentrant.
        /// </summary>
        protected readonly object LockObject;

        protected readonly ILog Log;

        private readonly string cameraName;

        private readonly IRtspInformationProvider rtspInformationProvider;

        /// <summary>
        /// Keeps SubscribeToLiveConnectionsChanged from attaching the handler twice.
        /// </summary>
        private bool isSubscribedToLiveConnectionsChanged;

        /// <summary>
        /// One-shot flag, so the warning about an unusable stream name is logged at most once per
        /// instance.
        /// </summary>
        private bool unusableMountPathLogged;

        /// <summary>
        /// One-shot flag, so only the first matcher exception is logged per instance.
        /// </summary>
        private bool readerMatchFailureLogged;

        /// <summary>
        /// When null, the static IsReaderOfMount is used; any replacement gets the same arguments
        /// and the same exception guard.
        /// </summary>
        internal Func<string, string, bool> readerMatcher;

        /// <summary>
        /// RTP-Info entries are joined by a comma and a space, each entry looking like
        /// "url=...;seq=...".
        /// </summary>
        private const string RtpInfoEntrySeparator = ", ";

        private const string RtpInfoUrlPrefix = "url=";

        /// <summary>
        /// The URL is taken up to this marker, so an entry without ";seq=" yields no request path.
        /// </summary>
        private const string RtpInfoUrlTerminator = ";seq=";

        /// <summary>
        /// A per-track control suffix under a mount, such as "/cam/stream=0".
        /// </summary>
        private const string StreamControlPrefix = "stream=";

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// With monitorLiveConnections true, the controller follows every change in the client
        /// list; with false, it only reads the current list once.
        /// </summary>
        protected GStreamingControllerBase(
            string cameraName,
            IStreamingConfiguration streamingConfiguration,
            IRtspInformationProvider rtspInformationProvider,
            ICameraLaunchingSettings cameraLaunchingSettings,
            bool monitorLiveConnections = true)
        {
            this.cameraName = cameraName;
            this.rtspInformationProvider = rtspInformationProvider;
            this.Log = LogManager.GetLogger(this.GetType());
            this.LockObject = new object();

            this.StreamingConfiguration = streamingConfiguration;
            this.CameraLaunchingSettings = cameraLaunchingSettings;

            // LicenseManager.Validate throws when no valid license is granted, so construction
            // fails before any subscription is made.
            var licenseObject = (DeskCameraLicense)System.ComponentModel.LicenseManager.Validate(this.GetType(), this);
            this.IsTrial = licenseObject.LicenseInformation.IsTrial;

            if (monitorLiveConnections)
            {
                this.SubscribeToLiveConnectionsChanged();
            }
            else
            {
                // One-time snapshot: LiveConnections is filled but never updated afterwards.
                this.ConvertToProfileConnections(rtspInformationProvider.IncomingLiveConnections);
            }
        }

        private void SubscribeToLiveConnectionsChanged()
        {
            if (!this.isSubscribedToLiveConnectionsChanged)
            {
                // Converts the current list before subscribing, so LiveConnections is filled even
                // if no change event ever fires.
                this.ConvertToProfileConnections(this.rtspInformationProvider.IncomingLiveConnections);
                this.rtspInformationProvider.IncomingLiveConnectionsChanged += this.RtspInformationProviderIncomingLiveConnectionsChanged;

                this.isSubscribedToLiveConnectionsChanged = true;
            }
        }

        private void UnSubscribeToLiveConnectionsChanged()
        {
            this.rtspInformationProvider.IncomingLiveConnectionsChanged -= this.RtspInformationProviderIncomingLiveConnectionsChanged;
            this.isSubscribedToLiveConnectionsChanged = false;
        }

        private void RtspInformationProviderIncomingLiveConnectionsChanged(object sender, IncomingLiveConnectionsChangedEventArgs e)
        {
            this.ConvertToProfileConnections(e.ConnectedCients);
        }

        /// <summary>
        /// Recomputes every profile's connections from the full client list, then replaces
        /// LiveConnections with the merged result. Profiles whose runtime info is not a
        /// MediaProfileRuntimeInfo are skipped and add nothing.
        /// </summary>
        private void ConvertToProfileConnections(ConnectedCient[] connectedCients)
        {
            List<IProfileConnection> allConnections = new List<IProfileConnection>();
            foreach (IMediaProfile profile in this.StreamingConfiguration.StreamingSessionConfiguration.Profiles)
            {
                var profileRuntimeInfo = profile.RuntimeInfo as MediaProfileRuntimeInfo;
                if (profileRuntimeInfo == null)
                {
                    continue;
                }

                // An empty or null client list clears every profile, so LiveConnections ends up
                // empty.
                if (connectedCients == null || !connectedCients.Any())
                {
                    profileRuntimeInfo.LiveConnections = new IProfileConnection[0];
                    continue;
                }

                // A stopped profile that still has connections is cleared. A stopped profile whose
                // list is null or empty goes on to be matched by its stream name.
                if (!profile.IsStarted && profileRuntimeInfo.LiveConnections != null && profileRuntimeInfo.LiveConnections.Any())
                {
                    profileRuntimeInfo.LiveConnections = new IProfileConnection[0];
                    continue;
                }

                var streamName = profileRuntimeInfo.StreamName;

                // Stream names must start with '/'; a profile with any other name gets an empty
                // list.
                if (!IsUsableMountPath(streamName))
                {
                    if (!this.unusableMountPathLogged)
                    {
                        this.unusableMountPathLogged = true;
                        this.Log.Warn(string.Concat("Profile ", profile.Token, " is started with stream name ", streamName, ", but the stream name is not usable as GStreamer mount path."));
                    }
                    profileRuntimeInfo.LiveConnections = new IProfileConnection[0];
                }
                else
                {
                    // Where is lazy, so the matcher runs only when ToArray enumerates the clients.
                    var connected = connectedCients.Where(
                        item => this.IsReaderOfMountGuarded(item.RtpInfoString, streamName));
                    profileRuntimeInfo.LiveConnections = connected.Select(
                        item => new ProfileConnection(item.IpAddress, item.Port)).Cast<IProfileConnection>().ToArray();
                    allConnections.AddRange(profileRuntimeInfo.LiveConnections);
                }
            }

            // A client matched by several profiles appears once, keyed by IP and port; the first
            // match in profile order is kept.
            var groupedByPeerConnection = allConnections.GroupBy(
                item => new
                {
                    item.ClientIp,
                    item.ClientPort
                }).Select(peer => peer.First());

            this.LiveConnections = groupedByPeerConnection.ToList();
            // The name is passed explicitly because CallerMemberName would otherwise supply this
            // method's name.
            this.OnPropertyChanged("LiveConnections");
        }

        #endregion

        #region Public Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Properties

        public IStreamingConfiguration StreamingConfiguration { get; }

        protected ICameraLaunchingSettings CameraLaunchingSettings { get; }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Restarting a started profile stops it first. If any later step throws, the profile is
        /// left stopped with no runtime info and the exception is rethrown.
        /// </summary>
        public void Start(IMediaProfile profileToStart)
        {
            // The cast rejects any profile that is not a MediaProfile; membership is then checked
            // by token, not by reference.
            var profile = profileToStart as MediaProfile;
            if (profile == null)
            {
                throw new StreamingConfigurationException("The profile must be profile owned by these configuration");
            }

            lock (this.LockObject)
            {
                if (this.StreamingConfiguration.StreamingSessionConfiguration.Profiles.All(
                    item => !Extensions.IsEqual(item.Token, profile.Token)))
                {
                    throw new StreamingConfigurationException("The profile must belong to streaming configuration: " + profile.Token);
                }

                if (profile.IsStarted)
                {
                    this.Stop(profile);
                }

                // Needs at least one complete pair: a profile with a video source but no video
                // encoder still starts if it has both an audio source and an audio encoder.
                if (!(profile.HasVideoSource && profile.HasVideoEncoder) && !(profile.HasAudioSource && profile.HasAudioEncoder))
                {
                    throw new StreamingConfigurationException(
                        "Couldn't start profile " + profile.Token + " while it doesn't have a video or audio source with an encoder");
                }

                try
                {
                    // Normalization runs before the stream name is built and streaming starts, so
                    // both see the adjusted configuration.
                    this.NormalizeConfiguration(profile);

                    var streamName = this.CreateStreamName(profile);

                    var runtimeInfo = this.StartStreaming(profile, streamName, this.rtspInformationProvider);

                    profile.RuntimeInfo = runtimeInfo;
                    profile.IsStarted = true;
                    // runtimeInfo may be null; the null-conditionals then log empty parts instead
                    // of throwing.
                    this.Log.Info("Streaming '" + streamName + "' started with " + runtimeInfo?.AccelerationType + "|" + runtimeInfo?.ActualStreamingControllerType?.Name);
                }
                catch
                {
                    profile.RuntimeInfo = null;
                    profile.IsStarted = false;
                    throw;
                }
            }
        }

        /// <summary>
        /// Turns any matcher exception into "not a reader", so one malformed client string cannot
        /// break the whole connection update.
        /// </summary>
        private bool IsReaderOfMountGuarded(string rtpInfo, string mountPath)
        {
            try
            {
                return (this.readerMatcher ?? new Func<string, string, bool>(IsReaderOfMount)).Invoke(rtpInfo, mountPath);
            }
            catch (Exception exception)
            {
                if (!this.readerMatchFailureLogged)
                {
                    this.readerMatchFailureLogged = true;
                    this.Log.Error(string.Concat("RTP stream info match failure: rtpInfo='", rtpInfo, "', mountPath='", mountPath, "'"), exception);
                }
                return false;
            }
        }

        internal static bool IsReaderOfMount(string rtpInfo, string mountPath)
        {
            if (!string.IsNullOrEmpty(rtpInfo) && IsUsableMountPath(mountPath))
            {
                // StringSplitOptions.None keeps empty entries; they fail the "url=" check and are
                // skipped.
                string[] entries = rtpInfo.Split(new string[]
                {
                    RtpInfoEntrySeparator
                }, StringSplitOptions.None);
                for (int index = 0; index < entries.Length; index++)
                {
                    string requestPath = GStreamingControllerBase.GetRequestPath(entries[index]);
                    if (requestPath != null)
                    {
                        if (GStreamingControllerBase.IsMountOrStreamOfMount(requestPath, mountPath))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Requires only a leading '/'; null and empty names are rejected.
        /// </summary>
        internal static bool IsUsableMountPath(string mountPath)
        {
            return !string.IsNullOrEmpty(mountPath) && mountPath[0] == '/';
        }

        private static string GetRequestPath(string rtpInfoEntry)
        {
            if (!rtpInfoEntry.StartsWith(RtpInfoUrlPrefix, StringComparison.Ordinal))
            {
                return null;
            }
            int terminatorIndex = rtpInfoEntry.IndexOf(RtpInfoUrlTerminator, RtpInfoUrlPrefix.Length, StringComparison.Ordinal);
            if (terminatorIndex < 0)
            {
                return null;
            }
            string url = rtpInfoEntry.Substring(RtpInfoUrlPrefix.Length, terminatorIndex - RtpInfoUrlPrefix.Length);
            int schemeIndex = url.IndexOf("://", StringComparison.Ordinal);
            if (schemeIndex < 0)
            {
                return null;
            }
            // The search starts after "://", so slashes in the scheme separator are not taken as
            // the path start.
            int pathIndex = url.IndexOfAny(new char[]
            {
                '/', '?'
            }, schemeIndex + 3);
            if (pathIndex < 0)
            {
                return null;
            }
            // A '?' before any '/' means a query with no path, so there is nothing to match.
            if (url[pathIndex] != '/')
            {
                return null;
            }
            return url.Substring(pathIndex);
        }

        /// <summary>
        /// Accepts the exact mount, the mount plus a trailing '/', or the mount plus "/stream=" and
        /// an optional sign followed by a digit. The boundary check makes "/cam10" fail for mount
        /// "/cam", because the character after the prefix is '0' and not '/'.
        /// </summary>
        private static bool IsMountOrStreamOfMount(string requestPath, string mountPath)
        {
            if (!requestPath.StartsWith(mountPath, StringComparison.Ordinal))
            {
                return false;
            }
            if (requestPath.Length == mountPath.Length)
            {
                return true;
            }
            if (requestPath[mountPath.Length] != '/')
            {
                return false;
            }
            int controlIndex = mountPath.Length + 1;
            if (controlIndex == requestPath.Length)
            {
                return true;
            }
            if (string.CompareOrdinal(requestPath, controlIndex, StreamControlPrefix, 0, StreamControlPrefix.Length) != 0)
            {
                return false;
            }
            int numberIndex = controlIndex + StreamControlPrefix.Length;
            // Only one leading sign is skipped.
            if (numberIndex < requestPath.Length && (requestPath[numberIndex] == '+' || requestPath[numberIndex] == '-'))
            {
                numberIndex++;
            }
            // "/cam/stream=" or "/cam/stream=+" with nothing after it is rejected.
            if (numberIndex >= requestPath.Length)
            {
                return false;
            }
            // Only the first character after the optional sign is checked, so "/cam/stream=3x"
            // passes.
            if (requestPath[numberIndex] < '0')
            {
                return false;
            }
            return requestPath[numberIndex] <= '9';
        }

        /// <summary>
        /// The cast to the concrete StreamingConfiguration throws InvalidCastException for any
        /// other IStreamingConfiguration implementation.
        /// </summary>
        private void NormalizeConfiguration(IMediaProfile profile)
        {
            ((StreamingConfiguration)this.StreamingConfiguration).NormalizeConfiguration(profile);
        }

        /// <summary>
        /// Unlike Start, a profile from another configuration is only logged and ignored. Stopping
        /// a profile that is not started does nothing.
        /// </summary>
        public void Stop(IMediaProfile profileToStop)
        {
            var profile = profileToStop as MediaProfile;
            if (profile == null)
            {
                throw new StreamingConfigurationException("The profile must be profile owned by these configuration");
            }

            lock (this.LockObject)
            {
                if (this.StreamingConfiguration.StreamingSessionConfiguration.Profiles.All(
                    item => !Extensions.IsEqual(item.Token, profile.Token)))
                {
                    this.Log.Error("The profile must belong to streaming configuration: " + profile.Token);
                    return;
                }

                if (!profile.IsStarted)
                {
                    return;
                }

                // If StopStreaming throws, IsStarted stays true. RuntimeInfo is kept after a stop,
                // so the stream name is still available for logging.
                this.StopStreaming(profile, profile.RuntimeInfo.StreamName);
                this.Log.Info("Streaming stopped: " + profile?.RuntimeInfo?.StreamName);

                profile.IsStarted = false;
                return;
            }
        }

        /// <summary>
        /// Checks the encodings against the controller type's capabilities. Missing audio
        /// capabilities count as unsupported; a profile with no video encoder is then accepted.
        /// Example: a video capability with an FPS range of 1 to 30 rejects a profile set to 60
        /// fps; the bounds themselves are allowed.
        /// </summary>
        public bool IsProfileSupported(IMediaProfile profile, bool resolutionAwareCheck = true)
        {
            var type = this.GetControllerType();

            if (profile.HasAudioEncoder)
            {
                var audioCapability = type.AudioEncoderCapabilities?.FirstOrDefault(
                        capability => capability.EncodingType == profile.AudioEncoderConfiguration.Encoding);
                if (audioCapability == null)
                {
                    return false;
                }
            }

            if (!profile.HasVideoEncoder)
            {
                return true;
            }

            // Find a suitable video setting
            var cap = type.VideoEncoderCapabilities.FirstOrDefault(
                    capability => capability.EncodingType == profile.VideoEncoderConfiguration.Encoding);
            // No capability for the video encoding means the controller cannot encode this
            // profile.
            if (cap == null)
            {
                return false;
            }

            int fps = profile.VideoEncoderConfiguration.Fps;
            if (fps > cap.FpsRange.Max || fps < cap.FpsRange.Min)
            {
                return false;
            }

            // With resolutionAwareCheck false, only the encoding and the frame rate are checked.
            if (!resolutionAwareCheck)
            {
                return true;
            }

            var resolution = profile.VideoEncoderConfiguration.Resolution;

            // Find a suitable video mode
            VideoModeEx videoMode = this.StreamingConfiguration.MediaSource.VideoSource.DefaultVideoMode;
            // If the controller can rescale from the default mode, any resolution is accepted;
            // otherwise the resolution must equal the default mode's resolution exactly.
            if (type.CanChangeResolution(cap, videoMode))
            {
                return true;
            }

            return (resolution.Width == videoMode.Resolution.Width) && (resolution.Height == videoMode.Resolution.Height);
        }

        /// <summary>
        /// Set only by ConvertToProfileConnections; remains null until the first conversion runs.
        /// </summary>
        public IList<IProfileConnection> LiveConnections { get; private set; }

        /// <summary>
        /// Does nothing here; subclasses may override it.
        /// </summary>
        public virtual void Flush()
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Called under LockObject after normalization with the generated mount path; the returned
        /// info is stored on the profile as its RuntimeInfo.
        /// </summary>
        protected abstract MediaProfileRuntimeInfo StartStreaming(IMediaProfile profile, string streamName, IRtspInformationProvider rtspInformationProvider);

        /// <summary>
        /// Provides the capabilities that IsProfileSupported checks against.
        /// </summary>
        protected abstract IStreamingControllerType GetControllerType();

        /// <summary>
        /// The default removes the mount from the RTSP server by stream name; subclasses can
        /// override this for their own teardown.
        /// </summary>
        protected virtual void StopStreaming(IMediaProfile profile, string streamName)
        {
            GstRtspServerWrapper.RemoveStreamSafe(streamName);
        }

        /// <summary>
        /// Unsubscribes first, so change events stop updating connections while profiles are being
        /// stopped. ToList captures the started profiles before any of them is stopped. An
        /// exception from one Stop ends the loop, leaving the remaining profiles running, and is
        /// logged as a warning.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (this.LockObject)
                {
                    this.UnSubscribeToLiveConnectionsChanged();
                    try
                    {
                        // Stop all
                        this.StreamingConfiguration?.StreamingSessionConfiguration?.Profiles?.Where(item => item.IsStarted).ToList()?.ForEach(this.Stop);
                    }
                    catch (Exception ex)
                    {
                        this.Log.Warn(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the mount path from the naming strategy. Default gives "/" + camera name + "/" +
        /// token, for example "/Desk/P1". Numeric gives "_video_N" from the remote display ordinal,
        /// or otherwise the lower-cased device type plus the source number, with webcams counted
        /// from 1. DevicePath uses "_remotedisplay_N" for an ordinal of 2 or more, then the
        /// transient alias, then the cleaned device path.
        /// </summary>
        private string CreateStreamName(IMediaProfile profile)
        {
            var strategy = profile.RtspUrlNaming;
            if (strategy == RtspUrlNamingStrategy.Default)
            {
                return "/" + this.cameraName + "/" + profile.Token;
            }

            if ((strategy != RtspUrlNamingStrategy.DevicePath) && (strategy != RtspUrlNamingStrategy.Numeric))
            {
                throw new NotImplementedException(string.Format("Not implemented naming strategy: {0}", profile.RtspUrlNaming));
            }

            if (!profile.HasVideoSource)
            {
                throw new StreamingConfigurationException(
                    "Couldn't create stream name for profile " + profile.Token + " while it doesn't have a video source");
            }

            var videoSource = this.StreamingConfiguration.MediaSource.VideoSource;
            var deviceType = videoSource.DeviceType;
            // Only webcam and screen sources can be named under these strategies.
            if ((deviceType != VideoDeviceType.Webcam) && (deviceType != VideoDeviceType.Screen))
            {
                throw new StreamingConfigurationException(
                    "Couldn't create stream name for profile " + profile.Token + " while its video device type is not supported");
            }

            int? baseIndex = null;

            // baseIndex is set only for remote display (screen) sources. It comes from
            // RemoteDisplayOrdinal, and a null value leaves it unset.
            if (videoSource.DeviceType == VideoDeviceType.Screen)
            {
                baseIndex = this.StreamingConfiguration.MediaSource.RemoteDisplayOrdinal;
            }

            if (profile.RtspUrlNaming == RtspUrlNamingStrategy.Numeric)
            {
                if (baseIndex.HasValue)
                {
                    return string.Format("/H264_RTSP_Camera_{0}_video_{1}", this.cameraName, baseIndex.Value);
                }

                int sourceNumber = videoSource.SourceNumber;
                if (videoSource.DeviceType == VideoDeviceType.Webcam)
                {
                    // A webcam with SourceNumber 0 becomes "..._webcam_1"; screen numbers are used
                    // unchanged.
                    sourceNumber++;
                }

                return string.Format("/H264_RTSP_Camera_{0}_{1}_{2}", this.cameraName, videoSource.DeviceType.ToString().ToLower(), sourceNumber);
            }

            // A null baseIndex compares as false, so webcams never take this branch.
            if (baseIndex >= 2)
            {
                return string.Format("/H264_RTSP_Camera_{0}_remotedisplay_{1}", this.cameraName, baseIndex.Value);
            }

            if (this.StreamingConfiguration.MediaSource.IsTransientRdpAlias)
            {
                return "/H264_RTSP_Camera_" + this.cameraName + "_transient";
            }

            string devicePath;
            var webcamVideoSource = videoSource as WebcamVideoSource;
            if (webcamVideoSource == null)
            {
                // Any source that is not a WebcamVideoSource is cast to ScreenVideoSource here.
                devicePath = ((ScreenVideoSource)videoSource).DevicePath;
            }
            else
            {
                devicePath = webcamVideoSource.DevicePath;
            }

            if (string.IsNullOrWhiteSpace(devicePath))
            {
                this.Log.Warn("Unable to get device path. Using generic naming for " + videoSource.Name);
                // A random GUID makes the name different each time the profile starts, so clients
                // cannot rely on a fixed URL in this case.
                devicePath = Extensions.TrimExtraSymbols(Guid.NewGuid().ToString());
            }
            else
            {
                devicePath = Extensions.TrimExtraSymbols(MediaExtensions.RemoveGuids(devicePath));
            }

            return "/H264_RTSP_Camera_" + this.cameraName + "_" + devicePath;
        }

        /// <summary>
        /// Raises the <see cref="PropertyChanged" /> event.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
