/*
 * Defines the marker that stores the last applied snapshot hash, serialized with
 * DataContractSerializer, and computes that hash as uppercase hex.
 */
namespace Camera.UI
{
    using System;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Security.Cryptography;

    /// <summary>Persisted marker written alongside the per-user media-sources XML.</summary>
    [DataContract(Name = "ManagedSnapshotMarker", Namespace = "")]
    internal sealed class ManagedSnapshotMarker
    {
        /// <summary>
        /// With EmitDefaultValue false, a null hash is left out of the XML, and reading it back
        /// gives null, which ReadMarkerHashOrEmpty treats as empty.
        /// </summary>
        [DataMember(Name = "LastAppliedSnapshotHash", Order = 1, EmitDefaultValue = false)]
        public string LastAppliedSnapshotHash { get; internal set; }

        public static byte[] ToBytes(string hash)
        {
            var serializer = new DataContractSerializer(typeof(ManagedSnapshotMarker));
            var marker = new ManagedSnapshotMarker { LastAppliedSnapshotHash = hash };
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, marker);
                return stream.ToArray();
            }
        }

        public static string ComputeSnapshotHashHex(byte[] buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            using (var sha = new SHA256CryptoServiceProvider())
            {
                // BitConverter gives pairs such as "AB-01-…"; removing the dashes leaves 64 hex
                // characters for the 32-byte SHA-256 digest.
                return BitConverter.ToString(sha.ComputeHash(buffer)).Replace("-", string.Empty).ToUpperInvariant();
            }
        }
    }
}
