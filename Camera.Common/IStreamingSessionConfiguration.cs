/*
 * Session configuration of a streaming controller. It holds media profiles plus video and audio
 * encoder configurations, and profiles are linked to configurations by token. The file also
 * declares license import options and a flag set of allowed supplier key usages.
 */
using System;

namespace Camera.Common
{
    /// <summary>Describes the current connection configuration of a streaming
    /// controller.</summary>
    public interface IStreamingSessionConfiguration
    {
        IEncoderConfigurationForVideo[] VideoEncoderConfigurations { get; }
        IEncoderConfigurationForAudio[] AudioEncoderConfigurations { get; }
        IMediaProfile[]                 Profiles { get; }

        /// <summary>
        /// Returns the new profile. Later calls name it by its token.
        /// </summary>
        IMediaProfile AddProfile(string name, string token);
        void AssignAudioEncoderConfiguration(string mediaProfileToken, string audioConfigurationToken);
        void AssignVideoEncoderConfiguration(string mediaProfileToken, string videoConfigurationToken);
        void UnAssignAudioEncoderConfiguration(string mediaProfileToken);
        void UnAssignVideoEncoderConfiguration(string mediaProfileToken);
        void EnableAudio(string mediaProfileToken);
        void EnableVideo(string mediaProfileToken);
        void DisableAudio(string mediaProfileToken);
        void DisableVideo(string mediaProfileToken);

        void RemoveProfile(string mediaProfileToken);

        /// <summary>
        /// Counts how often the given configuration item is in use within this session.
        /// </summary>
        int  GetUseCount(IMediaConfiguration configurationItem);
    }

    public enum LicenseImportOption
    {
        File         = 0,
        Server       = 1,
        Offline      = 2,
        Subscription = 3
    }

    [Flags]
    public enum SupplierKeyAllowedUsage
    {
        /// <summary>
        /// The bit values 1, 2 and 4 let usages combine, so Trial|Commercial is 3.
        /// </summary>
        Trial        = 1,
        Commercial   = 2,
        Subscription = 4
    }
}
