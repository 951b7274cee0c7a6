using System;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Theming.Common;

namespace Camera.UI.CustomInputSource
{
    internal sealed class UdpInputSourceBuilder : ExternalInputSourceBuilderBase
    {
        public UdpInputSourceBuilder()
        {
            Host = Constants.UDP_DEFAULT_HOST;
            // Port 10000 is the preset default, to be changed by the user as needed.
            Port = 10000;
        }

        public override VideoDeviceType DeviceType => VideoDeviceType.Udp;

        public string Host
        {
            get { return host; }
            set
            {
                if (host == value)
                {
                    return;
                }
                host = value;
                OnPropertyChanged("IsReady");
                OnPropertyChanged("Url");
            }
        }

        public override string InputSourceNamePrefix => "UdpInput";

        public override bool IsReady
        {
            get
            {
                Uri uri;
                // Readiness needs a non-blank name and a host and port the Uri parser accepts; the
                // parsed URI itself is discarded.
                return !string.IsNullOrWhiteSpace(InputSourceName) && Uri.TryCreate(string.Format("udp://{0}:{1}/", Host, Port), UriKind.Absolute, out uri);
            }
        }

        public override string Name => Texts?.UdpBuilderText;

        public int Port
        {
            get { return port; }
            set
            {
                if (port == value)
                {
                    return;
                }
                port = value;
                OnPropertyChanged("IsReady");
                OnPropertyChanged("Url");
            }
        }

        public override string UIPage => "/Camera.UI;component/View/Pages/UdpInputSourceBuilder.xaml";

        public override MediaSource BuildMediaSource()
        {
            if (!IsReady)
            {
                throw new InvalidOperationException("Source is not ready");
            }
            Uri uri;
            // IsReady has already shown this parse succeeds, so uri is not null below.
            Uri.TryCreate(string.Format("udp://{0}:{1}/", Host, Port), UriKind.Absolute, out uri);
            var inputSourceName = InputSourceName.TrimExtraSymbols();
            var source = new MediaSource(inputSourceName);
            // Both strings passed here are empty. The video mode uses the inherited Width and
            // Height at a fixed 30 fps.
            source.VideoSource = new UrlVideoSource(inputSourceName, uri.ToString(), VideoDeviceType.Udp, String.Empty, String.Empty,
                    MediaExtensions.CreateVideoMode(Width, Height, 30, null), null);
            return source;
        }

        public override void FillWithMediaSource(MediaSource mediaSource)
        {
            Uri uri;
            var source = mediaSource.VideoSource as UrlVideoSource;
            if (source != null)
            {
                // Rejects URL sources of other device types, so only UDP sources are loaded here.
                if (source.DeviceType != DeviceType)
                {
                    throw new ArgumentException("Wrong media source type.", "mediaSource");
                }
                if (!Uri.TryCreate(source.Url, UriKind.Absolute, out uri))
                {
                    throw new ArgumentException("Wrong media source URL.", "mediaSource");
                }
                Host = uri.Host;
                // A URL without an explicit port yields -1 here, because Uri has no default port
                // for the udp scheme.
                Port = uri.Port;
                base.FillWithMediaSource(mediaSource);
                return;
            }
            // Any source that is not a UrlVideoSource, including a null one, ends up here.
            throw new ArgumentException("Wrong media source type.", "mediaSource");
        }

        #region privates

        private string host;
        private int port;

        #endregion privates
    }
}
