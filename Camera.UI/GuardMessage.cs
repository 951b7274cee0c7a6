/*
 * Defines a data-contract message with an operation name, a process id, an executable path and
 * launch arguments, serialized under the same names.
 */
using System.Runtime.Serialization;

namespace Camera.UI
{
    [DataContract]
    class GuardMessage
    {
        [DataMember(Name = "Operation")]
        public string Operation { get; set; }
        [DataMember(Name = "ExeProcessId")]
        public int ExeProcessId { get; set; }
        [DataMember(Name = "ExeFullPath")]
        public string ExeFullPath { get; set; }
        [DataMember(Name = "ExeLaunchArgs")]
        public string ExeLaunchArgs { get; set; }
    }
}
