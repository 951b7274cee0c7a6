/*
 * Round-trips media source models through DataContractSerializer and checks that each concrete
 * source comes back with its type, device type and settings. Other tests check that a replaced app
 * window keeps its stored match settings, that overlay and motion settings survive, and that
 * tokens follow the source name. Sources travel in base-typed arrays and fields, so every concrete
 * type has to be in the known-type list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Xunit;

namespace Camera.Common.Tests
{
    public class MediaSourceModelTests
    {
        /// <summary>
        /// Lists every concrete type that may stand behind an InputSourceBase, a VideoSource or a
        /// settings field. DataContractSerializer refuses to write or read a derived type that is
        /// missing from this list.
        /// </summary>
        private static readonly Type[] KnownTypes =
        {
            typeof(ScreenVideoSource), typeof(ScreenAreaVideoSource), typeof(WebcamVideoSource), typeof(RtspVideoSource),
            typeof(HttpVideoSource), typeof(VncVideoSource), typeof(UrlVideoSource), typeof(ImageVideoSource),
            typeof(NoVideoVideoSource), typeof(AppWindowVideoSource), typeof(CombinedVideoSource), typeof(PicInPicCombinedVideoSource),
            typeof(MicAudioSource), typeof(ExternalAudioSource), typeof(UrlAudio), typeof(VideoOverlaySettings), typeof(MotionEventSettings)
        };

        private static T RoundTrip<T>(T value)
        {
            var serializer = new DataContractSerializer(typeof(T), KnownTypes);
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                // Rewinds the stream after writing, because ReadObject would otherwise start at
                // the end and find no data.
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }

        [Fact]
        public void SourcesComeBackWithTheirTypesAndSettings()
        {
            var hd = MediaExtensions.CreateVideoMode(1280, 720, 30, EncodingType.H264);
            var webcamMode = new VideoModeWebcam(hd.Resolution, 30, 0, 2, new Guid("8D2D71CB-243F-45E3-B2D8-5FD7967EC09B"), "DirectShow");
            var rtsp = new RtspVideoSource("Door cam", "rtsp://127.0.0.1/door", "user", "pw", hd, true, false, 200, new UrlAudio(AudioEncodingType.AAC, 48000, 2));
            var area = new ScreenAreaVideoSource("Area", @"\\.\DISPLAY1", 1, 100, 50, MediaExtensions.CreateVideoMode(640, 480, 30, null), null, 2);
            var webcam = new WebcamVideoSource("Cam", "cam", "usb#1", new Dictionary<string, string>(), 0, webcamMode, new[] { webcamMode });
            var image = new ImageVideoSource("Logo", "file:///c:/logo.png", hd, true, "png");
            var window = new AppWindowVideoSource("App", new AppWindowInfo(new IntPtr(42), "Notes", "notepad", "Edit")
                .WithMatchSettings(WindowTitleMatchMode.TitleStartsWith, "No"), hd);
            var pip = new PicInPicCombinedVideoSource("Pip", new VideoSource[] { rtsp, area }, hd, CombinedVideoSourcePicPosition.TopRight, 0.25);

            // The array is typed as the base class, so every element depends on the known types.
            // Its order is kept, so each index below maps back to the source put in at that
            // position.
            var sources = RoundTrip(new InputSourceBase[]
            {
                rtsp, area, webcam, image, window, pip,
                new MicAudioSource("Mic", "mic", @"\\?\SWD#MMDEVAPI#wave_ABC_Item1", 3, 2), new ExternalAudioSource("Door cam")
            });

            var rtspBack = Assert.IsType<RtspVideoSource>(sources[0]);
            Assert.Equal(VideoDeviceType.Rtsp, rtspBack.DeviceType);
            Assert.Equal("rtsp://127.0.0.1/door", rtspBack.Url);
            Assert.Equal(200, rtspBack.Latency);
            Assert.Equal(AudioEncodingType.AAC, rtspBack.Audio.Encoder);
            Assert.Equal(hd.Resolution, rtspBack.DefaultVideoMode.Resolution);
            // The token of the copy must equal the token of the source it was serialized from.
            Assert.Equal(rtsp.Token, rtspBack.Token);

            var areaBack = Assert.IsType<ScreenAreaVideoSource>(sources[1]);
            Assert.Equal(VideoDeviceType.ScreenArea, areaBack.DeviceType);
            // TrimExtraSymbols is expected to reduce the GDI name that comes back to DISPLAY1.
            Assert.Equal("DISPLAY1", areaBack.GdiName.TrimExtraSymbols());
            // X 100, Y 50 and slot 2 come back as they were passed.
            Assert.Equal(new[] { 100, 50, 2 }, new[] { areaBack.XCoord, areaBack.YCoord, areaBack.SlotNumber.Value });

            var modeBack = Assert.IsType<VideoModeWebcam>(((WebcamVideoSource)sources[2]).DefaultVideoMode);
            Assert.Equal(EncodingType.H264, modeBack.EncodingType);
            // Pin 0, index 2 and the tag passed to the webcam mode survive inside the default
            // mode, which keeps its concrete VideoModeWebcam type.
            Assert.Equal(new[] { 0, 2 }, new[] { modeBack.Pin, modeBack.Index });
            Assert.Equal("DirectShow", modeBack.Tag);

            var imageBack = Assert.IsType<ImageVideoSource>(sources[3]);
            Assert.Equal(VideoDeviceType.Image, imageBack.DeviceType);
            Assert.True(imageBack.WatchImageChange);
            Assert.Equal("png", imageBack.ImageFormat);

            var info = Assert.IsType<AppWindowVideoSource>(sources[4]).AppWindowInfo;
            // The window handle is passed as 42 but is expected back as IntPtr.Zero. The title,
            // process name, class name and the match text set by WithMatchSettings survive.
            Assert.Equal(IntPtr.Zero, info.HWnd);
            Assert.Equal(new[] { "Notes", "notepad", "Edit", "No" }, new[] { info.WindowTitle, info.ProcessName, info.ClassName, info.WindowTitleMatchText });
            Assert.Equal(WindowTitleMatchMode.TitleStartsWith, info.MatchMode);

            var pipBack = Assert.IsType<PicInPicCombinedVideoSource>(sources[5]);
            Assert.Equal(CombinedVideoSourceType.PicInPic, pipBack.CombinedVideoSourceType);
            // No divider was passed to the constructor, so Transparent is the value this model is
            // expected to hold.
            Assert.Equal(CombinedVideoSourceDivider.Transparent, pipBack.Divider);
            Assert.Equal(CombinedVideoSourcePicPosition.TopRight, pipBack.PicPosition);
            // The grouped sources keep their concrete types and their order.
            Assert.Equal(new[] { typeof(RtspVideoSource), typeof(ScreenAreaVideoSource) }, pipBack.GroupedVideoSources.Select(item => item.GetType()));

            Assert.Equal(2, Assert.IsType<MicAudioSource>(sources[6]).NumOfChannels);
            Assert.Equal(AudioDeviceType.External, Assert.IsType<ExternalAudioSource>(sources[7]).DeviceType);
        }

        [Fact]
        public void AReplacedWindowKeepsTheMatchSettingsOfTheStoredOne()
        {
            var stored = new AppWindowInfo(IntPtr.Zero, "Report - Editor", "editor", "Main")
                .WithMatchSettings(WindowTitleMatchMode.ProgramName, null);
            var source = new AppWindowVideoSource("App", stored, MediaExtensions.CreateVideoMode(800, 600, 30, null));

            // The replacement is built without WithMatchSettings. It supplies the new handle 7,
            // while the ProgramName match mode is kept from the stored info.
            source.ReplaceAppWindowInfo(new AppWindowInfo(new IntPtr(7), "Other - Editor", "editor", "Main"));

            Assert.Equal(new IntPtr(7), source.AppWindowInfo.HWnd);
            Assert.Equal(WindowTitleMatchMode.ProgramName, source.AppWindowInfo.MatchMode);
            // The source holds one video mode, and it is the same object as its default.
            Assert.Same(source.DefaultVideoMode, source.VideoModes.Single());
        }

        [Fact]
        public void OverlayAndMotionSettingsSurviveAndTokensFollowTheName()
        {
            var overlay = RoundTrip(new VideoOverlaySettings { IsEnabled = true, IsCustomText = true, CustomText = "Desk", OverlayColor = "#FF00FF00" });
            var motion = RoundTrip(new MotionEventSettings { IsEnabled = true, SpecificKeyboardKey = "F5" });

            Assert.True(overlay.IsEnabled && overlay.IsCustomText);
            // The ARGB text #FF00FF00 converts to 0xFF00FF00: alpha FF, red 00, green FF, blue 00.
            Assert.Equal(0xFF00FF00u, overlay.OverlayColor.ToColorCodeArgb());
            Assert.Equal("F5", motion.SpecificKeyboardKey);
            // The screen source's token is the GDI name without its prefix, followed by _Token.
            Assert.Equal("DISPLAY1_Token", new ScreenVideoSource(@"\\.\DISPLAY1", 0, null, null, null).Token);
            // Even a name made of a single space still yields a token that ends in _Token.
            Assert.EndsWith("_Token", new NoVideoVideoSource(" ").Token);
        }
    }
}
