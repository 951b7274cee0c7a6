/*
 * Migrates older port settings: LegacyPortNormalization fills unset RTSP and ONVIF ports from
 * defaults, applies the ForcePort80 override and reports whether anything changed. LegacySeed
 * carries one owner's migrated port choices and asks PortReservationPolicy whether ONVIF is
 * effectively dynamic.
 */
namespace Camera.Common
{
    /// <summary>
    /// Port-normalization legacy contract.
    /// </summary>
    public static class LegacyPortNormalization
    {
        public static PortNormalizationResult Normalize(PortNormalizationInput input)
        {
            var result = new PortNormalizationResult
            {
                StaticOnvifPort = input.StaticOnvifPort,
                LaunchMode = input.LaunchMode,
                Migrated = false,
                StaticRtspPort = input.StaticRtspPort,
                UseDynamicOnvifPort = input.UseDynamicOnvifPort,
                UseDynamicRtspPort = input.UseDynamicRtspPort
            };

            // A port of zero or below counts as unset, and the default port and its default
            // dynamic flag are taken together, e.g. StaticRtspPort 0 with DefaultRtspPort 8554
            // becomes 8554.
            if (result.StaticRtspPort <= 0)
            {
                result.UseDynamicRtspPort = input.DefaultUseDynamicRtspPort;
                result.StaticRtspPort = input.DefaultRtspPort;
            }

            if (result.StaticOnvifPort <= 0)
            {
                result.UseDynamicOnvifPort = input.DefaultUseDynamicOnvifPort;
                result.StaticOnvifPort = input.FirstPort;
            }

            // ForcePort80 runs after the defaults, so it overrides any ONVIF port and launch mode
            // chosen above and marks the result as migrated even when the values already matched.
            if (input.ForcePort80)
            {
                result.StaticOnvifPort = 80;
                result.LaunchMode = CameraLaunchMode.MultipleChannels;
                // Port 80 no longer uses the dynamic allocator.
                result.UseDynamicOnvifPort = false;
                result.Migrated = true;
            }

            // Compares every output field with the input, so filling a default also sets Migrated;
            // if nothing differs and ForcePort80 is off, Migrated stays false.
            result.Migrated |= result.UseDynamicRtspPort != input.UseDynamicRtspPort
                || result.StaticRtspPort != input.StaticRtspPort
                || result.UseDynamicOnvifPort != input.UseDynamicOnvifPort
                || result.StaticOnvifPort != input.StaticOnvifPort
                || result.LaunchMode != input.LaunchMode;

            return result;
        }
    }

    /// <summary>
    /// DynamicSettings-to-ledger migration result.
    /// </summary>
    public struct LegacySeed
    {
        public OwnerKey Owner;

        public CameraInstanceMode Mode;

        public CameraLaunchMode LaunchMode;

        public bool UseDynamicRtsp;

        public int? LegacyRtspSeed;

        public bool UseDynamicOnvif;

        public int? LegacyOnvifSeed;

        public bool HadLegacyElement {
            get {
                return
                    LegacyRtspSeed.HasValue ||
                    LegacyOnvifSeed.HasValue;
            }
        }

        /// <summary>
        /// Checks only the RTSP seed when dynamic RTSP is on, otherwise the ONVIF seed when ONVIF
        /// is effectively dynamic; a missing seed compares false, so null, 0 or 1 give false and 2
        /// gives true.
        /// </summary>
        public bool HasValidSeed {
            get {
                if (UseDynamicRtsp)
                {
                    return LegacyRtspSeed > 1;
                }
                if (EffectiveOnvifDynamic)
                {
                    return LegacyOnvifSeed > 1;
                }

                return false;
            }
        }

        public bool EffectiveOnvifDynamic {
            get {
                return PortReservationPolicy.IsEffectiveOnvifDynamic(
                    LaunchMode,
                    UseDynamicOnvif);
            }
        }

        /// <summary>
        /// Because LegacySeed is a struct, this copies the value, sets Owner on the copy and
        /// returns it, leaving the original unchanged.
        /// </summary>
        public LegacySeed WithOwner(OwnerKey owner)
        {
            var result = this;
            result.Owner = owner;
            return result;
        }
    }

    /// <summary>
    /// ONVIF dynamic effective value.
    /// </summary>
    public static class PortReservationPolicy
    {
        /// <summary>
        /// MultipleCameras always counts as dynamic ONVIF.
        /// </summary>
        public static bool IsEffectiveOnvifDynamic(
            CameraLaunchMode launchMode,
            bool useDynamicOnvif)
        {
            return
                launchMode == CameraLaunchMode.MultipleCameras ||
                useDynamicOnvif;
        }
    }
}
