/*
 * Data contract carrying a single serializable screen name.
 */
using System.Runtime.Serialization;

namespace Camera.Common
{
    [DataContract]
    public class LastConsolePrimary
    {
        [DataMember]
        public string ScreenName { get; set; }
    }
}
