using System.Runtime.Serialization;

namespace Camera.Common
{
    /// <summary>
    /// Legacy file format wrote by Camera.UI with DataContractSerializerFactory.SerializeToFile
    /// define also in another project, cause there we can't easy import DataContractSerializerFactory
    /// even with add it, it requires standard 2.1. but creation setting is on .net 4 level
    /// </summary>
    [DataContract(Name = "DynamicSettings", Namespace = "http://schemas.datacontract.org/2004/07/Camera.UI")]
    public sealed class LegacyDynamicSettings
    {
        /// <summary>
        /// The contract name and namespace above must match the legacy files exactly, or their
        /// values will not deserialize.
        /// </summary>
        [DataMember]
        public bool ForcePort80 { get; set; }

        /// <summary>
        /// Null means the legacy file recorded no port.
        /// </summary>
        [DataMember]
        public int? LastDynamicRtspPort { get; set; }

        [DataMember]
        public int? LastDynamicOnvifPort { get; set; }
    }
}
