using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Camera.Common;
using Xunit;

namespace Camera.UI.MediaSources.Tests
{
    public class ManagedSnapshotTests
    {
        private static ApplyContext Context(TempFolder folder, IInternalMediaSourcesProvider provider, bool force = false)
        {
            return new ApplyContext(CameraInstanceMode.ManagedPerUser,
                folder.File(Constants.ManagedMediaSourcesFileName),
                folder.File(Constants.MediaSourcesFileName),
                folder.File(Constants.ManagedSnapshotMarkerFileName),
                provider, forceApplyIgnoringMarker: force);
        }

        [Fact]
        public void SourcesOfSeveralKindsAreAppliedOnceAndReadBackEqual()
        {
            using (var folder = new TempFolder())
            {
                var provider = new NoDevicesProvider();
                var saved = Sources.SeveralKinds();
                File.WriteAllBytes(folder.File(Constants.ManagedMediaSourcesFileName), Sources.Serialize(saved, provider));
                var applier = new ManagedSnapshotApplier();

                Assert.Equal(ApplyOutcome.Applied, applier.Apply(Context(folder, provider)));
                Assert.Equal(ApplyOutcome.SkippedAlreadyApplied, applier.Apply(Context(folder, provider)));

                Assert.True(MediaSourcesSerialization.TryDeserialize(File.ReadAllBytes(folder.File(Constants.MediaSourcesFileName)),
                    provider, out List<IMediaSource> loaded, out MediaSourcesDeserializeFailure failure));
                Assert.Equal(MediaSourcesDeserializeFailure.None, failure);
                Assert.Equal(saved.Select(m => m.Name), loaded.Select(m => m.Name));
                Assert.Equal(saved.Select(m => m.VideoSource.GetType()), loaded.Select(m => m.VideoSource.GetType()));
                Assert.Equal(saved.Select(m => m.VideoSource.DeviceType), loaded.Select(m => m.VideoSource.DeviceType));
                Assert.Equal("rtsp://127.0.0.1:8554/door", ((UrlVideoSource)loaded[2].VideoSource).Url);
                var wall = (CombinedVideoSource)loaded[3].VideoSource;
                Assert.Equal(new[] { "DISPLAY1", "door" }, wall.GroupedVideoSources.Select(v => v.Name));
            }
        }

        [Fact]
        public void TheMarkerAloneDoesNotSkipWhenThePerUserFileIsGone()
        {
            using (var folder = new TempFolder())
            {
                var provider = new NoDevicesProvider();
                File.WriteAllBytes(folder.File(Constants.ManagedMediaSourcesFileName), Sources.Serialize(Sources.SeveralKinds(), provider));
                var applier = new ManagedSnapshotApplier();
                Assert.Equal(ApplyOutcome.Applied, applier.Apply(Context(folder, provider)));

                File.Delete(folder.File(Constants.MediaSourcesFileName));

                Assert.Equal(ApplyOutcome.Applied, applier.Apply(Context(folder, provider)));
                Assert.True(File.Exists(folder.File(Constants.MediaSourcesFileName)));
            }
        }

        [Fact]
        public void ADamagedSnapshotIsReportedAndLeavesThePerUserFileAlone()
        {
            using (var folder = new TempFolder())
            {
                var provider = new NoDevicesProvider();
                var bytes = Sources.Serialize(Sources.SeveralKinds(), provider);
                File.WriteAllBytes(folder.File(Constants.ManagedMediaSourcesFileName), bytes.Take(bytes.Length / 2).ToArray());
                File.WriteAllText(folder.File(Constants.MediaSourcesFileName), "kept");

                Assert.Equal(ApplyOutcome.InvalidBaseline, new ManagedSnapshotApplier().Apply(Context(folder, provider)));

                Assert.Equal("kept", File.ReadAllText(folder.File(Constants.MediaSourcesFileName)));
                Assert.False(File.Exists(folder.File(Constants.ManagedSnapshotMarkerFileName)));
            }
        }

        [Fact]
        public void NoSnapshotIsNothingToApply()
        {
            using (var folder = new TempFolder())
            {
                Assert.Equal(ApplyOutcome.SkippedNoSnapshot, new ManagedSnapshotApplier().Apply(Context(folder, new NoDevicesProvider())));
                Assert.False(File.Exists(folder.File(Constants.MediaSourcesFileName)));
            }
        }
    }
}
