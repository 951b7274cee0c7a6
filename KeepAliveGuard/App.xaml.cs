/*
 * Runs the guard as a background process, one per user and logon session: a named mutex built from
 * the user SID and session id makes a second start exit at once. OnStartup reads the timing
 * settings, hooks system session and power events, and starts Guard on the thread pool with a
 * relaunch gate that those events control through isShuttingDown and lastShuttingDownUtcTicks.
 * OnExit unhooks the events, cancels the guard, waits briefly for it, and releases the mutex.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using log4net;
using log4net.Config;
using Microsoft.Win32;

namespace KeepAliveGuard
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(App));

        private Mutex singleInstanceMutex;
        private CancellationTokenSource stopCts;
        private Guard guard;
        private Task guardTask;

        // When PC is shuting down or suspending we don't need to restart killed apps.
        // Otherwise "stale app detection" may detect those apps as stale 
        // and next PC start will try to run custom apps and fail due to multiple instances running.
        private volatile bool isShuttingDown;
        /// <summary>
        /// UTC ticks of the last resume; it stays zero until the first resume, so the gap test in
        /// the relaunch gate passes from startup.
        /// </summary>
        private long lastShuttingDownUtcTicks;

        static App()
        {
            XmlConfigurator.Configure();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // The process keeps running until Shutdown is called, whatever happens to its windows.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var sid = WindowsIdentity.GetCurrent().User?.Value ?? "unknown";
            var sessionId = Process.GetCurrentProcess().SessionId;

            var mutexName = $@"Guard.{sid}.{sessionId}.mx";

            // createdNew is false when a process of the same user and session already holds this
            // name.
            singleInstanceMutex = new Mutex(initiallyOwned: true, name: mutexName, out bool createdNew);

            if (!createdNew)
            {
                Log.Warn("Another instance of KeepAliveGuard started. Exiting");
                Shutdown();
                return;
            }

            TimeSpan checkPeriod = TimeSpan.FromSeconds(Settings1.Default.CheckPeriodSec);
            TimeSpan pingAbsenceTolerance = TimeSpan.FromSeconds(Settings1.Default.PingAbsenceToleranceSec);
            TimeSpan allowRelaunchGap = TimeSpan.FromSeconds(Settings1.Default.ShuttingDownAllowRelaunchGapSec);

            // The gap after a resume is never shorter than the ping tolerance, so apps get a full
            // tolerance period to ping again before being judged stale; with the defaults of 30
            // and 20 seconds the gap stays 30, while a gap set to 10 is raised to 20.
            if (allowRelaunchGap < pingAbsenceTolerance)
            {
                allowRelaunchGap = pingAbsenceTolerance;
            }

            stopCts = new CancellationTokenSource();

            SystemEvents.SessionEnding += OnSessionEnding;
            SystemEvents.PowerModeChanged += OnPowerModeChanged;

            guard = new Guard();

            // RunGuardAsync blocks in WaitForConnection until the first client connects, so it
            // runs on the thread pool and OnStartup returns to the dispatcher at once.
            guardTask = Task.Run(() => guard.RunGuardAsync(
                checkPeriod,
                pingAbsenceTolerance,
                allowRelaunch: () =>
                {
                    // Called on the guard's timer thread, so both shared fields are read with
                    // volatile semantics.
                    if (Volatile.Read(ref isShuttingDown)) return false;

                    var lastShuttingDownUtcTicksTmp = Volatile.Read(ref lastShuttingDownUtcTicks);
                    var gapTicks = (DateTime.UtcNow.Ticks - lastShuttingDownUtcTicksTmp);

                    // With a 30 second gap and a resume at time T, a check at T+10 returns false
                    // and one at T+31 returns true.
                    return gapTicks > allowRelaunchGap.Ticks;
                },
                stopCts.Token));

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            SystemEvents.SessionEnding -= OnSessionEnding;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;

            try { stopCts?.Cancel(); } catch { }
            // Waits at most two seconds; cancellation makes the guard dispose its waiting pipe and
            // leave its accept loop.
            try { guardTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }

            try { singleInstanceMutex?.ReleaseMutex(); } catch { }

            stopCts?.Dispose();
            singleInstanceMutex?.Dispose();

            base.OnExit(e);
        }

        private void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            AllowRestart(allow: true);
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend)
            {
                // Suspend -> entering sleep, hibernate, etc.
                AllowRestart(allow: true);
            }

            if (e.Mode == PowerModes.Resume)
            {
                // Resume -> OS resumed running.
                AllowRestart(allow: false);
            }
        }

        /// <summary>
        /// The argument becomes the new isShuttingDown value, so true blocks relaunching; false
        /// also stamps the resume time first, which starts the relaunch gap.
        /// </summary>
        private void AllowRestart(bool allow)
        {
            if (!allow)
            {
                Interlocked.Exchange(ref lastShuttingDownUtcTicks, DateTime.UtcNow.Ticks);
            }

            // Written after the timestamp so that once the flag reads false, the gap check already
            // sees the new resume time.
            Volatile.Write(ref isShuttingDown, allow);

            Log.Info($"System isShuttingDown changed. new value: {allow}");
        }
    }
}
