/*
 * Base class for data contracts that carry a signature string next to their data. GetHash builds a
 * hash from the subclass's public properties, and SetSignature stores the signature string.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Shared
{
    [DataContract]
    public abstract class SignedData
    {
        [DataMember]
        internal string Signature { get; private set; }

        public byte[] GetHash()
        {
            // Takes only public instance properties that have a setter and a type from
            // GetSupportedToStringTypes. It sorts them by name so the order never depends on
            // reflection, converts each value with ToStringValue, joins the strings and hashes
            // them. Signature is internal, so it is left out of its own hash.
            return string.Concat(GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(prop => prop.CanWrite && Extensions.GetSupportedToStringTypes().Contains(prop.PropertyType))
                .OrderBy(t => t.Name)
                .Select(prop => prop.GetValue(this, null))
                .Select(item => item.ToStringValue()))
                .ToHash();
        }

        public void SetSignature(string sign)
        {
            Signature = sign;
        }
    }
}
