/*
 * Holds encoder settings for audio and for video as data-contract objects. Each setter stores a
 * value and raises PropertyChanged only when the new value differs from the stored one. Update
 * copies every setting except Name and Token from another configuration, so subscribers get one
 * event for each setting that actually changed. EffectivelyEquals compares that same set of
 * settings. The video class also counts Update calls that are running or finished, using
 * interlocked counters that other threads can read.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading;
using Camera.Common;
using Camera.Common.Annotations;

namespace Camera.GstLiveStreamerAndEncoder.MediaConfiguration
{
    [KnownType(typeof(EncoderConfigurationForAudio))]
    [DataContract]
    internal class EncoderConfigurationForAudio : IMediaConfiguration, INotifyPropertyChanged, IEncoderConfigurationForAudio
    {
        private AudioEncodingType encoding;
        private int bitrate;
        private int sampleRate;
        private int rtpTimeout;

        /// <summary>
        /// The constructor assigns through the setters, but no handler can be attached to
        /// PropertyChanged while it runs, so these assignments only store the values.
        /// </summary>
        public EncoderConfigurationForAudio(string name, string token, AudioEncodingType encoding, int bitrate, int sampleRate, int rtpTimeout)
        {
            Name = name;
            Token = token;
            Encoding = encoding;
            Bitrate = bitrate;
            SampleRate = sampleRate;
            RtpTimeout = rtpTimeout;
        }

        /// <summary>
        /// Copies every member of source, including Name and Token; a null source throws
        /// NullReferenceException when source.Name is read.
        /// </summary>
        public EncoderConfigurationForAudio(IEncoderConfigurationForAudio source)
            : this(source.Name, source.Token, source.Encoding, source.Bitrate, source.SampleRate, source.RtpTimeout)
        {
        }

        /// <summary>
        /// Name and Token are set only by the constructors; Update and EffectivelyEquals leave them
        /// out, so they label a configuration rather than describe its encoding.
        /// </summary>
        [DataMember]
        public string Name { get; private set; }
        [DataMember]
        public string Token { get; private set; }
        [DataMember]
        public AudioEncodingType Encoding
        {
            get
            {
                return encoding;
            }
            set
            {
                // This equality guard stops repeated assignments of the same value from producing
                // events; the same pattern is used in every setter of both classes.
                if (value == encoding)
                    return;
                encoding = value;
                OnPropertyChanged();
            }
        }
        [DataMember]
        public int Bitrate
        {
            get
            {
                return bitrate;
            }
            set
            {
                if (value == bitrate)
                    return;
                bitrate = value;
                OnPropertyChanged();
            }
        }
        [DataMember]
        public int SampleRate
        {
            get
            {
                return sampleRate;
            }
            set
            {
                if (value == sampleRate)
                    return;
                sampleRate = value;
                OnPropertyChanged();
            }
        }
        [DataMember]
        public int RtpTimeout
        {
            get
            {
                return rtpTimeout;
            }
            set
            {
                if (value == rtpTimeout)
                    return;
                rtpTimeout = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Events fire in assignment order, on the caller's thread. For example, if only the
        /// bitrate differs, say 64000 becoming 128000, exactly one event named "Bitrate" is raised.
        /// A null newConfig throws before anything changes.
        /// </summary>
        public void Update(IEncoderConfigurationForAudio newConfig)
        {
            Bitrate = newConfig.Bitrate;
            Encoding = newConfig.Encoding;
            RtpTimeout = newConfig.RtpTimeout;
            SampleRate = newConfig.SampleRate;
        }

        /// <summary>
        /// Two configurations with different Name or Token but the same four settings count as
        /// equal here. After Update(x), this returns true for x as long as x's getters return
        /// stable values.
        /// </summary>
        public bool EffectivelyEquals(IEncoderConfigurationForAudio other)
        {
            return
                Bitrate == other.Bitrate &&
                Encoding == other.Encoding &&
                RtpTimeout == other.RtpTimeout &&
                SampleRate == other.SampleRate;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // CallerMemberName fills in the calling property's name, so each setter reports itself
            // without passing a string. The null-conditional call means nothing happens when there
            // are no subscribers.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }

    [KnownType(typeof(EncoderConfigurationForVideo))]
    [DataContract]
    internal class EncoderConfigurationForVideo : IMediaConfiguration, INotifyPropertyChanged, IEncoderConfigurationForVideo
    {
        private int bitrate;
        private EncodingType encoding;
        private int encodingInterval;
        private int fps;
        private int govLength;
        private EncodingQuality quality;
        private VideoResolution resolution;
        private int rtpTimeout;

        /// <summary>
        /// The parameters are not in property order: encoding and rtpTimeout come before bitrate.
        /// Callers that pass positional integers must follow this order, or the values land in the
        /// wrong settings.
        /// </summary>
        public EncoderConfigurationForVideo(
            string name, string token,
            EncodingType encoding, int rtpTimeout,
            int bitrate, int encodingInterval, int fps, int govLength,
            EncodingQuality quality,
            VideoResolution resolution)
        {
            Name = name;
            Token = token;
            Encoding = encoding;
            RtpTimeout = rtpTimeout;

            Bitrate = bitrate;
            EncodingInterval = encodingInterval;
            Fps = fps;
            GovLength = govLength;
            Quality = quality;
            Resolution = resolution;
        }

        public EncoderConfigurationForVideo(IEncoderConfigurationForVideo source)
            : this(
                source.Name,
                source.Token,
                source.Encoding,
                source.RtpTimeout,
                source.Bitrate,
                source.EncodingInterval,
                source.Fps,
                source.GovLength,
                source.Quality,
                source.Resolution
            )
        {
        }

        [DataMember]
        public int Bitrate
        {
            get
            {
                return bitrate;
            }
            set
            {
                if (value == bitrate)
                    return;
                bitrate = value;
                OnPropertyChanged();
            }
        }
        [DataMember]
        public string Name { get; private set; }
        [DataMember]
        public string Token { get; private set; }
        [DataMember]
        public EncodingType Encoding
        {
            get
            {
                return encoding;
            }
            set
            {
                if (value == encoding)
                    return;
                encoding = value;
                OnPropertyChanged();
            }
        }
        [DataMember]
        public int EncodingInterval
        {
            get
            {
                return encodingInterval;
            }
            set
            {
                if (value == encodingInterval)
                    return;
                encodingInterval = value;
                OnPropertyChanged();
            }
        }
        [DataMember]
        public int Fps
        {
            get
            {
                return fps;
            }
            set
            {
                if (value == fps)
                    return;
                fps = value;
                OnPropertyChanged();
            }
        }
        [DataMember]
        public int GovLength
        {
            get
            {
                return govLength;
            }
            set
            {
                if (value == govLength)
                    return;
                govLength = value;
                OnPropertyChanged();
            }
        }
        [DataMember]
        public EncodingQuality Quality
        {
            get
            {
                return quality;
            }
            set
            {
                if (value == quality)
                    return;
                quality = value;
                OnPropertyChanged();
            }
        }
        [DataMember]
        public VideoResolution Resolution
        {
            get
            {
                return resolution;
            }
            set
            {
                // Unlike the other setters, this uses static object.Equals, which handles null on
                // either side and defers to VideoResolution's own Equals.
                if (Equals(value, resolution))
                    return;
                resolution = value;
                OnPropertyChanged();
            }
        }
        [DataMember]
        public int RtpTimeout
        {
            get
            {
                return rtpTimeout;
            }
            set
            {
                if (value == rtpTimeout)
                    return;
                rtpTimeout = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// This is a counter, not a flag. If two Update calls overlap, it stays true until both
        /// have left. Volatile.Read ensures another thread sees the current count.
        /// </summary>
        public bool IsUpdating => Volatile.Read(ref updatesInProgress) != 0;
        /// <summary>
        /// Calls that threw are counted too, because the increment sits in a finally block.
        /// </summary>
        public int CompletedUpdates => Volatile.Read(ref completedUpdates);
    
        public event PropertyChangedEventHandler PropertyChanged;

        private int updatesInProgress = 0;
        private int completedUpdates = 0;
        /// <summary>
        /// Unlike the audio version, this takes the concrete class. Resolution is assigned first,
        /// so its event comes before the others. While the setters run, IsUpdating is true on every
        /// thread. A PropertyChanged handler can read it to tell a batch update apart from a single
        /// property assignment.
        /// </summary>
        public void Update(EncoderConfigurationForVideo newConfig)
        {
            Interlocked.Increment(ref updatesInProgress);
            try
            {
                Resolution = newConfig.Resolution;
                Bitrate = newConfig.Bitrate;
                Encoding = newConfig.Encoding;
                EncodingInterval = newConfig.EncodingInterval;
                Fps = newConfig.Fps;
                GovLength = newConfig.GovLength;
                Quality = newConfig.Quality;
                RtpTimeout = newConfig.RtpTimeout;
            }
            finally
            {
                // The completed count is raised before the in-progress count is lowered. When a
                // reader sees IsUpdating turn false after a single Update, CompletedUpdates
                // already includes that call. Swapping these two lines would open a window where
                // neither counter reflects the finished call.
                Interlocked.Increment(ref completedUpdates);
                Interlocked.Decrement(ref updatesInProgress);
            }
        }

        /// <summary>
        /// Checks the same eight settings that Update copies, and ignores Name and Token. A null
        /// other throws NullReferenceException.
        /// </summary>
        public bool EffectivelyEquals(EncoderConfigurationForVideo other)
        {
            return
                Resolution == other.Resolution &&
                Bitrate == other.Bitrate &&
                Encoding == other.Encoding &&
                GovLength == other.GovLength &&
                Fps == other.Fps &&
                EncodingInterval == other.EncodingInterval &&
                Quality == other.Quality &&
                RtpTimeout == other.RtpTimeout;
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Raised synchronously on whichever thread called the setter, which may be a thread
            // running Update.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
