/*
 * Copies one media source's motion-event settings into a separate object that the dialog binds to.
 * Edits stay off the source until Apply gives that object to the source.
 */
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;

namespace Camera.UI.ViewModel
{
    /// <summary>
    /// The user actions that one media source reports as motion events, edited on a copy until
    /// applied.
    /// </summary>
    internal class ConfigureMotionDialogViewModel : ViewModelBase
    {
        public ConfigureMotionDialogViewModel(IFactory factory, MediaSource mediaSource)
            : base(factory)
        {
            MediaSource = mediaSource;
            // A source with no motion settings yet starts from a new default settings object, so
            // the copy below never reads from null.
            var current = mediaSource.MotionEvent ?? new MotionEventSettings();
            // Each field is copied by hand. A field that is not listed here comes back as its
            // default when Apply hands this object to the source.
            MotionEvent = new MotionEventSettings
            {
                IsEnabled = current.IsEnabled,
                IsKeyboardEvent = current.IsKeyboardEvent,
                AnyKeyboardKey = current.AnyKeyboardKey,
                SpecificKeyboardKey = current.SpecificKeyboardKey,
                IsMouseMovementEvent = current.IsMouseMovementEvent,
                IsMouseClickEvent = current.IsMouseClickEvent,
                IsApiCallEvent = current.IsApiCallEvent
            };
        }

        public MediaSource MediaSource { get; }

        public MotionEventSettings MotionEvent { get; }

        /// <summary>
        /// VideoAudioSettingsViewModel.Apply calls this before it saves the media sources.
        /// </summary>
        public void Apply()
        {
            MediaSource.MotionEvent = MotionEvent;
        }

        protected override void Dispose(bool disposing)
        {
        }
    }
}
