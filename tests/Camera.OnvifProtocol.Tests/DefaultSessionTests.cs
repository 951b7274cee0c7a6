/*
 * Follows a new RTSP source from its default streaming configuration to the ONVIF answers of a
 * running CameraSession. GLiveStreamer picks the default controller type for the source, and that
 * type's configuration holds one default profile. The test checks the profile's encoders, marks it
 * started with a mocked runtime info, and serves it through a session whose controller mock
 * returns that configuration. It then asks GetProfiles and GetStreamUri over HTTP through
 * OnvifServersTests.Call.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.OnvifProtocol.Communication;
using Moq;
using Xunit;

namespace Camera.OnvifProtocol.Tests
{
    public class DefaultSessionTests
    {
        private const string Trt = "http://www.onvif.org/ver10/media/wsdl";

        [Fact]
        public void NewRtspSourceIsServedWithItsDefaultStream()
        {
            var source = new MediaSource("Gate")
            {
                VideoSource = new RtspVideoSource("Gate", "rtsp://127.0.0.1:8554/gate", null, null, MediaExtensions.CreateVideoMode(1920, 1080, 30, EncodingType.H264), true, true, 200),
                AudioSource = new ExternalAudioSource("Gate"),
            };
            var settings = new Mock<ICameraSettings>().Object;
            // The same mocked settings object serves as the streamer's settings and as the
            // settings passed to CreateStreamingConfiguration.
            var configuration = new GLiveStreamer(settings, null, null).GetDefaultControllerType(source).CreateStreamingConfiguration(source, settings);

            var profile = (MediaProfile)configuration.StreamingSessionConfiguration.Profiles.Single();
            Assert.Equal("Default Stream 1", profile.Name);
            // The video encoder copies the source's 1920x1080 30 fps H264 mode, and the external
            // audio source gets G711 audio.
            Assert.Equal("Camera_Gate", profile.VideoEncoderConfiguration.Name);
            Assert.Equal(EncodingType.H264, profile.VideoEncoderConfiguration.Encoding);
            Assert.Equal(1920, profile.VideoEncoderConfiguration.Resolution.Width);
            Assert.Equal(30, profile.VideoEncoderConfiguration.Fps);
            Assert.Equal(AudioEncodingType.G711, profile.AudioEncoderConfiguration.Encoding);

            // Started as a controller starts it: the stream is mounted under the profile's stream name.
            var runtimeInfo = new Mock<IMediaProfileRuntimeInfo>();
            runtimeInfo.Setup(item => item.GetStreamUri(It.IsAny<StreamingTransport>())).Returns("rtsp://192.0.2.1:1/Gate/stream1");
            profile.RuntimeInfo = runtimeInfo.Object;
            profile.IsStarted = true;
            var controller = new Mock<IStreamingController>();
            controller.SetupGet(item => item.StreamingConfiguration).Returns(configuration);
            // Opens a listener on port 0 so the system picks a free loopback port. It then closes
            // the listener so the session can use that port in CameraInformation.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var info = new CameraInformation("Cam1", "1.2.3", "Hall", "device-id", "cpu", "02:11:22:33:44:55", "127.0.0.1", port, 8554,
                "Model X", "Maker", "", "127.0.0.53", "127.0.0.123", 24);
            using (var session = new CameraSession())
            {
                // The one-byte memory stream is the data the session is given as its snapshot.
                // Start must follow Init before any request is sent.
                session.Init(new[] { controller.Object }, new Mock<ICameraUsersCombiner>().Object, settings, new CommandsHolder(() => { }, () => { }), info, null,
                    Guid.NewGuid(), null, new MemoryStream(new byte[] { 1 }), new Mock<ICameraEventsProducer>().Object, null);
                session.Start();

                var profiles = OnvifServersTests.Call(session.MediaUri, Trt, "GetProfiles", "<GetProfiles xmlns=\"" + Trt + "\"/>");
                var served = profiles.Element(XName.Get("Profiles", Trt));
                // Element names inside a profile use the ONVIF schema namespace, not the media
                // service namespace.
                Assert.Equal("Default Stream 1", (string)served.Element(XName.Get("Name", "http://www.onvif.org/ver10/schema")));
                Assert.Equal("G711", served.Descendants().First(item => item.Name.LocalName == "AudioEncoderConfiguration").Element(XName.Get("Encoding", "http://www.onvif.org/ver10/schema")).Value);
                var streamUri = OnvifServersTests.Call(session.MediaUri, Trt, "GetStreamUri", "<GetStreamUri xmlns=\"" + Trt + "\"><ProfileToken>" + profile.Token + "</ProfileToken></GetStreamUri>");
                Assert.Equal("rtsp://127.0.0.1:8554/Gate/stream1", streamUri.Descendants().First(item => item.Name.LocalName == "Uri").Value);
            }
        }
    }
}
