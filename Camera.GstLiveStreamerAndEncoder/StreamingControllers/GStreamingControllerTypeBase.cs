/*
 * Gives every streaming-controller type the same equality, hashing and default behaviour. Equality
 * depends only on the runtime type, so any two instances of the same concrete subclass are equal
 * and hash alike, and a fresh instance can stand in for a cached one. Subclasses must describe
 * their capabilities and say which runtime changes a video mode allows. The virtual members supply
 * defaults: ranking 100, no fallback, audio encoder changeable, and connection modes taken from
 * the source's default video mode. CreateStreamingConfiguration passes this instance into the new
 * configuration.
 */
using System;
using System.Runtime.Serialization;

using Camera.Common;


namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers
{
    using GstLiveStreamerAndEncoder.MediaConfiguration;


    [DataContract]
    [KnownType(typeof(GStreamingControllerTypeBase))]
    abstract class GStreamingControllerTypeBase : IEquatable<GStreamingControllerTypeBase>, IStreamingControllerType
    {
        public override bool Equals(object obj)
        {
            if (null == obj)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Comparing runtime types rejects both unrelated objects and other subclasses of this
            // base before the typed Equals is called.
            if (obj.GetType() != this.GetType())
                return false;
            return Equals((GStreamingControllerTypeBase)obj);
        }


        /// <summary>
        /// No fields are compared; only the concrete type matters, so two new
        /// MfEmbededH264StreamingControllerType instances are equal.
        /// </summary>
        public bool Equals(GStreamingControllerTypeBase other)
        {
            if (null == other)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return this.GetType() == other.GetType();
        }


        /// <summary>
        /// Hashing the type keeps this consistent with Equals, because equal instances always share
        /// a runtime type.
        /// </summary>
        public override int GetHashCode()
        {
            return this.GetType().GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }

        public static bool operator ==(GStreamingControllerTypeBase left, GStreamingControllerTypeBase right)
        {
            // This calls the static object.Equals, which treats two nulls as equal and one null as
            // unequal, and otherwise dispatches to the Equals(object) override.
            return Equals(left, right);
        }

        public static bool operator !=(GStreamingControllerTypeBase left, GStreamingControllerTypeBase right)
        {
            return !Equals(left, right);
        }

        #region IStreamingControllerType

        public abstract AudioEncoderCapability[] AudioEncoderCapabilities { get; }
        public abstract bool IsConcurrentStreamingSupported { get; }
        public abstract string Name { get; }
        public abstract bool IsHwAccelerated { get; }
        public abstract bool IsSingleInstancePerVideoDeviceNumber { get; }
        public abstract bool IsMediaSourceSupported(IMediaSource mediaSource);
        public abstract bool CanChangeResolution(VideoEncoderCapability capability, VideoModeEx videoMode);
        public abstract bool CanRotate(VideoEncoderCapability capability, VideoModeEx videoMode);
        public abstract bool CanOverlay(VideoEncoderCapability capability, VideoModeEx videoMode);
        public abstract bool CanChangeFps(VideoEncoderCapability capability, VideoModeEx videoMode);
        public abstract bool CanChangeBitrate(VideoEncoderCapability capability, VideoModeEx videoMode);
        public abstract bool CanChangeGop(VideoEncoderCapability capability, VideoModeEx videoMode);
        public abstract bool IsCompatibleVideoDeviceType(VideoDeviceType videoDeviceType);
        public abstract VideoEncoderCapability[] VideoEncoderCapabilities { get; }
        /// <summary>
        /// Subclasses that do not override this all rank equally at 100.
        /// </summary>
        public virtual int Ranking
        {
            get { return 100; }
        }

        public virtual bool IsFallbackSupported
        {
            get { return false; }
        }

        public virtual bool CanChangeAudioEncoder(IMediaSource mediaSource)
        {
            return true;
        }
        /// <summary>
        /// Passes this type into the configuration, so the configuration is tied to the controller
        /// type that created it.
        /// </summary>
        public virtual IStreamingConfiguration CreateStreamingConfiguration(IMediaSource mediaSource, ICameraLaunchingSettings cameraLaunchingSettings)
        {
            return new StreamingConfiguration(mediaSource, cameraLaunchingSettings, this);
        }
        /// <summary>
        /// The default offers exactly one mode. It reads mediaSource.VideoSource, so a source
        /// without a video source throws NullReferenceException here.
        /// </summary>
        public virtual VideoModeEx[] GetSupportedConnectionModes(IMediaSource mediaSource)
        {
            return new[] { mediaSource.VideoSource.DefaultVideoMode };
        }

        public virtual VideoModeEx PickDefaultConnectionMode(IMediaSource mediaSource)
        {
            return mediaSource.VideoSource.DefaultVideoMode;
        }

        #endregion
    }
}
