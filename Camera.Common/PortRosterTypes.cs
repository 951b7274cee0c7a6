/*
 * Declares port conflict kinds and structs for a binding plan and for RTSP and ONVIF port windows.
 */
namespace Camera.Common
{
    public enum PortConflictKind
    {
        None = 0,
        UsedByAnotherInstance,
        UsedByAnotherProgram,
        AlreadyAssignedThisLaunch,
        RangeExhausted,
    }

    public struct PortBindingPlan
    {
        public int Port;
        public bool IsDynamic;
    }

    public struct RtspWindow
    {
        public int Start;
        /// <summary>
        /// The end is exclusive, so Start 5000 with FinishExclusive 5002 covers ports 5000 and
        /// 5001.
        /// </summary>
        public int FinishExclusive;
    }

    public struct OnvifWindow
    {
        public int FirstPort;
        public int Count;
    }
}
