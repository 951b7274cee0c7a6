/*
 * Describes the DirectX screen controller for data contract serialization: a display name and no
 * single-instance limit per video device number, with every other capability inherited from
 * ScreenStreamingControllerTypeBase.
 */
using Camera.Common;
using System.Runtime.Serialization;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Screen
{
    [DataContract]
    [KnownType(typeof(Dx9ScreenStreamingControllerType))]
    internal class Dx9ScreenStreamingControllerType : ScreenStreamingControllerTypeBase
    {
        public override string Name
        {
            get { return "DirectX + Software"; }
        }

        public override bool IsSingleInstancePerVideoDeviceNumber
        {
            get { return false; }
        }
    }
}
