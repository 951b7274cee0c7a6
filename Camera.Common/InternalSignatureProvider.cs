using System;
using System.Linq;
using System.Security;
using Shared;

namespace Camera.Common
{
    /// <summary>
    /// The program's own signature over the data it writes or sends (stored dates, requests to the
    /// licence service, the licence status), and the check that a caller is one of the program's
    /// assemblies.
    /// </summary>
    internal sealed class InternalSignatureProvider
    {
        /// <summary>
        /// The public key token of the project key every assembly of the program is signed with.
        /// </summary>
        private static readonly byte[] TrustedPublicKeyToken = { 0x70, 0x5a, 0x4d, 0xc1, 0x31, 0xdd, 0xaa, 0x3e };

        /// <summary>
        /// The signature is the Base64 text of <see cref="SignedData.GetHash"/>, so it changes
        /// whenever one of the hashed values changes.
        /// </summary>
        public void Sign(SignedData data)
        {
            data.SetSignature(ComputeSignature(data));
        }

        /// <summary>
        /// Throws unless the token is the project key's: an assembly that is not strong-named with
        /// it (or not strong-named at all) is refused.
        /// </summary>
        public void CheckCallerIsTrusted(byte[] publicKeyToken)
        {
            if (publicKeyToken == null || !publicKeyToken.SequenceEqual(TrustedPublicKeyToken))
                throw new SecurityException("The calling assembly is not trusted.");
        }

        private static string ComputeSignature(SignedData data)
        {
            return Convert.ToBase64String(data.GetHash());
        }
    }
}
