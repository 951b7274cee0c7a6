/*
 * Backs a dialog for creating or editing a custom input source by keeping three lists of source
 * builders (external, screen area and mixer) and one selected builder per list. DeviceGroup
 * chooses which selection is CurrentInputSourceBuilder, and the commands and BuildMediaSource act
 * on that builder. The constructor gathers the existing video and audio sources from the media
 * sources combiner and hands them to the builders. FillWithMediaSource loads an existing source
 * into the matching builder and then locks the selection. Probe and connection-test commands
 * resolve the live streamer and report any failure through ShowAndLogError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.UI.CustomInputSource;
using Camera.UI.View;
using Theming.Common;

namespace Camera.UI.ViewModel
{
    internal class CustomInputSourceDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Lock flag for every selection setter: while false, setting DeviceGroup or any
        /// Selected*InputSourceBuilder to a different value throws InvalidOperationException.
        /// </summary>
        private bool canChangeInputSourceBuilder;
        private InputSourceBuilderBase selectedExternalInputSourceBuilder;
        private MixerSourceBuilderBase selectedMixerInputSourceBuilder;
        private InputSourceBuilderBase selectedAreaInputSourceBuilder;
        /// <summary>
        /// Decides which of the three selected builders CurrentInputSourceBuilder returns.
        /// </summary>
        private DeviceGroupType deviceGroup;
        private readonly IMediaSourcesCombiner mediaSourcesCombiner;

        public CustomInputSourceDialogViewModel(IFactory factory)
            : base(factory)
        {
            // Must be true before the setters below run, otherwise each of them would throw.
            CanChangeInputSourceBuilder = true;
            
            DeviceGroup = DeviceGroupType.Area;

            // Enabled only for URL-based builders whose Url parses as an absolute URI; for any
            // other builder the cast yields null, and TryCreate returns false for null.
            ProbeCommand = new AsyncDelegateCommand(mediaSourceObject => WrapWithBusyAndExecute(ProbeUrlMediaSource), 
                                                            _ => Uri.TryCreate((CurrentInputSourceBuilder as ExternalUrlInputSourceBuilderBase)?.Url, UriKind.Absolute, out Uri _));
            // The builder's IsReady decides whether a connection test can be attempted.
            TestConnectionCommand = new AsyncDelegateCommand(mediaSourceObject => WrapWithBusyAndExecute(TestConnection), 
                                                            _ => CurrentInputSourceBuilder != null && CurrentInputSourceBuilder.IsReady);
            // The area tool runs on the main thread, wrapped in a function that returns true; it
            // is enabled only when a screen is chosen and nothing else is busy.
            ShowSelectScreenAreaToolCommand = new AsyncDelegateCommand(_ => WrapWithBusyAndExecute(() => 
                                                                                                        RunFromMainThread(() =>
                                                                                                        {
                                                                                                            ((ScreenAreaInputSourceBuilder) CurrentInputSourceBuilder).ShowSelectScreenAreaTool();
                                                                                                            return true;
                                                                                                        })),
                                                                        _ => CurrentInputSourceBuilder is ScreenAreaInputSourceBuilder builder && !IsBusy && builder.CurrentScreen != null);
            RefreshAppWindowListCommand = new AsyncDelegateCommand(_ => WrapWithBusyAndExecute(() =>  ((AppWindowInputSourceBuilder)CurrentInputSourceBuilder).RefreshAppWindowList()),
                                                            _ => CurrentInputSourceBuilder is AppWindowInputSourceBuilder && !IsBusy);
            // File path setup also runs on the main thread and is only enabled for the file
            // builder while the view model is idle.
            SetupFilePathCommand = new AsyncDelegateCommand(_ => WrapWithBusyAndExecute(() => RunFromMainThread(() =>
                                                                {
                                                                    ((FileInputSourceBuilder) CurrentInputSourceBuilder)
                                                                        .SetupFilePath();
                                                                    return true;
                                                                })), 
                                                            _ => CurrentInputSourceBuilder is FileInputSourceBuilder && !IsBusy);

            mediaSourcesCombiner = factory.Resolve<IMediaSourcesCombiner>();

            var videoSources = mediaSourcesCombiner.MediaSources
                .Where(item => item.HasVideo)
                .Select(item => item.VideoSource)
                .ToArray();
            
            // Audio sources are read from the concrete MediaSourcesCombiner, so the resolved
            // combiner must be that type or this cast throws InvalidCastException.
            IList<AudioSource> audioSources = ((MediaSourcesCombiner) mediaSourcesCombiner).AudioSources;
            // Union keeps video sources first, then audio ones, and drops duplicates by default
            // equality; mixers and the app window builder get this combined list.
            AllExistingMediaSources = videoSources
                .Cast<InputSourceBase>()
                .Union(audioSources)
                .ToArray();

            ILiveStreamer liveStreamer = factory.Resolve<ILiveStreamer>();
            // Only builders whose DeviceType some streaming controller accepts are kept, in the
            // order listed, so the first supported entry becomes the default selection below.
            ExternalSourceBuilders = GetOnlySupportedBuilders(liveStreamer, 
                new HttpInputSourceBuilder(),
                new RtspInputSourceBuilder(),
                new NoVideoInputSourceBuilder(audioSources),
                new FileInputSourceBuilder(),
                new ImageInputSourceBuilder(),
                new AutoPlugSourceInputSourceBuilder(Theme, VideoDeviceType.Rtmp),
                new AutoPlugSourceInputSourceBuilder(Theme, VideoDeviceType.Hls),
                new UdpInputSourceBuilder(),
                new VncInputSourceBuilder()
            );

            // First throws InvalidOperationException if no external builder survived the filter.
            SelectedExternalInputSourceBuilder = ExternalSourceBuilders.First();

            // The app window builder is always listed; this flag only tells it whether any
            // controller can actually capture app windows.
            bool hasAppWindowCaptureStreamingController = liveStreamer.SupportedControllers
                .Any(controller => controller.IsCompatibleVideoDeviceType(VideoDeviceType.AppWindow));
            
            AreaSourceBuilders = new InputSourceBuilderBase[]
            {
                new ScreenAreaInputSourceBuilder(videoSources),
                new AppWindowInputSourceBuilder(hasAppWindowCaptureStreamingController,
                    AllExistingMediaSources
                        .Select(item => item as AppWindowVideoSource)
                        .Select(item => item != null ? item.AppWindowInfo : null)
                        .Where(item => item != null)
                        .ToArray()),
            };

            // The first area builder is the screen area one, so no app window refresh is triggered
            // here.
            SelectedAreaInputSourceBuilder = AreaSourceBuilders.First();

            MixerSourceBuilders = new MixerSourceBuilderBase[]
            {
                new PicInPicMixerSourceBuilder(AllExistingMediaSources),
                new Wall1x1InputSourceBuilder(AllExistingMediaSources),
                new Wall1x1VInputSourceBuilder(AllExistingMediaSources),
                new Wall2x1InputSourceBuilder(AllExistingMediaSources),
                new Wall2x2InputSourceBuilder(AllExistingMediaSources),
            };

            SelectedMixerInputSourceBuilder = MixerSourceBuilders.First();

            // One texts object is shared by every builder; an empty default is used when the theme
            // defines none.
            AddCustomInputSourceTab texts = Theme.AddCustomInputSource ?? new AddCustomInputSourceTab();
            
            foreach (var inputSourceBuilder in ExternalSourceBuilders.Concat(AreaSourceBuilders).Concat(MixerSourceBuilders))
            {
                inputSourceBuilder.Texts = texts;
            }
        }

        public bool CanChangeInputSourceBuilder
        {
            get => canChangeInputSourceBuilder;
            private set
            {
                if (value == canChangeInputSourceBuilder) return;
                canChangeInputSourceBuilder = value;
                OnPropertyChanged("CanChangeInputSourceBuilder");
            }
        }

        public InputSourceBase[] AllExistingMediaSources { get; private set; }
        
        /// <summary>
        /// Changing the group changes CurrentInputSourceBuilder too, so both property notifications
        /// are raised.
        /// </summary>
        public DeviceGroupType DeviceGroup
        {
            get => deviceGroup;
            set
            {
                if (value == deviceGroup) return;
                if (!CanChangeInputSourceBuilder)
                    throw new InvalidOperationException();
                deviceGroup = value;
                OnPropertyChanged(nameof(CurrentInputSourceBuilder));
                OnPropertyChanged(nameof(DeviceGroup));
            }
        }

        public InputSourceBuilderBase[] ExternalSourceBuilders { get; }

        public MixerSourceBuilderBase[] MixerSourceBuilders { get; }

        public InputSourceBuilderBase[] AreaSourceBuilders { get; }

        /// <summary>
        /// Like the other selection setters, equality is checked with object.Equals before the lock
        /// test, so reassigning the same builder never throws even when locked.
        /// </summary>
        public InputSourceBuilderBase SelectedAreaInputSourceBuilder
        {
            get => selectedAreaInputSourceBuilder;
            set
            {
                if (Equals(value, selectedAreaInputSourceBuilder)) return;
                if (!CanChangeInputSourceBuilder)
                    throw new InvalidOperationException();
                selectedAreaInputSourceBuilder = value;
                OnPropertyChanged(nameof(SelectedAreaInputSourceBuilder));
                OnPropertyChanged(nameof(CurrentInputSourceBuilder));
                // Selecting the app window builder refreshes its window list right away through
                // the command.
                if (selectedAreaInputSourceBuilder is AppWindowInputSourceBuilder)
                    RefreshAppWindowListCommand.Execute(null);
            }
        }
        public InputSourceBuilderBase SelectedExternalInputSourceBuilder
        {
            get => selectedExternalInputSourceBuilder;
            set
            {
                if (Equals(value, selectedExternalInputSourceBuilder)) return;
                if (!CanChangeInputSourceBuilder)
                    throw new InvalidOperationException();
                selectedExternalInputSourceBuilder = value;
                OnPropertyChanged(nameof(CurrentInputSourceBuilder));
                OnPropertyChanged(nameof(SelectedExternalInputSourceBuilder));
            }
        }
        public MixerSourceBuilderBase SelectedMixerInputSourceBuilder
        {
            get => selectedMixerInputSourceBuilder;
            set
            {
                if (Equals(value, selectedMixerInputSourceBuilder)) return;
                if (!CanChangeInputSourceBuilder)
                    throw new InvalidOperationException();
                selectedMixerInputSourceBuilder = value;
                OnPropertyChanged(nameof(SelectedMixerInputSourceBuilder));
                OnPropertyChanged(nameof(CurrentInputSourceBuilder));
            }
        }

        public AsyncDelegateCommand ShowSelectScreenAreaToolCommand { get; }
        public AsyncDelegateCommand RefreshAppWindowListCommand { get; }
        public AsyncDelegateCommand SetupFilePathCommand { get; }
        public AsyncDelegateCommand TestConnectionCommand { get; }
        public AsyncDelegateCommand ProbeCommand { get; }

        /// <summary>
        /// Delegates to whichever builder DeviceGroup selects; the result depends entirely on that
        /// builder's current fields.
        /// </summary>
        public MediaSource BuildMediaSource()
        {
            return CurrentInputSourceBuilder.BuildMediaSource();
        }

        /// <summary>
        /// Loads an existing source for editing: unlocks, picks the builder by the video device
        /// type, fills it, selects it, switches the group, then locks again. After the lock the
        /// user cannot switch to another builder or group. If no builder matches,
        /// NotImplementedException leaves the selection unlocked.
        /// </summary>
        public void FillWithMediaSource(MediaSource mediaSource)
        {
            CanChangeInputSourceBuilder = true;

            VideoSource videoSource = mediaSource.VideoSource;
            VideoDeviceType deviceType = videoSource.DeviceType;

            // Mixer builders are matched by CombinedVideoSourceType rather than device type, since
            // all of them share the VideoMixer device type.
            if (deviceType == VideoDeviceType.VideoMixer)
            {
                CombinedVideoSourceType combinedSourceType = ((CombinedVideoSource) videoSource).CombinedVideoSourceType;
                var sourceBuilder = MixerSourceBuilders.FirstOrDefault(item => item.CombinedVideoSourceType == combinedSourceType);
                if (sourceBuilder == null)
                    throw new NotImplementedException($"Unknown combined input source type: {videoSource.DeviceType}");
            
                // The builder is filled before it is selected, so listeners notified by the setter
                // already see the loaded values.
                sourceBuilder.FillWithMediaSource(mediaSource);
                SelectedMixerInputSourceBuilder = sourceBuilder;
                DeviceGroup = DeviceGroupType.Mixer;
            }
            else if (deviceType == VideoDeviceType.ScreenArea)
            {
                var sourceBuilder = AreaSourceBuilders.FirstOrDefault(item => item is ScreenAreaInputSourceBuilder);
                if (sourceBuilder == null)
                    throw new NotImplementedException($"Custom input source dialog box does not support {videoSource.DeviceType} videoSource");

                sourceBuilder.FillWithMediaSource(mediaSource);
                SelectedAreaInputSourceBuilder = sourceBuilder;
                DeviceGroup = DeviceGroupType.Area;
            }
            else if (deviceType == VideoDeviceType.AppWindow)
            {
                // App window sources go to the area group even though they are not screen areas.
                var sourceBuilder = AreaSourceBuilders.FirstOrDefault(item => item is AppWindowInputSourceBuilder);
                if (sourceBuilder == null)
                    throw new NotImplementedException($"Custom input source dialog box does not support {videoSource.DeviceType} videoSource");
            
                sourceBuilder.FillWithMediaSource(mediaSource);
                SelectedAreaInputSourceBuilder = sourceBuilder;
                DeviceGroup = DeviceGroupType.Area;
            }
            else
            {
                // Any other device type must match an external builder that survived the
                // supported-controller filter; for example, a source whose type no controller
                // supports ends in NotImplementedException here.
                var sourceBuilder = ExternalSourceBuilders.FirstOrDefault(item => item.DeviceType == videoSource.DeviceType);
                if (sourceBuilder == null)
                    throw new NotImplementedException($"Custom input source dialog box does not support {videoSource.DeviceType} videoSource");
                
                sourceBuilder.FillWithMediaSource(mediaSource);
                SelectedExternalInputSourceBuilder = sourceBuilder;
                DeviceGroup = DeviceGroupType.External;
            }

            CanChangeInputSourceBuilder = false;
        }

        protected override void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Derived from DeviceGroup; an unknown group value throws NotImplementedException.
        /// </summary>
        public InputSourceBuilderBase CurrentInputSourceBuilder
        {
            get
            {
                switch (DeviceGroup)
                {
                    case DeviceGroupType.External:
                        return SelectedExternalInputSourceBuilder;
                    case DeviceGroupType.Area:
                        return SelectedAreaInputSourceBuilder;
                    case DeviceGroupType.Mixer:
                        return SelectedMixerInputSourceBuilder;
                    default:
                        throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Keeps a builder if at least one supported controller reports its DeviceType as
        /// compatible; an empty result is possible when none match.
        /// </summary>
        private InputSourceBuilderBase[] GetOnlySupportedBuilders(ILiveStreamer liveStreamer, params InputSourceBuilderBase[] allBuilders)
        {
            return allBuilders
                .Where(item => 
                           liveStreamer.SupportedControllers.Any(controller => controller.IsCompatibleVideoDeviceType(item.DeviceType))
                      ).ToArray();
        }

        /// <summary>
        /// Builds a fresh media source from the current builder, so a test never alters the builder
        /// or the existing sources. Any exception from building, configuring or starting the test
        /// is shown and logged rather than rethrown.
        /// </summary>
        private void TestConnection()
        {
            try
            {
                ILiveStreamer liveStreamer = Factory.Resolve<ILiveStreamer>();
                MediaSource mediaSource = CurrentInputSourceBuilder.BuildMediaSource();

                // The streaming configuration comes from the live streamer's default controller
                // type for this source, combined with the application Settings.
                IStreamingControllerType controllerType = liveStreamer.GetDefaultControllerType(mediaSource);
                mediaSource.StreamingConfiguration =  controllerType.CreateStreamingConfiguration(mediaSource, Settings);

                // Combined (mixer) sources also need their wall tile controller types filled in,
                // which runs on the main thread before the test starts.
                if (mediaSource.VideoSource is CombinedVideoSource)
                {
                    RunFromMainThread(() =>
                    {
                        ((MediaSourcesCombiner)mediaSourcesCombiner).PopulateWallTileControllerTypes(mediaSource);
                        return true;
                    }, false);
                }

                // The callback shows the themed validate message on the main thread; the renderer
                // type is left to automatic choice.
                liveStreamer.RunConnectionTest(mediaSource, 
                    () => RunFromMainThread(() => DialogService.Show((Theme.AddCustomInputSource ?? new AddCustomInputSourceTab()).ValidateMessageText, Theme.Title, System.Windows.MessageBoxButton.OK, false)), 
                    TestVideoRendererType.Auto
                    );
            }
            catch (Exception exception)
            {
                ShowAndLogError(exception);
            }
        }
        
        /// <summary>
        /// Probes the builder's URL and copies the detected video and audio parameters into the
        /// builder; it does nothing for non-URL builders.
        /// </summary>
        private void ProbeUrlMediaSource()
        {
            if (!(CurrentInputSourceBuilder is ExternalUrlInputSourceBuilderBase urlInputSourceBuilder))
                return;

            try
            {
                UrlProbeInfo probeInfo = ProbeUrl(urlInputSourceBuilder, Factory.Resolve<ILiveStreamer>());

                urlInputSourceBuilder.Encoder = probeInfo.VideoEncoder;
                urlInputSourceBuilder.Width = probeInfo.Width;
                urlInputSourceBuilder.Height = probeInfo.Height;
                // A probe reporting 0 fps is replaced by 5, so the builder never gets a zero frame
                // rate.
                urlInputSourceBuilder.Fps = probeInfo.Fps != 0 ? probeInfo.Fps : 5;
                urlInputSourceBuilder.HasAudio = probeInfo.HasAudio;
                urlInputSourceBuilder.AudioSampleRate = probeInfo.AudioSampleRate;
                urlInputSourceBuilder.AudioChannels = probeInfo.AudioChannels;
                urlInputSourceBuilder.AudioEncoder = probeInfo.AudioEncoder;
            }
            catch (Exception exception)
            {
                ShowAndLogError(exception);
            }
        }

        private UrlProbeInfo ProbeUrl(ExternalUrlInputSourceBuilderBase urlInputSourceBuilder, ILiveStreamer liveStreamer)
        {
            string url = urlInputSourceBuilder.Url;
            string unencodedUserName = urlInputSourceBuilder.UserName;
            string unencodedPassword = urlInputSourceBuilder.Password;

            if (!string.IsNullOrEmpty(unencodedUserName) || !string.IsNullOrEmpty(unencodedPassword))
            {
                Uri uriInfo;
                try
                {
                    // Parsing happens only when credentials must be inserted, because Scheme,
                    // Host, Port and PathAndQuery are needed to rebuild the URL.
                    uriInfo = new Uri(url);
                }
                catch (UriFormatException)
                {
                    // The original exception is replaced by one with a user-facing message; it is
                    // not attached as the inner exception.
                    throw new UriFormatException("Url to probe is incorrect. Probing only works for valid URL.");
                }

                string escapedUserInfo = Uri.EscapeDataString(unencodedUserName ?? string.Empty);
                
                string passInfo = Uri.EscapeDataString(unencodedPassword ?? string.Empty);
                string encodedUserInfoAndPass;
                // An empty user name still yields a leading colon, giving ":p%40ss@", so the
                // password stays in the password position.
                if (string.IsNullOrEmpty(unencodedUserName))
                    encodedUserInfoAndPass = ":" + passInfo + "@";
                else if (string.IsNullOrEmpty(unencodedPassword))
                    encodedUserInfoAndPass = escapedUserInfo + "@";
                else
                    encodedUserInfoAndPass = escapedUserInfo + ":"  + passInfo + "@";
                
                url = uriInfo.Scheme +
                      "://" +
                      encodedUserInfoAndPass +
                      uriInfo.Host +
                      (uriInfo.IsDefaultPort ? string.Empty : ":" + uriInfo.Port) +
                      uriInfo.PathAndQuery;
            } 

            // The rebuilt or original URL is handed to the live streamer; its UrlProbeInfo is
            // returned unchanged.
            return liveStreamer.ProbeExternalUrl(url);

        }
    }

}
