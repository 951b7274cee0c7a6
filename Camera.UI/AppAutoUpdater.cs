/*
 * Checks for application updates and installs them through the static AutoUpdater, and exposes the
 * progress as bindable properties. The constructor adapts the update XML path to the process
 * bitness and subscribes to CheckForUpdateEvent. A timer or CheckUpdateAsync then runs the check
 * on a pool thread, and the event handler stores the result and installs a mandatory update at
 * once. DownloadAndInstallUpdate lets only one install run at a time, downloads into a temp
 * folder, and shuts the WPF application down once the installer has started. Dispose cancels any
 * running install, stops the timer and unsubscribes from the event.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AutoUpdaterDotNET;
using Camera.Common;
using log4net;

namespace Camera.UI
{
	internal class AppAutoUpdater : DisposableBase, System.ComponentModel.INotifyPropertyChanged
	{
		private static readonly ILog Log =
			LogManager.GetLogger(typeof(AppAutoUpdater));

		private readonly string xmlPath;
		private bool hasUpdate;
		private bool isInstallingUpdate;
		private UpdateInfoEventArgs updateInfo;
		private Timer updateWatchTimer;
		private CancellationTokenSource updateCanceletionTokenSource;
		private System.Net.DownloadProgressChangedEventArgs progress;
		/// <summary>
		/// Holds 0 when idle and 1 while an install runs; it is switched with Interlocked so that
		/// concurrent callers return early.
		/// </summary>
		private int installGate;

		public AppAutoUpdater(string updateXmlPath)
		{
			if (!string.IsNullOrWhiteSpace(updateXmlPath))
			{
				var platformDirName = Environment.Is64BitProcess ?
					Properties.Resources.x64_directory_path :
					Properties.Resources.x86_directory_path;


				// The template token is replaced by the prefix, the platform directory and the
				// token again, so the token still follows the inserted directory. When the path is
				// empty or whitespace, xmlPath stays null, no handler is attached, and checks do
				// nothing.
				this.xmlPath =
					updateXmlPath.Replace(
						Properties.Resources.platform_directory_name_template,
						Properties.Resources.platform_directory_prefix + platformDirName + Properties.Resources.platform_directory_name_template);

				AutoUpdater.CheckForUpdateEvent += this.AutoUpdaterOnCheckForUpdateEvent;
			}
		}

		public void StartWatchingUpdates()
		{
			this.StopWatchingUpdates();

			// The first check runs 5 seconds after the call and then every 7 hours; stopping first
			// keeps an earlier timer from running alongside this one.
			this.updateWatchTimer =
				new Timer(this.UpdateWatchTimerElapsed, null, TimeSpan.FromSeconds(5), TimeSpan.FromHours(7));

		}

		public void StopWatchingUpdates()
		{
			if (this.updateWatchTimer != null)
			{
				this.updateWatchTimer.Dispose();
				this.updateWatchTimer = null;
			}
		}

		public async Task CheckUpdateAsync()
		{
			await Task.Run(() =>
			{
				try
				{
					if (!string.IsNullOrWhiteSpace(this.xmlPath))
					{
						// AutoUpdater settings are static and shared, so they are set again on
						// every check.
						AutoUpdater.Synchronous = true;
						AutoUpdater.Start(this.xmlPath);
					}
				}
				catch (Exception ex)
				{
					Log.Error("Exception on check for update", ex);
				}
			});
		}

		public bool HasUpdate
		{
			get { return this.hasUpdate; }
			private set
			{
				if (value != this.hasUpdate)
				{
					this.hasUpdate = value;
					this.OnPropertyChanged();
				}
			}
		}

		public bool IsInstallingUpdate
		{
			get { return this.isInstallingUpdate; }
			private set
			{
				if (value != this.isInstallingUpdate)
				{
					this.isInstallingUpdate = value;
					this.OnPropertyChanged();
				}
			}
		}

		public UpdateInfoEventArgs UpdateInfo
		{
			get { return this.updateInfo; }
			private set
			{
				if (!Equals(value, this.updateInfo))
				{
					this.updateInfo = value;
					this.OnPropertyChanged();
					// InstalledVersionText is derived from UpdateInfo, so a change is raised for
					// it as well.
					this.OnPropertyChanged(nameof(InstalledVersionText));
				}
			}
		}

		public string InstalledVersionText
		{
			get
			{
				var installedVersion = this.UpdateInfo?.InstalledVersion;
				if (installedVersion != null && installedVersion.Build < 0)
				{
					return installedVersion.ToString();
				}

				return installedVersion?.ToString(3);
			}
		}

		public bool InstallerStarted { get; private set; }

		public System.Net.DownloadProgressChangedEventArgs Progress
		{
			get { return this.progress; }
			private set
			{
				if (!Equals(value, this.progress))
				{
					this.progress = value;
					this.OnPropertyChanged();
				}
			}
		}

		public void CancelUpdating()
		{
			if (this.IsInstallingUpdate)
			{
				this.updateCanceletionTokenSource?.Cancel();
			}
		}

		public async Task DownloadAndInstallUpdate()
		{
			// Only the caller that moves the gate from 0 to 1 goes on; other callers return at
			// once and do not wait for the running install.
			if (Interlocked.CompareExchange(ref this.installGate, 1, 0) != 0)
			{
				return;
			}

			try
			{
				await Task.Run(this.Install).ConfigureAwait(false);
			}
			finally
			{
				// The gate is reopened after Install ends, whether it succeeded or not.
				Volatile.Write(ref this.installGate, 0);
			}
		}

		private void Install()
		{
			try
			{
				// When no update is available, the exception thrown below is caught and logged, so
				// callers never see it.
				if (this.UpdateInfo != null && this.UpdateInfo.IsUpdateAvailable)
				{
					this.InstallerStarted = false;
					this.IsInstallingUpdate = true;
					this.Progress = null;

					var tempDir = Camera.Common.Extensions.GetFullPath(Properties.Resources.updates_temp_path);
					var currentExectuingDir =
						Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

					AutoUpdater.DownloadPath = tempDir;

					if (!Directory.Exists(tempDir))
					{
						Directory.CreateDirectory(tempDir);
					}


					// Each install gets a new token source, which CancelUpdating cancels only
					// while IsInstallingUpdate is true.
					this.updateCanceletionTokenSource = new CancellationTokenSource();
					this.UpdateInfo.InstallerArgs =
						Properties.Resources.installer_args_prefix + currentExectuingDir + Properties.Resources.installer_args_suffix;

					AutoUpdater.RunUpdateAsAdmin = false;
					// The handler is attached for each install and removed in finally, so repeated
					// installs do not stack duplicate handlers.
					AutoUpdater.UpdateProgressChanged += this.AutoUpdaterUpdateProgressChanged;

					Exception exception;
					if (!AutoUpdater.DownloadUpdate(
						this.UpdateInfo,
						this.updateCanceletionTokenSource.Token,
						out exception))
					{
						if (exception != null)
						{
							Log.Error("Exception on install update", exception);
						}
					}
					else
					{
						this.InstallerStarted = true;
						// Shutdown has to run on the UI thread, so it is invoked through the
						// dispatcher after the installer has started.
						Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
					}
					return;
				}

				throw new InvalidOperationException(Properties.Resources.not_updated_message);
			}
			catch (Exception ex)
			{
				Log.Error("Exception on install update", ex);
			}
			finally
			{
				AutoUpdater.UpdateProgressChanged -= this.AutoUpdaterUpdateProgressChanged;
				this.IsInstallingUpdate = false;
			}
		}

		private void AutoUpdaterUpdateProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
		{
			if (e == null) return;

			this.Progress = e;
		}

		private void AutoUpdaterOnCheckForUpdateEvent(UpdateInfoEventArgs args)
		{
			this.UpdateInfo = args;
			this.Progress = null;

			if (args.Error != null)
			{
				this.HasUpdate = false;
				Log.Error("Exception on check for update", args.Error);
				return;
			}

			this.HasUpdate = args.IsUpdateAvailable;

			// A mandatory update blocks this handler, and so the checking thread, until the
			// install finishes.
			if (args.IsUpdateAvailable && args.Mandatory.Value)
			{
				this.DownloadAndInstallUpdate().Wait();
			}
		}

		protected override void Dispose(bool disposing)
		{
			this.CancelUpdating();
			this.StopWatchingUpdates();
			AutoUpdater.CheckForUpdateEvent -= this.AutoUpdaterOnCheckForUpdateEvent;
		}

		private void UpdateWatchTimerElapsed(object state)
		{
			// No check runs during an install, so that UpdateInfo is not replaced while the
			// install is using it.
			if (this.IsInstallingUpdate)
			{
				return;
			}
			// Wait blocks the timer thread until the check has finished.
			this.CheckUpdateAsync().Wait();
		}

		#region INotifyPropertyChanged
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		[Annotations.NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}
		#endregion
	}
}
