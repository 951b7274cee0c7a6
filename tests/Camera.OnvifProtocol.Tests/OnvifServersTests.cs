/*
 * Drives a running CameraSession as an ONVIF client would. The constructor finds a free loopback
 * port, initializes the session with one mocked screen controller, a users list the tests can
 * fill, a mocked events producer and a three-byte snapshot stream, and starts it. Dispose stops
 * it. Call posts a body inside an envelope and returns the first element of the answer body.
 * Addressing and UsernameToken build the headers, and Subscribe and Pull use them on the event
 * service. The facts check device and media answers, motion events through topic filters, and
 * digest authentication.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Camera.Common;
using Camera.OnvifProtocol.Communication;
using Moq;
using Xunit;

namespace Camera.OnvifProtocol.Tests
{
    /// <summary>
    /// The servers a licensed camera opens, asked over HTTP on 127.0.0.1 as ONVIF clients ask
    /// (SOAP 1.2, the action in the Content-Type).
    /// </summary>
    public class OnvifServersTests : IDisposable
    {
        /// <summary>
        /// The SOAP 1.2 envelope namespace, used both to build requests and to find the Body
        /// element of answers.
        /// </summary>
        private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        /// <summary>
        /// Namespaces of the device, media and event services. Each one also forms the start of the
        /// action placed in the Content-Type.
        /// </summary>
        private const string Tds = "http://www.onvif.org/ver10/device/wsdl";
        private const string Trt = "http://www.onvif.org/ver10/media/wsdl";
        private const string Tev = "http://www.onvif.org/ver10/events/wsdl";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own session, users list
        /// and mocks.
        /// </summary>
        private readonly CameraSession session = new CameraSession();
        private readonly List<CameraUser> users = new List<CameraUser>();
        private readonly Mock<ICameraEventsProducer> eventsProducer = new Mock<ICameraEventsProducer>();
        private readonly Mock<IMediaSource> mediaSource = new Mock<IMediaSource>();
        private readonly int port;

        public OnvifServersTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var info = new CameraInformation("Cam1", "1.2.3", "Hall", "device-id", "cpu", "02:11:22:33:44:55", "127.0.0.1", port, 8554,
                "Model X", "Maker", "", "127.0.0.53", "127.0.0.123", 24);
            var usersCombiner = new Mock<ICameraUsersCombiner>();
            // The lambda copies the list on every read, so users a test adds take effect on a
            // session that is already started.
            usersCombiner.SetupGet(item => item.Users).Returns(() => users.ToList());
            // The snapshot stream holds the bytes 1, 2 and 3, which the media test downloads back.
            session.Init(new[] { CreateScreenController() }, usersCombiner.Object, new Mock<ICameraLaunchingSettings>().Object,
                new CommandsHolder(() => { }, () => { }), info, null, Guid.NewGuid(), null, new MemoryStream(new byte[] { 1, 2, 3 }),
                eventsProducer.Object, null);
            session.Start();
        }

        public void Dispose()
        {
            session.Dispose();
        }

        /// <summary>
        /// A started screen source with one H264 profile streaming as "/Cam1/profile1".
        /// </summary>
        private IStreamingController CreateScreenController()
        {
            var resolution = new VideoResolution("720p", 1280, 720, default(VideoSourceOrientation));
            var encoder = new Mock<IEncoderConfigurationForVideo>();
            encoder.SetupGet(item => item.Token).Returns("encoder1");
            encoder.SetupGet(item => item.Name).Returns("H264 720p");
            encoder.SetupGet(item => item.Encoding).Returns(EncodingType.H264);
            encoder.SetupGet(item => item.Resolution).Returns(resolution);
            encoder.SetupGet(item => item.Fps).Returns(25);
            var runtimeInfo = new Mock<IMediaProfileRuntimeInfo>();
            // The stream name and the runtime URI share the path /Cam1/profile1. The session
            // answers with that path under the camera's own address and port.
            runtimeInfo.SetupGet(item => item.StreamName).Returns("/Cam1/profile1");
            runtimeInfo.Setup(item => item.GetStreamUri(It.IsAny<StreamingTransport>())).Returns("rtsp://127.0.0.9:1554/Cam1/profile1");
            var profile = new Mock<IMediaProfile>();
            profile.SetupGet(item => item.Token).Returns("profile1");
            profile.SetupGet(item => item.Name).Returns("Profile 1");
            profile.SetupGet(item => item.HasVideoSource).Returns(true);
            profile.SetupGet(item => item.HasVideoEncoder).Returns(true);
            profile.SetupGet(item => item.VideoEncoderConfiguration).Returns(encoder.Object);
            profile.SetupGet(item => item.IsStarted).Returns(true);
            profile.SetupGet(item => item.RuntimeInfo).Returns(runtimeInfo.Object);
            var sessionConfiguration = new Mock<IStreamingSessionConfiguration>();
            sessionConfiguration.SetupGet(item => item.Profiles).Returns(new[] { profile.Object });
            sessionConfiguration.SetupGet(item => item.VideoEncoderConfigurations).Returns(new[] { encoder.Object });
            sessionConfiguration.SetupGet(item => item.AudioEncoderConfigurations).Returns(new IEncoderConfigurationForAudio[0]);
            var streamingConfiguration = new Mock<IStreamingConfiguration>();
            streamingConfiguration.SetupGet(item => item.MediaSource).Returns(mediaSource.Object);
            streamingConfiguration.SetupGet(item => item.StreamingSessionConfiguration).Returns(sessionConfiguration.Object);
            streamingConfiguration.SetupGet(item => item.SourceConnectionMode).Returns(new VideoModeEx(1280, 720, 25));
            mediaSource.SetupGet(item => item.HasVideo).Returns(true);
            mediaSource.SetupGet(item => item.IsTransientRdpAlias).Returns(true);
            mediaSource.SetupGet(item => item.ProtocolIdentityName).Returns("Screen1");
            // The media source and the configuration point at each other. The events test raises
            // its alarm for this same mediaSource mock.
            mediaSource.SetupGet(item => item.StreamingConfiguration).Returns(streamingConfiguration.Object);
            var controller = new Mock<IStreamingController>();
            controller.SetupGet(item => item.StreamingConfiguration).Returns(streamingConfiguration.Object);
            return controller.Object;
        }

        internal static XElement Call(string uri, string ns, string action, string body, string header = "")
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = string.Format("application/soap+xml; charset=utf-8; action=\"{0}/{1}\"", ns, action);
            // The header goes into s:Header and the body into s:Body. An empty header argument
            // gives an empty Header element.
            var envelope = string.Format("<s:Envelope xmlns:s=\"{0}\"><s:Header>{2}</s:Header><s:Body>{1}</s:Body></s:Envelope>", Soap, body, header);
            var bytes = Encoding.UTF8.GetBytes(envelope);
            using (var stream = request.GetRequestStream())
                stream.Write(bytes, 0, bytes.Length);
            try
            {
                using (var response = request.GetResponse())
                    return XDocument.Load(response.GetResponseStream()).Root.Element(Soap + "Body").Elements().First();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                    throw new InvalidOperationException(reader.ReadToEnd(), ex);
            }
        }

        private static string Addressing(string action, string to)
        {
            // Each call gets a fresh MessageID, and To is the endpoint the request is sent to.
            return string.Format("<a:Action xmlns:a=\"http://www.w3.org/2005/08/addressing\">{0}</a:Action><a:MessageID xmlns:a=\"http://www.w3.org/2005/08/addressing\">urn:uuid:{1}</a:MessageID><a:To xmlns:a=\"http://www.w3.org/2005/08/addressing\">{2}</a:To>",
                action, Guid.NewGuid(), to);
        }

        private static string UsernameToken(string user, string password, string created)
        {
            var nonce = Guid.NewGuid().ToByteArray();
            // Each call uses a new 16-byte nonce taken from a GUID. The digest is computed from
            // the password, the raw nonce bytes and the created text, and the nonce itself is sent
            // in Base64.
            return string.Format("<Security xmlns=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\"><UsernameToken><Username>{0}</Username>" +
                "<Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest\">{1}</Password>" +
                "<Nonce EncodingType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary\">{2}</Nonce>" +
                "<Created xmlns=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\">{3}</Created></UsernameToken></Security>",
                user, SecurityHeader.ComputePasswordDigest(password, nonce, created), Convert.ToBase64String(nonce), created);
        }

        [Fact]
        public void DeviceAndMediaAnswerWithTheStreamAndSnapshot()
        {
            var answer = Call(session.DeviceUri, Tds, "GetDeviceInformation", "<GetDeviceInformation xmlns=\"" + Tds + "\"/>");
            Assert.Equal("Maker", (string)answer.Element(XName.Get("Manufacturer", Tds)));

            var profiles = Call(session.MediaUri, Trt, "GetProfiles", "<GetProfiles xmlns=\"" + Trt + "\"/>");
            Assert.Equal("profile1", (string)profiles.Element(XName.Get("Profiles", Trt)).Attribute("token"));

            var streamUri = Call(session.MediaUri, Trt, "GetStreamUri", "<GetStreamUri xmlns=\"" + Trt + "\"><ProfileToken>profile1</ProfileToken></GetStreamUri>");
            Assert.Equal("rtsp://127.0.0.1:8554/Cam1/profile1", streamUri.Descendants().First(item => item.Name.LocalName == "Uri").Value);

            var snapshotUri = Call(session.MediaUri, Trt, "GetSnapshotUri", "<GetSnapshotUri xmlns=\"" + Trt + "\"><ProfileToken>profile1</ProfileToken></GetSnapshotUri>")
                .Descendants().First(item => item.Name.LocalName == "Uri").Value;
            // The snapshot URI serves exactly the three bytes that were passed to Init.
            using (var client = new WebClient())
                Assert.Equal(new byte[] { 1, 2, 3 }, client.DownloadData(snapshotUri));
        }

        private string Subscribe(string filter)
        {
            // WS-Addressing needs the full action URI, while Call takes the same action relative
            // to the event namespace.
            const string createAction = Tev + "/EventPortType/CreatePullPointSubscriptionRequest";
            // With no filter the request has no Filter element. Otherwise the expression is sent
            // in the ConcreteSet dialect.
            var topic = filter == null ? "" : "<Filter><TopicExpression xmlns=\"http://docs.oasis-open.org/wsn/b-2\" " +
                "Dialect=\"http://www.onvif.org/ver10/tev/topicExpression/ConcreteSet\">" + filter + "</TopicExpression></Filter>";
            var created = Call(session.EventUri, Tev, "EventPortType/CreatePullPointSubscriptionRequest",
                "<CreatePullPointSubscription xmlns=\"" + Tev + "\">" + topic + "<InitialTerminationTime>PT60S</InitialTerminationTime></CreatePullPointSubscription>",
                Addressing(createAction, session.EventUri));
            // The first Address element in the answer is the new subscription's endpoint, which
            // Pull posts to.
            return created.Descendants().First(item => item.Name.LocalName == "Address").Value;
        }

        private static XElement[] Pull(string subscriptionUri)
        {
            const string pullAction = Tev + "/PullPointSubscription/PullMessagesRequest";
            // The request waits at most one second and asks for at most ten messages.
            var pulled = Call(subscriptionUri, Tev, "PullPointSubscription/PullMessagesRequest",
                "<PullMessages xmlns=\"" + Tev + "\"><Timeout>PT1S</Timeout><MessageLimit>10</MessageLimit></PullMessages>",
                Addressing(pullAction, subscriptionUri));
            // Keeps only the NotificationMessage children of the answer.
            return pulled.Elements().Where(item => item.Name.LocalName == "NotificationMessage").ToArray();
        }

        [Fact]
        public void PullPointHandsOutTheMotionAlarm()
        {
            // All three subscriptions exist before the event is raised, so each one could receive
            // it.
            var subscriptionUri = Subscribe(null);
            // A filter takes the alarm with all topics below it, and not a topic below the alarm.
            var belowAndSelfUri = Subscribe("tns1:VideoSource/MotionAlarm//.");
            var belowOnlyUri = Subscribe("tns1:VideoSource/MotionAlarm/Other");

            // Raises NewEvent on the mocked producer for the controller's media source, with
            // MotionAlarm set to true.
            eventsProducer.Raise(item => item.NewEvent += null, new CameraEventsProducerEventArgs(mediaSource.Object, CameraEventType.MotionAlarm, true));

            var messages = Pull(subscriptionUri);
            // A matching message must carry the MotionAlarm topic and a State item whose value is
            // true.
            Assert.Contains(messages, message => message.Descendants().Any(item => item.Name.LocalName == "Topic" && item.Value == "tns1:VideoSource/MotionAlarm")
                && message.Descendants().Any(item => (string)item.Attribute("Name") == "State" && (string)item.Attribute("Value") == "true"));
            Assert.NotEmpty(Pull(belowAndSelfUri));
            Assert.Empty(Pull(belowOnlyUri));
        }

        [Fact]
        public void WithAUserOnlyTheRightDigestIsAnswered()
        {
            // Once a user exists, requests must carry a valid digest. The users mock picks this
            // user up without a restart.
            users.Add(new CameraUser("admin", "secret", CameraUserLevel.Administrator, true));
            var body = "<GetScopes xmlns=\"" + Tds + "\"/>";
            // Created is the current UTC time to the second with a Z suffix, and the same value is
            // used for both requests.
            var created = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

            Assert.NotEmpty(Call(session.DeviceUri, Tds, "GetScopes", body, UsernameToken("admin", "secret", created)).Elements());
            // A wrong password makes the server reply with an HTTP error, which Call turns into
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => Call(session.DeviceUri, Tds, "GetScopes", body, UsernameToken("admin", "wrong", created)));
        }
    }
}
