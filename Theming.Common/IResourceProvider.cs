using System.Windows;

namespace Theming.Common
{
    /// <summary>
    /// Common interface for objects that holds resource dictionary.
    /// </summary>
    public interface IResourceProvider
    {
        /// <summary>
        /// Gets resource dictionary of object.
        /// </summary>
        ResourceDictionary Theme { get; }
    }
}
