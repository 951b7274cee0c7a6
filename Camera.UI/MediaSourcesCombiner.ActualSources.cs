/*
 * Resolves saved media descriptions against the sources available now. Each entry of a combined
 * video source is swapped in place for the matching entry from the supplied list, and screen
 * sources can be matched through a name taken from gdiToSlot during a slot boot. Saved device
 * audio is matched against the current AudioSources. Every property change bumps
 * LocalControl.ChangeTracker before listeners are told.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Xml.Serialization;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.UI.Annotations;
using log4net;
using MediaSource = Camera.GstLiveStreamerAndEncoder.MediaSource;

namespace Camera.UI
{
    internal partial class MediaSourcesCombiner : INotifyPropertyChanged, IMediaSourcesCombiner
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (MediaSourcesCombiner));

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The tracker is bumped first and even when no handler is attached, so every change is
            // counted.
            LocalControl.ChangeTracker.Bump();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Loading of media sources
        /// <summary>
        /// Returns false if any slot stays unresolved but keeps resolving the others; an unresolved
        /// slot keeps its saved entry. With protectThisLoad, a screen source that keeps a slot
        /// number outside a slot boot returns false at once, and the slots before it stay replaced.
        /// </summary>
        private bool TrySetupActualVideoSources(CombinedVideoSource combinedVideoSource, IList<VideoSource> internalAndSavedVideoSources, bool slotBoot, bool protectThisLoad, IDictionary<string, string> gdiToSlot)
        {
            var isSuccessful = true;
            for (var i = 0; i < combinedVideoSource.GroupedVideoSources.Length; ++i)
            {
                // A fresh comparer for each slot keeps a lookup name set for one screen source
                // from leaking into the next slot.
                var lookup = new LookupNameComparer();
                var videoSource = combinedVideoSource.GroupedVideoSources[i];
                if (videoSource == null)
                {
                    Log.Warn($"Combined video source {combinedVideoSource.Name} has no video source at position {i}");
                    isSuccessful = false;
                    continue;
                }

                lookup.lookupName = videoSource.Name;
                var currentScreenSource = videoSource as ScreenVideoSource;
                if (currentScreenSource != null && currentScreenSource.DeviceType == VideoDeviceType.Screen)
                {
                    var remoteControlNumber = currentScreenSource.SlotNumber;
                    if (slotBoot)
                    {
                        // Without a slot number, a screen source is only found through gdiToSlot,
                        // keyed by its own name. For example, "A" mapped to "B" is searched as
                        // "B", while an empty or unmapped name fails the slot.
                        if (!remoteControlNumber.HasValue)
                        {
                            string lookupName;
                            if (string.IsNullOrEmpty(videoSource.Name) || !gdiToSlot.TryGetValue(videoSource.Name, out lookupName))
                            {
                                Log.Warn($"Screen video source {videoSource.Name} not possible to construct without remote control slot number anyway. Reloading previous list...");
                                isSuccessful = false;
                                continue;
                            }

                            lookup.lookupName = lookupName;
                            Log.Info($"Screen video source {videoSource.Name} is looked up as {lookupName}");
                        }
                    }
                    else if (remoteControlNumber.HasValue)
                    {
                        if (protectThisLoad)
                            return false;
                        Log.Warn($"Screen video source {videoSource.Name} keeps a remote control slot number outside of a slot boot");
                    }
                }

                // If several entries match, the earliest one in the list wins.
                var videoSourceLogical = internalAndSavedVideoSources.FirstOrDefault(lookup.HasFoundMatdhingLogicalEntity);

                if (videoSourceLogical == null)
                {
                    isSuccessful = false;
                    continue;
                }

                // The array is written in place, so the caller's combined source is changed even
                // when the method returns false.
                combinedVideoSource.GroupedVideoSources[i] = videoSourceLogical;
            }
            return isSuccessful;
        }

        /// <summary>
        /// Builds a new area that keeps its own name, coordinates and default mode. Its parent
        /// name, source number, GDI name and slot number are taken from the given parent.
        /// </summary>
        private static ScreenAreaVideoSource GetFixedScreenAreaVideoSource(ScreenAreaVideoSource source, ScreenVideoSource parent)
        {
            return new ScreenAreaVideoSource(source.Name, parent.Name, parent.SourceNumber, source.XCoord, source.YCoord, source.DefaultVideoMode, parent.GdiName, parent.SlotNumber); 
        }
        #endregion

        #region Loading of control
        private AudioSource GetActualAudioSource(IMediaSource savedMediaSource)
        {
            // External audio sources are kept as they were saved. Only device audio is matched
            // again against the current AudioSources, and a row without audio yields null.
            if (savedMediaSource.AudioSource is ExternalAudioSource)
                return savedMediaSource.AudioSource;
            // Saved device audio that no longer matches any current source becomes null here.
            if (savedMediaSource.AudioSource != null)
                return AudioSources.FirstOrDefault(audioSource => ComparePersistenceMatching(audioSource, savedMediaSource.AudioSource));
            return null;
        }
        #endregion
    }
}
