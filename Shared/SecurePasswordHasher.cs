using System;
using System.Security.Cryptography;

namespace Shared
{
    /// <summary>
    /// Zemiau esantys kodai skirti slaptazodziu saugiam kodavimui
    /// Ex: string encryptedPassword = SecurePasswordHasher.Hash(plainTextPassword);
    /// </summary>
    public static class SecurePasswordHasher
    {
        /// <summary>
        /// Size of salt.
        /// </summary>
        private const int SaltSize = 16;

        /// <summary>
        /// Size of hash.
        /// </summary>
        private const int HashSize = 20;

        /// <summary>
        /// Creates a hash from a password.
        /// </summary>
        /// <param name="password">The password.</param>
        /// <param name="iterations">Number of iterations.</param>
        /// <returns>The hash.</returns>
        public static string Hash(string password, int iterations)
        {
            // Create salt
            byte[] salt;
            // A fresh 16-byte random salt on each call means hashing one password twice gives
            // different strings.
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(salt = new byte[SaltSize]);

                // Create hash
                using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations))
                {
                    // Rfc2898DeriveBytes uses HMAC-SHA1 by default, whose output is 20 bytes.
                    var hash = pbkdf2.GetBytes(HashSize);

                    // Combine salt and hash
                    var hashBytes = new byte[SaltSize + HashSize];
                    // Layout: salt in bytes 0-15 and derived hash in bytes 16-35. Verify reads the
                    // same offsets.
                    Array.Copy(salt, 0, hashBytes, 0, SaltSize);
                    Array.Copy(hash, 0, hashBytes, SaltSize, HashSize);

                    // 36 bytes encode to 48 Base64 characters with no padding. The result is
                    // "$SecurePasswordHasher$V10000$" followed by those 48 characters.
                    var base64Hash = Convert.ToBase64String(hashBytes);

                    // Format hash with extra information
                    return string.Format("$SecurePasswordHasher$V{0}${1}", iterations, base64Hash);
                }
            }
        }

        /// <summary>
        /// Creates a hash from a password with 10000 iterations
        /// </summary>
        /// <param name="password">The password.</param>
        /// <returns>The hash.</returns>
        public static string Hash(string password)
        {
            return Hash(password, 10000);
        }

        /// <summary>
        /// Checks if hash is supported.
        /// </summary>
        /// <param name="hashString">The hash.</param>
        /// <returns>Is supported?</returns>
        public static bool IsHashSupported(string hashString)
        {
            // The marker may appear anywhere in the string, not only at the start.
            return hashString.Contains("$SecurePasswordHasher$");
        }

        /// <summary>
        /// Verifies a password against a hash.
        /// </summary>
        /// <param name="password">The password.</param>
        /// <param name="hashedPassword">The hash.</param>
        /// <returns>Could be verified?</returns>
        public static bool Verify(string password, string hashedPassword)
        {
            // Check hash
            if (!IsHashSupported(hashedPassword))
            {
                throw new NotSupportedException("The hashtype is not supported");
            }

            // Extract iteration and Base64 string
            var splittedHashString = hashedPassword.Replace("$SecurePasswordHasher$V", "").Split('$');

            // After the prefix is stripped, part 0 is the iteration count and part 1 the Base64
            // body, which never contains '$'. A non-numeric count throws FormatException.
            var iterations = Int32.Parse(splittedHashString[0]);
            var base64Hash = splittedHashString[1];

            // Get hash bytes
            var hashBytes = Convert.FromBase64String(base64Hash);

            // Get salt
            var salt = new byte[SaltSize];
            Array.Copy(hashBytes, 0, salt, 0, SaltSize);

            // Create hash with given salt
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations))
            {
                // Re-derives the hash with the stored salt and iteration count. Any differing byte
                // means the password does not match.
                var hash = pbkdf2.GetBytes(HashSize);

                // Get result
                for (var i = 0; i < HashSize; i++)
                {
                    if (hashBytes[i + SaltSize] != hash[i])
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }
}
