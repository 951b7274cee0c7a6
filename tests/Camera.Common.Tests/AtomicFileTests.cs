/*
 * Tests the atomic file helpers on path strings inside a WorkingFolder that each test disposes.
 * They cover read-modify-write with a callback that returns a result and the bytes to store,
 * atomic write and delete, reads that allow a concurrent replace, and saving and loading XML
 * objects by a relative name.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Shared;
using Xunit;

namespace Camera.Common.Tests
{
    public class AtomicFileTests
    {
        /// <summary>
        /// Reads the counter from the first four bytes, treating an empty file as 0, and asks to
        /// store the value plus one. For example, stored bytes of 5 give Result 6 and the bytes of
        /// 6.
        /// </summary>
        private static AtomicWriteDecision<int> Increment(byte[] current)
        {
            var value = current.Length == 0 ? 0 : BitConverter.ToInt32(current, 0);
            return new AtomicWriteDecision<int> { Result = value + 1, NewBytesOrNull = BitConverter.GetBytes(value + 1) };
        }

        [Fact]
        public void ReadModifyWriteStartsFromAnEmptyFileAndKeepsEveryConcurrentChange()
        {
            using (var folder = new WorkingFolder())
            {
                var path = folder.File("counter.bin");

                Assert.Equal(1, path.AtomicReadModifyWrite(Increment));
                // After the first call stores 1, each of the forty parallel increments must see
                // the previous write, so the final value is 1 + 40 = 41. The long lock timeout and
                // three attempts give contending calls room to wait their turn.
                Parallel.For(0, 40, _ => path.AtomicReadModifyWrite(Increment, writeLockTimeoutMs: 10000, maxAttempts: 3));

                Assert.Equal(41, BitConverter.ToInt32(path.ReadAllBytesAllowingReplace(), 0));
            }
        }

        [Fact]
        public void ADecisionWithoutBytesWritesNothing()
        {
            using (var folder = new WorkingFolder())
            {
                var path = folder.File("data.bin");
                path.WriteBytesAtomically(new byte[] { 1, 2, 3 });

                // A decision without NewBytesOrNull only reports a result: the callback sees the
                // three stored bytes, and the file keeps them.
                var seen = path.AtomicReadModifyWrite(current => new AtomicWriteDecision<int> { Result = current.Length });
                // Built with three bytes and a count of 2, this decision is expected to store only
                // the first two bytes, {9, 8}, and to return true.
                var counted = path.AtomicReadModifyWrite(current => new AtomicWriteDecision<bool>(new byte[] { 9, 8, 7 }, true, 2));

                Assert.Equal(3, seen);
                Assert.True(counted);
                Assert.Equal(new byte[] { 9, 8 }, File.ReadAllBytes(path));
            }
        }

        [Fact]
        public void AHeldLockEndsInATimeoutAndAnOversizedFileIsRefused()
        {
            using (var folder = new WorkingFolder())
            {
                var path = folder.File("locked.bin");
                path.WriteBytesAtomically(new byte[] { 1, 2, 3 });

                // Holding the .lock file open with FileShare.None keeps the lock taken, so a 100
                // ms timeout with two attempts must end in TimeoutException.
                using (new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    Assert.Throws<TimeoutException>(() => path.AtomicReadModifyWrite(Increment, 100, 2));
                }
                // A three-byte file over the two-byte limit is refused, and the next assert checks
                // that nothing was written.
                Assert.Throws<InvalidDataException>(() => path.AtomicReadModifyWrite(Increment, 100, 1, maxFileBytes: 2));
                Assert.Equal(new byte[] { 1, 2, 3 }, path.ReadAllBytesAllowingReplace());

                path.DeleteFileAtomically();
                Assert.Throws<FileNotFoundException>(() => path.ReadAllBytesAllowingReplace());
            }
        }

        [Fact]
        public void FilesAreSavedInTheWorkingFolderAndSignedFilesMustCarryASignature()
        {
            using (var folder = new WorkingFolder())
            {
                var license = LicenseInformation.Create("supplier", false, "a@b.c", DateTime.UtcNow, LicenseFeatures.Unused, 30, "v1", "serial", null);
                license.SaveToFile("license.xml");

                Assert.True(File.Exists(folder.File("license.xml")));
                Assert.Equal("serial", "license.xml".LoadFromFile<LicenseInformation>().Serial);
                // A checked load of this saved license throws InvalidDataException. Setting safe
                // turns that failure, and a missing file, into null.
                Assert.Throws<InvalidDataException>(() => "license.xml".LoadFromFile<LicenseInformation>(checkSign: true));
                Assert.Null("license.xml".LoadFromFile<LicenseInformation>(checkSign: true, safe: true));
                Assert.Null("missing.xml".LoadFromFile<LicenseInformation>(safe: true));

                Extensions.DeleteFile("license.xml", false);
                Assert.False(File.Exists(folder.File("license.xml")));
            }
        }
    }
}
