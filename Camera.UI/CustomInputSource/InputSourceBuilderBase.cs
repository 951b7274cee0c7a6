using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.UI.Annotations;
using Theming.Common;

namespace Camera.UI.CustomInputSource
{
    /// <summary>
    /// Base class for media source builders.
    /// Encapsulates common functionality: generated input source name and property change notification.
    /// </summary>
    internal abstract class InputSourceBuilderBase : INotifyPropertyChanged
    {
        private string inputSourceName;

        protected InputSourceBuilderBase()
        {
            // Name is the prefix, an underscore and the first five characters of a new GUID, e.g.
            // "Cam_3f2a9"; five hex digits give about a million values, so two builders can still
            // collide.
            InputSourceName = InputSourceNamePrefix + "_" + string.Concat(Guid.NewGuid().ToString().Take(5));
        }

        public abstract VideoDeviceType DeviceType { get; }

        /// <summary>
        /// Short device type string to use as a prefix of input source name.
        /// </summary>
        public abstract string InputSourceNamePrefix { get; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// True if this source is ready to use (all necessary settings have been chosen).
        /// </summary>
        public abstract bool IsReady { get; }

        public virtual bool IsEnabled
        {
            get { return true; }
        }

        public string InputSourceName
        {
            get
            {
                return inputSourceName;
            }
            set
            {
                // Equal names raise no events, so rebinding the same text never re-runs
                // validation.
                if (value == inputSourceName)
                {
                    return;
                }
                inputSourceName = value;
                OnPropertyChanged("InputSourceName");
                // IsNameValid depends on InputSourceName, so its binding is told to re-read too,
                // even though it is not declared here.
                OnPropertyChanged("IsNameValid");
            }
        }

        public abstract string Name { get; }

        public abstract string UIPage { get; }

        public AddCustomInputSourceTab Texts { get; set; }

        public abstract MediaSource BuildMediaSource();

        /// <summary>
        /// Only the name is copied here; derived builders override this to restore their own
        /// settings and should call the base.
        /// </summary>
        public virtual void FillWithMediaSource(MediaSource mediaSource)
        {
            // Throws if mediaSource or its VideoSource is null.
            InputSourceName = mediaSource.VideoSource.Name;
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The handler is copied to a local so an unsubscribe on another thread between the
            // check and the call cannot cause a null call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
