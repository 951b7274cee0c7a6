/*
 * Builds a media source that captures one application window, letting the user pick a window from
 * the enumerated list and choose how it is found again later: automatically, by title start, by
 * title substring or by program name. Selecting a window activates it, reads its size and then, on
 * the UI thread, refreshes the match-mode options, the prefilled title and the bound properties. A
 * match evaluation over the whole window list drives the status text, tooltip and IsMatchValid,
 * which IsReady requires before BuildMediaSource can run. FillWithMediaSource restores a saved
 * source's match settings before looking its window up, so the lookup uses them.
 */
using Autofac;
using Camera.Common;
using Shared;
using System;
using System.Windows;
using Camera.GstLiveStreamerAndEncoder;
using System.Collections.Generic;
using FirstFloor.ModernUI.Windows.Controls;
using Camera.UI.ViewModel;
using System.Linq;
using FirstFloor.ModernUI.Presentation;

namespace Camera.UI.CustomInputSource
{
    internal class AppWindowInputSourceBuilder : InputSourceBuilderBase
    {
        /// <summary>
        /// Windows held by other sources. CanSelect rejects each of them except OriginalHwnd; a
        /// null array allows every window.
        /// </summary>
        private readonly AppWindowInfo[] alreadyUsedAppWindows;
        private IList<AppWindowInfo> allAppWindows;
        private AppWindowInfo currentAppWindow;
        private int width;
        private int height;

        /// <summary>
        /// FillWithMediaSource resets this to the loaded source's mode, or Automatic when none is
        /// stored.
        /// </summary>
        private WindowTitleMatchMode matchMode = WindowTitleMatchMode.Automatic;
        private string matchText;
        /// <summary>
        /// Window info of the source given to FillWithMediaSource, null for a new source;
        /// InfoToSave and UpdateMatchModeOptions treat a loaded source specially.
        /// </summary>
        private AppWindowInfo loadedInfo;
        /// <summary>
        /// Set by user edits of mode or text and also by automatic prefill or the ProgramName
        /// fallback; cleared only by FillWithMediaSource.
        /// </summary>
        private bool matchSettingsChanged;
        /// <summary>
        /// Title that ApplyPrefill last wrote into matchText, so a later window change can replace
        /// prefilled text without overwriting text the user typed.
        /// </summary>
        private string lastPrefill;
        /// <summary>
        /// Created on first read of MatchModeOptions; until then UpdateMatchModeOptions only
        /// applies the mode fallback.
        /// </summary>
        private MatchModeOption[] matchModeOptions;

        public AppWindowInputSourceBuilder(
            bool isEnabled,
            AppWindowInfo[] alreadyUsedAppWindows)
        {
            this.alreadyUsedAppWindows = alreadyUsedAppWindows;
            IsEnabled = isEnabled;
        }

        public override VideoDeviceType DeviceType
        {
            get { return VideoDeviceType.AppWindow; }
        }

        public override string InputSourceNamePrefix => "Window";

        public override bool IsReady
        {
            get
            {
                var windows = AllAppWindows;
                var window = CurrentAppWindow;
                return 
                    window != null
                    && window.HWnd != IntPtr.Zero 
                    && CanSelect(window) 
                    && IsAppWindowReady
                    && windows != null
                    && windows.Any(item => item.HWnd == window.HWnd) &&
                    IsMatchValid;
            }
        }

        public override string Name
        {
            get
            {
                return Texts?.AppWindowBuilderText;
            }
        }

        public override string UIPage => "/Camera.UI;component/View/Pages/AppWindowBuilderPage.xaml";

        /// <summary>
        /// Throws unless IsReady; the name is passed through TrimExtraSymbols before it names both
        /// the source and its video source.
        /// </summary>
        public override MediaSource BuildMediaSource()
        {
            if(!IsReady)
                throw new InvalidOperationException("AppWindow element is not ready to build.");

            var name = InputSourceName.TrimExtraSymbols();
            var source = new MediaSource(name);
            source.VideoSource = 
                new AppWindowVideoSource(
                    name, 
                    InfoToSave(), 
                    MediaExtensions.CreateVideoMode(Width, Height, 60, null));
            return source;
        }

        /// <summary>
        /// When editing a loaded source whose match settings were not touched, the loaded settings
        /// are copied onto the selected window; otherwise the current MatchMode and MatchText are
        /// used. Example: a loaded source with TitleContains "Report" whose user only picks another
        /// window keeps "Report", because after loading lastPrefill is null and the non-empty text
        /// makes ApplyPrefill return early.
        /// </summary>
        internal AppWindowInfo InfoToSave()
        {
            return loadedInfo != null
                ? matchSettingsChanged
                    ? CurrentAppWindow.WithMatchSettings(MatchMode, MatchText)
                    : CurrentAppWindow.WithMatchSettingsOf(loadedInfo)
                : CurrentAppWindow.WithMatchSettings(MatchMode, MatchText);
        }

        public int Width
        {
            get
            {
                return width;
            }
            // Also notifies IsReady, IsAppWindowReady and ShowMatchStatus, which all depend on the
            // size.
            set
            {
                if(value == width)
                    return;
                width = value;
                OnPropertyChanged(nameof(Width));
                OnPropertyChanged(nameof(IsReady));
                OnPropertyChanged(nameof(IsAppWindowReady));
                OnPropertyChanged(nameof(ShowMatchStatus));
            }
        }

        public int Height
        {
            get
            {
                return height;
            }
            // Same notifications as Width, for the same reason.
            set
            {
                if(value == height)
                    return;
                height = value;
                OnPropertyChanged(nameof(Height));
                OnPropertyChanged(nameof(IsReady));
                OnPropertyChanged(nameof(IsAppWindowReady));
                OnPropertyChanged(nameof(ShowMatchStatus));
            }
        }

        /// <summary>
        /// Handle the loaded source resolved to, or zero if it was not found; CanSelect lets this
        /// handle through even when it is listed as already used.
        /// </summary>
        public IntPtr OriginalHwnd { get; private set; }

        public bool IsAppWindowReady
        {
            get
            {
                // A size of 0 left by a failed activation or size query always fails this check.
                return Width >= 320 && Height >= 200;
            }
        }

        public bool CanSelectAppWindow => CanSelect(CurrentAppWindow);

        /// <summary>
        /// Compares by handle only; a null window is never selectable.
        /// </summary>
        private bool CanSelect(AppWindowInfo window)
        {
            return window != null
                && (alreadyUsedAppWindows == null
                    || alreadyUsedAppWindows.All(
                        item => item.HWnd != window.HWnd)
                    || window.HWnd == OriginalHwnd);
        }

        /// <summary>
        /// Throws ArgumentException unless the source holds an AppWindowVideoSource. The match
        /// fields are written directly rather than through the setters, so matchSettingsChanged
        /// stays false and no prefill runs; the window lookup comes after so it uses the restored
        /// settings.
        /// </summary>
        public override void FillWithMediaSource(MediaSource mediaSource)
        {
            var appWindowSource = mediaSource.VideoSource as AppWindowVideoSource;
            if(appWindowSource == null)
            {
                throw new ArgumentException(
                    "Media source does not hold an application window.",
                    nameof(mediaSource));
            }
            loadedInfo = appWindowSource.AppWindowInfo;
            matchMode = loadedInfo?.MatchMode ?? WindowTitleMatchMode.Automatic;
            matchText =
                loadedInfo?.WindowTitleMatchText;
            lastPrefill = null;
            matchSettingsChanged = false;
            RaiseMatchPropertiesChanged();
            // Enumerates windows only when no list exists yet, so a list the user already
            // refreshed is reused.
            if(AllAppWindows == null || !AllAppWindows.Any())
            {
                RefreshAppWindowList();
            }
            SetCurrentWindow(appWindowSource.AppWindowInfo);
            OriginalHwnd = CurrentAppWindow?.HWnd ?? IntPtr.Zero;
            base.FillWithMediaSource(mediaSource);
        }

        public IList<AppWindowInfo> AllAppWindows
        {
            get { return allAppWindows; }
            set
            {
                if(Equals(value, allAppWindows))
                    return;
                allAppWindows = value;
                OnPropertyChanged(nameof(AllAppWindows));
            }
        }

        public AppWindowInfo CurrentAppWindow
        {
            get { return currentAppWindow; }
            set
            {
                // Reference comparison: assigning an equal but different instance still runs the
                // activation and sizing.
                if(currentAppWindow == value)
                    return;
                currentAppWindow = value;
                // Size is reset first, so a window that cannot be activated or measured leaves the
                // builder at 0x0 and not ready.
                Width = 0;
                Height = 0;
                if(value != null && value.HWnd != IntPtr.Zero
                    && WindowEnumerationHelper.ActivateWindow(value.HWnd))
                {
                    int width, height;
                    if(WindowEnumerationHelper
                       .GetWindowSizes(value.HWnd, out width, out height))
                    {
                        Width = width.MakeEven();
                        Height = height.MakeEven();
                        ViewModelBase.RunFromMainThreadStatic(() => true, true);
                    }
                }
                OnPropertyChanged(nameof(CurrentAppWindow));
                OnPropertyChanged(nameof(CanSelectAppWindow));

                if(value != null)
                {
                    // Option texts, prefill and notifications go through the dispatcher and may
                    // run later via BeginInvoke when the setter is called off the UI thread. They
                    // are skipped for null, so clearing the selection does not touch match text.
                    RunOnUiThread(() =>
                    {
                        UpdateMatchModeOptions();
                        ApplyPrefill();
                        RaiseMatchPropertiesChanged();
                    });
                }
            }
        }

        /// <summary>
        /// Keeps the current selection only if it has a real handle, then re-enumerates and
        /// re-resolves it through SetCurrentWindow, falling back to the first listed window or to
        /// null when the list is empty.
        /// </summary>
        public void RefreshAppWindowList()
        {
            var currentApp = CurrentAppWindow != null
                && CurrentAppWindow.HWnd != IntPtr.Zero
                ? CurrentAppWindow
                : null;
            // Clearing first makes the following assignment always run the setter's activation and
            // sizing, even if the same instance comes back.
            CurrentAppWindow = null;
            AllAppWindows = WindowEnumerationHelper
                .GetValidWindows(false)
                .ToArray();
            SetCurrentWindow(currentApp ?? AllAppWindows.FirstOrDefault());
        }

        public override bool IsEnabled { get; }

        private void SetCurrentWindow(AppWindowInfo info)
        {
            if(info == null)
            {
                CurrentAppWindow = null;
                return;
            }
            CurrentAppWindow =
                AppWindowMatcher.FindForDialog(AllAppWindows, info
                    .WithMatchSettings(MatchMode, MatchText))
                ?? new AppWindowInfo(
                    IntPtr.Zero,
                    info.WindowTitle,
                    info.ProcessName,
                    info.ClassName);
        }

        /// <summary>
        /// Built once in display order; the first read also fills the option texts through
        /// UpdateMatchModeOptions.
        /// </summary>
        public IList<MatchModeOption> MatchModeOptions
        {
            get
            {
                if(matchModeOptions == null)
                {
                    matchModeOptions = new[]
                    {
                        new MatchModeOption(WindowTitleMatchMode.Automatic),
                        new MatchModeOption(WindowTitleMatchMode.TitleStartsWith),
                        new MatchModeOption(WindowTitleMatchMode.TitleContains),
                        new MatchModeOption(WindowTitleMatchMode.ProgramName)
                    };
                    UpdateMatchModeOptions();
                }
                return matchModeOptions;
            }
        }

        public WindowTitleMatchMode MatchMode
        {
            get { return matchMode; }
            // Switching into a title mode may prefill MatchText with the current window's title
            // through ApplyPrefill.
            set
            {
                if(value == matchMode) return;
                matchMode = value;
                matchSettingsChanged = true;
                ApplyPrefill();
                RaiseMatchPropertiesChanged();
            }
        }

        public string MatchText
        {
            get { return matchText; }
            // Marks settings as changed; unlike MatchMode this runs no prefill.
            set
            {
                if(value == matchText) return;
                matchText = value;
                matchSettingsChanged = true;
                RaiseMatchPropertiesChanged();
            }
        }

        public bool IsTitleMode => AppWindowMatcher.IsTitleMode(MatchMode);

        public bool IsProgramMode => MatchMode == WindowTitleMatchMode.ProgramName;

        public bool ShowMatchTextRow => IsTitleMode || IsProgramMode;

        public string MatchTextLabel => IsProgramMode
            ? Texts?.AppWindowMatchProgramLabelText
            : Texts?.AppWindowMatchTitleLabelText;

        public string MatchTextTooltip => IsProgramMode
            ? Texts?.AppWindowMatchProgramTooltip
            : Texts?.AppWindowMatchTextTooltip;

        public string ProgramNameText => CurrentAppWindow?.ProcessName;

        public bool IsBrowserWindow => AppWindowMatcher.IsBrowserLike(CurrentAppWindow?.ProcessName);

        /// <summary>
        /// True only when the match row is shown for a real, properly sized window.
        /// </summary>
        public bool ShowMatchStatus
        {
            get
            {
                var window = CurrentAppWindow;
                return ShowMatchTextRow
                    && IsAppWindowReady
                    && window != null
                    && window.HWnd != IntPtr.Zero;
            }
        }

        public bool ShowBrowserHint =>
            IsTitleMode && IsBrowserWindow && IsAppWindowReady;

        public MatchStatusKind MatchStatus => EvaluateMatch().Kind;
        public string MatchStatusText => EvaluateMatch().Text;
        public string MatchStatusToolTip
        {
            get
            {
                var evaluation = EvaluateMatch();
                return evaluation.ToolTip ?? evaluation.Text;
            }
        }

        public bool IsMatchValid => EvaluateMatch().IsValid;

        /// <summary>
        /// Formats the localized count text, or a literal fallback when Texts is null; e.g. count 3
        /// gives "3 windows match". A localized string with a bad placeholder throws
        /// FormatException and is replaced by the default text of a new AddCustomInputSourceTab.
        /// </summary>
        private string ManyMatchText(int count)
        {
            try
            {
                return string.Format(
                    Texts?.AppWindowMatchManyText ?? @"{0} windows match", count);
            }
            catch(FormatException)
            {
                return string.Format(
                    new Theming.Common.AddCustomInputSourceTab().AppWindowMatchManyText,
                    count);
            }
        }

        /// <summary>
        /// Recomputed on every read, and MatchStatus, MatchStatusText, MatchStatusToolTip and
        /// IsMatchValid each call it separately. Results without IsValid set are invalid by default
        /// and block IsReady.
        /// </summary>
        private MatchEvaluation EvaluateMatch()
        {
            var window = CurrentAppWindow;
            // With no match row or no real window, there is nothing to check and the result is
            // valid.
            if(!ShowMatchTextRow || window == null || window.HWnd == IntPtr.Zero)
                return new MatchEvaluation
                {
                    Kind = MatchStatusKind.None,
                    IsValid = true
                };
            if(IsTitleMode)
            {
                if(string.IsNullOrWhiteSpace(MatchText))
                {
                    return new MatchEvaluation
                    {
                        Kind = MatchStatusKind.Warning,
                        Text = Texts?.AppWindowMatchEnterTextText
                    };
                }
                // In title mode the selected window's own title must satisfy the text before the
                // whole list is checked.
                if(!AppWindowMatcher.TitleMatches(MatchMode, MatchText, window.WindowTitle))
                {
                    return new MatchEvaluation
                    {
                        Kind = MatchStatusKind.Warning,
                        Text = Texts?.AppWindowMatchNoMatchText
                    };
                }
            }
            // Counts every listed window the settings would match; the selected one must be among
            // them.
            var windows = AllAppWindows ?? new AppWindowInfo[0];
            var matching =
                AppWindowMatcher.MatchingForStatus(windows, window.WithMatchSettings(
                    MatchMode, MatchText));
            if(!matching.Any(item => item.HWnd == window.HWnd))
            {
                return new MatchEvaluation
                {
                    Kind = MatchStatusKind.Warning,
                    Text = Texts?.AppWindowMatchNoMatchText
                };
            }
            // Exactly one match is the only Ok result; several matches still count as valid but
            // carry a warning.
            if(matching.Count == 1)
            {
                return new MatchEvaluation
                {
                    Kind = MatchStatusKind.Ok,
                    Text = Texts?.AppWindowMatchOnlyThisText,
                    IsValid = true
                };
            }
            var manyText = ManyMatchText(matching.Count);
            // The tooltip lists at most 10 titles; with 12 matches it shows the count line and the
            // first 10 titles.
            var candidates =
                string.Join(Environment.NewLine, matching.Take(10).Select(item => item.WindowTitle));
            return new MatchEvaluation
            {
                Kind = MatchStatusKind.Warning,
                Text = manyText,
                ToolTip = manyText + Environment.NewLine + candidates,
                IsValid = true
            };
        }

        /// <summary>
        /// Runs only in title mode with a real window. Text the user typed, meaning non-empty text
        /// that differs from lastPrefill, is kept; otherwise the current title replaces it.
        /// Example: after prefilling "Editor - a.txt", switching to a window titled "Player"
        /// changes the text to "Player", but a typed "Edit" stays. It writes the field directly, so
        /// callers raise the notifications.
        /// </summary>
        private void ApplyPrefill()
        {
            var window = CurrentAppWindow;
            if(!IsTitleMode || window == null || window.HWnd == IntPtr.Zero)
            {
                return;
            }
            if(!string.IsNullOrEmpty(matchText) && matchText != lastPrefill)
                return;
            lastPrefill = window.WindowTitle;
            if(matchText != lastPrefill)
            {
                matchText = lastPrefill;
                matchSettingsChanged = true;
            }
        }

        /// <summary>
        /// Falls back from ProgramName to Automatic when this window cannot use program names,
        /// except when the loaded source itself used ProgramName. The option texts are then
        /// refreshed, and ProgramName is disabled with a store-app or browser hint.
        /// </summary>
        private void UpdateMatchModeOptions()
        {
            var window = CurrentAppWindow;
            if(matchMode == WindowTitleMatchMode.ProgramName
                && !ProgramNameAvailable(window)
                && loadedInfo?.MatchMode != WindowTitleMatchMode.ProgramName)
            {
                matchMode = WindowTitleMatchMode.Automatic;
                matchSettingsChanged = true;
            }
            // The options do not exist yet; the MatchModeOptions getter calls this again after
            // creating them.
            if(matchModeOptions == null)
                return;
            foreach(var option in matchModeOptions)
            {
                switch(option.Mode)
                {
                    case WindowTitleMatchMode.Automatic:
                        option.Update(
                            Texts?.AppWindowMatchAutomaticText,
                            Texts?.AppWindowMatchAutomaticHintText,
                            true);
                        break;
                    case WindowTitleMatchMode.TitleStartsWith:
                        option.Update(
                            Texts?.AppWindowMatchStartsWithText,
                            Texts?.AppWindowMatchStartsWithHintText,
                            true);
                        break;
                    case WindowTitleMatchMode.TitleContains:
                        option.Update(
                            Texts?.AppWindowMatchContainsText,
                            Texts?.AppWindowMatchContainsHintText,
                            true);
                        break;
                    case WindowTitleMatchMode.ProgramName:
                        if(ProgramNameAvailable(window))
                        {
                            option.Update(
                                Texts?.AppWindowMatchProgramText,
                                Texts?.AppWindowMatchProgramHintText,
                                true);
                        }
                        else if(AppWindowMatcher.IsStoreApp(window))
                        {
                            option.Update(
                                Texts?.AppWindowMatchProgramText,
                                Texts?.AppWindowMatchProgramStoreAppText,
                                false);
                        }
                        else
                        {
                            option.Update(
                                Texts?.AppWindowMatchProgramText,
                                Texts?.AppWindowMatchProgramBrowserText,
                                false);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Store apps and browser-like processes cannot be matched by program name; a null window
        /// counts as available.
        /// </summary>
        private static bool ProgramNameAvailable(AppWindowInfo window)
        {
            if(AppWindowMatcher.IsStoreApp(window))
                return false;
            return window == null
                || !AppWindowMatcher.IsBrowserLike(window.ProcessName);
        }

        /// <summary>
        /// Called after any change to mode, text or window, because every property listed here is
        /// derived from them.
        /// </summary>
        private void RaiseMatchPropertiesChanged()
        {
            OnPropertyChanged(nameof(MatchMode));
            OnPropertyChanged(nameof(MatchText));
            OnPropertyChanged(nameof(IsTitleMode));
            OnPropertyChanged(nameof(IsProgramMode));
            OnPropertyChanged(nameof(ShowMatchTextRow));
            OnPropertyChanged(nameof(MatchTextLabel));
            OnPropertyChanged(nameof(MatchTextTooltip));
            OnPropertyChanged(nameof(ProgramNameText));
            OnPropertyChanged(nameof(IsBrowserWindow));
            OnPropertyChanged(nameof(ShowMatchStatus));
            OnPropertyChanged(nameof(ShowBrowserHint));
            OnPropertyChanged(nameof(MatchStatus));
            OnPropertyChanged(nameof(MatchStatusText));
            OnPropertyChanged(nameof(MatchStatusToolTip));
            OnPropertyChanged(nameof(IsMatchValid));
            OnPropertyChanged(nameof(IsReady));
        }

        // Runs on the application's dispatcher, inline if already on it.
        private static void RunOnUiThread(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if(dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// IsValid defaults to false, so an evaluation that does not set it makes IsMatchValid and
        /// IsReady false.
        /// </summary>
        private struct MatchEvaluation
        {
            public MatchStatusKind Kind;
            public string Text;
            public string ToolTip;
            public bool IsValid;
        }
    }
}
