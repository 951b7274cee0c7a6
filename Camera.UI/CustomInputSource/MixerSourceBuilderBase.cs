/*
 * Lets the user combine two to four existing video inputs into one mixed source, such as
 * picture-in-picture or a video wall. On creation it keeps only the inputs whose device type can
 * be mixed and builds a list of landscape output sizes, largest first. The user fills numbered
 * slots Media1 to Media4 through SetVideoSourceCommand, which opens a picker for one slot.
 * Subclasses choose the layout through CombinedVideoSourceType, and that layout sets how many
 * slots matter. FillWithMediaSource restores slots, output size, frame rate and divider from a
 * saved mixed source. RefreshMaxFps is a hook for subclasses to recompute the frame-rate limit
 * after the size or the sources change.
 */
using System;
using System.Linq;
using System.Windows;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.UI.View;

namespace Camera.UI.CustomInputSource
{
    internal abstract class MixerSourceBuilderBase : InputSourceBuilderBase
    {
        /// <summary>
        /// Only inputs of these device types are offered for mixing, and other inputs are dropped
        /// in the constructor.
        /// </summary>
        private static readonly VideoDeviceType[] SupportedVideoDeviceTypes =
        {
            VideoDeviceType.Webcam,
            VideoDeviceType.Http,
            VideoDeviceType.Rtsp,
            VideoDeviceType.File,
            VideoDeviceType.Udp,
        };

        private VideoSource[] allVideoSources;
        private VideoSource media1, media2, media3, media4;
        private VideoResolution wallResolution;
        private int wallMaxFps;
        private VideoResolution[] allResolutions;
        private CombinedVideoSourceDivider divider;

        protected MixerSourceBuilderBase(InputSourceBase[] allInputSources)
        {
            Divider = 0;
            AllVideoSources =
                allInputSources.Where(item => item is VideoSource)
                    .Cast<VideoSource>()
                    .Where(item => SupportedVideoDeviceTypes.Contains(item.DeviceType))
                    .ToArray();

            // The command parameter is a string slot number such as "1" to "4", and int.Parse
            // throws on anything that is not a number.
            SetVideoSourceCommand = new DelegateCommand(num => PickVideoSource(int.Parse((string) num)));

            // Landscape resolutions, largest first by width plus height, so 1920x1080 (sum 3000)
            // comes before 1280x720 (sum 2000).
            allResolutions = Constants.AllVideoResolutions.Where(item => item.Orientation == VideoSourceOrientation.Landscape).OrderByDescending(item => item.Width + item.Height).ToArray();
            // Assigned to the field directly, so RefreshMaxFps does not run here and WallMaxFps
            // stays 0 until the resolution or a slot changes. First throws if no landscape
            // resolution exists.
            wallResolution = allResolutions.First();
        }

        public override bool IsEnabled
        {
            get
            {
                // The layout is enabled only when enough mixable inputs exist to fill its slots: 2
                // for picture-in-picture and the 1x1 walls, 3 for 2x1, 4 for 2x2. Any other layout
                // is disabled.
                switch (CombinedVideoSourceType)
                {
                    case CombinedVideoSourceType.PicInPic:
                    case CombinedVideoSourceType.Wall1X1:
                    case CombinedVideoSourceType.Wall1X1V:
                        return AllVideoSources.Length >= 2;
                    case CombinedVideoSourceType.Wall2X1:
                        return AllVideoSources.Length >= 3;
                    case CombinedVideoSourceType.Wall2X2:
                        return AllVideoSources.Length >= 4;
                    default:
                        return false;
                }
            }
        }

        public virtual VideoSource[] AllVideoSources
        {
            get { return allVideoSources; }
            private set
            {
                if (Equals(value, allVideoSources)) return;
                allVideoSources = value;
                OnPropertyChanged("AllVideoSources");
            }
        }

        public override VideoDeviceType DeviceType
        {
            get { return VideoDeviceType.VideoMixer; }
        }

        public CombinedVideoSourceDivider Divider
        {
            get { return divider; }
            set
            {
                if (value == divider) return;
                divider = value;
                OnPropertyChanged("Divider");
            }
        }

        public abstract CombinedVideoSourceType CombinedVideoSourceType { get; }

        public virtual VideoResolution[] AllResolutions
        {
            get
            {
                return allResolutions;
            }
            protected set
            {
                if (Equals(value, allResolutions)) return;
                allResolutions = value;
                OnPropertyChanged("AllResolutions");
            }
        }

        public virtual VideoResolution WallResolution
        {
            get { return wallResolution; }
            set
            {
                if (Equals(value, wallResolution)) return;
                wallResolution = value;
                OnPropertyChanged("WallResolution");
                // The frame-rate limit depends on the output size, so it is recomputed after every
                // real change.
                RefreshMaxFps();
            }
        }

        public int WallMaxFps
        {
            get { return wallMaxFps; }
            protected set
            {
                if (value == wallMaxFps) return;
                wallMaxFps = value;
                OnPropertyChanged("WallMaxFps");
            }
        }

        public VideoSource Media1
        {
            get { return media1; }
            set
            {
                if (Equals(value, media1)) return;
                media1 = value;
                OnPropertyChanged("Media1");
                // Each slot change also raises IsReady, so readiness bindings re-check when a
                // source is picked or cleared.
                OnPropertyChanged("IsReady");
            }
        }

        public VideoSource Media2
        {
            get { return media2; }
            set
            {
                if (Equals(value, media2)) return;
                media2 = value;
                OnPropertyChanged("Media2");
                OnPropertyChanged("IsReady");
            }
        }

        public VideoSource Media3
        {
            get { return media3; }
            set
            {
                if (Equals(value, media3)) return;
                media3 = value;
                OnPropertyChanged("Media3");
                OnPropertyChanged("IsReady");
            }
        }

        public VideoSource Media4
        {
            get { return media4; }
            set
            {
                if (Equals(value, media4)) return;
                media4 = value;
                OnPropertyChanged("Media4");
                OnPropertyChanged("IsReady");
            }
        }

        public DelegateCommand SetVideoSourceCommand { get; }

        public override void FillWithMediaSource(MediaSource mediaSource)
        {
            var src = mediaSource.VideoSource as CombinedVideoSource;
            if (src == null)
                throw new ArgumentException("Invalid input source type", "mediaSource.VideoSource");

            var type = src.CombinedVideoSourceType;
            // Slots are filled by index from the grouped sources, so the saved list must hold at
            // least as many entries as the layout has slots. For layouts not listed here, no slot
            // is set.
            switch (type)
            {
                case CombinedVideoSourceType.PicInPic:
                case CombinedVideoSourceType.Wall1X1:
                case CombinedVideoSourceType.Wall1X1V:
                    Media1 = src.GroupedVideoSources[0];
                    Media2 = src.GroupedVideoSources[1];
                    break;
                case CombinedVideoSourceType.Wall2X1:
                    Media1 = src.GroupedVideoSources[0];
                    Media2 = src.GroupedVideoSources[1];
                    Media3 = src.GroupedVideoSources[2];
                    break;
                case CombinedVideoSourceType.Wall2X2:
                    Media1 = src.GroupedVideoSources[0];
                    Media2 = src.GroupedVideoSources[1];
                    Media3 = src.GroupedVideoSources[2];
                    Media4 = src.GroupedVideoSources[3];
                    break;
            }

            // The stored frame rate is set first. Setting WallResolution next runs RefreshMaxFps
            // when the size differs, so the subclass's value can replace it.
            WallMaxFps = src.DefaultVideoMode.Fps;
            WallResolution = src.DefaultVideoMode.Resolution;
            Divider = src.Divider;

            // A saved size that is not in the offered list is added and the list is re-sorted, so
            // the selection still shows among the choices.
            if (!AllResolutions.Contains(WallResolution))
            {
                AllResolutions =
                    AllResolutions.Union(new[] {WallResolution}).OrderByDescending(item => item.Width + item.Height).ToArray();
            }

            base.FillWithMediaSource(mediaSource);
        }

        protected virtual void PickVideoSource(int mediaNum)
        {
            var dialog = new ComboBoxPickerDialogView();

            dialog.DataContext = AllVideoSources;
            // Tag carries the slot's current source into the picker and the chosen source back
            // out.
            dialog.Tag = GetMediaByNum(mediaNum);
            dialog.Title = Texts.DialogPickVideoSourceTitle;

            if (dialog.ShowDialog() != true)
                return;

            // A Tag that is not a VideoSource gives null, which clears the slot.
            var newValue = dialog.Tag as VideoSource;
            SetMediaByNum(mediaNum, newValue);
            // A new source can change the frame-rate limit, so it is recomputed after each
            // confirmed pick.
            RefreshMaxFps();
        }

        private VideoSource GetMediaByNum(int num)
        {
            switch (num)
            {
                case 1: return Media1;
                case 2: return Media2;
                case 3: return Media3;
                case 4: return Media4;
            }
            // Slot numbers outside 1 to 4 read as empty.
            return null;
        }
        /// <summary>
        /// Slot numbers outside 1 to 4 are ignored and nothing changes.
        /// </summary>
        private void SetMediaByNum(int num, VideoSource newValue)
        {
            switch (num)
            {
                case 1: Media1 = newValue;
                    return;
                case 2: Media2 = newValue;
                    return;
                case 3: Media3 = newValue;
                    return;
                case 4: Media4 = newValue;
                    return;
            }
        }

        protected virtual void RefreshMaxFps()
        {
            // The base class always reports 30 frames per second. Subclasses override this to
            // derive a limit from the size or the chosen sources.
            WallMaxFps = 30;
        }
    }
}
