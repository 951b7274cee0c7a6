/*
 * Shortens any string longer than a limit to that many leading uppercase hex characters of its
 * SHA-256 hash, so equal inputs always give equal results.
 */
namespace Camera.GstLiveStreamerAndEncoder
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    internal static class UniqueStringGenerator
    {
        /// <summary>
        /// For over-long input, maxLenght must be 0 to 64, the length of the dash-free hex hash, or
        /// Substring throws.
        /// </summary>
        public static string ReduceLenght(this string input, int maxLenght = 30)
        {
            if (String.IsNullOrEmpty(input) || input.Length <= maxLenght)
            {
                return input;
            }

            using (var mySHA256 = SHA256.Create())
            {
                // Removing BitConverter's dashes leaves 64 hex characters.
                return BitConverter.ToString(mySHA256.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "")
                    .Substring(0, maxLenght);
            }
        }
    }
}
