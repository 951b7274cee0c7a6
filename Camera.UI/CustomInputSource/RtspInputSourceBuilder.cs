/*
 * Configures an RTSP camera input with RTCP, keep-alive and latency options, and converts between
 * those settings and a MediaSource. Property setters raise change notifications for the bound UI
 * page. BuildMediaSource requires IsReady and creates an RtspVideoSource, plus a matching audio
 * source when HasAudio is set. FillWithMediaSource copies an existing RtspVideoSource's settings
 * back and then calls the base class.
 */
using System;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;

namespace Camera.UI.CustomInputSource
{
    class RtspInputSourceBuilder : ExternalUrlInputSourceBuilderBase
    {
        private bool enableKeepAlive;
        private bool enableRtcp;
        private int latency;

        public RtspInputSourceBuilder()
            : base(string.Empty)
        {
            // New sources start with RTCP and keep-alive on and a latency of 100, and build passes
            // all three unchanged into RtspVideoSource.
            EnableRtcp = true;
            EnableKeepAlive = true;
            Latency = 100;
        }

        public override string UIPage
        {
            get { return "/Camera.UI;component/View/Pages/RtspInputSourceBuilder.xaml"; }
        }

        public override VideoDeviceType DeviceType
        {
            get { return VideoDeviceType.Rtsp; }
        }

        public bool EnableKeepAlive
        {
            get { return enableKeepAlive; }
            set
            {
                if (value == enableKeepAlive)
                {
                    return;
                }

                enableKeepAlive = value;
                OnPropertyChanged("EnableKeepAlive");
            }
        }

        public int Latency
        {
            get { return latency; }
            set
            {
                // An equal value returns early so no PropertyChanged is raised, the same pattern
                // every setter here follows.
                if (value == latency)
                {
                    return;
                }

                latency = value;
                OnPropertyChanged("Latency");
            }
        }

        public bool EnableRtcp
        {
            get { return enableRtcp; }
            set
            {
                if (value == enableRtcp)
                {
                    return;
                }

                enableRtcp = value;
                OnPropertyChanged("EnableRtcp");
            }
        }

        public override string InputSourceNamePrefix
        {
            get { return "RtspCamera_"; }
        }

        public override string Name
        {
            get { return Texts?.RtspBuilderText; }
        }

        public override MediaSource BuildMediaSource()
        {
            if (!IsReady)
            {
                throw new InvalidOperationException("Can't build media source. Builder is not ready.");
            }

            var name = InputSourceName.TrimExtraSymbols();
            var mediaSource = new MediaSource(name);
            // When HasAudio is set, the audio encoder, sample rate and channel count travel inside
            // the video source as a UrlAudio, and the next line adds an ExternalAudioSource under
            // the same name. When it is not set, both are null.
            mediaSource.VideoSource = new RtspVideoSource(name, Url, UserName, Password, MediaExtensions.CreateVideoMode(Width, Height, Fps, Encoder), EnableRtcp, EnableKeepAlive, Latency, HasAudio ? new UrlAudio(AudioEncoder, AudioSampleRate, AudioChannels) : null);
            mediaSource.AudioSource = HasAudio ? new ExternalAudioSource(name) : null;
            return mediaSource;
        }

        public override void FillWithMediaSource(MediaSource mediaSource)
        {
            var rtspVideoSource = mediaSource.VideoSource as RtspVideoSource;

            // A media source whose video is not RTSP, or is null, throws before any property is
            // changed.
            if (rtspVideoSource == null)
            {
                throw new ArgumentException("Can't fill RtspInputSourceBuilder by media source.", "mediaSource");
            }

            EnableKeepAlive = rtspVideoSource.EnableKeepAlive;
            EnableRtcp = rtspVideoSource.EnableRtcp;
            Encoder = rtspVideoSource.DefaultVideoMode.EncodingType.Value;
            Url = rtspVideoSource.Url;
            Latency = rtspVideoSource.Latency;
            base.FillWithMediaSource(mediaSource);
        }
    }
}
