/*
 * Compares qualified names by name and namespace text, so names with different prefixes match; two
 * nulls are equal, a null and a non-null are not.
 */
using System.Collections.Generic;
using System.Xml;

namespace Camera.OnvifProtocol.Communication.Events
{
    /// <summary>
    /// Equal when name and namespace are equal.
    /// </summary>
    internal class XmlQualifiedNameComparer : IEqualityComparer<XmlQualifiedName>
    {
        public bool Equals(XmlQualifiedName x, XmlQualifiedName y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;
            return x.Name == y.Name && x.Namespace == y.Namespace;
        }

        public int GetHashCode(XmlQualifiedName obj)
        {
            // Equal pairs give equal hashes, since the built-in hash comes from the same name and
            // namespace; a null argument throws here.
            return obj.GetHashCode();
        }
    }
}
