/*
 * Returns public key holders, each keyed by a string.
 */
using System.Collections.Generic;

namespace Camera.Common
{
    public interface IPublicKeysProvider
    {
        IDictionary<string, PublicKeysHolder> GetPublicKeysHolders();
    }
}
