using System;
using System.Security.Cryptography;
using System.Text;

namespace Camera.Common
{
    /// <summary>
    /// Unique string generator class.
    /// </summary>
    public static class UniqueStringGenerator
    {
        /// <summary>
        /// Reduces the lenght of the unique string.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="maxLenght">The maximum lenght.</param>
        /// <returns>Reduced string.</returns>
        public static string ReduceLenght(this string input, int maxLenght = 30)
        {
            // Null, empty or already short inputs come back unchanged, so the result is only a
            // hash when the input exceeds maxLenght.
            if (string.IsNullOrEmpty(input) || input.Length <= maxLenght)
            {
                return input;
            }
            
            using (SHA256 sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                // The hex digest is 64 characters, so maxLenght above 64 makes Substring throw;
                // the default 30 keeps the first 30 hex characters.
                return BitConverter.ToString(hash).Replace("-", string.Empty).Substring(0, maxLenght);
            }
        }
    }
}
