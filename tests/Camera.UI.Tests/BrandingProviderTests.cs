using System;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using Theming.Common;
using Xunit;

namespace Camera.UI.Tests
{
    /// <summary>
    /// AppTheme itself derives from a WPF class and cannot load under Mono, so the embedded
    /// resources are read as the provider reads them, up to the XML the serializer gets.
    /// </summary>
    public class BrandingProviderTests
    {
        [Fact]
        public void ThemeAndSnapshotAreEmbeddedUnderTheNamesTheProviderReads()
        {
            var provider = new BrandingProvider();

            var theme = XDocument.Parse(Encoding.UTF8.GetString(provider.GetArrayFromResource(BrandingProvider.ThemeResource)));
            var snapshot = provider.GetArrayFromResource(BrandingProvider.SnapshotResource);

            Assert.Equal("AppTheme", theme.Root.Name.LocalName);
            Assert.Equal("Camera.UI", (string)theme.Root.Element("AppName"));
            // The theme's dictionary is loaded from an absolute pack URI of this assembly.
            Assert.StartsWith("pack://application:,,,/Camera.UI;component/Resources/", (string)theme.Root.Element("ThemeFile"));
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { snapshot[0], snapshot[1] });
            // The licence dialog's pages and the update page are offered; the feed is on this machine.
            var defaults = (AppDefaults)new XmlSerializer(typeof(AppDefaults)).Deserialize(theme.Root.Element("AppDefaults").CreateReader());
            Assert.True(defaults.AllowPerpetualLicense && defaults.AllowSubscriptionLicense && defaults.AllowAutoUpdate);
            Assert.Equal("127.0.0.1", new Uri(defaults.AutoUpdateXmlPath).Host);
        }
    }
}
