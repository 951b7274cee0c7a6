namespace Camera.GstLiveStreamerAndEncoder
{
    internal sealed partial class SettingsDisplayNumberingV1
    {
        /// <summary>
        /// Order of the targets within one adapter by DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY:
        /// internal panels first, then DisplayPort, HDMI, DVI, VGA, other wired outputs and last
        /// wireless or virtual ones.
        /// </summary>
        internal static int OutputTechnologyPriority(uint technology)
        {
            if (IsInternalVideoOutput(technology) || technology == 6)
            {
                return 0;
            }

            switch (technology)
            {
                case 10: return 1; // DisplayPort external
                case 5: return 2; // HDMI
                case 4: return 3; // DVI
                case 0: return 4; // HD15 (VGA)
                case 15: // Miracast
                case 16: // indirect wired
                case 17: // indirect virtual
                    return 6;
                default: return 5;
            }
        }
    }
}
