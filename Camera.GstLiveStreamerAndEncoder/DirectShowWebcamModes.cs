/*
 * Pairs a webcam's usable video modes with the DirectShow formats that were found but are not
 * supported, as two read-only arrays.
 */
namespace Camera.GstLiveStreamerAndEncoder
{
    using Camera.Common;
    
    internal class DirectShowWebcamModes
    {
        public DirectShowWebcamModes(VideoModeWebcam[] videoModes, DirectShowNotSupportedFormat[] notSupportedFormats)
        {
            VideoModes = videoModes;
            this.NotSupportedFormats = notSupportedFormats;
        }

        public VideoModeWebcam[] VideoModes { get; }

        public DirectShowNotSupportedFormat[] NotSupportedFormats { get; }

    }
}
