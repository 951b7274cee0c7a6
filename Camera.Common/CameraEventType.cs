/*
 * Camera event kinds; only MotionAlarm, numbered zero, is defined here.
 */
namespace Camera.Common
{
    public enum CameraEventType
    {
        MotionAlarm = 0,
    }
}
