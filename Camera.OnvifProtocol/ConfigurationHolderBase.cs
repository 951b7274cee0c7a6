/*
 * Lets derived configuration holders load a typed object from an XML file through
 * Extensions.LoadFromXml.
 */
using System.Xml.Serialization;

namespace Camera.OnvifProtocol
{
    abstract class ConfigurationHolderBase
    {
        protected T LoadFromXml<T>(string pathToXml)
        {
            return Extensions.LoadFromXml<T>(pathToXml);
        }   
    }
}
