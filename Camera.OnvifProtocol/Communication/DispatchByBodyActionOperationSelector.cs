/*
 * Picks the WCF operation for an incoming SOAP message from the local name of its first body
 * element, then rebuilds the message because the original cannot be read again. The body is loaded
 * into an XmlDocument, and each element using the tt, onvifxsd or onvifschema prefix in an
 * attribute value without declaring it gets an xmlns declaration for the ONVIF schema namespace.
 * The patched document goes through a memory stream into Extensions.CreateMessage.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel.Dispatcher;
using System.Xml;
using System.ServiceModel.Channels;

using Extensions = Camera.OnvifProtocol.Extensions;


namespace Camera.OnvifProtocol.Communication
{
    /// <summary>
    /// Selects a SOAP operation by the name of the first element of the body.
    /// </summary>
    public class DispatchByBodyActionOperationSelector : IDispatchOperationSelector
    {
        /// <see cref="IDispatchOperationSelector" />
        public string SelectOperation(ref Message message)
        {
            XmlDictionaryReader messageReader = message.GetReaderAtBodyContents();
            string operation = GetOperationNameFromMessage(messageReader);

            // A message body can be read only once, so the consumed message is swapped for a
            // rebuilt copy before WCF deserializes it.
            message = CreateFixedMessage(message, messageReader);

            return operation;
        }
        
        /// <summary>
        /// Only the local name is returned and the namespace is dropped, so same-named elements
        /// from different namespaces select the same operation.
        /// </summary>
        public static string GetOperationNameFromMessage(XmlDictionaryReader bodyReader)
        {
            var qualifiedName = new XmlQualifiedName(bodyReader.LocalName, bodyReader.NamespaceURI);
            // An empty name and namespace yields an empty string.
            if (qualifiedName.IsEmpty) return string.Empty;

            return qualifiedName.Name;
        }

        private static bool CheckRequireFixONVIFschema(XmlElement element)
        {
            return CheckRequireFix(element, "onvifschema");
        }

        private static bool CheckRequireFixOnvifXsd(XmlElement element)
		{
			return CheckRequireFix(element, "onvifxsd");
        }

        private static bool CheckRequireFixTT(XmlElement element)
        {
            return CheckRequireFix(element, "tt");
        }

        private static bool CheckRequireFix(XmlElement element, string prefix)
        {
            // True when some attribute value starts with the prefix and a colon, such as
            // xsi:type="tt:Profile", yet this element itself has no xmlns:tt attribute;
            // declarations on ancestors are not checked.
            return element.Attributes.OfType<XmlAttribute>().Any(item => item.Value.StartsWith(prefix + ":"))
                && element.Attributes.OfType<XmlAttribute>().All(item => item.Name != ("xmlns:" + prefix));
        }

        private static Message CreateFixedMessage(Message message, XmlDictionaryReader body)
        {
            XmlWriter writer;

            var doc = new XmlDocument();
            doc.Load(body);
            body.Close();

            if (doc.DocumentElement != null)
            {
                // Only children of the root body element are walked, each with its whole subtree;
                // the root is never checked.
                foreach (var element in doc.DocumentElement.OfType<XmlElement>())
                {
                    foreach (var xmlElement in GetElementsRequiredFix(element, CheckRequireFixTT))
                    {
                        xmlElement.SetAttribute("xmlns:tt", "http://www.onvif.org/ver10/schema");
                    }
                    foreach (var xmlElement in GetElementsRequiredFix(element, CheckRequireFixOnvifXsd))
                    {
                        xmlElement.SetAttribute("xmlns:onvifxsd", "http://www.onvif.org/ver10/schema");
                    }
                    foreach (var xmlElement in GetElementsRequiredFix(element, CheckRequireFixONVIFschema))
                    {
                        xmlElement.SetAttribute("xmlns:onvifschema", "http://www.onvif.org/ver10/schema");
                    }
                }
            }

            var ms = new MemoryStream();

            using (writer = XmlWriter.Create(ms))
            {
                doc.Save(writer);
                writer.Flush();
                writer.Close();
            }

            // Rewinds the stream so the rebuilt message is read from its first byte.
            ms.Position = 0;

            return Extensions.CreateMessage(message, ms);
        }

        private static IEnumerable<XmlElement> GetElementsRequiredFix(XmlElement parentElement, System.Func<XmlElement, bool> funcToCheck)
        {
            // Yields lazily and depth-first, each parent before its descendants.
            if (funcToCheck(parentElement))
            {
                yield return parentElement;
            }

            foreach (var childElement in parentElement.OfType<XmlElement>())
            {
                foreach (var resultingElement in GetElementsRequiredFix(childElement, funcToCheck))
                {
                    yield return resultingElement;
                }
            }
        }
    }
}
