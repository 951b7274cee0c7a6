/*
 * Computes the UsernameToken password digest from a raw nonce, a creation time text and a
 * password.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Camera.OnvifProtocol.Communication
{
    /// <summary>
    /// WS-Security UsernameToken profile 1.0 helpers.
    /// </summary>
    internal static class SecurityHeader
    {
        /// <summary>
        /// Password_Digest = Base64(SHA-1(nonce + created + password)), the texts taken as UTF-8.
        /// </summary>
        public static string ComputePasswordDigest(string password, byte[] nonce, string created)
        {
            // A null created time or password counts as empty text; the nonce must not be null,
            // since its Length is read.
            var createdBytes = Encoding.UTF8.GetBytes(created ?? "");
            var passwordBytes = Encoding.UTF8.GetBytes(password ?? "");
            // One buffer holding the nonce, then the created text, then the password; another
            // order gives another digest.
            var data = new byte[nonce.Length + createdBytes.Length + passwordBytes.Length];
            Buffer.BlockCopy(nonce, 0, data, 0, nonce.Length);
            Buffer.BlockCopy(createdBytes, 0, data, nonce.Length, createdBytes.Length);
            Buffer.BlockCopy(passwordBytes, 0, data, nonce.Length + createdBytes.Length, passwordBytes.Length);
            using (var sha1 = SHA1.Create())
            {
                // SHA-1 yields 20 bytes, so the result is always a 28-character Base64 text.
                return Convert.ToBase64String(sha1.ComputeHash(data));
            }
        }
    }
}
