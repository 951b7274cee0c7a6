using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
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

        [Fact]
        public void ShippedThemeGivesEveryTextTheScreensShow()
        {
            var theme = XDocument.Parse(Encoding.UTF8.GetString(new BrandingProvider().GetArrayFromResource(BrandingProvider.ThemeResource)));
            var source = Path.Combine(Path.GetDirectoryName(ThisFile()), "..", "..", "Camera.UI");
            var texts = Directory.EnumerateFiles(source, "*.*", SearchOption.AllDirectories)
                .Where(file => file.EndsWith(".xaml") || file.EndsWith(".cs"))
                .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"[Tt]heme\.(\w+)\.(\w+)|\bTexts\.(\w+)").Cast<Match>())
                // The input source builders' Texts are the theme's AddCustomInputSource tab.
                .Select(m => m.Groups[3].Success ? Tuple.Create("AddCustomInputSource", m.Groups[3].Value) : Tuple.Create(m.Groups[1].Value, m.Groups[2].Value))
                .Where(text => text.Item1 != "AppDefaults" && !text.Item2.EndsWith("Tooltip"))
                .Distinct().ToList();

            Assert.Contains(Tuple.Create("Messages", "ConfirmRemoveMediaSource"), texts);
            // Each tab element is read once, through its own tab class.
            var empty = texts.GroupBy(text => text.Item1).SelectMany(group =>
            {
                var tabType = typeof(AppDefaults).Assembly.GetType("Theming.Common." + (group.Key == "Messages" ? "AppMessages" : group.Key + "Tab"), true);
                var tab = new XmlSerializer(tabType, new XmlRootAttribute(group.Key)).Deserialize(theme.Root.Element(group.Key).CreateReader());
                return group.Where(text => string.IsNullOrEmpty((string)tabType.GetProperty(text.Item2).GetValue(tab)));
            }).Select(text => text.Item1 + "." + text.Item2).ToList();
            Assert.Empty(empty);
        }

        private static string ThisFile([CallerFilePath] string path = null)
        {
            return path;
        }
    }
}
