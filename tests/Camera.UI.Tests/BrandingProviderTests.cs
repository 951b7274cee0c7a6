using System.Text;
using System.Xml.Linq;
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
        }
    }
}
