/*
 * Runs a small HTTP/1.1 JSON server on a loopback port chosen by the OS, so that local processes
 * can query and drive the camera launcher through ILocalControlService. Start binds the listener,
 * starts a background accept thread and records the bound port and current mode in InstanceRecord.
 * The accept thread hands each connection to the thread pool. There, ReadRequest parses and checks
 * one request, Route maps the path and method to a service call, and WriteResponse sends one JSON
 * reply before the connection closes. The volatile stopped flag and lifecycleLock coordinate
 * Start, the accept loop and Dispose, which deletes the instance record.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Camera.UI.ViewModel;
using log4net;

namespace Camera.UI.LocalControl
{
    internal sealed class LocalControlHost : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LocalControlHost));

        /// <summary>
        /// The cap covers the request line plus every header byte, counted as bytes arrive, so an
        /// oversized head is rejected with 431 before it is parsed.
        /// </summary>
        private const int MaxHeaderBytes = 16 * 1024;
        /// <summary>
        /// Requests whose declared Content-Length exceeds this get 413. Because the cap is small,
        /// the later cast of the length to int cannot overflow.
        /// </summary>
        private const int MaxBodyBytes = 64 * 1024;
        /// <summary>
        /// Applied to both receive and send on each client socket, so a silent or slow peer ties up
        /// its pool task for a bounded time only.
        /// </summary>
        private const int SocketTimeoutMs = 5000;

        private readonly ILocalControlService service;
        private readonly object lifecycleLock = new object();
        private TcpListener listener;
        private Thread acceptThread;
        /// <summary>
        /// Volatile because the accept thread reads it without taking lifecycleLock. Once set it is
        /// never cleared, so the accept loop ends for good.
        /// </summary>
        private volatile bool stopped;
        /// <summary>
        /// Stays 0 until Start has bound the listener. After that it holds the OS-assigned
        /// ephemeral port.
        /// </summary>
        private int boundPort;

        public LocalControlHost(CameraLauncherViewModel launcher)
        {
            service = new LocalControlService(launcher);
        }

        public int BoundPort => boundPort;

        public void Start()
        {
            lock (lifecycleLock)
            {
                if (listener == null)
                {
                    // Port 0 asks the OS for any free port, and binding to IPAddress.Loopback
                    // keeps the socket unreachable from other machines.
                    listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    boundPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                }

                acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "camera-ui-local-control" };
                acceptThread.Start();
            }

            // The status is read outside the lock, so a concurrent Dispose is not held up by the
            // service call. A failing status call only leaves the recorded mode null.
            string lastMode = null;
            try
            {
                lastMode = service.GetStatus().Mode;
            }
            catch
            {
            }

            lock (lifecycleLock)
            {
                // Dispose sets stopped under the same lock and deletes the record after releasing
                // it. Skipping the write here keeps a record written after that delete from being
                // left behind. If this write wins the race instead, the later delete removes it.
                if (stopped)
                {
                    return;
                }

                InstanceRecord.Write(boundPort, lastMode);
            }

            Log.Info("LocalControlHost listening on " + boundPort + " for the local control API.");
        }

        private void AcceptLoop()
        {
            // Exits when Dispose stops the listener. The blocked AcceptTcpClient then throws, and
            // the catch below sees stopped and returns instead of logging.
            while (!stopped)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception exception)
                {
                    if (stopped)
                    {
                        return;
                    }

                    Log.Warn("AcceptTcpClient failed.", exception);
                    continue;
                }

                // Each connection runs on the thread pool, so one slow client does not delay
                // accepting the next. Any exception escaping HandleClient, including one from a
                // service call or from unescaping, is logged here, and the client is still
                // disposed by HandleClient's using.
                Task.Run(() =>
                {
                    try
                    {
                        HandleClient(client);
                    }
                    catch (Exception exception)
                    {
                        Log.Warn("A local control request failed unexpectedly.", exception);
                    }
                });
            }
        }

        private void HandleClient(TcpClient client)
        {
            using (client)
            {
                client.ReceiveTimeout = SocketTimeoutMs;
                client.SendTimeout = SocketTimeoutMs;

                using (var stream = client.GetStream())
                {
                    string method;
                    string path;
                    string body;
                    // Any non-200 result is itself the error status to send, such as 400, 403, 413
                    // or 431, and the request is never routed.
                    var readStatus = ReadRequest(stream, out method, out path, out body);
                    if (readStatus != 200)
                    {
                        WriteResponse(stream, readStatus, ErrorBody(readStatus));
                        return;
                    }

                    // Exactly one request is served per connection. The response says Connection:
                    // close, and the client is disposed when this returns.
                    Route(stream, method, path, body);
                }
            }
        }

        /// <summary>
        /// Paths are matched exactly and case-sensitively. A known path with the wrong method gets
        /// 405, and an unknown path gets 404. Except for the two prefix routes, a query string
        /// makes the path fail to match.
        /// </summary>
        private void Route(NetworkStream stream, string method, string path, string body)
        {
            if (path == "/status")
            {
                if (method != "GET")
                {
                    WriteResponse(stream, 405, ErrorBody(405));
                    return;
                }

                WriteResponse(stream, 200, service.GetStatus().ToJson());
                return;
            }

            if (path == "/start" || path == "/stop" || path == "/restart")
            {
                if (method != "POST")
                {
                    WriteResponse(stream, 405, ErrorBody(405));
                    return;
                }

                AckResponse ackResult;
                if (path == "/start")
                {
                    ackResult = service.Start();
                }
                else if (path == "/stop")
                {
                    ackResult = service.Stop();
                }
                else
                {
                    ackResult = service.Restart();
                }

                // An accepted command gets 202. A rejection with a positive retry delay gets 503
                // plus a Retry-After header. Any other rejection gets 409.
                if (ackResult.Accepted)
                {
                    WriteResponse(stream, 202, ackResult.ToJson());
                }
                else if (ackResult.RetryAfterSeconds > 0)
                {
                    WriteResponse(stream, 503, ackResult.ToJson(), ackResult.RetryAfterSeconds);
                }
                else
                {
                    WriteResponse(stream, 409, ackResult.ToJson());
                }
                return;
            }

            if (path == "/onvif/users")
            {
                if (method == "GET")
                {
                    WriteResponse(stream, 200, service.GetOnvifUsers().ToJson());
                }
                else if (method == "PUT")
                {
                    int putCode;
                    // The result object picks its own status code and body through ToHttp, so this
                    // route passes on whatever code it chooses.
                    var putBody = service.PutOnvifUsers(body).ToHttp(out putCode);
                    WriteResponse(stream, putCode, putBody);
                }
                else
                {
                    WriteResponse(stream, 405, ErrorBody(405));
                }
                return;
            }

            const string pullInfoPrefix = "/onvif/pull-info";
            // Matches the bare path or the path followed by a query string, so a path such as
            // "/onvif/pull-infoX" falls through to 404.
            if (path == pullInfoPrefix || path.StartsWith(pullInfoPrefix + "?", StringComparison.Ordinal))
            {
                if (method != "GET")
                {
                    WriteResponse(stream, 405, ErrorBody(405));
                    return;
                }

                var profileToken = GetQueryParam(path, "profileToken");
                var pullInfoResult = service.GetPullInfo(profileToken);
                // A result that is not launched is answered with 409, but its JSON body is still
                // sent so the caller can read it.
                WriteResponse(stream, pullInfoResult.IsLaunched ? 200 : 409, pullInfoResult.ToJson());
                return;
            }

            if (path == "/media-sources")
            {
                if (method != "GET")
                {
                    WriteResponse(stream, 405, ErrorBody(405));
                    return;
                }

                WriteResponse(stream, 200, service.GetMediaSources().ToJson());
                return;
            }

            const string mediaSourcesPrefix = "/media-sources/";
            // The exact "/media-sources" path was handled above, so this branch only sees a
            // trailing id segment, which may be empty.
            if (path.StartsWith(mediaSourcesPrefix, StringComparison.Ordinal))
            {
                // Example: "/media-sources/cam%201?x=1" gives "cam%201", then "cam 1" after the
                // query is cut off and the id is unescaped.
                var sourceId = path.Substring(mediaSourcesPrefix.Length);
                var queryIndex = sourceId.IndexOf('?');
                if (queryIndex >= 0)
                {
                    sourceId = sourceId.Substring(0, queryIndex);
                }

                sourceId = Uri.UnescapeDataString(sourceId);

                if (method == "PATCH")
                {
                    int patchCode;
                    var patchBody = service.PatchMediaSource(sourceId, body).ToHttp(out patchCode);
                    WriteResponse(stream, patchCode, patchBody);
                }
                else if (method == "GET")
                {
                    // No single-source lookup is used here: the full list is fetched and searched,
                    // and a miss becomes 404.
                    var source = service.GetMediaSources().Find(sourceId);
                    if (source == null)
                    {
                        WriteResponse(stream, 404, ErrorBody(404));
                    }
                    else
                    {
                        WriteResponse(stream, 200, source.ToJson());
                    }
                }
                else
                {
                    WriteResponse(stream, 405, ErrorBody(405));
                }
                return;
            }

            WriteResponse(stream, 404, ErrorBody(404));
        }

        /// <summary>
        /// Reads one HTTP/1.1 request off the stream: request line, headers, and a Content-Length body. Enforces the loopback-origin
        /// boundary (Host must be loopback; a present Origin must be loopback too) and the request/body size caps.
        /// </summary>
        private static int ReadRequest(NetworkStream stream, out string method, out string path, out string body)
        {
            method = null;
            path = null;
            body = string.Empty;

            var header = new MemoryStream();
            var one = new byte[1];
            // Counts consecutive CR or LF bytes. The fourth in a row marks the blank line
            // "\r\n\r\n" that ends the header block. Bytes are read one at a time so nothing past
            // the headers is consumed and the body stays on the stream.
            var crlfRun = 0;
            while (true)
            {
                int read;
                try
                {
                    read = stream.Read(one, 0, 1);
                }
                catch
                {
                    return 400;
                }

                // A read of 0 means the peer closed before the headers ended, and that is treated
                // as a malformed request.
                if (read == 0)
                {
                    return 400;
                }

                header.WriteByte(one[0]);
                if (one[0] == '\r' || one[0] == '\n')
                {
                    crlfRun++;
                    if (crlfRun == 4)
                    {
                        break;
                    }
                }
                else
                {
                    crlfRun = 0;
                }

                if (header.Length > MaxHeaderBytes)
                {
                    return 431;
                }
            }

            // Splitting on CRLF leaves empty trailing entries, and the header loop below stops at
            // the first empty one.
            var lines = Encoding.ASCII.GetString(header.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0)
            {
                return 400;
            }

            var requestLine = lines[0].Split(' ');
            // Needs method, target and version. Only the first two are kept, and the version is
            // not checked.
            if (requestLine.Length < 3)
            {
                return 400;
            }

            method = requestLine[0];
            path = requestLine[1];

            string host = null;
            string origin = null;
            string contentLengthRaw = null;
            for (var i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                if (line.Length == 0)
                {
                    break;
                }

                var colon = line.IndexOf(':');
                // A header line with no colon, or one starting with a colon, rejects the whole
                // request. Repeated headers keep their last value.
                if (colon <= 0)
                {
                    return 400;
                }

                var name = line.Substring(0, colon).Trim();
                var value = line.Substring(colon + 1).Trim();
                if (string.Equals(name, "Host", StringComparison.OrdinalIgnoreCase))
                {
                    host = value;
                }
                else if (string.Equals(name, "Origin", StringComparison.OrdinalIgnoreCase))
                {
                    origin = value;
                }
                else if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    contentLengthRaw = value;
                }
            }

            // Host is required. For example, "localhost:8080" passes after its port is stripped,
            // while any other host name yields 403.
            if (host == null)
            {
                return 400;
            }

            if (!IsLoopbackHost(host))
            {
                return 403;
            }

            if (origin != null && !IsLoopbackOrigin(origin))
            {
                return 403;
            }

            long contentLength;
            if (contentLengthRaw != null)
            {
                if (!long.TryParse(contentLengthRaw, out contentLength))
                {
                    return 400;
                }

                if (contentLength > MaxBodyBytes)
                {
                    return 413;
                }
            }
            else
            {
                contentLength = 0L;
            }

            // A missing, zero or negative Content-Length means no body is read, and body stays
            // empty.
            if (contentLength <= 0)
            {
                return 200;
            }

            var bodyBytes = new byte[(int)contentLength];
            var total = 0;
            try
            {
                // A single Read may return fewer bytes than asked for, so reading continues until
                // the declared length has arrived. An early close or a timeout exception yields
                // 400.
                while (total < contentLength)
                {
                    var chunk = stream.Read(bodyBytes, total, (int)contentLength - total);
                    if (chunk <= 0)
                    {
                        return 400;
                    }

                    total += chunk;
                }
            }
            catch
            {
                return 400;
            }

            body = Encoding.UTF8.GetString(bodyBytes, 0, total);
            return 200;
        }

        /// <summary>
        /// Always sends one complete response. Content-Length is the UTF-8 byte count of the body,
        /// not its character count. A write failure, such as the peer having gone away, is logged
        /// and swallowed so the caller can still dispose the connection.
        /// </summary>
        private static void WriteResponse(NetworkStream stream, int statusCode, string jsonBody, int retryAfterSeconds = 0)
        {
            var bodyBytes = Encoding.UTF8.GetBytes(jsonBody ?? string.Empty);
            var response = new StringBuilder(160);
            response.Append("HTTP/1.1 ").Append(statusCode).Append(' ').Append(ReasonPhrase(statusCode)).Append("\r\n");
            response.Append("Content-Type: application/json; charset=utf-8\r\n");
            response.Append("Content-Length: ").Append(bodyBytes.Length).Append("\r\n");
            if (retryAfterSeconds > 0)
            {
                response.Append("Retry-After: ").Append(retryAfterSeconds).Append("\r\n");
            }

            response.Append("Connection: close\r\n");
            response.Append("\r\n");

            var headBytes = Encoding.ASCII.GetBytes(response.ToString());
            try
            {
                stream.Write(headBytes, 0, headBytes.Length);
                if (bodyBytes.Length > 0)
                {
                    stream.Write(bodyBytes, 0, bodyBytes.Length);
                }

                stream.Flush();
            }
            catch (Exception exception)
            {
                Log.Warn("Failed to write a local control response.", exception);
            }
        }

        private static bool IsLoopbackHost(string hostHeader)
        {
            var host = StripPort(hostHeader);
            return string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "::1", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsLoopbackOrigin(string origin)
        {
            const string scheme = "://";
            // A value with no "://" is rejected. Otherwise everything after the scheme separator
            // goes through the same host check as the Host header.
            var schemeIndex = origin.IndexOf(scheme, StringComparison.Ordinal);
            if (schemeIndex < 0)
            {
                return false;
            }

            return IsLoopbackHost(origin.Substring(schemeIndex + scheme.Length));
        }

        private static string StripPort(string hostPort)
        {
            if (string.IsNullOrEmpty(hostPort))
            {
                return hostPort;
            }

            // In the bracketed form the brackets are kept. For example, "[::1]:80" becomes
            // "[::1]". Unbracketed values are cut at the first colon, so "localhost:8080" becomes
            // "localhost".
            if (hostPort[0] == '[')
            {
                var closing = hostPort.IndexOf(']');
                return closing > 0 ? hostPort.Substring(0, closing + 1) : hostPort;
            }

            var colon = hostPort.IndexOf(':');
            return colon >= 0 ? hostPort.Substring(0, colon) : hostPort;
        }

        /// <summary>
        /// Returns the first pair whose key matches exactly and case-sensitively. Example:
        /// "?profileToken=a%20b&amp;x=1" yields "a b". A key with no "=" yields an empty string,
        /// and a missing key or a failed unescape yields null.
        /// </summary>
        private static string GetQueryParam(string pathAndQuery, string name)
        {
            var queryIndex = pathAndQuery.IndexOf('?');
            if (queryIndex < 0)
            {
                return null;
            }

            var pairs = pathAndQuery.Substring(queryIndex + 1).Split('&');
            for (var i = 0; i < pairs.Length; i++)
            {
                var pair = pairs[i];
                var equalsIndex = pair.IndexOf('=');
                var key = equalsIndex < 0 ? pair : pair.Substring(0, equalsIndex);
                if (!string.Equals(key, name, StringComparison.Ordinal))
                {
                    continue;
                }

                try
                {
                    return equalsIndex < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(equalsIndex + 1));
                }
                catch
                {
                    return null;
                }
            }

            return null;
        }

        private static string ErrorBody(int statusCode)
        {
            // The reason phrase becomes the code field. For example, 404 produces {"code":"Not
            // Found",...,"status":404}.
            return "{\"code\":\"" + ReasonPhrase(statusCode) + "\",\"message\":\"The request could not be completed as submitted.\",\"status\":" + statusCode + "}";
        }

        private static string ReasonPhrase(int code)
        {
            switch (code)
            {
                case 200:
                    return "OK";
                case 202:
                    return "Accepted";
                case 400:
                    return "Bad Request";
                case 403:
                    return "Forbidden";
                case 404:
                    return "Not Found";
                case 405:
                    return "Method Not Allowed";
                case 409:
                    return "Conflict";
                case 413:
                    return "Payload Too Large";
                case 431:
                    return "Request Header Fields Too Large";
                case 503:
                    return "Service Unavailable";
                // Any status not listed, including a code chosen by ToHttp, is labelled with this
                // phrase while the numeric status is still sent.
                default:
                    return "Internal Server Error";
            }
        }

        public void Stop()
        {
            Dispose();
        }

        /// <summary>
        /// Can be called more than once: the stopped check under the lock lets only the first call
        /// stop the listener and delete the record. Stopping the listener also ends the accept
        /// loop, but connections already being handled run to completion.
        /// </summary>
        public void Dispose()
        {
            lock (lifecycleLock)
            {
                if (stopped)
                {
                    return;
                }

                stopped = true;
                try
                {
                    listener?.Stop();
                }
                catch (Exception exception)
                {
                    Log.Warn("Failed to stop the local control listener.", exception);
                }
            }

            InstanceRecord.Delete();
            Log.Info("LocalControlHost stopped.");
        }
    }
}
