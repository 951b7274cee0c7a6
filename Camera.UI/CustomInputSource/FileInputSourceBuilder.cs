/*
 * Collects the settings for a video input that plays a local media file: a file path, the
 * inherited name and frame size, and a file-picker dialog. The file path and size are checked in
 * IsReady. BuildMediaSource turns them into a URL-based video source. FillWithMediaSource reverses
 * that step and loads the path back from an existing source before the base class restores the
 * shared fields.
 */
using System;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Microsoft.Win32;

namespace Camera.UI.CustomInputSource
{
    internal class FileInputSourceBuilder : ExternalInputSourceBuilderBase
    {
        /// <summary>
        /// Starts as the root of the drive holding the system directory, followed by a separator,
        /// so the picker and URL have a non-empty path before the user chooses a file.
        /// </summary>
        protected string FilePathInternal = System.IO.Path.GetPathRoot(Environment.SystemDirectory) + System.IO.Path.DirectorySeparatorChar;
        
        public override VideoDeviceType DeviceType
        {
            get { return VideoDeviceType.File; }
        }

        public virtual string FilePath
        {
            get { return FilePathInternal; }
            set
            {
                if (FilePathInternal == value)
                    return;
                FilePathInternal = value;
                // IsReady depends on the path, so bindings on it are told to re-check as well.
                OnPropertyChanged("FilePath");
                OnPropertyChanged("IsReady");
            }
        }

        public override string InputSourceNamePrefix
        {
            get { return "file_"; }
        }

        public override bool IsReady
        {
            get
            {
                // A blank name fails readiness before the path is looked at.
                if (string.IsNullOrWhiteSpace(InputSourceName))
                {
                    return false;
                }

                Uri fileUrl;
                return (Width > 0 && Height > 0 && Uri.TryCreate("file://" + FilePath, UriKind.Absolute, out fileUrl));
            }
        }

        public override string Name
        {
            get { return Texts?.FileBuilderText; }
        }

        public override string UIPage
        {
            get { return "/Camera.UI;component/View/Pages/FileInputSourceUIPage.xaml"; }
        }

        public virtual bool CanEditSize
        {
            get { return true; }
        }

        public virtual string FilesFilter
        {
            get { return "Supported files|*.mp4;*.m2ts;*.mkv;*.mov;*.avi;*.ts|All files|*.*"; }
        }

        public override MediaSource BuildMediaSource()
        {
            Uri fileUrl;

            if (!IsReady)
                throw new InvalidOperationException("Input source is not ready");
            // IsReady has just passed, so this parse succeeds and fileUrl is not null below.
            Uri.TryCreate("file://" + FilePath, UriKind.Absolute, out fileUrl);
               
            var name = InputSourceName.TrimExtraSymbols();
            var mediaSource = new MediaSource(name);
            // Frame size comes from Width and Height, and the frame rate is fixed at 30.
            mediaSource.VideoSource = new UrlVideoSource(name, fileUrl.ToString(), DeviceType, "", "", MediaExtensions.CreateVideoMode(Width, Height, 30, null), null);
            return mediaSource;
        }

        public override void FillWithMediaSource(MediaSource mediaSource)
        {
            var fileSource = mediaSource.VideoSource as UrlVideoSource;
            if (fileSource == null || fileSource.DeviceType != DeviceType)
                throw new ArgumentException("Invalid input source type", "mediaSource.VideoSource");

            Uri fileUrl;
            if (!Uri.TryCreate(fileSource.Url, UriKind.Absolute, out fileUrl))
                throw new ArgumentException("Invalid file url", "mediaSource.VideoSource");
            // The URL's local path is expanded to a full file system path before it is stored,
            // which also raises the IsReady change.
            FilePath = System.IO.Path.GetFullPath(fileUrl.LocalPath);

            base.FillWithMediaSource(mediaSource);
        }

        public void SetupFilePath()
        {
            var dialog = new OpenFileDialog();
            dialog.Multiselect = false;
            dialog.Filter = FilesFilter;

            var result = dialog.ShowDialog();
            // ShowDialog returns a nullable bool, so a cancel or a null result leaves FilePath
            // unchanged.
            if (result != true) return;

            FilePath = dialog.FileName;
        }
    }
}
