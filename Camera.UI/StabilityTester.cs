/*
 * Drives a repeated stress test over every started media profile of the given cameras.
 * StartTestAsync stores the credentials, the client executable path and a new cancellation source,
 * then runs one TestProfile loop per started profile at the same time and resets its state once
 * all loops end. Each loop launches external client processes against the profile's TCP stream,
 * starts the profile, resends its encoder settings, waits, then kills the clients and stops the
 * profile. Stop only requests cancellation, so each loop ends after it finishes its current
 * iteration. TestIterationNum is shared by all loops and raises PropertyChanged on each change.
 */
namespace Camera.UI
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;

    using Annotations;

    using Camera.Common;
    using Camera.UI.Testing;

    using log4net;

    internal class StabilityTester : INotifyPropertyChanged
    {
        #region Static Fields

        private static readonly ILog Log = LogManager.GetLogger(typeof(StabilityTester));

        #endregion

        #region Fields

        /// <summary>
        /// Count of completed iterations summed over all profile loops; it is reset to 0 when the
        /// test ends.
        /// </summary>
        private int testIterationNum;

        /// <summary>
        /// Replaced on each start. Stop sets this field to null, but each loop keeps its own
        /// reference, so the cancellation still reaches them.
        /// </summary>
        private CancellationTokenSource testCancellationTokenSource;

        /// <summary>
        /// Credentials are kept here so TestConnectClientsToProfile can pass them to every client
        /// process.
        /// </summary>
        private string userName;

        private string password;

        /// <summary>
        /// Executable launched for each client process.
        /// </summary>
        private string testClientPath;

        #endregion

        #region Public Properties

        public int TestIterationNum
        {
            get => this.testIterationNum;

            set
            {
                // PropertyChanged is raised on every assignment, even when the value does not
                // change.
                this.testIterationNum = value;
                this.OnPropertyChanged("TestIterationNum");
            }
        }

        #endregion

        #region Public Methods and Operators

        public async Task StartTestAsync(IList<ICamera> cameras, string camersUserName, string camerasPassword, string testClient)
        {
            // A second call while loops still run throws. IsStarted is cleared only in the finally
            // block below.
            if (this.IsStarted)
            {
                throw new InvalidOperationException("Test Allready Started");
            }

            Log.Info("Test - Start");
            this.IsStarted = true;

            this.userName = camersUserName;
            this.password = camerasPassword;

            this.testCancellationTokenSource = new CancellationTokenSource();

            this.testClientPath = testClient;
            // The query is lazy and is evaluated when WhenAll enumerates it, so only cameras and
            // profiles started at that moment get a loop. If there are none, WhenAll completes at
            // once and the state is reset.
            var startedProfiles = cameras.Where(cam => cam.IsStarted).SelectMany(
                    camera => camera.MediaControllers)
                        .SelectMany(controller => controller.StreamingConfiguration.StreamingSessionConfiguration.Profiles)
                        .Where(profile => profile.IsStarted);

            // Waits for every profile loop, so it returns only after all have seen the
            // cancellation. An exception from any loop outside the try below faults this task, and
            // the reset after it still runs.
            try
            {
                await Task.WhenAll(startedProfiles.Select(profile => this.TestProfile(profile, cameras, testCancellationTokenSource)));
            }
            finally
            {
                this.TestIterationNum = 0;
                this.IsStarted = false;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is test started.
        /// </summary>
        public bool IsStarted { get; private set; }

        public void Stop()
        {
            // Because of the null-conditional, a Stop before any start, or a repeated Stop, does
            // nothing. Running loops notice the cancellation only at the end of their current
            // iteration, because the delay is not given a token.
            this.testCancellationTokenSource?.Cancel();
            this.testCancellationTokenSource = null;
        }

        #endregion

        #region Methods

        private async Task TestProfile(IMediaProfile profile, IEnumerable<ICamera> allCameras, CancellationTokenSource cancellationTokenSource)
        {
            var random = new Random();

            // Finds the controller whose profiles contain this exact instance. The lookup happens
            // once and every iteration reuses the result.
            var controller = allCameras.SelectMany(cam => cam.MediaControllers).First(contr => contr.StreamingConfiguration.StreamingSessionConfiguration.Profiles.Any(prof => prof == profile));

            do
            {
                // Next excludes its upper bound, so the wait is 4 to 7 whole seconds.
                var reconfigurationTimeout = TimeSpan.FromSeconds(random.Next(4, 8));
                var testProcesses = new List<Process>();
                // The first client batch gets an auto-close delay from -1 up to one less than the
                // wait. For example, a 5 s wait yields -1 to 4, and the round trip through
                // TimeSpan returns the same integer. The second batch keeps the default of -1.
                testProcesses.AddRange(this.TestConnectClientsToProfile(profile, true, true, true, (int)TimeSpan.FromSeconds(random.Next(-1, (int)reconfigurationTimeout.TotalSeconds)).TotalSeconds));
                testProcesses.AddRange(this.TestConnectClientsToProfile(profile, true, true, true));

                try
                {
                    // A failed start is logged and the iteration goes on, so the encoder updates
                    // and the cleanup still run.
                    controller.Start(profile);
                }
                catch(Exception ex)
                {
                    Log.Error(ex);
                }

                try
                {
                    if (profile.HasVideoEncoder)
                    {
                        // Resends the current video settings, except that the fifth argument gets
                        // a random value from 20 to 59.
                        controller.StreamingConfiguration.UpdateVideoEncoderConfiguration(((IMediaConfiguration)profile.VideoEncoderConfiguration).Token, profile.VideoEncoderConfiguration.Bitrate, profile.VideoEncoderConfiguration.Encoding, profile.VideoEncoderConfiguration.EncodingInterval, random.Next(20, 60), profile.VideoEncoderConfiguration.GovLength, profile.VideoEncoderConfiguration.Quality, profile.VideoEncoderConfiguration.Resolution, profile.VideoEncoderConfiguration.RtpTimeout);
                    }

                    if (profile.HasAudioEncoder)
                    {
                        // Resends the current audio settings unchanged.
                        controller.StreamingConfiguration.UpdateAudioEncoderConfiguration(((IMediaConfiguration)profile.AudioEncoderConfiguration).Token, profile.AudioEncoderConfiguration.Encoding, profile.AudioEncoderConfiguration.Bitrate, profile.AudioEncoderConfiguration.SampleRate, profile.AudioEncoderConfiguration.RtpTimeout);
                    }

                    // If an update throws, this wait is skipped, the cleanup below still runs, and
                    // the exception then leaves the loop.
                    await Task.Delay(reconfigurationTimeout);
                }
                finally
                {
                    // Exceptions from Kill or Dispose, such as for a process that has already
                    // exited, are swallowed one process at a time. The remaining processes are
                    // still handled and the profile is still stopped.
                    testProcesses.ForEach(item =>
                        {
                            try
                            {
                                item.Kill();
                                item.Dispose();
                            }
                            catch
                            {
                                /*already killed or dispose allowd*/
                            }
                        });

                    controller.Stop(profile);
                }

                // Every loop increments this shared counter through the setter, so each iteration
                // raises a notification.
                this.TestIterationNum = this.TestIterationNum + 1;
            }
            while (!cancellationTokenSource.IsCancellationRequested);
        }

        private IEnumerable<Process> TestConnectClientsToProfile(
            IMediaProfile profile,
            bool useVideo,
            bool useAudio,
            bool useBoth,
            int autoCloseDelay = -1)
        {
            // This is an iterator, so nothing here runs until AddRange enumerates the result,
            // including this URI lookup, and that is also when the processes start. All clients
            // use this same TCP URI.
            var streamUrl = profile.RuntimeInfo.GetStreamUri(StreamingTransport.Tcp);

            if (profile.HasVideoEncoder && useVideo)
            {
                yield return this.TestStartClientProcess(
                    streamUrl,
                    this.userName,
                    this.password,
                    Protocol.Codes.Ok,
                    autoCloseDelay);
            }

            if (profile.HasAudioEncoder && useAudio)
            {
                // The audio-only client expects StreamLocked, while the video and combined clients
                // expect Ok. With all flags true and both encoders present, three processes start.
                yield return this.TestStartClientProcess(
                    streamUrl,
                    this.userName,
                    this.password,
                    Protocol.Codes.StreamLocked,
                    autoCloseDelay);
            }

            if (profile.HasVideoEncoder && profile.HasAudioEncoder && useBoth)
            {
                yield return this.TestStartClientProcess(
                    streamUrl,
                    this.userName,
                    this.password,
                    Protocol.Codes.Ok,
                    autoCloseDelay);
            }
        }

        private Process TestStartClientProcess(string rtspUrl, string userName, string password, string code, int autoCloseDelay)
        {
            var processSettings = new ProcessStartInfo { UseShellExecute = true };
            // The five values fill the placeholders of ArgSignature in this order: URL, user,
            // password, expected code and auto-close delay.
            processSettings.Arguments = string.Format(Protocol.Consts.ArgSignature, rtspUrl, userName, password, code, autoCloseDelay);
            processSettings.FileName = this.testClientPath;

            processSettings.WindowStyle = ProcessWindowStyle.Minimized;
            // With shell execute, Process.Start can return null when no new process is started.
            // The catch in the kill step absorbs the resulting failure.
            return Process.Start(processSettings);
        }

        #endregion

        #region INotifyPropertyChanged

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raises the <see cref="PropertyChanged"/> event.</summary>
        /// <param name="propertyName">Name of the changed property.</param>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            // When there are no subscribers, nothing is raised. Handlers run on whichever thread
            // set the property, which for TestIterationNum is the thread that resumes a profile
            // loop.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
