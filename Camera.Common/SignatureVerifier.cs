using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Shared;

namespace Camera.Common
{
    /// <summary>
    /// Checks the supplier's signature over a licence and the licence service's signature over
    /// what the service issues (activation data, trusted dates, replies). A signature is the
    /// Base64 text of an RSA (PKCS#1) signature of the MD5 digest <see cref="SignedData.GetHash"/>
    /// gives. The supplier key comes as raw key bytes (a CSP public key blob), the service key in
    /// the OpenSSH public key format ("ssh-rsa AAAA... comment").
    /// </summary>
    internal sealed class SignatureVerifier : IDisposable
    {
        private const string SshRsaKeyType = "ssh-rsa";

        private RSACryptoServiceProvider supplierKey;
        private RSACryptoServiceProvider serviceKey;

        public SignatureVerifier(byte[] supplierPublicKey, string servicePublicKey)
        {
            if (supplierPublicKey == null) throw new ArgumentNullException(nameof(supplierPublicKey));
            if (string.IsNullOrWhiteSpace(servicePublicKey)) throw new ArgumentNullException(nameof(servicePublicKey));

            try
            {
                supplierKey = new RSACryptoServiceProvider();
                supplierKey.ImportCspBlob(supplierPublicKey);
                serviceKey = new RSACryptoServiceProvider();
                serviceKey.ImportParameters(ParseSshRsaPublicKey(servicePublicKey));
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public bool CheckSupplierSignature(LicenseInformation license)
        {
            return Verify(supplierKey, license);
        }

        public bool CheckServiceSignature(SignedData data)
        {
            return Verify(serviceKey, data);
        }

        public void Dispose()
        {
            supplierKey?.Dispose();
            supplierKey = null;
            serviceKey?.Dispose();
            serviceKey = null;
        }

        private static bool Verify(RSACryptoServiceProvider key, SignedData data)
        {
            if (key == null) throw new ObjectDisposedException(nameof(SignatureVerifier));
            if (data == null || string.IsNullOrEmpty(data.Signature)) return false;

            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(data.Signature);
            }
            catch (FormatException)
            {
                return false;
            }
            return key.VerifyHash(data.GetHash(), CryptoConfig.MapNameToOID("MD5"), signature);
        }

        /// <summary>
        /// Reads the key blob of an OpenSSH public key line: the key type, then the exponent and
        /// the modulus, each as a length-prefixed big-endian field.
        /// </summary>
        private static RSAParameters ParseSshRsaPublicKey(string sshKey)
        {
            var parts = sshKey.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var blob = Convert.FromBase64String(parts.Length > 1 ? parts[1] : parts[0]);
            using (var reader = new BinaryReader(new MemoryStream(blob)))
            {
                var keyType = Encoding.ASCII.GetString(ReadField(reader));
                if (keyType != SshRsaKeyType) throw new NotSupportedException(keyType);
                return new RSAParameters
                {
                    Exponent = TrimLeadingZeros(ReadField(reader)),
                    Modulus = TrimLeadingZeros(ReadField(reader))
                };
            }
        }

        private static byte[] ReadField(BinaryReader reader)
        {
            var lengthBytes = reader.ReadBytes(4);
            if (lengthBytes.Length != 4) throw new FormatException();
            int length = (lengthBytes[0] << 24) | (lengthBytes[1] << 16) | (lengthBytes[2] << 8) | lengthBytes[3];
            if (length < 0) throw new FormatException();
            var field = reader.ReadBytes(length);
            if (field.Length != length) throw new FormatException();
            return field;
        }

        private static byte[] TrimLeadingZeros(byte[] value)
        {
            int start = 0;
            while (start < value.Length - 1 && value[start] == 0) start++;
            var result = new byte[value.Length - start];
            Array.Copy(value, start, result, 0, result.Length);
            return result;
        }
    }
}
