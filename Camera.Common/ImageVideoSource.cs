using System.Runtime.Serialization;

namespace Camera.Common
{
    /// <summary>
    /// A still image (file URL) shown as video; with WatchImageChange the image is reread when the
    /// file changes.
    /// </summary>
    [DataContract]
    [KnownType(typeof(ImageVideoSource))]
    public sealed class ImageVideoSource : UrlVideoSource
    {
        /// <param name="imageFormat">The file's format as an extension, for example "jpg" or "png".</param>
        public ImageVideoSource(string name, string url, VideoModeEx defaultVideoMode, bool watchImageChange, string imageFormat)
            : base(name, url, VideoDeviceType.Image, string.Empty, string.Empty, defaultVideoMode, null)
        {
            WatchImageChange = watchImageChange;
            ImageFormat = imageFormat;
        }

        public override VideoDeviceType DeviceType
        {
            get { return VideoDeviceType.Image; }
        }

        [DataMember]
        public bool WatchImageChange { get; private set; }

        [DataMember]
        public string ImageFormat { get; private set; }
    }
}
