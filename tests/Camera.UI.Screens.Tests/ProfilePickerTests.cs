/*
 * Checks that `ProfilePickerViewModel`, resolved with a media source as positional argument 1,
 * selects the source's first profile. It is ready only while a profile is selected, and a source
 * without a streaming configuration gives a picker that is never ready.
 */
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.UI.ViewModel;
using Moq;
using Xunit;

namespace Camera.UI.Screens.Tests
{
    public class ProfilePickerTests
    {
        [Fact]
        public void PickerStartsOnTheSourcesFirstProfileAndIsNotReadyWithoutOne()
        {
            var settings = new Mock<ICameraSettings>().Object;
            var factory = ScreenContainer.Create(settings);
            var source = MediaSources.Rtsp(settings, "main", "second");
            // A bare `MediaSource` with no streaming configuration, so there are no profiles to
            // pick from.
            var empty = new MediaSource("none");

            var picker = factory.Resolve<ProfilePickerViewModel>(Argument(source));
            var emptyPicker = factory.Resolve<ProfilePickerViewModel>(Argument(empty));

            Assert.Equal("main", picker.SelectedProfile.Name);
            Assert.True(picker.IsReady);
            // Clearing the selection must turn readiness off.
            picker.SelectedProfile = null;
            Assert.False(picker.IsReady);
            Assert.False(emptyPicker.IsReady);
        }

        private static System.Collections.Generic.KeyValuePair<int, object> Argument(object value)
        {
            // Position 1 is the constructor slot that `Factory` fills with this value, as
            // `FactoryTests` shows with a string in slot 1.
            return new System.Collections.Generic.KeyValuePair<int, object>(1, value);
        }
    }
}
