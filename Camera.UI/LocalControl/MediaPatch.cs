/*
 * Holds a partial update to one media source, where each value counts only when its paired Has
 * flag is set, so an absent field is distinguishable from false or zero.
 */
using Camera.Common;

namespace Camera.UI.LocalControl
{
    internal sealed class MediaPatch
    {
        public bool HasEnabled;
        public bool Enabled;
        public bool HasApproved;
        public bool Approved;
        public bool HasControllerType;
        public string ControllerType;
        public bool HasFps;
        public int Fps;
        /// <summary>
        /// One flag covers both Width and Height.
        /// </summary>
        public bool HasResolution;
        public int Width;
        public int Height;
        public bool HasBitrate;
        public int Bitrate;
        public bool HasProfileToken;
        public string ProfileToken;
        public bool HasEncoderFields => HasFps || HasResolution || HasBitrate;
        public bool HasAnyField => HasEnabled || HasApproved || HasControllerType || HasEncoderFields;
    }
}
