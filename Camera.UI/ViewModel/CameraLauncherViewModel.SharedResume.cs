/*
 * Handles Windows session switches for a camera launcher run as a shared instance. A console or
 * remote disconnect advances a disconnect counter, marks the launcher suspended and stops it on a
 * background task. A connect or unlock while suspended schedules a resume worker instead. The stop
 * goes ahead only if, under lockObject, the launcher is not disposed, is still suspended and the
 * counter still equals the value taken at disconnect, so a newer disconnect supersedes an older
 * one. The worker's steps are delegates built here that settle displays, reload settings, wait for
 * shared ports, relaunch with the captured counter and check screens afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using log4net;
using Microsoft.Win32;
using Shared;

namespace Camera.UI.ViewModel
{
	internal partial class CameraLauncherViewModel : ViewModelBase
	{
		/// <summary>
		/// Returns true for every disconnect, and for a connect or unlock only when a suspension is
		/// in place; logon, logoff, lock and any other reason return false.
		/// </summary>
		private bool HandleSharedCameraInstanceSessionSwitch(SessionSwitchReason reason)
		{
			switch (reason)
			{
			case SessionSwitchReason.ConsoleConnect:
			case SessionSwitchReason.RemoteConnect:
			case SessionSwitchReason.SessionUnlock:
				// A connect or unlock only matters after a disconnect suspended a running
				// launcher; otherwise it is reported as unhandled.
				if (!this.isSuspendedForSharedCameraInstance)
				{
					return false;
				}
				this.ScheduleSharedResume(reason);
				return true;
			case SessionSwitchReason.ConsoleDisconnect:
			case SessionSwitchReason.RemoteDisconnect:
			{
				// Each disconnect gets a fresh number that its suspend task carries. If
				// disconnects yield 4 and then 5 before task 4 runs, task 4 reads 5, logs and
				// stops nothing.
				int seq = Interlocked.Increment(ref this.disconnectSequence);
				// When nothing is launched the counter still advances, which voids any queued
				// suspend, but the flag stays unset, so a later connect returns false.
				if (!this.IsLaunched)
				{
					this.Log.Info(string.Format(Module1.jq<string>(2380078013u), reason, seq));
					return true;
				}
				this.Log.Info(string.Format(Module1.jn<string>(3739236651u), reason, seq));
				// The flag is set before the task is queued so that a connect arriving at once
				// already sees the suspension and schedules a resume.
				this.isSuspendedForSharedCameraInstance = true;
				// The stop runs off the session-switch thread because it waits on lockObject and
				// does the full stop.
				Task.Run(delegate()
				{
					this.SuspendForSharedCameraInstance(seq);
				});
				return true;
			}
			case SessionSwitchReason.SessionLogon:
			case SessionSwitchReason.SessionLogoff:
			case SessionSwitchReason.SessionLock:
				break;
			default:
				return false;
			}
			return false;
		}

		private void ScheduleSharedResume(SessionSwitchReason reason)
		{
			// The latest disconnect number is handed to the worker with the reason, and the
			// resumed launch is tied to it.
			int sequence = Volatile.Read(ref this.disconnectSequence);
			int generation;
			// When Schedule declines, no worker thread is started; only the generation it reports
			// is logged.
			if (!this.sharedResumeWorker.Schedule(sequence, reason, out generation))
			{
				this.Log.Info(string.Format(Module1.jm<string>(3662039290u), generation, reason, sequence));
				DelegateCommand.InvalidateRequerySuggested();
				return;
			}
			try
			{
				// LongRunning gives the worker its own thread, since its steps block on sleeps and
				// waits.
				Task.Factory.StartNew(delegate
				{
					this.sharedResumeWorker.RunWorker();
				}, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
			}
			catch (Exception ex)
			{
				// If the task cannot be started, the scheduled state is handed back through
				// AbandonWorker before logging.
				this.sharedResumeWorker.AbandonWorker();
				this.Log.Error(string.Format(Module1.jm<string>(1593943732u), generation, reason, sequence) + Module1.jn<string>(1051437777u), ex);
				DelegateCommand.InvalidateRequerySuggested();
				return;
			}
			this.Log.Info(string.Format(Module1.jq<string>(3731809023u), generation, reason, sequence));
			// Every path ends by re-querying command availability, since the pending-resume state
			// may have changed.
			DelegateCommand.InvalidateRequerySuggested();
		}

		private void SuspendForSharedCameraInstance(int expectedSequence)
		{
			try
			{
				// Under the lock, the three checks and the stop cannot interleave with other
				// locked launcher work, such as the camera snapshot in
				// CheckLaunchedDisplaysAfterResume.
				lock (this.lockObject)
				{
					if (this.isDisposed)
					{
						this.Log.Info(string.Format(Module1.jm<string>(3693794526u), expectedSequence));
					}
					else if (!this.isSuspendedForSharedCameraInstance)
					{
						this.Log.Info(string.Format(Module1.jp<string>(1818073269u), expectedSequence));
					}
					else if (Volatile.Read(ref this.disconnectSequence) != expectedSequence)
					{
						this.Log.Info(string.Format(Module1.jq<string>(1053284674u), expectedSequence, Volatile.Read(ref this.disconnectSequence)));
					}
					else
					{
						this.Log.Info(string.Format(Module1.jm<string>(2961135402u), expectedSequence));
						this.StopInternal(true, false);
						this.Log.Info(string.Format(Module1.jq<string>(1828117079u), expectedSequence));
					}
				}
			}
			catch (Exception ex)
			{
				// The task is fire-and-forget, so failures are logged here rather than left
				// unobserved.
				this.Log.Error(Module1.jn<string>(3139032208u), ex);
			}
		}

		private bool IsSharedResumeSuspended
		{
			get
			{
				// The suspension only counts as a shared resume in the shared (OneBox) instance mode.
				return this.isSuspendedForSharedCameraInstance && this.Settings.CameraInstanceMode == CameraInstanceMode.OneBox;
			}
		}

		private bool IsSharedResumePending
		{
			get
			{
				// Pending needs a worker that exists and reports itself active, plus a OneBox-mode
				// suspension.
				return this.sharedResumeWorker != null && this.sharedResumeWorker.IsWorkerActive && this.IsSharedResumeSuspended;
			}
		}

		/// <summary>
		/// IsSuspended and CurrentSequence read the same flag and counter the suspend path writes,
		/// so the worker can detect a disconnect that happens during the resume.
		/// </summary>
		private SharedResumeWorker CreateSharedResumeWorker()
		{
			return new SharedResumeWorker(new SharedResumeSteps
			{
				Settle = delegate()
				{
					Thread.Sleep(1000);
				},
				IsDisposed = () => this.isDisposed,
				IsSuspended = () => this.isSuspendedForSharedCameraInstance,
				CurrentSequence = () => Volatile.Read(ref this.disconnectSequence),
				IsLaunched = () => this.IsLaunched,
				WaitForSettledDisplays = (int generation, Func<bool> stop) => this.WaitForSettledDisplays(string.Format(Module1.jm<string>(3205164245u), generation), stop),
				ReloadAndPrepare = new Func<int, int, bool>(this.ReloadForResume),
				WaitForPorts = delegate(int generation, int seq, Func<bool> stop)
				{
					this.WaitForSharedPortsForResume(generation, seq, stop);
				},
				Launch = delegate(int seq)
				{
					// Passing seq as the baseline sequence also makes
					// ShouldWaitForSharedPortsOnLaunch false, so the launch does not wait for
					// ports a second time.
					this.Launch(false, new int?(seq), false);
				},
				AfterLaunch = new Action<int>(this.CheckLaunchedDisplaysAfterResume),
				Sleep = new Action<int>(Thread.Sleep),
				Info = delegate(string message)
				{
					this.Log.Info(message);
				},
				Warn = delegate(string message, Exception ex)
				{
					if (ex == null)
					{
						this.Log.Warn(message);
						return;
					}
					this.Log.Warn(message, ex);
				},
				Error = delegate(string message, Exception ex)
				{
					this.Log.Error(message, ex);
				},
				Retired = delegate()
				{
					// Only a call from a thread other than the UI thread posts the requery to the
					// dispatcher; on the UI thread, or with no application, nothing happens.
					Dispatcher dispatcher = (Application.Current == null) ? null : Application.Current.Dispatcher;
					if (dispatcher != null && !dispatcher.CheckAccess())
					{
						dispatcher.BeginInvoke(new Action(DelegateCommand.InvalidateRequerySuggested), new object[0]);
					}
				}
			});
		}

		/// <summary>
		/// Returns true when there is no concrete provider, when displays settle and when they do
		/// not settle (with a warning); any other outcome, such as one ended by stop, returns
		/// false.
		/// </summary>
		private bool WaitForSettledDisplays(string label, Func<bool> stop)
		{
			InternalMediaSourcesProvider internalMediaSourcesProvider = this.factory.Resolve<IInternalMediaSourcesProvider>(new KeyValuePair<int, object>[0]) as InternalMediaSourcesProvider;
			// Without the concrete provider there is no enumeration to sample, so the wait counts
			// as done.
			if (internalMediaSourcesProvider == null)
			{
				this.Log.Info(label + Module1.jn<string>(2368626076u));
				return true;
			}
			SettleResult settleResult = DisplayEnumerationSettle.WaitUntilSettled(new Func<DisplayEnumerationSnapshot>(internalMediaSourcesProvider.SampleDisplayEnumeration), stop, new Action<int>(Thread.Sleep), DisplayEnumerationSettle.DefaultMaxWaitMs, DisplayEnumerationSettle.DefaultStepMs);
			if (settleResult.Outcome == SettleOutcome.Settled)
			{
				this.Log.Info(string.Concat(new string[]
				{
					string.Format(Module1.jn<string>(2016601089u), label, settleResult.WaitedMs),
					string.Format(Module1.jm<string>(3820243296u), settleResult.Samples, DisplayEnumerationSettle.DescribeSnapshot(settleResult.Last)),
					Module1.jo<string>(3003588229u),
					DisplayEnumerationSettle.DescribeScreens(EnumDisplayDevicesWrapper.GetLiveScreenSample().Screens),
					Module1.jn<string>(1469818922u)
				}));
				return true;
			}
			if (settleResult.Outcome == SettleOutcome.NotSettled)
			{
				this.Log.Warn(string.Concat(new string[]
				{
					string.Format(Module1.jq<string>(122358935u), label, settleResult.WaitedMs),
					Module1.jq<string>(1245584209u),
					settleResult.Reason,
					Module1.jq<string>(548798471u),
					DisplayEnumerationSettle.DescribeSnapshot(settleResult.Last),
					Module1.jp<string>(2320728797u),
					DisplayEnumerationSettle.DescribeScreens(EnumDisplayDevicesWrapper.GetLiveScreenSample().Screens),
					Module1.jo<string>(1519902017u),
					DisplayEnumerationSettle.IsFixedUntilRestart(settleResult.Reason) ? Module1.jp<string>(2159504593u) : string.Empty
				}));
				// An unsettled enumeration still lets the resume continue; only the log records
				// it.
				return true;
			}
			return false;
		}

		private bool ReloadForResume(int generation, int expectedSequence)
		{
			this.Log.Info(string.Format(Module1.jm<string>(66259360u), generation, expectedSequence));
			Stopwatch stopwatch = Stopwatch.StartNew();
			// The flag is cleared before ReloadSettings. If it is still zero after the reload
			// returns, the media reload did not complete and the resume is abandoned with false.
			Volatile.Write(ref this.mediaReloadCompleted, 0);
			((Settings1)this.Settings).ReloadSettings();
			this.Log.Info(string.Format(Module1.jq<string>(2170875683u), generation, stopwatch.ElapsedMilliseconds));
			if (Volatile.Read(ref this.mediaReloadCompleted) == 0)
			{
				this.Log.Error(string.Format(Module1.jm<string>(734549751u), generation, expectedSequence));
				return false;
			}
			this.ResolveLaunchIpAddressFromCachedScan();
			// A false result from EnsureLegacySeedDurable(10000, 3) also abandons the resume.
			if (!((Settings1)this.Settings).EnsureLegacySeedDurable(10000, 3))
			{
				this.Log.Error(string.Format(Module1.jp<string>(4094195041u), generation, expectedSequence));
				return false;
			}
			return true;
		}

		/// <summary>
		/// Waits for the expected RTSP and ONVIF ports to become free. A timeout only logs a
		/// warning and returns nothing, so the resume goes on to launch.
		/// </summary>
		private void WaitForSharedPortsForResume(int generation, int expectedSequence, Func<bool> stop)
		{
			SharedExpectedPorts expected = this.ComputeExpectedSharedPorts();
			this.Log.Info(string.Format(Module1.jo<string>(3563597599u), new object[]
			{
				generation,
				expected.RtspPort,
				FormatExpectedOnvif(expected),
				expectedSequence
			}));
			if (this.WaitForSharedPortsFreeCore(expected, stop))
			{
				this.Log.Info(string.Format(Module1.jo<string>(3453373934u), expectedSequence));
				return;
			}
			// A stop request ends the wait quietly, without the timeout warning.
			if (stop())
			{
				return;
			}
			this.Log.Warn(string.Format(Module1.jm<string>(351770397u), ResumePortWaitMaxAttempts, expectedSequence));
		}

		/// <summary>
		/// After a resumed launch, warns when a captured screen source no longer matches any live
		/// display; it logs only and changes nothing.
		/// </summary>
		private void CheckLaunchedDisplaysAfterResume(int generation)
		{
			// Skips the check if the launch failed or a new disconnect has already suspended the
			// launcher again.
			if (!this.IsLaunched || this.isSuspendedForSharedCameraInstance)
			{
				return;
			}
			List<ScreenVideoSource> screenSources;
			// Screen sources are copied under the lock, and the slower display enumeration runs
			// after the lock is released.
			lock (this.lockObject)
			{
				if (this.cameras == null || !this.IsLaunched)
				{
					return;
				}
				screenSources = Extensions.GetControllersWithVideoSourceOfType<ScreenVideoSource>(this.cameras).Select(delegate(IStreamingController item)
				{
					IStreamingConfiguration configuration = item.StreamingConfiguration;
					IMediaSource mediaSource = (configuration == null) ? null : configuration.MediaSource;
					return ((mediaSource == null) ? null : mediaSource.VideoSource) as ScreenVideoSource;
				}).Where((ScreenVideoSource item) => item != null && item.DeviceType == VideoDeviceType.Screen).ToList<ScreenVideoSource>();
			}
			if (screenSources.Count == 0)
			{
				return;
			}
			List<string> live = (from name in LiveDisplays.GetDeviceNames()
			select name.Trim()).ToList<string>();
			List<string> ids = EnumDisplayDevicesWrapper.GetMonitorIds(live).Values.ToList<string>();
			// A screen counts as missing only when no trimmed live name equals its GdiName and its
			// DevicePath is not among the live monitor ids. A renamed path with a matching GdiName
			// still counts as present.
			List<ScreenVideoSource> missing = screenSources.Where((ScreenVideoSource screen) => !live.Any((string name) => name.TrimExtraSymbols().IsEqual(screen.GdiName)) && !ids.Contains(screen.DevicePath)).ToList<ScreenVideoSource>();
			string message = string.Join(Module1.jp<string>(1031438606u), from screen in screenSources
			select string.Concat(new string[]
			{
				screen.GdiName,
				Module1.jm<string>(636995347u),
				screen.DevicePath,
				Module1.jp<string>(3963589557u),
				string.IsNullOrEmpty(screen.Name) ? Module1.jq<string>(372470170u) : screen.Name,
				Module1.jq<string>(1391143538u)
			}));
			string liveNames = string.Join(Module1.jm<string>(1634567665u), from name in live
			select "'" + name + "'");
			if (missing.Count != 0)
			{
				this.Log.Warn(string.Concat(new string[]
				{
					string.Format(Module1.jq<string>(1733167617u), generation),
					Module1.jp<string>(1977525986u),
					message,
					Module1.jp<string>(1816301782u),
					liveNames,
					Module1.jm<string>(1051816024u)
				}));
				return;
			}
			this.Log.Info(string.Format(Module1.jq<string>(3402719560u), generation, message));
		}

		/// <summary>
		/// On a fresh launch the only stop condition is disposal.
		/// </summary>
		private bool WaitForSharedPortsFreeOnLaunch(SharedExpectedPorts expected)
		{
			return this.WaitForSharedPortsFreeCore(expected, () => this.isDisposed);
		}

		private static string FormatExpectedOnvif(SharedExpectedPorts expected)
		{
			// With a null OnvifPorts list the log shows an empty string.
			if (expected.OnvifPorts != null)
			{
				return string.Join<int>(Module1.jn<string>(3189080988u), expected.OnvifPorts);
			}
			return string.Empty;
		}

		private SharedExpectedPorts ComputeExpectedSharedPorts()
		{
			IPortReservationService portReservationService = this.portReservationService;
			// The static and dynamic port settings and the launch mode are passed as a fallback
			// when the reservation service computes the expected shared ports.
			SharedPortFallback fallback = new SharedPortFallback();
			fallback.UseDynamicRtsp = this.Settings.UseDynamicRtspPort;
			fallback.StaticRtspPort = this.Settings.StaticRtspPort;
			fallback.UseDynamicOnvif = this.Settings.UseDynamicOnvifPort;
			fallback.StaticOnvifPort = this.Settings.StaticOnvifPort;
			fallback.LaunchMode = this.Settings.LaunchMode;
			return portReservationService.GetExpectedSharedPorts(fallback);
		}

		private bool ShouldWaitForSharedPortsOnLaunch(int? expectedBaselineSequence)
		{
			// Port waiting applies only to a fresh shared-mode (OneBox) launch: a resume passes a sequence,
			// and after a first local launch in this process the ports are our own.
			return this.Settings.CameraInstanceMode == CameraInstanceMode.OneBox && !expectedBaselineSequence.HasValue && !this.hasCompletedLocalCameraLaunchInThisProcess;
		}
	}
}
