/*
 * Checks that constructing an OnvifCamera with an empty source list and mocked streamer, users,
 * launching settings and events throws LicenseException while the program is unlicensed.
 */
using System.ComponentModel;
using Camera.Common;
using Moq;
using Xunit;

namespace Camera.OnvifProtocol.Tests
{
    public class OnvifCameraTests
    {
        [Fact]
        public void AnUnlicensedCameraIsRefused()
        {
            Assert.Throws<LicenseException>(() => new OnvifCamera("127.0.0.1", 8080, 8554, "Cam1", new Mock<ILiveStreamer>().Object,
                new IMediaSource[0], new Mock<ICameraUsersCombiner>().Object, true, null, new Mock<ICameraLaunchingSettings>().Object,
                new Mock<ICameraEventsProducer>().Object, null));
        }
    }
}
