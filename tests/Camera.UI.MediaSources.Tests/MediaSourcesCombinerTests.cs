/*
 * Saves and loads media-source lists through several MediaSourcesCombiner instances that share one
 * TestSettings and one temporary folder, so each new instance reads what the earlier ones saved.
 * Instance passes an overRdp flag to the combiner as a delegate. Together with
 * MediaSourcesReadOnly this gives a session that edits the console's list remotely. The tests
 * cover round trips of several source kinds, including a wall that refers to other rows, stale
 * saves being refused, remote edits written to the console's file, per-display RDP files, damaged
 * files, and a managed snapshot that is applied only once.
 */
using System.IO;
using System.Linq;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Xunit;

namespace Camera.UI.MediaSources.Tests
{
    public class MediaSourcesCombinerTests
    {
        private static MediaSourcesCombiner Instance(TestSettings settings, bool overRdp = false)
        {
            // The lambda captures overRdp, so the combiner always sees the value fixed when it was
            // created.
            return new MediaSourcesCombiner(new TestFactory(settings, new OneScreenProvider()), () => overRdp);
        }

        /// <summary>
        /// The screen row is the live screen; the file, the URL and the wall of both are added.
        /// </summary>
        private static MediaSourcesCombiner WithSeveralKinds(TestSettings settings)
        {
            // A fresh combiner holds a single row, the live screen, named DISPLAY1 in later
            // asserts. It is disabled so the tests can check that IsEnabled survives a save.
            var combiner = Instance(settings);
            var screen = (MediaSource)combiner.MediaSources.Single();
            screen.IsEnabled = false;
            var saved = Sources.SeveralKinds();
            var door = (MediaSource)saved[2];
            // The wall's tiles are the screen's and the door's own VideoSource objects, so the
            // saved list must keep references between rows. The rows end up in the order DISPLAY1,
            // clip, door, wall.
            var wall = new MediaSource("wall")
            {
                VideoSource = new CombinedVideoSource("wall", CombinedVideoSourceType.Wall1X1,
                    new[] { screen.VideoSource, door.VideoSource }, screen.VideoSource.DefaultVideoMode, default(CombinedVideoSourceDivider)),
            };
            combiner.MediaSources.Add(saved[1]);
            combiner.MediaSources.Add(door);
            combiner.MediaSources.Add(wall);
            combiner.Save();
            return combiner;
        }

        [Fact]
        public void SourcesOfSeveralKindsSavedByOneInstanceAreLoadedEqualByTheNext()
        {
            using (new TempFolder())
            {
                var settings = new TestSettings();
                var first = WithSeveralKinds(settings);

                var second = Instance(settings);

                Assert.Equal(first.MediaSources.Select(m => m.Name), second.MediaSources.Select(m => m.Name));
                Assert.Equal(first.MediaSources.Select(m => m.VideoSource.DeviceType), second.MediaSources.Select(m => m.VideoSource.DeviceType));
                Assert.False(second.MediaSources[0].IsEnabled);
                Assert.Equal("rtsp://127.0.0.1:8554/door", ((UrlVideoSource)second.MediaSources[2].VideoSource).Url);
                var tiles = ((CombinedVideoSource)second.MediaSources[3].VideoSource).GroupedVideoSources;
                // Loading must rebuild those references: the wall's tiles have to be the very
                // objects of the loaded screen and door rows, not copies.
                Assert.Same(second.MediaSources[0].VideoSource, tiles[0]);
                Assert.Same(second.MediaSources[2].VideoSource, tiles[1]);
            }
        }

        [Fact]
        public void ARowChangedByASecondInstanceRefusesTheStaleSaveAndIsSeenOnReload()
        {
            using (new TempFolder())
            {
                var settings = new TestSettings();
                var first = WithSeveralKinds(settings);
                var second = Instance(settings);

                ((MediaSource)second.MediaSources[1]).Name = "clip renamed";
                second.Save();

                Assert.Throws<RemoteChangeRefusedException>(() => first.Save());
                first.Load();
                Assert.Equal("clip renamed", first.MediaSources[1].Name);
            }
        }

        [Fact]
        public void ARowEditedOverRdpIsWrittenToTheConsolesFileAndOnlyIt()
        {
            using (new TempFolder())
            {
                var settings = new TestSettings();
                WithSeveralKinds(settings);
                // This combiner reads the same files with read-only settings and overRdp true.
                var remote = Instance(new TestSettings { MediaSourcesReadOnly = true }, overRdp: true);
                var door = (MediaSource)remote.MediaSources[2];
                // The door URL row can be edited remotely, but the wall cannot.
                Assert.True(remote.IsEditableRemoteRow(door));
                Assert.False(remote.IsEditableRemoteRow(remote.MediaSources[3]));

                // The edit is applied through the delegate and saved straight away. A fresh
                // console instance then sees "door 2" and the screen still disabled, so the rest
                // of the console's file was kept.
                remote.ApplyAndSaveRemoteCustomRowChange(RemoteRowChange.Edit, door, () => door.Name = "door 2");

                var console = Instance(settings);
                Assert.Equal(new[] { "DISPLAY1", "clip", "door 2", "wall" }, console.MediaSources.Select(m => m.Name));
                Assert.False(console.MediaSources[0].IsEnabled);
            }
        }

        private static MediaSource Url(string name)
        {
            // Each URL row gets an RTSP address ending in its name and the screen's default video
            // mode.
            return new MediaSource(name) { VideoSource = new UrlVideoSource(name, "rtsp://127.0.0.1:8554/" + name, VideoDeviceType.Rtsp, null, null, Sources.Screen().DefaultVideoMode, null) };
        }

        [Fact]
        public void TheListsAddEditAndRemoveAreSavedAtTheConsoleAndOnlyCustomRowsAreEdited()
        {
            using (new TempFolder())
            {
                var settings = new TestSettings();
                var combiner = Instance(settings);
                // The live screen row is never offered for editing as a custom source.
                Assert.False(RemoteFileEdit.CanEditCustomSource(combiner, combiner.MediaSources[0]));
                Assert.True(RemoteFileEdit.CanAddCustomSource(combiner, settings.MaxMediaSources));

                var added = Url("door");
                // A null return means the change was saved. Adding door and then replacing it with
                // gate leaves only DISPLAY1 and gate in the saved file.
                Assert.Null(RemoteFileEdit.SaveDialogChange(combiner, true, null, added));
                Assert.True(RemoteFileEdit.CanEditCustomSource(combiner, added));
                Assert.Null(RemoteFileEdit.SaveDialogChange(combiner, false, added, Url("gate")));
                Assert.Equal(new[] { "DISPLAY1", "gate" }, Instance(settings).MediaSources.Select(m => m.Name));

                Assert.True(RemoteFileEdit.CanRemoveCustomSource(combiner, added));
                Assert.Null(RemoteFileEdit.Remove(combiner, false, added));
                Assert.Equal(new[] { "DISPLAY1" }, Instance(settings).MediaSources.Select(m => m.Name));
            }
        }

        [Fact]
        public void OverRdpTheListsAddEditAndRemoveAreWrittenToTheConsolesFileUnlessRefused()
        {
            using (new TempFolder())
            {
                var settings = new TestSettings();
                WithSeveralKinds(settings);
                var remote = Instance(new TestSettings { MediaSourcesReadOnly = true }, overRdp: true);
                // Over RDP, RemoteFileEdit does not offer the door row for editing, even though
                // adding is still allowed.
                Assert.False(RemoteFileEdit.CanEditCustomSource(remote, remote.MediaSources[2]));
                Assert.True(RemoteFileEdit.CanAddCustomSource(remote, settings.MaxMediaSources));

                // Non-null means refused. Here both the call passing true and the one naming
                // "Clip", which matches the existing clip apart from case, are refused, while gate
                // is then saved.
                Assert.NotNull(RemoteFileEdit.SaveDialogChange(remote, true, null, Url("gate")));
                Assert.NotNull(RemoteFileEdit.SaveDialogChange(remote, false, null, Url("Clip")));
                Assert.Null(RemoteFileEdit.SaveDialogChange(remote, false, null, Url("gate")));
                var clip = (MediaSource)remote.MediaSources[1];
                Assert.True(RemoteFileEdit.CanEditCustomSource(remote, clip));
                Assert.Null(RemoteFileEdit.SaveDialogChange(remote, false, clip, Url("yard")));
                // Clip edited into yard keeps its place. Gate appears before the wall in the
                // console's file.
                Assert.Equal(new[] { "DISPLAY1", "yard", "door", "gate", "wall" }, Instance(settings).MediaSources.Select(m => m.Name));

                Assert.Null(RemoteFileEdit.Remove(remote, false, (MediaSource)remote.MediaSources.Single(m => m.Name == "gate")));
                Assert.Equal(new[] { "DISPLAY1", "yard", "door", "wall" }, Instance(settings).MediaSources.Select(m => m.Name));
                // Removing gate over RDP updates both the console's file and the remote instance's
                // own list.
                Assert.Equal(new[] { "DISPLAY1", "yard", "door", "wall" }, remote.MediaSources.Select(m => m.Name));
            }
        }

        [Fact]
        public void AnRdpDisplayIsSavedToItsOwnFileNotToTheConsoles()
        {
            using (var folder = new TempFolder())
            {
                WithSeveralKinds(new TestSettings());
                var consoleBytes = File.ReadAllBytes(folder.File(Constants.MediaSourcesFileName));
                var remote = Instance(new TestSettings { MediaSourcesReadOnly = true }, overRdp: true);
                var display = (MediaSource)remote.MediaSources[0];
                // Over RDP the screen row is a transient alias, and changes to it are saved to a
                // file of its own.
                Assert.True(display.IsTransientRdpAlias);
                Assert.True(remote.IsEditableRemoteRow(display));

                display.IsEnabled = false;
                remote.Save();

                // The console's file must stay byte for byte as it was, while the RDP display file
                // GetRdpDisplayFileName(1) holds the disabled row.
                Assert.Equal(consoleBytes, File.ReadAllBytes(folder.File(Constants.MediaSourcesFileName)));
                Assert.True(MediaSourcesSerialization.TryDeserialize(File.ReadAllBytes(folder.File(Constants.GetRdpDisplayFileName(1))),
                    new OneScreenProvider(), out var rows, out var failure));
                Assert.False(rows.Single().IsEnabled);
            }
        }

        [Fact]
        public void ADamagedFileIsReportedAndNotOverwritten()
        {
            using (var folder = new TempFolder())
            {
                // A file that stops after "<ArrayOfanyType" cannot be read.
                File.WriteAllText(folder.File(Constants.MediaSourcesFileName), "<ArrayOfanyType");

                var combiner = Instance(new TestSettings());
                combiner.Save();

                // The combiner falls back to the single live screen and turns read-only. Save then
                // leaves the damaged text untouched, so nothing written by hand is lost.
                Assert.True(combiner.MediaSourcesReadOnly);
                Assert.Equal("DISPLAY1", combiner.MediaSources.Single().Name);
                Assert.Equal("<ArrayOfanyType", File.ReadAllText(folder.File(Constants.MediaSourcesFileName)));
            }
        }

        [Fact]
        public void AManagedSnapshotIsAppliedOnce()
        {
            using (var folder = new TempFolder())
            {
                // The managed baseline is written before the first instance starts, with settings
                // set to ManagedPerUser.
                File.WriteAllBytes(folder.File(Constants.ManagedMediaSourcesFileName), Sources.Serialize(Sources.SeveralKinds(), new OneScreenProvider()));
                var settings = new TestSettings { CameraInstanceMode = CameraInstanceMode.ManagedPerUser };

                var combiner = Instance(settings);
                Assert.Equal(new[] { "DISPLAY1", "clip", "door", "wall" }, combiner.MediaSources.Select(m => m.Name));
                combiner.MediaSources.RemoveAt(1);
                combiner.Save();

                var next = Instance(settings);
                // The next instance shows the saved list without clip, not the baseline again, so
                // the baseline is applied only on the first load.
                Assert.Equal(new[] { "DISPLAY1", "door", "wall" }, next.MediaSources.Select(m => m.Name));
            }
        }
    }
}
