using System;
using System.Configuration;
using System.Globalization;
using log4net;

namespace Camera.UI
{
    /// <summary>
    /// Reads <see cref="IConfigSettings"/> from the appSettings of the program's configuration
    /// file; a missing or unreadable value gives the default named here.
    /// </summary>
    public class ConfigSettings : IConfigSettings
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ConfigSettings));

        public ConfigSettings()
        {
            UseInvariantCulture = ReadBool("UseInvariantCulture", false);
            UseSoftwareRenderingForUI = ReadBool("UseSoftwareRenderingForUI", false);
            VideoResolutionLimit = ConfigurationManager.AppSettings["VideoResolutionLimit"] ?? "1920x1080";
            FirstPort = ReadInt("FirstPort", 8000);
            RemoteServiceName = ConfigurationManager.AppSettings["RemoteServiceName"];
        }

        public bool UseInvariantCulture { get; private set; }

        public bool UseSoftwareRenderingForUI { get; private set; }

        public string VideoResolutionLimit { get; private set; }

        public int FirstPort { get; private set; }

        public string RemoteServiceName { get; private set; }

        private static bool ReadBool(string key, bool defaultValue)
        {
            bool value;
            var text = ConfigurationManager.AppSettings[key];
            if (text == null)
                return defaultValue;
            if (bool.TryParse(text, out value))
                return value;
            Log.Warn("The setting " + key + " is not a boolean: " + text);
            return defaultValue;
        }

        private static int ReadInt(string key, int defaultValue)
        {
            int value;
            var text = ConfigurationManager.AppSettings[key];
            if (text == null)
                return defaultValue;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return value;
            Log.Warn("The setting " + key + " is not a number: " + text);
            return defaultValue;
        }
    }
}
