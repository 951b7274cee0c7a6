/*
 * Covers the local-control pieces that have no WPF base. These are OnvifUsersParser for the users
 * PUT body, InstanceModeGate for media writes, and MediaSnapshotBuilder with the snapshot that
 * lists its rows. Each test feeds plain values or JSON text and checks the result directly.
 */
using System.Collections.Generic;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.UI.LocalControl;
using Xunit;

namespace Camera.UI.Launcher.Tests
{
    /// <summary>
    /// What of the local control API runs under Mono: the view model and the service that holds it
    /// derive from WPF types (AppTheme), so the bodies the host hands to them are checked here.
    /// </summary>
    public class LocalControlTests
    {
        /// <summary>
        /// The refused bodies are empty text, a bare array, users given as an object, a user
        /// without a username, names containing a colon or a space, two names differing only in
        /// case, an unknown user level, and an empty password.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("[]")]
        [InlineData("{\"users\":{}}")]
        [InlineData("{\"users\":[{\"password\":\"x\"}]}")]
        [InlineData("{\"users\":[{\"username\":\"a:b\",\"password\":\"x\"}]}")]
        [InlineData("{\"users\":[{\"username\":\"a b\",\"password\":\"x\"}]}")]
        [InlineData("{\"users\":[{\"username\":\"admin\"},{\"username\":\"Admin\"}]}")]
        [InlineData("{\"users\":[{\"username\":\"admin\",\"user_level\":\"Root\"}]}")]
        [InlineData("{\"users\":[{\"username\":\"admin\",\"password\":\"\"}]}")]
        public void PutOnvifUsersRefusesABadBody(string body)
        {
            Assert.False(OnvifUsersParser.TryParse(body, out OnvifUsersInput input, out string error));
            // A refusal must always come with an error message, not only a false result.
            Assert.NotNull(error);
        }

        [Fact]
        public void PutOnvifUsersReadsTheUsersAsTheGetWritesThem()
        {
            // The first user has no password field, which is read as HasPassword false, unlike the
            // empty password that the refused cases reject. The user levels "administrator" and
            // "User" differ in case, yet both are accepted.
            var body = "{\"users\":[{\"username\":\"admin\",\"user_level\":\"administrator\"},{\"username\":\"viewer\",\"password\":\"pw\",\"user_level\":\"User\"}]}";

            Assert.True(OnvifUsersParser.TryParse(body, out OnvifUsersInput input, out string error), error);

            Assert.Equal(2, input.Users.Count);
            Assert.Equal("admin", input.Users[0].Username);
            Assert.False(input.Users[0].HasPassword);
            Assert.Equal(CameraUserLevel.Administrator, input.Users[0].UserLevel);
            Assert.True(input.Users[1].HasPassword);
            Assert.Equal("pw", input.Users[1].Password);
        }

        /// <summary>
        /// The arguments are mode, alias, read-only and remote row. A managed instance refuses even
        /// with every flag false. An alias in OneBox is refused. A read-only row is refused in
        /// PerUser unless it is a remote row, and then even an alias is allowed.
        /// </summary>
        [Theory]
        [InlineData(CameraInstanceMode.ManagedPerUser, false, false, true, "RejectedManaged")]
        [InlineData(CameraInstanceMode.PerUser, true, true, true, "Allowed")]
        [InlineData(CameraInstanceMode.OneBox, true, false, false, "RejectedReadOnlyAlias")]
        [InlineData(CameraInstanceMode.PerUser, false, true, false, "RejectedMediaReadOnly")]
        [InlineData(CameraInstanceMode.OneBox, false, false, false, "Allowed")]
        public void PatchIsGatedByTheInstanceMode(CameraInstanceMode mode, bool alias, bool readOnly, bool remoteRow, string expected)
        {
            Assert.Equal(expected, InstanceModeGate.EvaluateMediaWrite(mode, alias, readOnly, remoteRow).ToString());
        }

        [Fact]
        public void MediaSourcesListEachSourceUnderTheIdItsPatchTakes()
        {
            var mode = MediaExtensions.CreateVideoMode(1280, 720, 25, EncodingType.H264);
            var source = new MediaSource("Door camera")
            {
                VideoSource = new UrlVideoSource("door", "rtsp://127.0.0.1:8554/door", VideoDeviceType.Rtsp, "user", "pw", mode, null)
            };

            // The snapshot's lookup id is the video source name "door", not the MediaSource name
            // "Door camera". The JSON writes that id as videoSourceName.
            var row = MediaSnapshotBuilder.BuildSource(source, false, false, false, false, null, null, false);
            var snapshot = new MediaSourcesSnapshot("PerUser", false, false, new List<MediaSourceSnapshot> { row });

            Assert.Same(row, snapshot.Find("door"));
            Assert.Contains("\"videoSourceName\":\"door\"", snapshot.ToJson());
            Assert.True(row.Editable);
            // Setting the fifth flag makes the row uneditable. Setting the third flag does too,
            // unless the last flag is also true.
            Assert.False(MediaSnapshotBuilder.BuildSource(source, false, false, false, true, null, null, false).Editable);
            Assert.False(MediaSnapshotBuilder.BuildSource(source, false, true, false, false, null, null, false).Editable);
            Assert.True(MediaSnapshotBuilder.BuildSource(source, false, true, false, false, null, null, true).Editable);
        }
    }
}
