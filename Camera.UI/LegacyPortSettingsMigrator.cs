/*
 * Reads the current and legacy settings in a single call, then merges them into a
 * PortNormalizationInput. That input combines the legacy ForcePort80 flag, the theme's port
 * defaults, the configured FirstPort and the loaded port and launch fields.
 * LegacyPortNormalization.Normalize returns the values, which are copied back onto the loaded
 * settings. The result bundles those settings with the Migrated flag and the legacy last dynamic
 * ports, so the caller can decide what to write.
 */
using System;
using System.Security.Cryptography;
using Camera.Common;
using Theming.Common;

namespace Camera.UI
{
    /// <summary>
    /// Loads the current and legacy settings files from a (ProgramData or per-user) settings
    /// directory, normalises the port fields, and returns an in-memory result.
    /// Does not itself persist anything.
    /// </summary>
    internal sealed class LegacyPortSettingsMigrator
    {
        public LegacyPortSettingsMigrationResult LoadAndNormalize(
            bool routesToProgramData,
            string sharedDynamicSettingsFileName,
            string perUserDynamicSettingsPath,
            byte[] encryptionKey,
            AppTheme theme,
            IConfigSettings configSettings)
        {
            DynamicSettings migrated;
            LegacyDynamicSettings legacy;
            // Both objects arrive through out parameters. The code below reads legacy.ForcePort80
            // and the migrated ports directly, so a null from this call would throw
            // NullReferenceException.
            Camera.Common.Extensions.LoadTwoFromModeAwarePath(
                routesToProgramData,
                sharedDynamicSettingsFileName,
                perUserDynamicSettingsPath,
                encryptionKey,
                out migrated,
                out legacy);

            // The current port fields are the starting state, and the theme defaults and FirstPort
            // are the fallbacks the normalizer can draw on.
            var input = new PortNormalizationInput
            {
                ForcePort80 = legacy.ForcePort80,
                DefaultRtspPort = theme.AppDefaults.DefaultRtspPort,
                DefaultUseDynamicRtspPort = theme.AppDefaults.UseDynamicRtspPort,
                DefaultUseDynamicOnvifPort = theme.AppDefaults.UseDynamicOnvifPort,
                FirstPort = configSettings.FirstPort,
                UseDynamicRtspPort = migrated.UseDynamicRtspPort,
                StaticRtspPort = migrated.StaticRtspPort,
                UseDynamicOnvifPort = migrated.UseDynamicOnvifPort,
                StaticOnvifPort = migrated.StaticOnvifPort,
                LaunchMode = migrated.LaunchMode
            };

            var res = LegacyPortNormalization.Normalize(input);

            // All five fields are overwritten whatever Migrated says. The returned settings
            // therefore always hold the normalizer's output.
            migrated.UseDynamicRtspPort = res.UseDynamicRtspPort;
            migrated.StaticRtspPort = res.StaticRtspPort;
            migrated.UseDynamicOnvifPort = res.UseDynamicOnvifPort;
            migrated.StaticOnvifPort = res.StaticOnvifPort;
            migrated.LaunchMode = res.LaunchMode;

            // The legacy last dynamic ports are passed through untouched, since normalization
            // never sees them.
            return new LegacyPortSettingsMigrationResult
            {
                Settings = migrated,
                Migrated = res.Migrated,
                LegacyLastDynamicRtspPort = legacy.LastDynamicRtspPort,
                LegacyLastDynamicOnvifPort = legacy.LastDynamicOnvifPort
            };
        }
    }

    /// <summary>
    /// Carries the normalized settings, whether Normalize reported a migration, and the two
    /// nullable legacy ports copied straight from the legacy file.
    /// </summary>
    internal sealed class LegacyPortSettingsMigrationResult
    {
        public DynamicSettings Settings { get; set; }
        public bool Migrated { get; set; }
        public int? LegacyLastDynamicRtspPort { get; set; }
        public int? LegacyLastDynamicOnvifPort { get; set; }
    }
}
