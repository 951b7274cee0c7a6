/*
 * Drives SharedResumeWorker through step delegates that read and write this class's fields. A test
 * sets the suspended flag and the current disconnect sequence, calls Schedule and then RunWorker
 * directly, and reads the list of launches right afterwards.
 */
using System.Collections.Generic;
using Camera.UI.ViewModel;
using Microsoft.Win32;
using Xunit;

namespace Camera.UI.Launcher.Tests
{
    /// <summary>
    /// The shared-instance resume as the launcher's CreateSharedResumeWorker wires it: a session
    /// disconnect suspends the camera, the reconnect schedules a pass that relaunches it.
    /// </summary>
    public class SharedResumeTests
    {
        /// <summary>
        /// The defaults describe a camera suspended by disconnect 7. Launch records its sequence
        /// and clears the suspended flag, and IsLaunched becomes true once anything has been
        /// launched.
        /// </summary>
        private bool suspended = true;
        private int sequence = 7;
        private readonly List<int> launches = new List<int>();

        private SharedResumeWorker CreateWorker()
        {
            // The settle, wait, port and sleep steps return at once and report success, so only
            // the suspended and sequence checks decide whether a pass launches.
            return new SharedResumeWorker(new SharedResumeSteps
            {
                Settle = () => { },
                IsDisposed = () => false,
                IsSuspended = () => suspended,
                CurrentSequence = () => sequence,
                IsLaunched = () => launches.Count > 0,
                WaitForSettledDisplays = (generation, stop) => true,
                ReloadAndPrepare = (generation, seq) => true,
                WaitForPorts = (generation, seq, stop) => { },
                Launch = seq => { launches.Add(seq); suspended = false; },
                AfterLaunch = generation => { },
                Sleep = ms => { },
                Info = message => { },
                Warn = (message, ex) => { },
                Error = (message, ex) => { }
            });
        }

        [Fact]
        public void ReconnectRelaunchesTheSuspendedCameraForItsDisconnect()
        {
            var worker = CreateWorker();

            Assert.True(worker.Schedule(7, SessionSwitchReason.RemoteConnect, out int generation));
            worker.RunWorker();

            Assert.Equal(new[] { 7 }, launches);
            // After the pass has finished, the worker no longer reports itself active.
            Assert.False(worker.IsWorkerActive);
        }

        /// <summary>
        /// The first case is a camera no longer suspended, as if resumed elsewhere. The second
        /// keeps it suspended but moves the current sequence to 8, after the scheduled 7, as after
        /// a newer disconnect. Neither may launch.
        /// </summary>
        [Theory]
        [InlineData(false, 7)]
        [InlineData(true, 8)]
        public void PassEndsWithoutLaunchWhenResumedElsewhereOrDisconnectedAgain(bool stillSuspended, int currentSequence)
        {
            var worker = CreateWorker();
            suspended = stillSuspended;
            sequence = currentSequence;

            worker.Schedule(7, SessionSwitchReason.ConsoleConnect, out int generation);
            worker.RunWorker();

            Assert.Empty(launches);
        }
    }
}
