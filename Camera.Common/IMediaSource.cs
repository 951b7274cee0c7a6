/*
 * Read-only view of one media source: its audio and video inputs, rotation, overlay and motion
 * settings, and the streaming configuration built for it. Two events report when the rotation or
 * the audio source changes.
 */
using System;

namespace Camera.Common
{
    // mediacontent + streaming settings
    public interface IMediaSource
    {
        AudioSource AudioSource { get; }
        bool HasAudio { get; }
        bool HasVideo { get; }
        bool IsEnabled { get; }
		bool IsApproved { get; }
        VideoRotation Rotation { get; }
        IStreamingConfiguration StreamingConfiguration { get; }
        VideoOverlaySettings VideoOverlay { get; }
        MotionEventSettings MotionEvent { get; }
        string Name { get; } // display name
        VideoSource VideoSource { get; }
		string ProtocolIdentityName { get; }
        bool IsTransientRdpAlias { get; }
        bool RuntimeLaunchAllowed { get; }
        /// <summary>
        /// Nullable, so a source may carry no ordinal at all.
        /// </summary>
        int? RemoteDisplayOrdinal { get; }
        event EventHandler RotationChanged;
        event EventHandler AudioSourceChanged;
    }
}
