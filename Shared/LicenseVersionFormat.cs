/*
 * Normalizes and checks license version strings by looking only at their first one or two
 * characters.
 */
namespace Shared
{
    public static class LicenseVersionFormat
    {
        public const string Prefix = "v";

        public static string Normalize(string version)
        {
            if (string.IsNullOrEmpty(version))
                return version;

            // Adds the prefix unless the string already starts with an ASCII letter. For example,
            // "1.2" becomes "v1.2" and "v1.2" is left as is; null or empty is returned unchanged.
            return IsAsciiLetter(version[0]) ? version : Prefix + version;
        }

        public static bool IsAccepted(string version)
        {
            if (string.IsNullOrEmpty(version))
                return false;

            // A leading digit needs a dot right after it: "1.0" is accepted, while "10.0" and "1"
            // are not.
            if (IsAsciiDigit(version[0]))
                return version.Length > 1 && version[1] == '.';

            // Any other first character is accepted only if it is an ASCII letter.
            return IsAsciiLetter(version[0]);
        }

        private static bool IsAsciiLetter(char c)
        {
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
        }

        private static bool IsAsciiDigit(char c)
        {
            return c >= '0' && c <= '9';
        }
    }
}
