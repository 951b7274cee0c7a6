/*
 * Fixture sources for the combiner tests. `OneScreenProvider` reports a PC with one screen and no
 * audio devices. `Sources` builds that screen and a list of four saved rows of different kinds.
 * `Serialize` turns such rows into the bytes a saved file would hold. The provider passed to
 * `Serialize` supplies the known types, so the concrete source classes behind `IMediaSource` can
 * be written.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;

namespace Camera.UI.MediaSources.Tests
{
    /// <summary>
    /// A PC with one screen (DISPLAY1) and no other device.
    /// </summary>
    internal sealed class OneScreenProvider : IInternalMediaSourcesProvider
    {
        /// <summary>
        /// The RDP flag is ignored, and each call builds a new screen instance.
        /// </summary>
        public VideoSource[] GetVideoSourcesForLoad(bool isRdpSession)
        {
            return new VideoSource[] { Sources.Screen() };
        }

        /// <summary>
        /// An empty list, so no audio source is loaded from devices.
        /// </summary>
        public IList<AudioSource> AudioSources { get; } = new List<AudioSource>();
    }

    internal static class Sources
    {
        /// <summary>
        /// One shared `VideoModeEx` instance: the file, URL and mix sources all reference the same
        /// object.
        /// </summary>
        private static readonly VideoModeEx Hd = MediaExtensions.CreateVideoMode(1280, 720, 25, EncodingType.H264);

        internal static ScreenVideoSource Screen()
        {
            // The screen's 1920x1080 mode at 15 fps has no encoding, and it serves as both the
            // current mode and the only supported mode.
            var screenMode = MediaExtensions.CreateVideoMode(1920, 1080, 15, null);
            return new ScreenVideoSource("DISPLAY1", 0, "display-path", screenMode, new[] { screenMode });
        }

        /// <summary>
        /// A screen, a file, a URL and a mix of the screen and the URL, as the program saves them.
        /// </summary>
        internal static List<IMediaSource> SeveralKinds()
        {
            var screen = Screen();
            var file = new UrlVideoSource("clip", "C:\\clips\\clip.mp4", VideoDeviceType.File, null, null, Hd, null);
            var url = new UrlVideoSource("door", "rtsp://127.0.0.1:8554/door", VideoDeviceType.Rtsp, "user", "pw", Hd, null);
            // The mix holds the same screen and URL objects that also appear as their own rows, so
            // one object graph is shared across rows.
            var mix = new CombinedVideoSource("wall", CombinedVideoSourceType.Wall1X1, new VideoSource[] { screen, url }, Hd, default(CombinedVideoSourceDivider));
            return new List<IMediaSource>
            {
                new MediaSource("screen") { VideoSource = screen },
                new MediaSource("clip") { VideoSource = file },
                new MediaSource("door") { VideoSource = url },
                new MediaSource("wall") { VideoSource = mix },
            };
        }

        internal static byte[] Serialize(List<IMediaSource> rows, IInternalMediaSourcesProvider provider)
        {
            // Without the provider's known types, `DataContractSerializer` cannot write the
            // concrete subclasses stored as `IMediaSource` and throws a `SerializationException`.
            var serializer = new DataContractSerializer(typeof(List<IMediaSource>), MediaSourcesSerialization.GetKnownTypes(provider));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, rows);
                // `ToArray` copies the buffer before the `using` block disposes the stream.
                return stream.ToArray();
            }
        }
    }
}
