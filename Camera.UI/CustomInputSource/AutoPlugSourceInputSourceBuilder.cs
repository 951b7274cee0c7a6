/*
 * Sets up an RTMP or HLS stream input from a URL the user types, and turns it into a MediaSource.
 * The constructor fixes the device type, a name prefix and a placeholder URL. Each change to Url
 * raises notices for Url and IsReady, so bound UI re-checks readiness. BuildMediaSource works only
 * when ready and the URL is not https. FillWithMediaSource loads Url from an existing source
 * before the base class copies size, rate and credentials.
 */
using System;
using System.Linq;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Theming.Common;

namespace Camera.UI.CustomInputSource
{
    internal sealed class AutoPlugSourceInputSourceBuilder : ExternalInputSourceBuilderBase
    {
        #region Fields

        private readonly AppTheme theme;
        private string url;
        #endregion

        #region Constructors

        /// <summary>
        /// Only Rtmp and Hls are accepted; any other device type throws before DeviceType or the
        /// name is set.
        /// </summary>
        public AutoPlugSourceInputSourceBuilder(AppTheme theme, VideoDeviceType deviceType)
        {
            this.theme = theme;

            switch (deviceType)
            {
                case VideoDeviceType.Rtmp:
                    InputSourceNamePrefix = "Rtmp";
                    Url = "Put Your Rtmp link here";
                    break;

                case VideoDeviceType.Hls:
                    InputSourceNamePrefix = "Hls";
                    Url = "Put Your Hls link here";
                    break;

                default:
                    throw new NotImplementedException(String.Format("Нельзя добавить поток от устройства: {0}", deviceType));
            }

            DeviceType = deviceType;
            // The name is the prefix, a dash and the first five characters of a new GUID, for
            // example "Hls-" plus five hex digits.
            InputSourceName = InputSourceNamePrefix + "-" + String.Concat(Guid.NewGuid().ToString().Take(5));
        }

        #endregion

        #region Public Properties

        public override VideoDeviceType DeviceType { get; }

        public override string InputSourceNamePrefix { get; }

        #endregion

        #region Input Source Properties

        /// <summary>
        /// Ready means a non-blank name and a Url that parses as an absolute URI; the placeholder
        /// text fails that parse.
        /// </summary>
        public override bool IsReady
        {
            get
            {
                Uri unused;

                if (!String.IsNullOrWhiteSpace(this.InputSourceName))
                {
                    return Uri.TryCreate(Url, UriKind.Absolute, out unused);
                }

                return false;
            }
        }

        public override string Name
        {
            get
            {
                // Any type other than Rtmp shows the HLS text, and the constructor admits only Hls
                // besides Rtmp.
                if (DeviceType != VideoDeviceType.Rtmp)
                {
                    return this.Texts?.HlsBuilderText;
                }

                return this.Texts?.RtmpBuilderText;
            }
        }

        public override string UIPage => "/Camera.UI;component/View/Pages/ImplementStream.xaml";

        #endregion

        #region RTMP Properties

        public string Url
        {
            get
            {
                return this.url;
            }

            set
            {
                if (url != value)
                {
                    url = value;
                    OnPropertyChanged("Url");
                    OnPropertyChanged("IsReady");
                }
            }
        }

        #endregion

        public override MediaSource BuildMediaSource()
        {
            Uri url;
            string name;

            if (this.IsReady)
            {
                if (! Uri.TryCreate(this.Url, UriKind.Absolute, out url) || 
                    !String.Equals(url.Scheme, "https", StringComparison.OrdinalIgnoreCase))
                {
                    name = this.InputSourceName.TrimExtraSymbols();
                    var mediaSource = new MediaSource(name);
                    // The video mode takes the inherited Width and Height with a rate of 30; user
                    // name and password are passed as empty strings.
                    mediaSource.VideoSource = new UrlVideoSource(name, this.Url, DeviceType, String.Empty, String.Empty, MediaExtensions.CreateVideoMode(this.Width, this.Height, 30, null), null);

                    return mediaSource;
                }

                throw new InvalidOperationException(theme.AddCustomInputSource.HttpsNotSupportedMesssage);
            }

            throw new InvalidOperationException("Конструктор не готов к созданию медиа источника.");
        }

        public override void FillWithMediaSource(MediaSource mediaSource)
        {
            UrlVideoSource source = mediaSource.VideoSource as UrlVideoSource;

            // A source of another kind, or a URL source of the other device type, throws before
            // any property changes.
            if (source == null || source.DeviceType != this.DeviceType)
            {
                throw new ArgumentException("Ручного создания медиа потока с таким размером.", "mediaSource");
            }

            this.Url = source.Url;

            base.FillWithMediaSource(mediaSource);
        }
    }
}
