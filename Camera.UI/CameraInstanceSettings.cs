/*
 * A serializable data contract carrying only the camera instance mode.
 */
using System.Runtime.Serialization;
using Camera.Common;

namespace Camera.UI
{
    [DataContract]
    public class CameraInstanceSettings
    {
        [DataMember] public CameraInstanceMode Mode { get; set; }
    }
}
