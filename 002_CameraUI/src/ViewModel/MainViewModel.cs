using System;
using System.Threading.Tasks;
using System.Windows;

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

        public MainViewModel(IFactory factory, AppState appState, CameraLauncherViewModel cameraLauncher)
            : base(factory)
        {
            this.appState = appState;
            CameraLauncher = cameraLauncher;
            CloseCommand = new DelegateCommand(_ => RequestClose(), _ => !appState.IsCloseRequested);
        }

        /// <summary>
        /// Raised once when the user asked to close the program; the program disposes this view
        /// model and closes the window.
        /// </summary>
        public event EventHandler CloseRequested;

        public CameraLauncherViewModel CameraLauncher { get; private set; }

        public DelegateCommand CloseCommand { get; private set; }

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
                CameraLauncher.Dispose();
        }
    }
}
