using System.Collections.Generic;
using System.Reflection;
using Camera.Common;

namespace Camera.UI
{
    /// <summary>
    /// The program's branding: the theme and the snapshot image embedded in this assembly. It
    /// holds no public keys, so every licence is refused.
    /// </summary>
    public class BrandingProvider : BrandingProviderBase
    {
        public const string ThemeResource = "Camera.UI.Resources.Theme.xml";
        public const string SnapshotResource = "Camera.UI.Resources.Snapshot.jpg";

        public BrandingProvider()
            : base(ThemeResource, SnapshotResource)
        {
        }

        public override IDictionary<string, PublicKeysHolder> GetPublicKeysHolders()
        {
            return new Dictionary<string, PublicKeysHolder>();
        }

        public override Assembly GetResourceContainerAssembly()
        {
            return typeof(BrandingProvider).Assembly;
        }
    }
}
