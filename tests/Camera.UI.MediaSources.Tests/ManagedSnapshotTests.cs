/*
 * Applies a managed baseline of media sources to the per-user file through ManagedSnapshotApplier,
 * with every file in a temporary folder. Context builds a ManagedPerUser apply context from the
 * managed file, the per-user file and the marker. One test shows that the marker alone does not
 * skip the apply when the per-user file is missing. The other shows that a truncated baseline is
 * reported and changes nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Xunit;

namespace Camera.UI.MediaSources.Tests
{
    public class ManagedSnapshotTests
    {
        /// <summary>
        /// force defaults to false, so the marker is honoured unless a test asks otherwise.
        /// </summary>
        private static ApplyContext Context(TempFolder folder, IInternalMediaSourcesProvider provider, bool force = false)
        {
            return new ApplyContext(CameraInstanceMode.ManagedPerUser,
                folder.File(Constants.ManagedMediaSourcesFileName),
                folder.File(Constants.MediaSourcesFileName),
                folder.File(Constants.ManagedSnapshotMarkerFileName),
                provider, forceApplyIgnoringMarker: force);
        }

        [Fact]
        public void TheMarkerAloneDoesNotSkipWhenThePerUserFileIsGone()
        {
            using (var folder = new TempFolder())
            {
                var provider = new OneScreenProvider();
                File.WriteAllBytes(folder.File(Constants.ManagedMediaSourcesFileName), Sources.Serialize(Sources.SeveralKinds(), provider));
                var applier = new ManagedSnapshotApplier();
                Assert.Equal(ApplyOutcome.Applied, applier.Apply(Context(folder, provider)));

                // The first apply has already written the marker. Deleting the per-user file must
                // make the second apply write it again, instead of skipping because of the marker.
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
                var provider = new OneScreenProvider();
                var bytes = Sources.Serialize(Sources.SeveralKinds(), provider);
                // Only the first half of the serialized bytes is written, which cannot be
                // deserialized.
                File.WriteAllBytes(folder.File(Constants.ManagedMediaSourcesFileName), bytes.Take(bytes.Length / 2).ToArray());
                File.WriteAllText(folder.File(Constants.MediaSourcesFileName), "kept");

                Assert.Equal(ApplyOutcome.InvalidBaseline, new ManagedSnapshotApplier().Apply(Context(folder, provider)));

                Assert.Equal("kept", File.ReadAllText(folder.File(Constants.MediaSourcesFileName)));
                // No marker is written when the baseline is invalid, so a later apply tries again.
                Assert.False(File.Exists(folder.File(Constants.ManagedSnapshotMarkerFileName)));
            }
        }
    }
}
