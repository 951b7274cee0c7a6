using System.Configuration;

namespace Camera.OnvifProtocol
{
    /// <summary>
    /// Application settings of the ONVIF part: the embedded templates the Events service reads
    /// (names as LoadFromXml takes them, without ".xml").
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings DefaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return DefaultInstance; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("GetEventPropertiesResponse")]
        public string GetEventPropertiesResponsePath
        {
            get { return (string)this["GetEventPropertiesResponsePath"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("EventCapabilities")]
        public string EventCapabilitiesPath
        {
            get { return (string)this["EventCapabilitiesPath"]; }
        }
    }
}
