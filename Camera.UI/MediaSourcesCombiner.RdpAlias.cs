/*
 * Reads a saved per-display row file and pulls out the values that can be carried into a new
 * alias, serialises a row to bytes only when no video encoder changed during the write, and builds
 * an alias streaming session from a default session. TryLoadRdpRowValues deserialises the row,
 * checks its controller type against the live streamer and packs the settings into RdpRowValues,
 * including a per-profile map of saved video encoders. ReconstructAliasSession takes a map of that
 * same shape as rowValuesByProfile. TrySerializeRowConsistently calls EncoderUpdateStamp before
 * and after SerializeAliasRow and retries until both readings agree or a time budget runs out.
 */
using System;
using log4net;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.GstLiveStreamerAndEncoder.MediaConfiguration;

namespace Camera.UI
{
    internal partial class MediaSourcesCombiner : INotifyPropertyChanged, IMediaSourcesCombiner
    {
        // Loads the saved row for the given display ordinal and collects the values that can be carried over.
        private MediaSourcesCombiner.RdpRowValues
                                 TryLoadRdpRowValues(bool isSharedModeForLoad,
                                                     System.Type[] knownTypes,
                                                     MediaSource alias,
                                                     int ordinal,
                                                     out bool rowUnhonoured)
        {
            // Starts false so that only the two rejection paths below can report a row that
            // existed but could not be used; a null return with this flag false means there was
            // simply nothing to carry over.
            rowUnhonoured = false;

            // A null knownTypes returns before any path is built, so nothing is read and nothing
            // is logged.
            if (knownTypes == null)
                return null;

            // The file path depends on both the shared-mode flag and the display ordinal, so the
            // same ordinal can read two different rows.
            String rowFilePath = RdpDisplayPath(isSharedModeForLoad, ordinal);

            MediaSourcesCombiner.RdpRowValues value;

            try
            {
                // Deserialises the whole file as a list of IMediaSource, using the supplied known
                // types so the concrete row classes can be rebuilt.
                System.Collections.Generic.List<Camera.Common.IMediaSource> loaded =
                                         Camera.Common.Extensions
                                          .LoadFromFile<System.Collections.Generic.List<Camera.Common.IMediaSource>>(
                                                                       rowFilePath,
                                                                       null,
                                                                       false,
                                                                       true,
                                                                       knownTypes);
                // Only the first MediaSource in the list is used and any later entries are
                // ignored; a null list also gives null here because of the ?. operator.
                Camera.GstLiveStreamerAndEncoder.MediaSource reconstructed =
                                      loaded?.OfType<Camera.GstLiveStreamerAndEncoder.MediaSource>().FirstOrDefault();

                // An empty list, or one with no MediaSource, is logged as a warning and returns
                // null with rowUnhonoured still false.
                if (reconstructed is null)
                {
                    Log.Warn(string.Concat(Module1.jo<string>(2967317824u),
                                           rowFilePath,
                                           Module1.jq<string>(1464388983u)));
                    return null;
                }

                // The name falls back from GetLiveName to the row's Name and then to an empty
                // string, so the Trim below never sees null.
                string discoveredLiveName =
                       GetLiveName(reconstructed) ?? reconstructed.Name;

                if (discoveredLiveName == null)
                    discoveredLiveName = string.Empty;

                string liveNameTrimmed = discoveredLiveName.Trim();

                // The expected name is the ordinal's decimal text; for example, ordinal 2 expects
                // "2".
                string expectedLiveName = ordinal.ToString();

                // A mismatch is only logged and loading carries on: a row named "3" loaded for
                // ordinal 2 logs a warning, but its values are still returned. An empty name skips
                // the check.
                if (!string.IsNullOrEmpty(liveNameTrimmed) && !string.Equals(liveNameTrimmed, expectedLiveName))
                {
                    Log.Warn(string.Concat(string.Format(Module1.jq<string>(3554746197u), rowFilePath, liveNameTrimmed, ordinal),
                                           Module1.jm<string>(2959991054u),
                                           expectedLiveName,
                                           Module1.jm<string>(3882609420u)));
                }

                // StreamingConfiguration is used without a null check; if it is null, the
                // exception that follows reaches the general catch, which returns null.
                Camera.Common.IStreamingConfiguration canonicalConfiguration = reconstructed.StreamingConfiguration;
                Camera.Common.IStreamingControllerType rowType = canonicalConfiguration.ControllerType;
                Camera.Common.IStreamingControllerType controller = null;

                // The saved controller is kept only when it is non-null, matches (by Equals) one
                // of the live streamer's AssignableControllerTypes, and reports that it supports
                // the alias source. A rejected controller leaves controller null, but every other
                // value is still collected.
                if (rowType is null ||
                    !factory.Resolve<Camera.Common.ILiveStreamer>().AssignableControllerTypes.Any(type => Equals(type, rowType)) ||
                    !rowType.IsMediaSourceSupported(alias))
                {
                    // The row counts as unhonoured only when it named a controller type that was
                    // then refused; a row with no controller type had nothing to honour.
                    rowUnhonoured = rowType is null == false;
                    Log.Warn(string.Concat(new string[]
                                           {
                                               Module1.jp<string>(1351612086u),
                                               rowFilePath,
                                               Module1.jq<string>(2467727124u),
                                               rowType?.Name,
                                               Module1.jn<string>(269410036u),
                                               rowUnhonoured ? Module1.jq<string>(1656688518u) : ""
                                           }));
                }
                else
                {
                    controller = rowType;
                }

                // Ordinal comparison makes profile names case-sensitive, so "Main" and "main"
                // would be two separate keys.
                System.Collections.Generic.Dictionary<string,
                                                      Camera.Common.IEncoderConfigurationForVideo> savedEncoderByProfile =
                              new System.Collections.Generic.Dictionary<string,
                                                                        Camera.Common.IEncoderConfigurationForVideo>(
                                                                     System.StringComparer.Ordinal);

                Camera.Common.IMediaProfile[] canonicalProfiles =
                                       canonicalConfiguration.StreamingSessionConfiguration.Profiles;

                // Only profiles whose names are recognised default roles and that have a video
                // encoder are kept. If two profiles share a name, the later one overwrites the
                // earlier.
                for (int donorIndex = 0; donorIndex < canonicalProfiles.Length; donorIndex++)
                {
                    Camera.Common.IMediaProfile donorProfile = canonicalProfiles[donorIndex];

                    if (IsRecognizedDefaultRole(donorProfile.Name) &&
                        donorProfile.VideoEncoderConfiguration is null == false)
                    {
                        savedEncoderByProfile[donorProfile.Name] = donorProfile.VideoEncoderConfiguration;
                    }
                }

                // Overlay and motion settings go through the copy helpers, but the encoder
                // configurations in the map stay references to the deserialised objects.
                value = new MediaSourcesCombiner.RdpRowValues(
                                                  controller,
                                                  canonicalConfiguration.AutoGop,
                                                  canonicalConfiguration.LockNvrChanges,
                                                  reconstructed.Rotation,
                                                  CopyOverlay(reconstructed.VideoOverlay),
                                                  CopyMotion(reconstructed.MotionEvent),
                                                  savedEncoderByProfile,
                                                  reconstructed.IsEnabled,
                                                  reconstructed.IsApproved);
            }
            catch (Exception ex) when (ex is System.IO.FileNotFoundException ||
                                       ex is System.IO.DirectoryNotFoundException)
            {
                // FileNotFoundException and DirectoryNotFoundException both derive from
                // IOException, so this catch has to come before the next one. A missing row is
                // treated as a normal absence: it is logged at Info level and rowUnhonoured stays
                // false.
                Log.Info(string.Concat(Module1.jn<string>(621435023u),
                                       rowFilePath,
                                       Module1.jn<string>(948904519u)));
                value = null;
            }
            catch (Exception ex) when (ex is System.IO.IOException ||
                                       ex is UnauthorizedAccessException)
            {
                // Any other I/O failure or denied access means a row may exist but could not be
                // read, so it is flagged as unhonoured and logged as an error with the exception
                // type.
                rowUnhonoured = true;
                Log.Error(string.Concat(new string[]
                                        {
                                            Module1.jm<string>(2928521905u),
                                            rowFilePath,
                                            Module1.jo<string>(488344699u),
                                            ex.GetType().Name,
                                            Module1.jp<string>(2433358247u)
                                        }),
                          ex);
                value = null;
            }
            catch (Exception ex)
            {
                // Any other failure, such as bad file content, explicitly resets the flag,
                // overriding a true value set by the controller check earlier in the same call.
                rowUnhonoured = false;
                Log.Error(string.Concat(new string[]
                                        {
                                            Module1.jn<string>(435300431u),
                                            rowFilePath,
                                            Module1.jn<string>(340077488u),
                                            ex.GetType().Name,
                                            Module1.jn<string>(273721330u)
                                        }),
                          ex);
                value = null;
            }

            return value;
        }

        // Shallow-copies the pure-state fields of an overlay settings record into a fresh instance so the caller
        // owns a settings record whose setters will not write back to the row.
        private static Camera.Common.VideoOverlaySettings CopyOverlay(Camera.Common.VideoOverlaySettings source)
        {
            // A null source gives null, so the returned row values may carry no overlay settings.
            if (source is null)
                return null;

            // Only the six properties below are carried over; any other state on the new record
            // keeps the values its constructor gives.
            Camera.Common.VideoOverlaySettings copy = new Camera.Common.VideoOverlaySettings();
            copy.IsEnabled = source.IsEnabled;
            copy.IsCursor = source.IsCursor;
            copy.IsTimestamp = source.IsTimestamp;
            copy.IsCustomText = source.IsCustomText;
            copy.CustomText = source.CustomText;
            copy.OverlayColor = source.OverlayColor;
            return copy;
        }

        // Shallow-copies the pure-state fields of a motion event settings record into a fresh instance so the caller
        // owns a settings record whose setters will not write back to the row.
        private static Camera.Common.MotionEventSettings CopyMotion(Camera.Common.MotionEventSettings source)
        {
            // A null source gives null, so the returned row values may carry no motion settings.
            if (source is null)
                return null;

            // Only the seven properties below are carried over; any other state on the new record
            // keeps the values its constructor gives.
            Camera.Common.MotionEventSettings copy = new Camera.Common.MotionEventSettings();
            copy.IsEnabled = source.IsEnabled;
            copy.IsKeyboardEvent = source.IsKeyboardEvent;
            copy.AnyKeyboardKey = source.AnyKeyboardKey;
            copy.SpecificKeyboardKey = source.SpecificKeyboardKey;
            copy.IsMouseMovementEvent = source.IsMouseMovementEvent;
            copy.IsMouseClickEvent = source.IsMouseClickEvent;
            copy.IsApiCallEvent = source.IsApiCallEvent;
            return copy;
        }

        /// <summary>
        /// Takes a snapshot in the manner of a sequence lock. It reads the encoder stamp,
        /// serialises, then reads the stamp again, and succeeds only if no encoder was updating at
        /// either reading and the summed update count did not change. For example, a stamp of 10
        /// before and 11 after means an update finished during the write, so it sleeps 1 ms and
        /// tries again. When ConsistentSnapshotBudgetMs runs out it returns false with null bytes.
        /// Exceptions from serialisation are not caught here.
        /// </summary>
        private static bool TrySerializeRowConsistently(MediaSource row,
                                                        out byte[] bytes)
        {
            // A missing configuration chain becomes an empty array, which gives a constant stamp
            // of 0 with nothing updating, so the first attempt succeeds.
            Camera.Common.IEncoderConfigurationForVideo[] elements =
                                   row.StreamingConfiguration?.StreamingSessionConfiguration?.VideoEncoderConfigurations;

            if (elements is null)
                elements = new Camera.Common.IEncoderConfigurationForVideo[0];

            // Only concrete EncoderConfigurationForVideo instances take part in the stamp; other
            // implementations in the array are not watched.
            Camera.GstLiveStreamerAndEncoder.MediaConfiguration.EncoderConfigurationForVideo[] encoders =
                                   elements.OfType<Camera.GstLiveStreamerAndEncoder.MediaConfiguration.EncoderConfigurationForVideo>().ToArray();
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

            for (; ; )
            {
                long stampBefore = EncoderUpdateStamp(encoders, out bool updatingBefore);

                if (!updatingBefore)
                {
                    bytes = SerializeAliasRow(row);

                    // The full fence stops the second stamp reads from being moved ahead of the
                    // reads made during serialisation, which would make the before/after
                    // comparison meaningless.
                    System.Threading.Thread.MemoryBarrier();

                    long stampAfter = EncoderUpdateStamp(encoders, out bool updatingAfter);

                    if (!updatingAfter && stampAfter == stampBefore)
                    {
                        return true;
                    }
                }

                // The budget is checked only after an attempt fails, so at least one attempt is
                // always made, even with a zero budget.
                if (sw.ElapsedMilliseconds >= ConsistentSnapshotBudgetMs)
                {
                    bytes = null;
                    return false;
                }

                // The short sleep lets an encoder update in progress finish instead of spinning on
                // it.
                System.Threading.Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Combines the encoders' state into one comparable value: the sum of every
        /// CompletedUpdates counter, plus a flag that is set if any encoder reports IsUpdating. For
        /// example, counters of 4 and 7 give a stamp of 11.
        /// </summary>
        private static long EncoderUpdateStamp(
            Camera.GstLiveStreamerAndEncoder.MediaConfiguration.EncoderConfigurationForVideo[] encoders,
            out bool anyUpdating)
        {
            long sum = 0;

            anyUpdating = false;

            int n = encoders.Length;

            int i = 0;

            Camera.GstLiveStreamerAndEncoder.MediaConfiguration.EncoderConfigurationForVideo encoder;

            while (i < n)
            {
                encoder = encoders[i];

                // The OR keeps the loop visiting every encoder, so the sum is complete even after
                // one encoder is found updating.
                anyUpdating |= encoder.IsUpdating;

                sum += encoder.CompletedUpdates;

                i = i + 1;
            }

            return sum;
        }

        /// <summary>
        /// Wraps the single row in a List of IMediaSource, the same list type TryLoadRdpRowValues
        /// asks LoadFromFile for, and writes it with a DataContractSerializer built from
        /// MediaSourcesSerialization's known types. A new serializer is created on each call.
        /// </summary>
        private static byte[] SerializeAliasRow(Camera.GstLiveStreamerAndEncoder.MediaSource alias)
        {
            byte[] result = null;

            System.Runtime.Serialization.DataContractSerializer serializer =
                                           new System.Runtime.Serialization.DataContractSerializer(
                                               typeof(System.Collections.Generic.List<Camera.Common.IMediaSource>),
                                               MediaSourcesSerialization.GetKnownTypes(null));

            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
            try
            {
                serializer.WriteObject(memoryStream,
                                       new System.Collections.Generic.List<Camera.Common.IMediaSource>
                                       {
                                           alias
                                       });

                // ToArray copies the written bytes out before the stream is disposed in the
                // finally block.
                result = memoryStream.ToArray();
            }
            finally
            {
                if (memoryStream is null == false)
                {
                    memoryStream.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a new session from the default one. Each distinct default video encoder is copied
        /// under a name and token rewritten for the alias. One profile is made per default profile,
        /// keeping the saved profile's token when there is one. ReuseSavedEncoderToken may replace
        /// a profile's encoder when saved data exists. Audio encoders come from the default session
        /// unchanged, and duplicate encoder tokens are resolved last.
        /// </summary>
        private Camera.Common.IStreamingSessionConfiguration
                                   ReconstructAliasSession( Camera.Common.IStreamingSessionConfiguration defaultSession,
                                                            string liveNameTrimmed,
                                                            string protocolIdentity,
                                                            Camera.Common.IStreamingSessionConfiguration savedSession,
                                                            System.Collections.Generic.IDictionary<string,
                                                                                                  Camera.Common.IEncoderConfigurationForVideo> rowValuesByProfile,
                                                            Camera.Common.IStreamingControllerType controller,
                                                            bool carryDonorValues)
        {
            // Keyed by the default encoder's token, so profiles that share one default encoder
            // also share one copy.
            System.Collections.Generic.Dictionary<string, Camera.Common.IEncoderConfigurationForVideo>
                       encoderCopyByDefaultToken = new System.Collections.Generic.Dictionary<string,
                                                                                                   Camera.Common.IEncoderConfigurationForVideo>();

            System.Collections.Generic.List<Camera.Common.IEncoderConfigurationForVideo>
                       emittedEncoders = new System.Collections.Generic.List<Camera.Common.IEncoderConfigurationForVideo>();

            Camera.Common.IEncoderConfigurationForVideo[] defaultEncoders =
                                                          defaultSession.VideoEncoderConfigurations ?? new Camera.Common.IEncoderConfigurationForVideo[0];

            for (int encoderIndex = 0; encoderIndex < defaultEncoders.Length; encoderIndex++)
            {
                Camera.Common.IEncoderConfigurationForVideo defaultEncoderItem = defaultEncoders[encoderIndex];

                // Encoders with a repeated token are skipped, and the first one wins: two defaults
                // with token "A" give a single copy.
                if (!encoderCopyByDefaultToken.ContainsKey(defaultEncoderItem.Token))
                {
                    // The name is rewritten with the live name and protocol identity, and its
                    // rotation segment is then normalised for the alias.
                    String aliasEncoderName = NormaliseRotationSegmentForAlias(
                                     RewriteBaseName(defaultEncoderItem.Name, liveNameTrimmed, protocolIdentity));

                    // The token is the alias name plus a fixed suffix, passed through EnsureLen.
                    String token = EnsureLen(aliasEncoderName + Module1.jp<string>(1201650827u));

                    // Only these ten settings are copied from the default encoder into the new
                    // instance.
                    Camera.GstLiveStreamerAndEncoder.MediaConfiguration.EncoderConfigurationForVideo encoderCopy =
                              new Camera.GstLiveStreamerAndEncoder.MediaConfiguration.EncoderConfigurationForVideo(
                                         aliasEncoderName,
                                         token,
                                         defaultEncoderItem.Encoding,
                                         defaultEncoderItem.RtpTimeout,
                                         defaultEncoderItem.Bitrate,
                                         defaultEncoderItem.EncodingInterval,
                                         defaultEncoderItem.Fps,
                                         defaultEncoderItem.GovLength,
                                         defaultEncoderItem.Quality,
                                         defaultEncoderItem.Resolution);

                    encoderCopyByDefaultToken[defaultEncoderItem.Token] = encoderCopy;

                    emittedEncoders.Add(encoderCopy);
                }
            }

            // The default audio array is reused as it is and passed straight into the result; it
            // may be null.
            Camera.Common.IEncoderConfigurationForAudio[] defaultAudioEncoders =
                                   defaultSession.AudioEncoderConfigurations;

            System.Collections.Generic.List<Camera.Common.IMediaProfile> emittedProfiles = new System.Collections.Generic.List<Camera.Common.IMediaProfile>();

            Camera.Common.IMediaProfile[] defaultProfiles =
                                   defaultSession.Profiles ?? new Camera.Common.IMediaProfile[0];

            for (int profileIndex = 0; profileIndex < defaultProfiles.Length; profileIndex++)
            {
                Camera.Common.IMediaProfile defaultProfile = defaultProfiles[profileIndex];

                bool isRecognizedRole = IsRecognizedDefaultRole(defaultProfile.Name);

                Camera.Common.IMediaProfile savedProfile = null;

                // A saved profile is looked up only for recognised roles, by exact name, and the
                // first match is taken.
                if (savedSession is null == false && isRecognizedRole)
                {
                    savedProfile = savedSession.Profiles?.FirstOrDefault(profile => string.Equals(profile.Name, defaultProfile.Name));
                }

                Camera.Common.IEncoderConfigurationForVideo rowValues = null;

                // Row values are likewise read only for recognised roles; if the name is not a
                // key, rowValues stays null.
                if (isRecognizedRole && rowValuesByProfile is null == false)
                {
                    rowValuesByProfile.TryGetValue(defaultProfile.Name, out rowValues);
                }

                bool hasSavedProfile = savedProfile is null == false;

                // A saved profile's token is reused so that existing references to it stay valid;
                // otherwise a token is built from the protocol identity, a separator, the profile
                // name and the suffix.
                string canonicalToken =
                       hasSavedProfile ?
                       savedProfile.Token :
                       EnsureLen(string.Concat(protocolIdentity,
                                               Module1.jo<string>(1171448932u),
                                               defaultProfile.Name,
                                               Module1.jp<string>(1201650827u)));

                Camera.GstLiveStreamerAndEncoder.MediaProfile replicatedProfile
                          = new MediaProfile(defaultProfile.Name,
                                             canonicalToken,
                                             defaultProfile.HasVideoSource,
                                             defaultProfile.HasAudioSource);

                Camera.Common.IEncoderConfigurationForVideo replicatedEncoder;

                // An encoder is attached only if the default profile has one, its reference is
                // non-null, and its token was copied above. A profile whose encoder token is
                // missing from the default encoder list gets no encoder.
                if (defaultProfile.HasVideoEncoder &&
                    defaultProfile.VideoEncoderConfiguration is null == false &&
                    encoderCopyByDefaultToken.TryGetValue(defaultProfile.VideoEncoderConfiguration.Token, out replicatedEncoder))
                {
                    // With no saved profile and no row values, the fresh copy is used as it is;
                    // otherwise ReuseSavedEncoderToken receives the copy, the shared list and the
                    // map, and its result replaces the copy.
                    if (hasSavedProfile || rowValues is null == false)
                    {
                        replicatedEncoder = ReuseSavedEncoderToken(
                                                replicatedEncoder,
                                                savedProfile,
                                                defaultProfile.VideoEncoderConfiguration.Token,
                                                emittedEncoders,
                                                encoderCopyByDefaultToken,
                                                rowValues,
                                                controller,
                                                carryDonorValues);
                    }

                    replicatedProfile.VideoEncoderConfiguration = replicatedEncoder;
                    // Attaching an encoder always marks the profile as having a video source, even
                    // if the default profile said it did not.
                    replicatedProfile.HasVideoSource = true;
                }
                else if (defaultProfile.HasVideoSource)
                {
                    replicatedProfile.HasVideoSource = true;
                }

                if (defaultProfile.HasAudioEncoder && defaultProfile.AudioEncoderConfiguration is null == false)
                {
                    // The audio encoder is found in the default audio list by token; if it is not
                    // found, or the list is null, the profile gets no audio encoder and keeps the
                    // audio flag passed to its constructor.
                    Camera.Common.IEncoderConfigurationForAudio canonicalAudioEncoderItem =
                                defaultAudioEncoders?.FirstOrDefault(
                                                     encoder => string.Equals(encoder.Token, defaultProfile.AudioEncoderConfiguration.Token));

                    if (canonicalAudioEncoderItem is null == false)
                    {
                        replicatedProfile.AudioEncoderConfiguration = canonicalAudioEncoderItem;
                        replicatedProfile.HasAudioSource = true;
                    }
                }
                else if (defaultProfile.HasAudioSource)
                {
                    replicatedProfile.HasAudioSource = true;
                }

                emittedProfiles.Add(replicatedProfile);
            }

            // Runs only after every profile is built, because it works on both emitted lists
            // together.
            RemoveDuplicateEncoderTokens(emittedEncoders, emittedProfiles);

            // The result combines the copied video encoders, the unchanged default audio encoders
            // and the rebuilt profiles.
            return new StreamingSessionConfiguration(emittedEncoders, defaultAudioEncoders, emittedProfiles);
        }
    }
}
