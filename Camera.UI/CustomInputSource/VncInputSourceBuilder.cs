/*
 * Configures a VNC server input by host and port, and converts between those settings and a
 * MediaSource. It derives from the non-URL builder base and supplies its own IsReady check.
 * BuildMediaSource refuses to run until that check passes. FillWithMediaSource restores Host and
 * Port and then calls the base class.
 */
using System;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;

namespace Camera.UI.CustomInputSource
{
    class VncInputSourceBuilder : ExternalInputSourceBuilderBase
    {
        private string host;
        private int port;

        public VncInputSourceBuilder()
        {
            // New sources point at the local address on port 5900.
            Host = "127.0.0.1";
            Port = 5900;
        }

        public override VideoDeviceType DeviceType
        {
            get { return VideoDeviceType.VNCServer; }
        }

        public override string UIPage
        {
            get { return "/Camera.UI;component/View/Pages/VncInputSourceBuilder.xaml"; }
        }

        public string Host
        {
            get { return host; }
            set
            {
                if (value == host)
                {
                    return;
                }

                host = value;
                OnPropertyChanged("Host");
            }
        }

        public override string InputSourceNamePrefix
        {
            get { return "VncCamera_"; }
        }

        public override bool IsReady
        {
            get
            {
                Uri uri;
                return !string.IsNullOrWhiteSpace(InputSourceName) && Uri.TryCreate(string.Format("vnc://{0}:{1}/", Host, Port), UriKind.Absolute, out uri);
            }
        }

        public override string Name
        {
            get { return Texts?.VncBuilderText; }
        }

        public int Port
        {
            get { return port; }
            set
            {
                if (value == port)
                {
                    return;
                }

                port = value;
                OnPropertyChanged("Port");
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
            // The video mode uses a fixed 30 fps and a null encoding instead of the Fps and
            // Encoder settings. Only the password is passed, not a user name, and no audio source
            // is set.
            mediaSource.VideoSource = new VncVideoSource(name, Host, Port, Password, MediaExtensions.CreateVideoMode(Width, Height, 30, null));
            return mediaSource;
        }

        public override void FillWithMediaSource(MediaSource mediaSource)
        {
            var vncVideoSource = mediaSource.VideoSource as VncVideoSource;

            // Any other video source type, or a missing one, throws before Host or Port change.
            if (vncVideoSource == null)
            {
                throw new ArgumentException("Can't fill VncInputSourceBuilder by media source.", "mediaSource");
            }

            Host = vncVideoSource.Host;
            Port = vncVideoSource.Port;
            base.FillWithMediaSource(mediaSource);
        }
    }
}
