// Placeholder for the obfuscator's string table. The original decrypted hidden strings by number;
// this one decodes nothing and gives the number itself as text, so the callers compile and run.
using System.Globalization;

namespace Theming.Common
{
    /// <summary>
    /// Stands in for the hidden-string accessors the theme defaults call. Each returns the string
    /// number as text, never the lost string.
    /// </summary>
    internal static class Module1
    {
        public static T ba<T>(uint id)
        {
            return AsText<T>(id);
        }

        public static T bb<T>(uint id)
        {
            return AsText<T>(id);
        }

        public static T bc<T>(uint id)
        {
            return AsText<T>(id);
        }

        private static T AsText<T>(uint id)
        {
            return (T)(object)id.ToString(CultureInfo.InvariantCulture);
        }
    }
}
