/*
 * Turns a byte buffer into a list of media sources using a DataContractSerializer. Its known types
 * come from reflecting DataContract classes in the media-source assembly and the provider's
 * assembly, plus a fixed set of source classes. When the normal read throws a
 * SerializationException, the same stream is read again from its start without XML character
 * checks. A failed read reports whether types failed to load or the content was bad. The file also
 * defines exceptions for refused remote changes and unwritten files, and a snapshot that matches
 * live sources to entries by reference and carries thread-visible flags and counters.
 */
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;

namespace Camera.UI
{
    internal static class MediaSourcesSerialization
    {
        public static Type[] GetKnownTypes(IInternalMediaSourcesProvider provider)
        {
            return GetKnownTypes(provider, out _);
        }

        /// <summary>
        /// Degraded becomes true when any scanned assembly only partly loads its types; the
        /// returned array is still usable but may lack types.
        /// </summary>
        public static Type[] GetKnownTypes(IInternalMediaSourcesProvider provider, out bool degraded)
        {
            var knownTypes = new List<Type>();
            degraded = false;
            AddDataContractTypesFromAssembly(typeof(Camera.GstLiveStreamerAndEncoder.MediaSource).Assembly, knownTypes, ref degraded);
            // The provider's assembly is scanned only when it differs from the media-source
            // assembly, so the same assembly is not reflected twice.
            if (provider != null && provider.GetType().Assembly != typeof(Camera.GstLiveStreamerAndEncoder.MediaSource).Assembly)
                AddDataContractTypesFromAssembly(provider.GetType().Assembly, knownTypes, ref degraded);

            knownTypes.AddRange(new[]
            {
                typeof(WebcamVideoSource), typeof(MicAudioSource), typeof(ScreenVideoSource), typeof(RtspVideoSource),
                typeof(HttpVideoSource), typeof(VncVideoSource), typeof(ScreenAreaVideoSource), typeof(UrlVideoSource),
                typeof(NoVideoVideoSource), typeof(CombinedVideoSource), typeof(PicInPicCombinedVideoSource),
                typeof(AppWindowVideoSource), typeof(ImageVideoSource), typeof(UrlAudio), typeof(ExternalAudioSource)
            });
            // Distinct drops fixed types that the assembly scan already added, since a class with
            // DataContract may appear in both.
            return knownTypes.Distinct().ToArray();
        }

        /// <summary>
        /// Returns true only with a non-null result. On false, failure says why, and a null buffer
        /// counts as InvalidContent.
        /// </summary>
        public static bool TryDeserialize(byte[] buffer, IInternalMediaSourcesProvider provider, out List<IMediaSource> result, out MediaSourcesDeserializeFailure failure)
        {
            result = null;
            failure = MediaSourcesDeserializeFailure.None;
            if (buffer == null)
            {
                failure = MediaSourcesDeserializeFailure.InvalidContent;
                return false;
            }
            Type[] knownTypes;
            bool degraded;
            DataContractSerializer serializer;
            try
            {
                knownTypes = GetKnownTypes(provider, out degraded);
                serializer = new DataContractSerializer(typeof(List<IMediaSource>), knownTypes);
            }
            catch
            {
                // Any exception while building the type list or the serializer counts as a
                // type-load failure, before content is touched.
                failure = MediaSourcesDeserializeFailure.TypeLoadFailed;
                return false;
            }
            // After a degraded scan, every content failure below is reported as TypeLoadFailed
            // instead of InvalidContent.
            var contentFailure = degraded ? MediaSourcesDeserializeFailure.TypeLoadFailed : MediaSourcesDeserializeFailure.InvalidContent;
            MemoryStream stream = new MemoryStream(buffer);
            try
            {
                result = (List<IMediaSource>)serializer.ReadObject(stream);
                if (result == null)
                {
                    failure = contentFailure;
                    return false;
                }
                return true;
            }
            catch (SerializationException)
            {
                List<IMediaSource> recovered;
                EcInfoFallbackResult fallback;
                try
                {
                    // This runs inside the catch, so the finally has not yet disposed the stream
                    // and the fallback can rewind it.
                    recovered = stream.ReadEcInfoFallback<List<IMediaSource>>(serializer, out fallback);
                }
                catch
                {
                    failure = contentFailure;
                    return false;
                }
                // Success needs both a Recovered result and a non-null list; anything else keeps
                // the first failure's classification.
                if (fallback != EcInfoFallbackResult.Recovered || recovered == null)
                {
                    failure = contentFailure;
                    return false;
                }
                result = recovered;
                return true;
            }
            catch
            {
                failure = contentFailure;
                return false;
            }
            finally
            {
                // Runs after the primary read and any fallback have finished with the stream.
                if (stream != null) stream.Dispose();
            }
        }

        /// <summary>
        /// Adds every DataContract class the assembly exposes. When ReflectionTypeLoadException is
        /// thrown, it keeps the types that did load and marks the scan degraded.
        /// </summary>
        private static void AddDataContractTypesFromAssembly(Assembly assembly, List<Type> knownTypes, ref bool degraded)
        {
            IEnumerable<Type> types;
            try
            {
                types = assembly.DefinedTypes.Cast<Type>();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Take only the types that did load.
                degraded = true;
                types = e.Types != null ? e.Types.Where(t => t != null) : Enumerable.Empty<Type>();
            }
            foreach (var type in types)
            {
                // IsClass leaves out structs, enums and interfaces, even when they carry
                // DataContract.
                if (type.GetCustomAttribute(typeof(DataContractAttribute)) != null && type.IsClass)
                    knownTypes.Add(type);
            }
        }
    }

    /// <summary>
    /// Callers pick DefaultText through the parameterless constructor, or pass a message such as
    /// LayoutChangedText.
    /// </summary>
    internal sealed class RemoteChangeRefusedException : InvalidOperationException
    {
        internal const string DefaultText = "The sources cannot be changed right now.";
        internal const string LayoutChangedText = "The sources were changed elsewhere.";

        public RemoteChangeRefusedException() : base(DefaultText)
        {
        }

        public RemoteChangeRefusedException(string message) : base(message)
        {
        }
    }

    internal sealed class RemoteRowsNotWrittenException : Exception
    {
        public RemoteRowsNotWrittenException(Exception inner)
            : base("The media source files could not be written to the shared directory.", inner)
        {
        }
    }

    /// <summary>
    /// The retired flag is volatile, so a Retire on one thread is seen by readers of IsRetired on
    /// others.
    /// </summary>
    internal sealed class RemoteFileSnapshot
    {
        public readonly CameraInstanceMode Mode;
        public readonly Type[] KnownTypes;
        public readonly Entry[] Entries;
        public readonly ISet<string> TileNames;
        private volatile bool retired;

        internal RemoteFileSnapshot(CameraInstanceMode mode, Type[] knownTypes, Entry[] entries, ISet<string> tileNames)
        {
            Mode = mode;
            KnownTypes = knownTypes;
            // A null entry array becomes empty, so IndexOf and EntryOf simply return not-found.
            Entries = entries ?? new Entry[0];
            // Only the default set compares names case-insensitively; a passed set keeps its own
            // comparer.
            TileNames = tileNames ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        internal bool IsRetired
        {
            get { return retired; }
        }

        internal void Retire()
        {
            retired = true;
        }

        /// <summary>
        /// Matches by reference identity with the entry's live source, not by equality. It returns
        /// -1 for null or for a row with no entry.
        /// </summary>
        internal int IndexOf(IMediaSource row)
        {
            if (row == null) return -1;
            for (var i = 0; i < Entries.Length; i++)
            {
                if (ReferenceEquals(Entries[i].Live, row)) return i;
            }
            return -1;
        }

        internal Entry EntryOf(IMediaSource row)
        {
            var index = IndexOf(row);
            return index < 0 ? null : Entries[index];
        }

        /// <summary>
        /// A named row with its live source and a byte baseline. NoneChoices counts NoteNoneChoice
        /// calls; WrittenNoneChoices is a plain field for callers to record a count against.
        /// </summary>
        public sealed class Entry
        {
            public readonly MediaSource Live;
            public readonly string Name;
            public readonly string TypeName;
            public byte[] Baseline;
            public volatile bool UserChoseNone;
            private int noneChoices;
            internal int WrittenNoneChoices;

            /// <summary>
            /// Builds an entry with no live source and no baseline, which IndexOf can never match.
            /// </summary>
            internal Entry(string name, string typeName) : this(name, typeName, null, null)
            {
            }

            internal Entry(string name, string typeName, MediaSource live, byte[] baseline)
            {
                Name = name;
                TypeName = typeName;
                Live = live;
                Baseline = baseline;
            }

            internal int NoneChoices
            {
                // Volatile.Read pairs with the Interlocked increment, so a thread reading the
                // count sees increments made on other threads.
                get { return Volatile.Read(ref noneChoices); }
            }

            internal void NoteNoneChoice()
            {
                Interlocked.Increment(ref noneChoices);
            }
        }
    }

    internal static class MediaSourcesStreamExtensions
    {
        /// <summary>
        /// The fallback read of a list whose first read failed: the stream is read again from its
        /// start without checking characters, so a file carrying a character XML does not allow (a
        /// stray control character in a name) still gives its rows. Recovered only when that read
        /// gives an object of type T.
        /// </summary>
        internal static T ReadEcInfoFallback<T>(this Stream stream, DataContractSerializer serializer, out EcInfoFallbackResult result)
            where T : class
        {
            result = EcInfoFallbackResult.NotRecovered;
            // The first ReadObject consumed the stream, so it is rewound to zero; this needs a
            // seekable stream such as the MemoryStream passed in.
            stream.Position = 0;
            var settings = new System.Xml.XmlReaderSettings { CheckCharacters = false };
            // XmlReaderSettings.CloseInput is false by default, so disposing the reader leaves the
            // stream open for the caller to dispose.
            using (var reader = System.Xml.XmlReader.Create(stream, settings))
            {
                // The as cast yields null for an object of another type, which leaves the result
                // NotRecovered.
                var value = serializer.ReadObject(reader) as T;
                if (value != null)
                    result = EcInfoFallbackResult.Recovered;
                return value;
            }
        }
    }
}
