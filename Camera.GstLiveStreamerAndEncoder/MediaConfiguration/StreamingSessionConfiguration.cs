/*
 * Holds the encoder configurations and media profiles of one streaming session, and lets callers
 * change which encoder configuration and which sources each profile uses. Each editing method
 * takes a private lock, finds the profile by token with IsEqual, changes it, and raises
 * ProfileChanged with that token only after the lock is released. Adding or removing a profile
 * first asks the LockNvrChanges delegate, and replaces the whole Profiles array so that
 * PropertyChanged fires. The constructor wraps the given configurations in new objects and
 * rebuilds each profile against them, and RestoreStoredAudio carries audio settings from a stored
 * source over to a copy.
 */
using System.Collections.Generic;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Camera.Common;
using Camera.Common.Annotations;

namespace Camera.GstLiveStreamerAndEncoder.MediaConfiguration
{
	[DataContract]
    [KnownType(typeof(StreamingSessionConfiguration))]
    internal class StreamingSessionConfiguration : INotifyPropertyChanged, IStreamingSessionConfiguration
    {
        /// <summary>
        /// Guards every read and write of profiles and encoder links. It is created in the
        /// constructor and again in OnDeserializing, because deserialization does not run the
        /// constructor.
        /// </summary>
        private object lockObject;
        /// <summary>
        /// Backing field for Profiles. AddProfile and RemoveProfile swap in a new array instead of
        /// editing this one.
        /// </summary>
        private IMediaProfile[] profiles;
        private VideoModeEx sourceConnectionMode;

        /// <summary>
        /// Raised with the token of the added, removed or edited profile, always after the lock is
        /// released, so handlers run without holding it.
        /// </summary>
        public event Action<string> ProfileChanged;

        public StreamingSessionConfiguration(
            IEnumerable<IEncoderConfigurationForVideo> videoEncoderConfigurations, 
            IEnumerable<IEncoderConfigurationForAudio> audioEncoderConfigurations,
            IEnumerable<IMediaProfile> profiles,
            VideoModeEx sourceConnectionMode = null
           )
        {
            lockObject = new object();
            // A null sequence stays null rather than becoming an empty array. Each item is wrapped
            // in a new EncoderConfigurationForVideo, so the session holds its own objects.
            VideoEncoderConfigurations = videoEncoderConfigurations != null ? videoEncoderConfigurations.Select(item => new EncoderConfigurationForVideo(item)).Cast<IEncoderConfigurationForVideo>().ToArray() : null;
            AudioEncoderConfigurations = audioEncoderConfigurations != null ? audioEncoderConfigurations.Select(item => new EncoderConfigurationForAudio(item)).Cast<IEncoderConfigurationForAudio>().ToArray() : null;
            // Must run after the two encoder lists are set, because CreateFromSource resolves each
            // profile's encoder links against them.
            Profiles = profiles != null ? profiles.Select(CreateFromSource).Cast<IMediaProfile>().ToArray() : null; 
            SourceConnectionMode = sourceConnectionMode;
        }
		
        /// <summary>
        /// Called by AddProfile and RemoveProfile inside the lock. Returning true makes both throw.
        /// It is invoked directly, so it has to be assigned before either method is used.
        /// </summary>
        public Func<bool> LockNvrChanges { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        [DataMember]
        public IEncoderConfigurationForVideo[] VideoEncoderConfigurations { get; private set; }
        [DataMember]
        public IEncoderConfigurationForAudio[] AudioEncoderConfigurations { get; private set; }

        [DataMember]
        public IMediaProfile[] Profiles
        {
            get { return profiles; }
	        private set
	        {
                // Arrays compare by reference here, so assigning the same array instance does
                // nothing, while any new array raises PropertyChanged even if its contents match.
                if (Equals(value, profiles)) return;
                profiles = value;
                OnPropertyChanged(nameof(Profiles));
            }
        }

        public IMediaProfile AddProfile(string name, string token)
        {
            MediaProfile mediaProfile;
            lock (lockObject)
            {
                // Only adding and removing profiles are blocked by this check. Assigning encoders
                // and enabling or disabling sources go ahead while it returns true.
                if (this.LockNvrChanges())
                {
                    throw new StreamingConfigurationException("NVR configuration is read only. It is locked because the NVR is currently streaming.");
                }
                
                // A null Profiles is treated as empty. The list copy is turned back into a new
                // array so the Profiles setter sees a change and notifies.
                var profilesToList = (this.Profiles ?? new IMediaProfile[] { }).ToList();
                // A null, empty or whitespace token is replaced by a new GUID string. For example,
                // a token of "  " yields a fresh GUID. An existing profile with the same token is
                // not rejected, so later token lookups return the first match.
                profilesToList.Add(mediaProfile = new MediaProfile(name, (string.IsNullOrWhiteSpace(token)) ? Guid.NewGuid().ToString() : token));
                this.Profiles = profilesToList.ToArray();
            }
            // The returned profile has no encoder configurations assigned. Callers link them
            // afterwards with the Assign methods.
            OnProfileChanged(mediaProfile?.Token);
            return mediaProfile;
        }

        public void AssignAudioEncoderConfiguration(string mediaProfileToken, string audioConfigurationToken)
        {
            var tokenOfUpdatedProfile = "";
            lock (lockObject)
            {
                // The cast means a profile that is an IMediaProfile but not a MediaProfile is
                // treated as not found and causes the exception below.
                MediaProfile profile = this.Profiles.FirstOrDefault(item => item.Token.IsEqual(mediaProfileToken)) as MediaProfile;
                if (profile == null)
                {
                    throw new StreamingConfigurationException("Media profile not found in StreamingSessionConfiguration. Token: " + mediaProfileToken);
                }
                // The configuration must come from this session's own list. The profile then holds
                // that very instance, which GetUseCount later finds again by token.
                var audioConfiguration = this.AudioEncoderConfigurations.FirstOrDefault(item => item.Token.IsEqual(audioConfigurationToken));
                if (audioConfiguration == null)
                {
                    throw new StreamingConfigurationException("Audio encoder configuration not found in StreamingSessionConfiguration. Token: " + audioConfigurationToken);
                }

                
                profile.AudioEncoderConfiguration = audioConfiguration;
                tokenOfUpdatedProfile = profile.Token;
            }
            // Reached only if both lookups succeed. Any exception inside the lock skips the event,
            // so listeners never see a change that did not happen.
            OnProfileChanged(tokenOfUpdatedProfile);
        }

        public void AssignVideoEncoderConfiguration(string mediaProfileToken, string videoConfigurationToken)
        {
            var tokenOfUpdatedProfile = "";
            lock (lockObject)
            {
                MediaProfile profile = this.Profiles.FirstOrDefault(item => item.Token.IsEqual(mediaProfileToken)) as MediaProfile;
                if (profile == null)
                {
                    throw new StreamingConfigurationException("Media profile not found in StreamingSessionConfiguration. Token: " + mediaProfileToken);
                }
                var videoConfiguration = this.VideoEncoderConfigurations.FirstOrDefault(item => item.Token.IsEqual(videoConfigurationToken));
                if (videoConfiguration == null)
                {
                    throw new StreamingConfigurationException("Video encoder configuration not found in StreamingSessionConfiguration. Token: " + videoConfigurationToken);
                }


                profile.VideoEncoderConfiguration = videoConfiguration;
                tokenOfUpdatedProfile = profile.Token;
            }
            OnProfileChanged(tokenOfUpdatedProfile);
        }

        public void UnAssignAudioEncoderConfiguration(string mediaProfileToken)
        {
            var tokenOfUpdatedProfile = "";
            lock (lockObject)
            {
                MediaProfile profile = this.Profiles.FirstOrDefault(item => item.Token.IsEqual(mediaProfileToken)) as MediaProfile;
                if (profile == null)
                {
                    throw new StreamingConfigurationException("Media profile not found in StreamingSessionConfiguration. Token: " + mediaProfileToken);
                }
                
                // Clears only the encoder link. HasAudioSource is left as it was, so audio can
                // stay enabled with no encoder assigned.
                profile.AudioEncoderConfiguration = null;
                tokenOfUpdatedProfile = profile.Token;
            }
            OnProfileChanged(tokenOfUpdatedProfile);
        }

        public void UnAssignVideoEncoderConfiguration(string mediaProfileToken)
        {
            var tokenOfUpdatedProfile = "";
            lock (lockObject)
            {
                MediaProfile profile = this.Profiles.FirstOrDefault(item => item.Token.IsEqual(mediaProfileToken)) as MediaProfile;
                if (profile == null)
                {
                    throw new StreamingConfigurationException("Media profile not found in StreamingSessionConfiguration. Token: " + mediaProfileToken);
                }

                profile.VideoEncoderConfiguration = null;
                tokenOfUpdatedProfile = profile.Token;
            }
            OnProfileChanged(tokenOfUpdatedProfile);
        }

        public void EnableAudio(string mediaProfileToken)
        {
            var tokenOfUpdatedProfile = "";
            lock (lockObject)
            {
                // Enabling needs at least one audio encoder configuration in the session, but not
                // one linked to this profile.
                if (this.AudioEncoderConfigurations == null || !this.AudioEncoderConfigurations.Any())
                {
                    throw new StreamingConfigurationException($"Cannot enable permanent audio for profile '{mediaProfileToken}' because no audio encoder configuration has been added to the streaming session configuration. Add an audio encoder configuration first.");
                }
                MediaProfile profile = this.Profiles.FirstOrDefault(item => item.Token.IsEqual(mediaProfileToken)) as MediaProfile;
                if (profile == null)
                {
                    throw new StreamingConfigurationException("Media profile not found in StreamingSessionConfiguration. Token: " + mediaProfileToken);
                }

                // Sets the flag that GetUseCount counts for AudioSource items.
                profile.HasAudioSource = true;
                tokenOfUpdatedProfile = profile.Token;
            }
            OnProfileChanged(tokenOfUpdatedProfile);
        }

        public void EnableVideo(string mediaProfileToken)
        {
            var tokenOfUpdatedProfile = "";
            lock (lockObject)
            {
                // Same rule as for audio: the session needs at least one video encoder
                // configuration, whether or not this profile is linked to one.
                if ( this.VideoEncoderConfigurations == null || !this.VideoEncoderConfigurations.Any())
                {
                    throw new StreamingConfigurationException($"Cannot enable video for profile '{mediaProfileToken}' because no video encoder configuration has been added to the streaming session configuration. Add a video encoder configuration first.");
                }
                MediaProfile mediaProfile = this.Profiles.FirstOrDefault(item => item.Token.IsEqual(mediaProfileToken)) as MediaProfile;
                if (mediaProfile == null)
                {
                    throw new StreamingConfigurationException("Media profile not found in StreamingSessionConfiguration. Token: " + mediaProfileToken);
                }

                mediaProfile.HasVideoSource = true;
                tokenOfUpdatedProfile = mediaProfile.Token;
            }
            OnProfileChanged(tokenOfUpdatedProfile);
        }


        public void DisableAudio(string mediaProfileToken)
        {
            var tokenOfUpdatedProfile = "";
            lock (lockObject)
            {
                MediaProfile profile = this.Profiles.FirstOrDefault(item => item.Token.IsEqual(mediaProfileToken)) as MediaProfile;
                if (profile == null)
                {
                    throw new StreamingConfigurationException("Media profile not found in StreamingSessionConfiguration. Token: " + mediaProfileToken);
                }

                // Disabling neither checks the encoder list nor clears the profile's encoder link.
                // It only turns the source flag off.
                profile.HasAudioSource = false;
                tokenOfUpdatedProfile = profile.Token;
            }
            OnProfileChanged(tokenOfUpdatedProfile);
        }

        public void DisableVideo(string mediaProfileToken)
        {
            var tokenOfUpdatedProfile = "";
            lock (lockObject)
            {
                MediaProfile profile = this.Profiles.FirstOrDefault(item => item.Token.IsEqual(mediaProfileToken)) as MediaProfile;
                if (profile == null)
                {
                    throw new StreamingConfigurationException("Media profile not found in StreamingSessionConfiguration. Token: " + mediaProfileToken);
                }

                profile.HasVideoSource = false;
                tokenOfUpdatedProfile = profile.Token;
            }
            OnProfileChanged(tokenOfUpdatedProfile);
        }

        public void RemoveProfile(string mediaProfileToken)
        {
            MediaProfile mediaProfile;
            lock (lockObject)
            {
                if (this.LockNvrChanges())
                {
                    throw new StreamingConfigurationException("NVR configuration is read only. It is locked because the NVR is currently streaming.");
                }
                
                mediaProfile =
                    this.Profiles.FirstOrDefault(item => item.Token.IsEqual(mediaProfileToken)) as MediaProfile;
                if (mediaProfile == null)
                {
                    throw new StreamingConfigurationException("Media profile not found in StreamingSessionConfiguration. Token: " + mediaProfileToken);
                }
                // Fixed profiles can never be removed, even when LockNvrChanges allows changes.
                if (mediaProfile.IsFixed)
                {
                    throw new StreamingConfigurationException("Media profile " + mediaProfileToken + " is fixed. A media profile is defined fixed when creating a media profile by copying a streaming source profile.");
                }

                var profilesToList = this.Profiles.ToList();
                // Removes the exact instance found above, so another profile that shares the token
                // stays in the list.
                profilesToList.Remove(mediaProfile);
                this.Profiles = profilesToList.ToArray();
            }
            // Raised with the token passed in by the caller, not the stored profile's token.
            OnProfileChanged(mediaProfileToken);
        }

        /// <summary>
        /// Counts how many profiles use the given item. Encoder configurations are matched by
        /// token. For example, with three profiles of which two link to a video configuration whose
        /// token is "V1", the result is 2. Video and audio sources are counted by flag alone. Any
        /// other kind of item returns 1.
        /// </summary>
        public int GetUseCount(IMediaConfiguration configurationItem)
        {
            int retVal;
            lock (lockObject)
            {
                // The type checks run in this order, so an item that implements both encoder
                // interfaces is counted as video.
                if (configurationItem is IEncoderConfigurationForVideo)
                {
                    retVal = this.Profiles.Count(item => item.HasVideoEncoder && item.VideoEncoderConfiguration.Token.IsEqual(configurationItem.Token));
                }
                else if (configurationItem is IEncoderConfigurationForAudio)
                {
                    retVal = this.Profiles.Count(item => item.HasAudioEncoder && item.AudioEncoderConfiguration.Token.IsEqual(configurationItem.Token));
                }
                else if (configurationItem is VideoSource)
                {
                    retVal = this.Profiles.Count(item => item.HasVideoSource);
                }
                else if (configurationItem is AudioSource)
                {
                    retVal = this.Profiles.Count(item => item.HasAudioSource);
                }
                else
                {
                    retVal = 1;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Can be set only inside this assembly, through the constructor or directly. Assigning an
        /// equal value does not notify.
        /// </summary>
        [DataMember]
        public VideoModeEx SourceConnectionMode
         {
             get { return sourceConnectionMode; }
             internal set
             {
                 if (Equals(value, sourceConnectionMode)) return;
                 sourceConnectionMode = value;
                 OnPropertyChanged(nameof(SourceConnectionMode));
             }
         }

        /// <summary>
        /// The serializer runs no constructor, so a loaded session gets its lock here.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            lockObject = new object();
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // Called with nameof by the setters, so the CallerMemberName default is not relied on
            // here.
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

	    /// <summary>
	    /// Points a copied profile at this session's encoder objects by matching tokens. If no
	    /// token matches, or the list is null, that link becomes null instead of keeping the source
	    /// profile's object.
	    /// </summary>
	    private MediaProfile CreateFromSource(IMediaProfile sourceProfile)
	    {
	        IEncoderConfigurationForVideo videoEncoderConfiguration = sourceProfile.HasVideoEncoder ? this.VideoEncoderConfigurations?.FirstOrDefault(item => item.Token.IsEqual(sourceProfile.VideoEncoderConfiguration.Token)) : null;
	        IEncoderConfigurationForAudio audioEncoderConfiguration = sourceProfile.HasAudioEncoder ? this.AudioEncoderConfigurations?.FirstOrDefault(item => item.Token.IsEqual(sourceProfile.AudioEncoderConfiguration.Token)) : null;

            return new MediaProfile(sourceProfile, videoEncoderConfiguration, audioEncoderConfiguration);
        }

        protected virtual void OnProfileChanged(string profileToken)
        {
            this.ProfileChanged?.Invoke(profileToken);
        }
        
        /// <summary>
        /// Brings audio settings from a stored source back onto a copy. It does nothing if either
        /// source, or either side's session configuration, is not of the expected concrete type.
        /// </summary>
        internal static void RestoreStoredAudio(IMediaSource copy, IMediaSource storedRow)
	    {
            var copySource = (copy as MediaSource);
            if (copySource == null)
                return;
            if (storedRow == null)
                return;
            var configuration = ((copy.StreamingConfiguration as StreamingConfiguration)?.StreamingSessionConfiguration as StreamingSessionConfiguration);
            if (configuration == null)
                return;
            var storedItem = ((storedRow.StreamingConfiguration as StreamingConfiguration)?.StreamingSessionConfiguration as StreamingSessionConfiguration);
            if (storedItem == null)
                return;
            // The audio source and the encoder list are taken from the stored row as they are. The
            // array reference is shared, not copied.
            copySource.AudioSource = storedRow.AudioSource;
            configuration.AudioEncoderConfigurations = storedItem.AudioEncoderConfigurations;

            // A stored source with no profiles is treated as empty, so no profile on the copy
            // finds a match and none of them changes.
            var profiles = storedItem.Profiles ?? new IMediaProfile[]{};
            foreach (var mediaProfile in (configuration.Profiles ?? new IMediaProfile[] { }).OfType<MediaProfile>())
            {
                // Matches by token first and falls back to name. For example, a copy profile with
                // a new token but the name "Main" takes its audio settings from the stored profile
                // named "Main".
                IMediaProfile original = profiles.FirstOrDefault(p => p != null && p.Token.IsEqual(mediaProfile.Token)) ?? profiles.FirstOrDefault(p => p != null && p.Name.IsEqual(mediaProfile.Name));
                // Copy profiles with no stored counterpart keep their current audio settings.
                if (original == null)
                    continue;
                mediaProfile.HasAudioSource = original.HasAudioSource;
                var link = original.AudioEncoderConfiguration;
                // Prefers the same-token entry in the just-restored encoder list. If none matches,
                // it keeps the stored profile's own link object.
                mediaProfile.AudioEncoderConfiguration = link == null ? null : (configuration.AudioEncoderConfigurations?.FirstOrDefault(a => a != null && a.Token.IsEqual(link.Token)) ?? link);
            }
        }
	}
}
