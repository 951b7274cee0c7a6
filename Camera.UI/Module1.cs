// Placeholder for the obfuscator's string table. The original decrypted hidden strings by number;
// this one decodes nothing and gives the number itself as text, so the callers compile and run.
using System.Globalization;

namespace Camera.UI
{
    /// <summary>
    /// Stands in for the hidden-string accessors the program's files call. Each returns the string
    /// number as text, never the lost string.
    /// </summary>
    internal static class Module1
    {
        public static T jm<T>(uint id)
        {
            return AsText<T>(id);
        }

        public static T jn<T>(uint id)
        {
            return AsText<T>(id);
        }

        public static T jo<T>(uint id)
        {
            return AsText<T>(id);
        }

        public static T jp<T>(uint id)
        {
            return AsText<T>(id);
        }

        public static T jq<T>(uint id)
        {
            return AsText<T>(id);
        }

        private static T AsText<T>(uint id)
        {
            return (T)(object)id.ToString(CultureInfo.InvariantCulture);
        }
    }
}
