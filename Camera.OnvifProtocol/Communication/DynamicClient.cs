/*
 * Wraps a WCF message encoder so that incoming SOAP replies are rewritten as text before parsing,
 * and outgoing buffered messages can optionally be written with an XML declaration. The factory
 * builds one wrapper around the parent factory's encoder and a new wrapper for each session
 * encoder, passing the same service URL and flag to both. On reading, the buffered overload copies
 * the bytes and calls the stream overload. That overload patches the raw XML by string replacement
 * and parses it. For SOAP 1.2 with WS-Addressing 1.0 it then fills in missing addressing headers
 * and points To at the service host and port. All other members forward to the parent encoder.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text;
using System.Xml;
using Camera.OnvifProtocol.Search;

namespace Camera.OnvifProtocol.Communication
{
    /// <summary>
    /// Decorator over parentEncoder, where serviceUrl supplies the host and port used to repair
    /// addresses and addXmlVersionLine selects the custom buffered write path.
    /// </summary>
    internal class IncomingMessageFixerMessageEncoder : MessageEncoder
    {
        private readonly MessageEncoder parentEncoder;
        private readonly string serviceUrl;
        private readonly bool addXmlVersionLine;

        public IncomingMessageFixerMessageEncoder(MessageEncoder parentEncoder, string serviceUrl, bool addXmlVersionLine)
        {
            this.parentEncoder = parentEncoder;
            this.serviceUrl = serviceUrl;
            this.addXmlVersionLine = addXmlVersionLine;
        }

        #region Overrides of MessageEncoder

        /// <summary>
        /// Content type, media type and version all come from the parent, so the wrapper is matched
        /// to content exactly as the parent would be.
        /// </summary>
        public override string ContentType
        {
            get { return parentEncoder.ContentType; }
        }

        public override string MediaType
        {
            get { return parentEncoder.MediaType; }
        }

        public override MessageVersion MessageVersion
        {
            get { return parentEncoder.MessageVersion; }
        }

        /// <summary>
        /// Reads the whole stream into one string, rewrites it, then parses a new stream built from
        /// it. Disposing the reader in finally also closes the incoming stream.
        /// </summary>
        public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
        {
            StreamReader streamReader = null;
            try
            {
                streamReader = new StreamReader(stream);
                var xmlMessage = streamReader.ReadToEnd();

                // Removes this default namespace declaration wherever it occurs as text, before
                // any other rewrite.
                xmlMessage = xmlMessage.Replace("xmlns=\"http://schemas.microsoft.com/2004/09/ServiceModel/Diagnostics\"", "");
                
                var encoderMessageVersion = MessageVersion;
                // The flag selects both the envelope patches below and the header repair after
                // parsing.
                var isSoap12WsAddressing10 = Equals(MessageVersion, MessageVersion.Soap12WSAddressing10);
                if (isSoap12WsAddressing10)
                {
                    // The marker checks are tried in order, and only the first one that matches
                    // patches the text.
                    if (IncomingMessageFixerUtils.IsExacq(@"<Envelope xmlns=""http://schemas.xmlsoap.org/soap/envelope/"">", xmlMessage, contentType))
                    {
                        // avoid namespace mismatches
                        xmlMessage = xmlMessage.Replace("http://schemas.xmlsoap.org/soap/envelope/",
                                     "http://www.w3.org/2003/05/soap-envelope");

                        // add necessary headers to message body
                        xmlMessage = xmlMessage.Replace("<Body", "<Header>" + IncomingMessageFixerUtils.CreateMissingHeaders(@"<Envelope xmlns=""http://schemas.xmlsoap.org/soap/envelope/"">", serviceUrl) + "</Header><Body");
                    }
                    else if (IncomingMessageFixerUtils.IsAvigilon(@"<soap-env:Envelope", xmlMessage))
                    {
                        // add necessary headers to message body
                        xmlMessage = xmlMessage.Replace("<soap-env:Body", IncomingMessageFixerUtils.CreateMissingHeaders("<soap-env:Envelope", serviceUrl) + "<soap-env:Body");
                    }
                    else if (IncomingMessageFixerUtils.IsDahua(@"<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">", xmlMessage))
                    {
                        // Inserts the generated headers directly before the body element, with no
                        // enclosing Header element, unlike the first branch.
                        xmlMessage = xmlMessage.Replace("<s:Body", $"{IncomingMessageFixerUtils.CreateMissingHeaders("<s:Body xmlns:s=", serviceUrl)}<s:Body");
                    }
                    else if (IncomingMessageFixerUtils.IsHikvision(@"<Envelope xmlns=""http://schemas.xmlsoap.org/soap/envelope/"">", xmlMessage)
                             || IncomingMessageFixerUtils.IsHikvision(@"<soap-env:Envelope xmlns:soap-env=""http://www.w3.org/2003/05/soap-envelope"" version=""2.0"">", xmlMessage)
                             || IncomingMessageFixerUtils.IsHikvision(@"<soap-env:Envelope version=""2.0"" xmlns:soap-env=""http://www.w3.org/2003/05/soap-envelope"">", xmlMessage)
                             || IncomingMessageFixerUtils.IsHikvision(@"<soap-env:Envelope xmlns:soap-env=""http://www.w3.org/2003/05/soap-envelope"" xmlns=""http://www.w3.org/2005/08/addressing"">", xmlMessage)
                             || IncomingMessageFixerUtils.IsHikvision("<s:Envelope", xmlMessage))
                    {
                        // point the reply address to the port of the service
                        var from = xmlMessage.IndexOf("<wsa:Address>", StringComparison.OrdinalIgnoreCase);
                        // Both indexes are those of the first occurrence. The substring runs from
                        // the opening tag up to, but not including, the closing tag, so the
                        // closing tag survives the rewrite.
                        var to = xmlMessage.IndexOf("</wsa:Address>", StringComparison.OrdinalIgnoreCase);

                        var addressString = xmlMessage.Substring(from, to - from);
                        var addressStartIndex = addressString.IndexOf("http://", StringComparison.OrdinalIgnoreCase);

                        var uriBuilder = new UriBuilder(addressString.Substring(addressStartIndex));
                        uriBuilder.Port = new UriBuilder(serviceUrl).Port;

                        // Replaces the old opening tag and address with the tag and the rebuilt
                        // URI, and the untouched closing tag completes the element.
                        xmlMessage = xmlMessage.Remove(from, to - from).Insert(from, string.Format("<wsa:Address>{0}", uriBuilder.Uri));
                    }
                }

                // Applies to plain SOAP 1.2 discovery probe matches. It is separate from the block
                // above, which needs WS-Addressing 1.0.
                if (Equals(MessageVersion, MessageVersion.Soap12) && xmlMessage.Contains("h:ProbeMatches") && xmlMessage.Contains("http://schemas.xmlsoap.org/ws/2005/04/discovery"))
                {
                    // remove unnecessary headers
                    xmlMessage = xmlMessage.Replace(@" xmlns=""http://www.w3.org/2005/08/addressing""", "");
                    xmlMessage = xmlMessage.Replace(@" xmlns:d=""http://schemas.xmlsoap.org/ws/2005/04/discovery""", "");
                }

                XmlReader xmlReader = XmlReader.Create(CreateStreamFromString(xmlMessage));
                Message resultMessage = null;

                // Any first parse failure triggers one retry with mustUnderstand="1" rewritten to
                // "true". A second failure propagates to the caller.
                try
                {
                    resultMessage = Message.CreateMessage(xmlReader, maxSizeOfHeaders, encoderMessageVersion);
                }
                catch (Exception)
                {
                    // try again with the mustUnderstand attributes fixed
                    xmlReader = XmlReader.Create(CreateStreamFromString(System.Text.RegularExpressions.Regex.Replace(xmlMessage, "mustUnderstand=\"1\"", "mustUnderstand=\"true\"", System.Text.RegularExpressions.RegexOptions.Compiled)));
                    resultMessage = Message.CreateMessage(xmlReader, maxSizeOfHeaders, encoderMessageVersion);
                }


                // Repairs addressing headers on the parsed message in place.
                if (isSoap12WsAddressing10)
                {
                    var newMessage = resultMessage;

                    // A missing MessageId is filled with a new GUID-based id.
                    if (newMessage.Headers.MessageId == null)
                    {
                        newMessage.Headers.MessageId = new UniqueId(Guid.NewGuid());
                    }

                    if (newMessage.Headers.ReplyTo == null)
                    {
                        // A missing ReplyTo becomes the WS-Addressing 2004/08 anonymous role URI.
                        newMessage.Headers.ReplyTo = new EndpointAddress("http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous");

                    }

                    if (newMessage.Headers.To == null || newMessage.Headers.To.ToString().Contains("anonymous"))
                    {
                        var serviceUri = new Uri(serviceUrl);
                        newMessage.Headers.To = new Uri(string.Format("http://{0}:{1}", serviceUri.Host, serviceUri.Port));
                    }

                    #region Action fix

                    // An empty Action is taken from the content type through SoapHeaderParser.
                    // When that returns null, the Action stays as it was.
                    if (string.IsNullOrWhiteSpace(newMessage.Headers.Action))
                    {
                        var action = SoapHeaderParser.ExtractSoapAction(contentType);

                        if (action != null)
                        {
                            newMessage.Headers.Action = action;
                        }
                    }

                    #endregion

                    if (newMessage?.Headers?.To != null)
                    {
                        var originalTo = newMessage.Headers.To;
                        var serviceUri = new Uri(serviceUrl);

                        // A To whose host or port differs from the service URL is rebuilt with the
                        // service host and port through Extensions.ReplaceAddressAndPort.
                        if (originalTo.Host != serviceUri.Host || originalTo.Port != serviceUri.Port)
                        {
                            newMessage.Headers.To = Extensions.ReplaceAddressAndPort(originalTo, serviceUri.Host, serviceUri.Port);
                        }
                    }

                    return newMessage;
                }

                return resultMessage;
            }
            finally
            {
                streamReader?.Dispose();
            }
        }

        /// <summary>
        /// Copies just the segment's bytes before handing the pooled array back to the buffer
        /// manager, because the array may be reused once returned. The header size limit passed on
        /// is int.MaxValue.
        /// </summary>
        public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
        {
            var msgContents = new byte[buffer.Count];
            Array.Copy(buffer.Array, buffer.Offset, msgContents, 0, msgContents.Length);

            bufferManager.ReturnBuffer(buffer.Array);

            // stream holds the entire received XML message.
            var stream = new MemoryStream(msgContents);
            return ReadMessage(stream, int.MaxValue, contentType);
        }

        public override void WriteMessage(Message message, Stream stream)
        {
            // Streamed writes use the parent unchanged, so addXmlVersionLine affects only the
            // buffered write.
            parentEncoder.WriteMessage(message, stream);
        }

        /// <summary>
        /// With addXmlVersionLine set, serializes through an XmlWriter that emits the XML
        /// declaration as UTF-8 with indentation. It then copies the bytes into a pooled buffer
        /// after messageOffset bytes of leading space.
        /// </summary>
        public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
        {
            if (!addXmlVersionLine)
            {
                return parentEncoder.WriteMessage(message, maxMessageSize, bufferManager, messageOffset);
            }
            
            var stream = new MemoryStream();
            stream.Position = 0;

            var xmlWriterSettings = new XmlWriterSettings()
            {
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = false,
                Indent = true
            };

            var xmlWriter = XmlWriter.Create(stream, xmlWriterSettings);
            message.WriteMessage(xmlWriter);
            xmlWriter.Flush();

            // GetBuffer returns the internal array, which can be longer than the data. Position
            // after the flush marks the real length and is read before the stream closes.
            var messageBytes = stream.GetBuffer();

            var messageLength = (int) stream.Position;
            stream.Close();

            // For example, 300 message bytes at offset 8 take a buffer of at least 308 bytes, fill
            // positions 8 to 307, and return a segment with offset 8 and count 300.
            var totalLength = messageLength + messageOffset;
            var totalBytes = bufferManager.TakeBuffer(totalLength);

            Array.Copy(messageBytes, 0, totalBytes, messageOffset, messageLength);

            return new ArraySegment<byte>(totalBytes, messageOffset, messageLength);
        }

        public override T GetProperty<T>()
        {
            return parentEncoder.GetProperty<T>();
        }

        #endregion

        public override bool IsContentTypeSupported(string contentType)
        {
            return parentEncoder.IsContentTypeSupported(contentType);
        }

        public override IAsyncResult BeginWriteMessage(Message message, Stream stream, AsyncCallback callback, object state)
        {
            return parentEncoder.BeginWriteMessage(message, stream, callback, state);
        }

        public override void EndWriteMessage(IAsyncResult result)
        {
            parentEncoder.EndWriteMessage(result);
        }

        /// <summary>
        /// Writes the text with StreamWriter's default UTF-8 encoding, then rewinds so XmlReader
        /// starts at the beginning. The stream is left open for the reader.
        /// </summary>
        private static Stream CreateStreamFromString(string text)
        {
            var stream = new MemoryStream();
            var streamWriter = new StreamWriter(stream);
            streamWriter.Write(text);
            streamWriter.Flush();
            stream.Position = 0;
            return stream;
        }
    }

    /// <summary>
    /// Holds one shared wrapper built at construction from the parent factory's encoder and creates
    /// a new wrapper for each session encoder.
    /// </summary>
    internal class IncomingMessageFixerMessageEncoderFactory : MessageEncoderFactory
    {
        private readonly MessageEncoderFactory parentFactory;
        private readonly string serviceUrl;
        private readonly bool addXmlVersionLine;
        private readonly IncomingMessageFixerMessageEncoder incomingMessageFixerMessageEncoder;

        public IncomingMessageFixerMessageEncoderFactory(MessageEncoderFactory parentFactory, string serviceUrl, bool addXmlVersionLine)
        {
            this.parentFactory = parentFactory;
            this.serviceUrl = serviceUrl;
            this.addXmlVersionLine = addXmlVersionLine;

            incomingMessageFixerMessageEncoder = new IncomingMessageFixerMessageEncoder(parentFactory.Encoder, serviceUrl, addXmlVersionLine);
        }

        #region Overrides of MessageEncoderFactory

        public override MessageEncoder Encoder
        {
            get { return incomingMessageFixerMessageEncoder; }
        }

        public override MessageVersion MessageVersion
        {
            // Reports the wrapper's version, which in turn is the parent encoder's version.
            get { return incomingMessageFixerMessageEncoder.MessageVersion; }
        }

        public override MessageEncoder CreateSessionEncoder()
        {
            return new IncomingMessageFixerMessageEncoder(parentFactory.CreateSessionEncoder(), serviceUrl, addXmlVersionLine);
        }
        #endregion
    }   
}
