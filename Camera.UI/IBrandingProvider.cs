using Camera.Common;
using Theming.Common;

namespace Camera.UI
{
    /// <summary>
    /// The program's branding: its theme (texts, defaults, resource dictionary, snapshot image)
    /// and the public keys its licences are checked with.
    /// </summary>
    public interface IBrandingProvider : IThemeProvider, IPublicKeysProvider
    {
    }
}
