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
        private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        private readonly CameraSession session = new CameraSession();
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
            usersCombiner.SetupGet(item => item.Users).Returns(new List<CameraUser>());
            session.Init(new IStreamingController[0], usersCombiner.Object, new Mock<ICameraLaunchingSettings>().Object,
                new CommandsHolder(() => { }, () => { }), info, null, Guid.NewGuid(), null, new MemoryStream(new byte[] { 1, 2, 3 }),
                new Mock<ICameraEventsProducer>().Object, null);
            session.Start();
        }

        public void Dispose()
        {
            session.Dispose();
        }

        private XElement Call(string uri, string ns, string action, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = string.Format("application/soap+xml; charset=utf-8; action=\"{0}/{1}\"", ns, action);
            var envelope = string.Format("<s:Envelope xmlns:s=\"{0}\"><s:Body>{1}</s:Body></s:Envelope>", Soap, body);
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

        [Fact]
        public void DeviceServiceAnswersGetDeviceInformation()
        {
            const string tds = "http://www.onvif.org/ver10/device/wsdl";
            var answer = Call(session.DeviceUri, tds, "GetDeviceInformation", "<GetDeviceInformation xmlns=\"" + tds + "\"/>");
            Assert.Equal("Maker", (string)answer.Element(XName.Get("Manufacturer", tds)));
        }
    }
}
