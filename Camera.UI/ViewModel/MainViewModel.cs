using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Camera.Common;
using Camera.UI.View;
using Shared;

namespace Camera.UI.ViewModel
{
    /// <summary>
    /// The main window's view model: it holds the camera launcher, shows the window once the
    /// program is ready and asks the program to close.
    /// </summary>
    internal class MainViewModel : ViewModelBase
    {
        private readonly AppState appState;
        private bool isOptionsApplicationPage;
        private LicenseState licenseState;

        public MainViewModel(IFactory factory, AppState appState, CameraLauncherViewModel cameraLauncher)
            : base(factory)
        {
            this.appState = appState;
            CameraLauncher = cameraLauncher;
            CloseCommand = new DelegateCommand(_ => RequestClose(), _ => !appState.IsCloseRequested);
            ShowLicenseDialogCommand = new DelegateCommand(_ => ShowLicenseDialog());
            ShowStartedCameraInfoCommand = new DelegateCommand(camera => ShowStartedCameraInfo((ICamera)camera), camera => camera is ICamera);
            LicenseManager.Instance.SubscribeLicenseStatusChanged(LicenseStatusChanged, status => licenseState = status == null ? LicenseState.NoLicense : status.State);

            // The updater checks the theme's update feed while the theme allows updates.
            if (Theme.AppDefaults.AllowAutoUpdate)
            {
                AutoUpdater = new AppAutoUpdater(Theme.AppDefaults.AutoUpdateXmlPath);
                AutoUpdater.StartWatchingUpdates();
            }

            CheckForUpdatesCommand = new DelegateCommand(_ => AutoUpdater.CheckUpdateAsync(), _ => AutoUpdater != null);
            ShowUpdateInfoCommand = new DelegateCommand(_ => ShowUpdateInfo(), _ => AutoUpdater != null && AutoUpdater.HasUpdate);
            CancelUpdateCommand = new DelegateCommand(_ => AutoUpdater.CancelUpdating(), _ => AutoUpdater != null && AutoUpdater.IsInstallingUpdate);
        }

        /// <summary>
        /// Raised once when the user asked to close the program; the program disposes this view
        /// model and closes the window.
        /// </summary>
        public event EventHandler CloseRequested;

        public CameraLauncherViewModel CameraLauncher { get; private set; }

        public DelegateCommand CloseCommand { get; private set; }

        public DelegateCommand ShowLicenseDialogCommand { get; private set; }

        public DelegateCommand ShowStartedCameraInfoCommand { get; private set; }

        public DelegateCommand CheckForUpdatesCommand { get; private set; }

        public DelegateCommand ShowUpdateInfoCommand { get; private set; }

        public DelegateCommand CancelUpdateCommand { get; private set; }

        /// <summary>
        /// The update checker; null when the theme allows no auto update.
        /// </summary>
        public AppAutoUpdater AutoUpdater { get; private set; }

        public LicenseState LicenseState
        {
            get { return licenseState; }
        }

        public VideoAudioSettingsViewModel VideoAudioSettings
        {
            get { return Factory.Resolve<VideoAudioSettingsViewModel>(); }
        }

        public bool IsRemoteServiceInstalled
        {
            get { return Settings.IsRemoteServiceInstalled; }
        }

        /// <summary>
        /// Whether the options show the application page (set by the options view).
        /// </summary>
        public bool IsOptionsApplicationPage
        {
            get { return isOptionsApplicationPage; }
            set
            {
                if (isOptionsApplicationPage == value)
                    return;
                isOptionsApplicationPage = value;
                OnPropertyChanged(nameof(IsOptionsApplicationPage));
            }
        }

        /// <summary>
        /// Shows the main window (created minimized and hidden) once the dispatcher has finished
        /// the start, unless the settings keep it hidden.
        /// </summary>
        public async Task InitializeAsync()
        {
            await Task.Yield();
            var settings = Settings as Settings1;
            if (settings != null && settings.IsHiddenMode)
                return;
            var window = Application.Current == null ? null : Application.Current.MainWindow;
            if (window == null)
                return;
            window.Show();
            window.WindowState = WindowState.Normal;
            window.Activate();
        }

        /// <summary>
        /// The remote (browser API) service was installed or removed: the bindings read it again.
        /// </summary>
        public void RefreshRemoteServiceAffordances()
        {
            OnPropertyChanged(nameof(IsRemoteServiceInstalled));
        }

        private void LicenseStatusChanged(object sender, EventArgs e)
        {
            var status = LicenseManager.Instance.LicenseStatus;
            licenseState = status == null ? LicenseState.NoLicense : status.State;
            OnPropertyChanged(nameof(LicenseState));
        }

        /// <summary>
        /// The licence dialog; its OK imports the chosen licence (a refusal is shown).
        /// </summary>
        private void ShowLicenseDialog()
        {
            var viewModel = Factory.Resolve<LicenseDialogViewModel>();
            if (new LicenseDialogView { DataContext = viewModel }.ShowDialog() == true)
                WrapWithBusyAndExecute(viewModel.Import);
        }

        private void ShowStartedCameraInfo(ICamera camera)
        {
            var viewModel = Factory.Resolve<StartedCameraInfoDialogViewModel>(new KeyValuePair<int, object>(1, camera));
            new StartedCameraInfoDialogView { DataContext = viewModel }.ShowDialog();
        }

        /// <summary>
        /// The found update: Yes downloads and installs it, No leaves it for later.
        /// </summary>
        private void ShowUpdateInfo()
        {
            if (new UpdateInfoDialogView { DataContext = this }.ShowDialog() == true)
                AutoUpdater.DownloadAndInstallUpdate();
        }

        private void RequestClose()
        {
            if (appState.IsCloseRequested)
                return;
            appState.IsCloseRequested = true;
            var handler = CloseRequested;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                LicenseManager.Instance.LicenseStatusChanged -= LicenseStatusChanged;
                if (AutoUpdater != null)
                    AutoUpdater.Dispose();
                CameraLauncher.Dispose();
            }
        }
    }
}
