/*
 * Builds an image-backed media source. Choosing a file reads the picture to fill in its size and a
 * short format string. Size editing is turned off, and InputSourceResolution shows the size read
 * from the file. BuildMediaSource turns the file path into a URI string and uses a fixed frame
 * rate of 30 together with the watch flag and the format. FillWithMediaSource restores these
 * settings from a stored ImageVideoSource.
 */
using System;
using System.Drawing;
using System.IO;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;

namespace Camera.UI.CustomInputSource
{
    internal sealed class ImageInputSourceBuilder : FileInputSourceBuilder
    {
        private bool watchImageChange;
        private string imageFormat;

        public ImageInputSourceBuilder()
        {
            // The default path is a bin folder under the root of the drive holding the system
            // directory. It is set through FilePathInternal, not through the FilePath override
            // below, so UpdateSizes does not run here.
            FilePathInternal = Path.GetPathRoot(Environment.SystemDirectory) + @"bin\splash10s_720p.png";
            Width = 0;
            Height = 0;
        }

        public override VideoDeviceType DeviceType => VideoDeviceType.Image;

        public override string? Name => Texts?.ImageBuilderText;

        public override string UIPage => "/Camera.UI;component/View/Pages/ImageInputSourcePage.xaml";

        public override bool CanEditSize => false;

        /// <summary>
        /// The size read from the image, shown in place of the size fields.
        /// </summary>
        public string InputSourceResolution => Width + "x" + Height;

        public override string InputSourceNamePrefix => "Image";

        public override string FilesFilter => Wpf.DialogFilterImages;

        public bool WatchImageChange
        {
            get => watchImageChange;
            set
            {
                watchImageChange = value;
                OnPropertyChanged(nameof(WatchImageChange));
            }
        }

        public override string FilePath
        {
            get => base.FilePath;
            set
            {
                base.FilePath = value;
                // Reading the image again on every path change keeps Width, Height, imageFormat
                // and the shown resolution in step with the chosen file.
                UpdateSizes();
            }
        }

        public override MediaSource BuildMediaSource()
        {
            if (!IsReady)
                throw new InvalidOperationException("Image builder is not correctly initialized");

            // When the file is being watched but no format is known yet, the file is read again so
            // that a format string can be passed on.
            if (WatchImageChange && string.IsNullOrWhiteSpace(imageFormat))
                UpdateSizes();

            Uri.TryCreate(FilePath ?? "", UriKind.Absolute, out var uri);

            var name = InputSourceName!.TrimExtraSymbols();
            var mediaSource = new MediaSource(name);
            mediaSource.VideoSource = new ImageVideoSource(name,
                uri.ToString(),
                MediaExtensions.CreateVideoMode(Width, Height, 30, null),
                WatchImageChange,
                imageFormat);
            return mediaSource;
        }

        public override void FillWithMediaSource(MediaSource mediaSource)
        {
            // The base call runs first, so the watch flag and format set afterwards are the values
            // left on this builder.
            base.FillWithMediaSource(mediaSource);
            if (mediaSource.VideoSource is ImageVideoSource imageVideoSource)
            {
                WatchImageChange = imageVideoSource.WatchImageChange;
                imageFormat = imageVideoSource.ImageFormat;
            }
            else
            {
                // A source that is not an image source resets the watch flag and clears the
                // format.
                WatchImageChange = false;
                imageFormat = string.Empty;
            }
        }

        /// <summary>
        /// Reads the file with System.Drawing, stores its size and maps its raw format to one of
        /// jpg, bmp, png, gif or tiff. For example, a 1280x720 PNG gives Width 1280, Height 720,
        /// imageFormat "png" and the resolution text "1280x720".
        /// </summary>
        private void UpdateSizes()
        {
            try
            {
                using var image = Image.FromFile(FilePath);
                Width = (ushort)image.Width;
                Height = (ushort)image.Height;
                if (image.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Jpeg))
                    imageFormat = "jpg";
                else if (image.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Bmp))
                    imageFormat = "bmp";
                else if (image.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Png))
                    imageFormat = "png";
                else if (image.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Gif))
                    imageFormat = "gif";
                else if (image.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Tiff))
                    imageFormat = "tiff";
                else
                    throw new Exception("Unsupported image format");
            }
            catch
            {
                // Any failure, whether a missing file, an unreadable image or a format not in the
                // list, sets the size to 0x0. imageFormat keeps its previous value.
                Width = 0;
                Height = 0;
            }

            // Raised in both outcomes because InputSourceResolution is computed from Width and
            // Height.
            OnPropertyChanged(nameof(InputSourceResolution));
        }
    }
}
