/*
 * Checks that StableImageFileMirror, which copies a source image file to a second path, rewrites
 * the whole copy when the source is replaced by a shorter file. The test writes a 10-byte file and
 * waits for the first copy. It then overwrites the source with 6 bytes and polls the copy until
 * its length matches, then compares the bytes. A copy written in place over the old one would keep
 * the old tail and stay 10 bytes long.
 */
using System;
using System.IO;
using System.Threading;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.External;
using Xunit;

namespace Camera.GstLiveStreamerAndEncoder.Tests
{
    public class StableImageFileMirrorTests
    {
        [Fact]
        public void ShorterReplacementLeavesNoStaleTail()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var source = Path.Combine(folder, "frame.bmp");
            var stable = Path.Combine(folder, "stable.bmp");
            File.WriteAllBytes(source, new byte[] { 0x42, 0x4D, 10, 0, 0, 0, 1, 2, 3, 4 });
            try
            {
                using (var mirror = new StableImageFileMirror(source, stable, "bmp", null))
                {
                    Assert.True(mirror.WaitForFirstCopy(TimeSpan.FromSeconds(5)));
                    var shorter = new byte[] { 0x42, 0x4D, 6, 0, 0, 0 };
                    File.WriteAllBytes(source, shorter);

                    byte[] copied = null;
                    // Polls at most 100 times with 50 ms between reads, about five seconds, and
                    // stops once the copy has the new length. If the length never matches, the
                    // last read still reaches the assert, which then fails.
                    for (int i = 0; i < 100 && (copied == null || copied.Length != shorter.Length); i++)
                    {
                        Thread.Sleep(50);
                        copied = ReadShared(stable);
                    }

                    Assert.Equal(shorter, copied);
                }
            }
            finally
            {
                // Removes the temporary folder and both files even when an assert fails. The
                // mirror is already disposed here because its using block closes inside the try.
                Directory.Delete(folder, true);
            }
        }

        private static byte[] ReadShared(string path)
        {
            // Opens with ReadWrite and Delete sharing so the read does not conflict with another
            // handle that has the file open for writing or replacing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                var bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                return bytes;
            }
        }
    }
}
