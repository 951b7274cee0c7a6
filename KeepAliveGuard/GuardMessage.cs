/*
 * Request read from each JSON line: Operation picks the action, ExeProcessId keys the
 * registration, and path and arguments are what a relaunch starts; LastPingUtc stays server-side
 * only.
 */
using System;
using System.Runtime.Serialization;

namespace KeepAliveGuard
{
    [DataContract]
    internal class GuardMessage
    {
        [DataMember(Name = "Operation")]
        public string Operation { get; set; }

        [DataMember(Name = "ExeProcessId")]
        public int ExeProcessId { get; set; }

        [DataMember(Name = "ExeFullPath")]
        public string ExeFullPath { get; set; }

        [DataMember(Name = "ExeLaunchArgs")]
        public string ExeLaunchArgs { get; set; }

        [IgnoreDataMember]
        public DateTime LastPingUtc { get; set; }
    }
}
