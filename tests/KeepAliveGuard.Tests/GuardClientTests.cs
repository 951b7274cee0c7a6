using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Camera.UI;
using Xunit;

namespace KeepAliveGuard.Tests
{
    /// <summary>
    /// One ping of the camera program's GuardClient against a pipe server that reads each line
    /// with the guard's own JSON reader and answers as the guard does. GuardClient takes its pipe
    /// name from the user SID (Windows only), so the test gives it one.
    /// </summary>
    public class GuardClientTests
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;

        [Theory]
        [InlineData("{\"ok\":true}", true)]
        [InlineData("{\"ok\":false,\"err\":\"not registered process id\"}", false)]
        [InlineData("{\"ok\":false,\"err\":\"bad json\"}", false)]
        [InlineData("{\"ok\":false,\"err\":\"unknown op\"}", false)]
        public void GuardReplyToPingDecidesConnectionAndReRegistration(string pingReply, bool connected)
        {
            var pipeName = "Guard.test." + Guid.NewGuid().ToString("N") + ".pi";
            var client = new GuardClient();
            Set(client, "pipeName", pipeName);
            Set(client, "connectTimeoutMs", 5000);
            Set(client, "ackTimeoutMs", 5000);
            Set(client, "pid", 4242);
            Set(client, "exePath", @"C:\Camera\Camera.UI.exe");
            Set(client, "exeArgs", "-minimized \"a b\"");

            var received = new List<GuardMessage>();
            var server = new NamedPipeServerStream[1];
            var serving = Task.Run(() => Serve(pipeName, pingReply, received, server));

            typeof(GuardClient).GetMethod("PingTimerCallback", Flags).Invoke(client, new object[] { null });
            lock (server) { server[0]?.Dispose(); }
            serving.Wait(5000);

            Assert.Equal(connected, client.IsConnectedToGuard);
            var ops = received.Select(m => m.Operation.ToLowerInvariant()).ToArray();
            Assert.Equal(connected ? new[] { "ping" } : new[] { "ping", "unregister", "register" }, ops);
            Assert.All(received, m => Assert.Equal(4242, m.ExeProcessId));
            if (!connected)
            {
                Assert.Equal(@"C:\Camera\Camera.UI.exe", received[2].ExeFullPath);
                Assert.Equal("-minimized \"a b\"", received[2].ExeLaunchArgs);
            }
        }

        private static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, Flags).SetValue(target, value);
        }

        /// <summary>
        /// Accepts connections until its stream is disposed, reading each request line with the
        /// guard's reader and answering a ping with the given reply and anything else with ok.
        /// The next instance listens before a connection is served, so no request finds none.
        /// </summary>
        private static void Serve(string pipeName, string pingReply, List<GuardMessage> received, NamedPipeServerStream[] current)
        {
            var read = typeof(Guard).GetMethod("DeserializeFromJson", BindingFlags.Static | BindingFlags.NonPublic);
            NamedPipeServerStream Listen()
            {
                lock (current)
                {
                    return current[0] = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                }
            }

            try
            {
                var server = Listen();
                while (true)
                {
                    server.WaitForConnection();
                    var connection = server;
                    server = Listen();
                    using (var reader = new StreamReader(connection))
                    using (var writer = new StreamWriter(connection) { AutoFlush = true })
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            var msg = (GuardMessage)read.Invoke(null, new object[] { line });
                            lock (received) { received.Add(msg); }
                            writer.WriteLine(msg.Operation.ToLowerInvariant() == "ping" ? pingReply : "{\"ok\":true}");
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The test disposed the stream: serving ends.
            }
        }
    }
}
