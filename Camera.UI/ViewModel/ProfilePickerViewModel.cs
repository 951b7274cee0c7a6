/*
 * Holds the chosen media profile for a media source and exposes IsReady for binding.
 */
namespace Camera.UI.ViewModel
{
	using System.Linq;
	using Camera.Common;
	internal class ProfilePickerViewModel : ViewModelBase
	{
		private IMediaProfile selectedProfile;

		public ProfilePickerViewModel(IFactory factory, IMediaSource mediaSource) : base(factory)
		{
			MediaSource = mediaSource;
			// The null-conditional chain leaves the selection null when there is no configuration,
			// so IsReady starts false.
			SelectedProfile = mediaSource.StreamingConfiguration?.StreamingSessionConfiguration?.Profiles.FirstOrDefault();
		}

		public IMediaSource MediaSource { get; }

		public IMediaProfile SelectedProfile
		{
			get
			{
				return selectedProfile;
			}
			set
			{
				// Returns early on an equal value so no change notifications fire.
				if (Equals(value, selectedProfile))
				{
					return;
				}

				selectedProfile = value;

				OnPropertyChanged(nameof(SelectedProfile));
				// IsReady derives from the selection, so it is re-announced too.
				OnPropertyChanged(nameof(IsReady));
			}
		}

		public bool IsReady => SelectedProfile != null;

		protected override void Dispose(bool disposing)
		{
		}
	}
}
