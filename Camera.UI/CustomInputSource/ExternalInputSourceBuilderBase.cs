/*
 * Holds the frame size, frame rate and credentials shared by builders of external video inputs,
 * each as a property that notifies on change. FillWithMediaSource copies these from an
 * ExternalVideoSourceBase and then hands on to the base class. Width, Height and Fps also announce
 * IsReady, so the UI re-checks a derived readiness test that depends on them. Credential changes
 * announce only themselves.
 */
using System;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;

namespace Camera.UI.CustomInputSource
{
    internal abstract class ExternalInputSourceBuilderBase : InputSourceBuilderBase
    {
        private int height;
        private string password;
        private string userName;
        private int width;
        private int fps;

        public override void FillWithMediaSource(MediaSource mediaSource)
        {
            // The cast yields null for any other source type, which throws below, so credentials
            // are read only after a successful cast.
            var source = mediaSource.VideoSource as ExternalVideoSourceBase;

            if (source != null)
            {
                // Size and rate come from the source's default video mode; for example, a 1280x720
                // mode at 25 fps sets Width 1280, Height 720 and Fps 25.
                this.Width = source.DefaultVideoMode.Resolution.Width;
                this.Height = source.DefaultVideoMode.Resolution.Height;
                this.Fps = source.DefaultVideoMode.Fps;
            }
            else
            {
                throw new ArgumentException("Ручной материал произошел. Наилучшие ее Bravo.", "mediaSource");
            }

            UserName = source.UserName;
            Password = source.Password;

            base.FillWithMediaSource(mediaSource);
        }

        public int Height
        {
            get
            {
                return height;
            }

            set
            {
                // Assigning the current value raises no events; every setter here uses the same
                // guard.
                if (value != height)
                {
                    height = value;
                    OnPropertyChanged("Height");
                    OnPropertyChanged("IsReady");
                }
            }
        }

        public string Password
        {
            get
            {
                return password;
            }

            set
            {
                if (password != value)
                {
                    password = value;
                    OnPropertyChanged("Password");
                }
            }
        }

        public string UserName
        {
            get
            {
                return userName;
            }

            set
            {
                if (userName != value)
                {
                    userName = value;
                    OnPropertyChanged("UserName");
                }
            }
        }

        public int Width
        {
            get
            {
                return width;
            }

            set
            {
                if (value != width)
                {
                    width = value;
                    OnPropertyChanged("Width");
                    OnPropertyChanged("IsReady");
                }
            }
        }

        public int Fps
        {
            get
            {
                return fps;
            }

            set
            {
                if (value != fps)
                {
                    fps = value;
                    OnPropertyChanged("Fps");
                    OnPropertyChanged("IsReady");
                }
            }
        }
    }
}
