/*
 * Configures an HTTP camera input and converts between its edited settings and a MediaSource. The
 * bound UI page edits the properties, whose setters raise change notifications. BuildMediaSource
 * turns the current settings into a MediaSource holding an HttpVideoSource. FillWithMediaSource
 * does the reverse for an existing source, then calls the base class.
 */
using System;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;

namespace Camera.UI.CustomInputSource
{
    class HttpInputSourceBuilder : ExternalUrlInputSourceBuilderBase
    {
        private bool useMultipartdemux;

        public HttpInputSourceBuilder()
            : base(string.Empty)
        {
            // New HTTP sources start with multipart demuxing on and JPEG encoding, and build
            // passes both into the HttpVideoSource.
            UseMultipartdemux = true;
            Encoder = EncodingType.Jpeg;
        }

        public override VideoDeviceType DeviceType
        {
            get { return VideoDeviceType.Http; }
        }

        public override string InputSourceNamePrefix
        {
            get { return "HttpCamera_"; }
        }

        public override string Name
        {
            get { return Texts?.HttpBuilderText; }
        }

        public override string UIPage
        {
            get { return "/Camera.UI;component/View/Pages/HttpInputSourceBuilder.xaml"; }
        }

        public bool UseMultipartdemux
        {
            get { return useMultipartdemux; }
            set
            {
                // Returning early on an equal value means no PropertyChanged is raised when a
                // binding writes back the same value.
                if (value == useMultipartdemux)
                {
                    return;
                }

                useMultipartdemux = value;
                OnPropertyChanged("UseMultipartdemux");
            }
        }

        public override MediaSource BuildMediaSource()
        {
            if (!IsReady)
            {
                throw new InvalidOperationException("Can't build media source. Builder is not ready.");
            }

            var name = InputSourceName.TrimExtraSymbols();
            var mediaSource = new MediaSource(name);
            // No audio is built for HTTP: the audio argument is null and AudioSource is left
            // unset.
            mediaSource.VideoSource = new HttpVideoSource(name, Url, UserName, Password, MediaExtensions.CreateVideoMode(Width, Height, Fps, Encoder), UseMultipartdemux, null);
            return mediaSource;
        }

        public override void FillWithMediaSource(MediaSource mediaSource)
        {
            var httpVideoSource = mediaSource.VideoSource as HttpVideoSource;

            // A video source of any other type, or none, throws here before any property is
            // changed.
            if (httpVideoSource == null)
            {
                throw new ArgumentException("Can't fill HttpInputSourceBuilder by media source.", "mediaSource");
            }

            Url = httpVideoSource.Url;
            UseMultipartdemux = httpVideoSource.UseMultipartdemux;
            Encoder = httpVideoSource.DefaultVideoMode.EncodingType.Value;
            base.FillWithMediaSource(mediaSource);
        }
    }
}
