/*
 * Round-trips every input-source builder kind. A filled builder builds a MediaSource, a fresh
 * builder of the same kind is filled from that source, and both built sources are compared as
 * DataContract XML. Kinds yields one row per kind, and Kind wraps each typed factory and filler as
 * object delegates so the rows share one theory signature. Other tests check that a builder's
 * UIPage names a page compiled into the UI assembly, that empty or malformed URLs keep URL
 * builders from building, and that the screen-area builder finds a live screen by its device name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.Serialization;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.UI.CustomInputSource;
using Xunit;

namespace Camera.UI.InputSources.Tests
{
    public class BuilderTests
    {
        /// <summary>
        /// Serialize needs every concrete source type that can sit inside a MediaSource.
        /// DataContractSerializer throws on a type it does not know, so a builder producing an
        /// unlisted type makes the test fail on serialization rather than on the comparison.
        /// </summary>
        private static readonly Type[] KnownTypes =
        {
            typeof(RtspVideoSource), typeof(HttpVideoSource), typeof(VncVideoSource), typeof(UrlVideoSource),
            typeof(ImageVideoSource), typeof(CombinedVideoSource), typeof(PicInPicCombinedVideoSource),
            typeof(ExternalAudioSource), typeof(UrlAudio)
        };

        /// <summary>
        /// These are handed to the mixer and wall builders and picked by index further down, so the
        /// order matters: Inputs[2] is Hall and Inputs[3] is Gate.
        /// </summary>
        private static readonly VideoSource[] Inputs =
        {
            new RtspVideoSource("Door", "rtsp://127.0.0.1/door", "", "", MediaExtensions.CreateVideoMode(1280, 720, 25, EncodingType.H264), true, true, 100),
            new HttpVideoSource("Yard", "http://127.0.0.1/yard", "", "", MediaExtensions.CreateVideoMode(640, 480, 15, EncodingType.Jpeg), true),
            new RtspVideoSource("Hall", "rtsp://127.0.0.1/hall", "", "", MediaExtensions.CreateVideoMode(1920, 1080, 30, EncodingType.H264), true, true, 100),
            new RtspVideoSource("Gate", "rtsp://127.0.0.1/gate", "", "", MediaExtensions.CreateVideoMode(1280, 720, 30, EncodingType.H265), true, true, 100),
        };

        /// <summary>
        /// Each kind: a builder with its inputs set, and a fresh builder of the same kind. The file
        /// and image builders start from the system drive's root, which Mono does not have; the
        /// screen-area and app-window builders read the screens and windows of the desktop.
        /// </summary>
        public static IEnumerable<object[]> Kinds()
        {
            yield return Kind("Http", () => new HttpInputSourceBuilder(), b =>
            {
                b.Url = "http://127.0.0.1:8080/video.mjpg";
                b.UserName = "viewer";
                b.Password = "secret";
                SetSize(b);
                b.UseMultipartdemux = false;
            });
            // The audio fields are filled as well, so they must survive the rebuild for the two
            // serialized forms to match.
            yield return Kind("Rtsp", () => new RtspInputSourceBuilder(), b =>
            {
                b.Url = "rtsp://127.0.0.1:554/stream1";
                SetSize(b);
                b.Encoder = EncodingType.H265;
                b.Latency = 300;
                b.EnableRtcp = false;
                b.HasAudio = true;
                b.AudioEncoder = AudioEncodingType.AAC;
                b.AudioSampleRate = 48000;
                b.AudioChannels = 2;
            });
            yield return Kind("Udp", () => new UdpInputSourceBuilder(), b =>
            {
                b.Host = "127.0.0.1";
                b.Port = 5004;
                SetSize(b);
            });
            yield return Kind("Vnc", () => new VncInputSourceBuilder(), b =>
            {
                b.Port = 5901;
                b.Password = "vnc";
                SetSize(b);
            });
            // RTMP has no builder of its own. It uses the auto-plug builder with a null first
            // argument and the Rtmp device type, and the theory asserts that the built video
            // source reports that type.
            yield return Kind("Rtmp", () => new AutoPlugSourceInputSourceBuilder(null, VideoDeviceType.Rtmp), b =>
            {
                b.Url = "rtmp://127.0.0.1/live/cam";
                SetSize(b);
            });
            yield return Kind("PicInPic", () => new PicInPicMixerSourceBuilder(Inputs), b =>
            {
                b.Media1 = Inputs[2];
                b.Position = CombinedVideoSourcePicPosition.TopLeft;
                b.PicSize = 25;
            });
            // The four wall kinds share one filler, WallInputs, which only fills tiles that the
            // fresh builder already holds.
            yield return Kind("Wall1x1", () => new Wall1x1InputSourceBuilder(Inputs), WallInputs);
            yield return Kind("Wall1x1V", () => new Wall1x1VInputSourceBuilder(Inputs), WallInputs);
            yield return Kind("Wall2x1", () => new Wall2x1InputSourceBuilder(Inputs), WallInputs);
            yield return Kind("Wall2x2", () => new Wall2x2InputSourceBuilder(Inputs), WallInputs);
        }

        [Theory]
        [MemberData(nameof(Kinds))]
        public void BuilderFilledFromItsSourceBuildsTheSameSource(string kind, Func<object> create, Action<object> setInputs)
        {
            // create is called again for the refilled builder, so both start from the same
            // defaults and only FillWithMediaSource can make them differ.
            var builder = (InputSourceBuilderBase)create();
            setInputs(builder);
            Assert.True(builder.IsEnabled, kind);
            Assert.True(builder.IsReady, kind);
            // PageResourceKey also asserts the pack-URI prefix, so a UIPage outside Camera.UI
            // fails here before the resource lookup.
            Assert.Contains(PageResourceKey(builder.UIPage), PageResourceKeys());
            MediaSource built = builder.BuildMediaSource();
            Assert.Equal(builder.DeviceType, built.VideoSource.DeviceType);

            var refilled = (InputSourceBuilderBase)create();
            refilled.FillWithMediaSource(built);

            // Any field the builder writes into the source but FillWithMediaSource does not read
            // back makes the two XML strings differ.
            Assert.Equal(Serialize(built), Serialize(refilled.BuildMediaSource()));
        }

        /// <summary>
        /// The cases are an empty URL, a URL without its scheme, a scheme without its colon, and
        /// the RTMP builder's placeholder text, which must not count as a link.
        /// </summary>
        [Theory]
        [InlineData("Http", "")]
        [InlineData("Http", "127.0.0.1/video.mjpg")]
        [InlineData("Rtsp", "")]
        [InlineData("Rtsp", "rtsp//127.0.0.1/stream1")]
        [InlineData("Rtmp", "Put Your Rtmp link here")]
        public void EmptyOrMalformedUrlLeavesBuilderNotReady(string kind, string url)
        {
            InputSourceBuilderBase builder;
            if (kind == "Rtmp")
            {
                var autoPlug = new AutoPlugSourceInputSourceBuilder(null, VideoDeviceType.Rtmp);
                autoPlug.Url = url;
                builder = autoPlug;
            }
            else
            {
                // HTTP and RTSP share ExternalUrlInputSourceBuilderBase. The size is set first, so
                // the URL is the only thing that can keep the builder not ready.
                var urlBuilder = kind == "Http" ? (ExternalUrlInputSourceBuilderBase)new HttpInputSourceBuilder() : new RtspInputSourceBuilder();
                SetSize(urlBuilder);
                urlBuilder.Url = url;
                builder = urlBuilder;
            }

            Assert.False(builder.IsReady);
            // A builder that is not ready must refuse to build and throw
            // InvalidOperationException, rather than return a half-filled source.
            Assert.Throws<InvalidOperationException>(() => builder.BuildMediaSource());
        }

        /// <summary>
        /// The screen-area builder offers a desktop screen (here \\.\DISPLAY2) that has a live
        /// screen source; Screen.AllScreens itself needs Windows.
        /// </summary>
        [Fact]
        public void ScreenAreaBuilderFindsTheProvidersScreenSource()
        {
            // GetScreens works from the rows it is given instead of the real desktop, so the test
            // has one DISPLAY2 row and a slot map created as unavailable.
            var screens = InternalMediaSourcesProvider.GetScreens(new[] { new LiveScreenRow(1, @"\\.\DISPLAY2", false, 1920, 0, 1920, 1080) }, DisplaySlotMap.Unavailable("none")).ToList();

            // Assert.Same requires the very object from the list, matched by device name, not an
            // equal copy.
            Assert.Same(screens[0], ScreenAreaInputSourceBuilder.ResolveLiveParent(screens, @"\\.\DISPLAY2"));
        }

        private static object[] Kind<T>(string kind, Func<T> create, Action<T> setInputs) where T : InputSourceBuilderBase
        {
            // The cast to T inside the filler holds because the theory only ever passes it the
            // object that the matching create just returned.
            return new object[] { kind, (Func<object>)(() => create()), (Action<object>)(b => setInputs((T)b)) };
        }

        /// <summary>
        /// Every external builder in these tests gets the same 1280x720 at 20 fps.
        /// </summary>
        private static void SetSize(ExternalInputSourceBuilderBase builder)
        {
            builder.Width = 1280;
            builder.Height = 720;
            builder.Fps = 20;
        }

        /// <summary>
        /// Media3 and Media4 are only replaced when the builder already holds a tile there, so a
        /// wall with fewer slots is not given extra inputs.
        /// </summary>
        private static void WallInputs(MixerSourceBuilderBase builder)
        {
            builder.Media1 = Inputs[3];
            builder.Media2 = Inputs[2];
            builder.Media3 = builder.Media3 == null ? null : Inputs[1];
            builder.Media4 = builder.Media4 == null ? null : Inputs[0];
            // Only Resolution is taken from the mode, so its frame rate and null encoding never
            // reach the builder.
            builder.WallResolution = MediaExtensions.CreateVideoMode(1280, 720, 30, null).Resolution;
            builder.Divider = CombinedVideoSourceDivider.VerticalDivider;
        }

        /// <summary>
        /// The compiled page a UIPage names, as the dialog loads it ("/Camera.UI;component/..").
        /// </summary>
        private static string PageResourceKey(string uiPage)
        {
            const string Prefix = "/Camera.UI;component/";
            Assert.StartsWith(Prefix, uiPage);
            // For example "/Camera.UI;component/Pages/Rtsp.xaml" becomes "pages/rtsp.baml", the
            // lower-case .baml form that WPF uses for keys in the compiled resources.
            return Path.ChangeExtension(uiPage.Substring(Prefix.Length), ".baml").ToLowerInvariant();
        }

        private static IList<string> PageResourceKeys()
        {
            // WPF compiles an assembly's pages into the "<assembly>.g.resources" manifest
            // resource; reading its entries gives the list of page keys.
            using (Stream stream = typeof(InputSourceBuilderBase).Assembly.GetManifestResourceStream("Camera.UI.g.resources"))
            using (var reader = new ResourceReader(stream))
            {
                return reader.Cast<DictionaryEntry>().Select(entry => (string)entry.Key).ToList();
            }
        }

        private static string Serialize(MediaSource mediaSource)
        {
            var serializer = new DataContractSerializer(typeof(MediaSource), KnownTypes);
            using (var writer = new StringWriter())
            {
                // The inner XmlWriter is disposed before ToString, which flushes its buffer into
                // the StringWriter; reading the string earlier could return truncated XML.
                using (var xml = System.Xml.XmlWriter.Create(writer))
                {
                    serializer.WriteObject(xml, mediaSource);
                }
                return writer.ToString();
            }
        }
    }
}
