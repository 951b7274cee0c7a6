/*
 * Checks small naming and storage rules from the common library. It covers which source names
 * count as reserved, how RDP display sources and files are numbered, which instance modes veto or
 * relocate credential writes, how ReduceLenght shortens long names, and how FileSetBackup undoes
 * file changes. Only the backup test touches disk, and it does so through a temporary
 * WorkingFolder.
 */
using System;
using System.IO;
using log4net;
using Xunit;

namespace Camera.Common.Tests
{
    public class NamingRulesTests
    {
        [Fact]
        public void RdpSessionAndDisplayNamesAreReserved()
        {
            Assert.True(ProtocolIdentityHelpers.IsReservedSourceName("RDP-Tcp#3"));
            // These cases pin the accepted shapes: a session number after "RDP-Tcp#" is required,
            // and "display12" passes while "DISPLAY0" and "DISPLAY01" do not.
            Assert.True(ProtocolIdentityHelpers.IsReservedSourceName("display12"));
            Assert.False(ProtocolIdentityHelpers.IsReservedSourceName("DISPLAY0"));
            Assert.False(ProtocolIdentityHelpers.IsReservedSourceName("DISPLAY01"));
            Assert.False(ProtocolIdentityHelpers.IsReservedSourceName("RDP-Tcp#"));

            // The expected set holds the name with its \\.\ prefix removed and in lower case, and
            // a null entry still adds an empty string instead of being skipped.
            var live = ProtocolIdentityHelpers.CreateRdpScreenNameSet(new[] { @"\\.\DISPLAY2", null });
            Assert.Contains("display2", live);
            Assert.Contains(string.Empty, live);
        }

        [Fact]
        public void RdpDisplayNamesAreNumberedFromOne()
        {
            // Display 1 gets the bare name with no digit, and later displays append their number.
            // The file name uses "Rdp" casing, and number 0 is refused.
            Assert.Equal("RDPDisplay", Constants.GetRdpDisplaySourceName(1));
            Assert.Equal("RDPDisplay3", Constants.GetRdpDisplaySourceName(3));
            Assert.Equal("RdpDisplay2.xml", Constants.GetRdpDisplayFileName(2));
            Assert.Throws<ArgumentOutOfRangeException>(() => Constants.GetRdpDisplayFileName(0));
        }

        [Fact]
        public void OnlyManagedModeVetoesCredentialWritesAndOnlyPerUserKeepsThemBesideTheProgram()
        {
            var log = LogManager.GetLogger(typeof(NamingRulesTests));

            // LogAndRejectIfVetoed returns true when the mode refuses the named operation, and
            // only ManagedPerUser refuses it here.
            Assert.True(CameraInstanceMode.ManagedPerUser.LogAndRejectIfVetoed(log, "save"));
            Assert.False(CameraInstanceMode.OneBox.LogAndRejectIfVetoed(log, "save"));
            Assert.False(CameraInstanceMode.PerUser.RoutesCredentialsToProgramData());
            Assert.True(CameraInstanceMode.OneBox.RoutesCredentialsToProgramData());
            Assert.True(CameraInstanceMode.ManagedPerUser.RoutesCredentialsToProgramData());
        }

        [Fact]
        public void LongNamesAreReducedToAStableHash()
        {
            var name = new string('a', 40);

            Assert.Equal("short", "short".ReduceLenght());
            Assert.Equal(30, name.ReduceLenght().Length);
            Assert.Equal(name.ReduceLenght(), name.ReduceLenght());
            Assert.NotEqual(name.ReduceLenght(), (name + "b").ReduceLenght());
        }

        [Fact]
        public void ABackupRestoresChangedFilesAndRemovesNewOnes()
        {
            using (var folder = new WorkingFolder())
            {
                var existing = folder.File("License.lic");
                var missing = folder.File("StoredDate.dat");
                File.WriteAllText(existing, "old");

                // Capture must record both the content of the existing file and the absence of the
                // other file, so Restore rewrites "old" and also deletes the file created
                // afterwards.
                var backup = FileSetBackup.Capture(existing, missing);
                File.WriteAllText(existing, "new");
                File.WriteAllText(missing, "created");
                backup.Restore();

                Assert.Equal("old", File.ReadAllText(existing));
                Assert.False(File.Exists(missing));
            }
        }
    }
}
