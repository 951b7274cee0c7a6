/*
 * Backs a dialog about a started camera, with commands to copy text and to preview a started
 * profile through the resolved live streamer. Errors are logged or shown rather than thrown to the
 * caller.
 */
namespace Camera.UI.ViewModel
{
	using System;
	using System.Windows;
	using Camera.Common;
	using UI.View;
	internal class StartedCameraInfoDialogViewModel : ViewModelBase
	{
		public StartedCameraInfoDialogViewModel(IFactory factory, ICamera camera) : base(factory)
		{
			Camera = camera;
			CopyToClipboardCommand = new DelegateCommand(
				text => {
					try {
						// A clipboard failure is only logged; the user sees nothing.
						Clipboard.SetText((string) text);
					} catch (Exception ex) {
						Log.Error("copy to clipboard error", ex);
					}
				},
				text => text is string);
			// Enabled only for a parameter that is a profile reporting IsStarted.
			PreviewProfileCommand = new DelegateCommand(
				profileObj => RunPreview((IMediaProfile)profileObj),
				profileObj => profileObj is IMediaProfile profile && profile.IsStarted);
		}

		public ICamera Camera { get; }
		public DelegateCommand CopyToClipboardCommand { get; }

		public DelegateCommand PreviewProfileCommand { get; }

		private void RunPreview(IMediaProfile profile)
		{
			try
			{
				// The completion callback shows its message box through RunFromMainThread, not on
				// the thread that invokes it.
				Factory.Resolve<ILiveStreamer>().RunPreviewTest(profile, () => RunFromMainThread(() => DialogService.Show(Theme.StartedCameraInfo.PreviewMediaText, Theme.Title, MessageBoxButton.OK)), TestVideoRendererType.Auto);
			}
			catch (Exception ex)
			{
				// Covers exceptions thrown while resolving the streamer or starting the test.
				ShowAndLogError(ex);
			}
		}

		protected override void Dispose(bool disposing)
		{
		}
	}
}
