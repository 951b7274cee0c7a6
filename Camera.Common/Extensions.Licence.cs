using Shared;

namespace Camera.Common
{
    public static partial class Extensions
    {
        /// <summary>
        /// True when the data carries the internal signature of its own content: signing it again
        /// gives the signature it has. The data keeps its signature either way.
        /// </summary>
        public static bool VerifyInternalSign(this SignedData data)
        {
            var signature = data.Signature;
            if (string.IsNullOrEmpty(signature))
                return false;

            new InternalSignatureProvider().Sign(data);
            var matches = data.Signature == signature;
            data.SetSignature(signature);
            return matches;
        }
    }
}
