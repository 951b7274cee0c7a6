// Placeholders for the obfuscator's hidden strings (Module1.xx<string>(id), SF.StringFormatter.cy(id)).
// They decode nothing: each returns its id as text, so the calls compile and run.
namespace Camera.Common
{
    internal static class Module1
    {
        internal static T cy<T>(uint id)
        {
            return Placeholder<T>(id);
        }

        internal static T cz<T>(uint id)
        {
            return Placeholder<T>(id);
        }

        internal static T da<T>(uint id)
        {
            return Placeholder<T>(id);
        }

        internal static T db<T>(uint id)
        {
            return Placeholder<T>(id);
        }

        internal static T dc<T>(uint id)
        {
            return Placeholder<T>(id);
        }

        private static T Placeholder<T>(uint id)
        {
            return (T)(object)id.ToString();
        }
    }
}

namespace SF
{
    internal static class StringFormatter
    {
        internal static string cy(int id)
        {
            return id.ToString();
        }
    }
}
