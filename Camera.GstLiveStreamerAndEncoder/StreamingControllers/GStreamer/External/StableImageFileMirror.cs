/*
 * Keeps a second file, held open for writing for the object's lifetime, that holds the latest
 * complete copy of one watched source image. The constructor and each file-system event bump a
 * pending-version counter and start a background copy only when none is already running; the
 * running copy keeps looping until no newer change arrived during it. Each copy reads the whole
 * source, checks format-specific start and end markers, and overwrites the stable file in place,
 * sleeping and retrying while the source looks mid-write. Callers can block in WaitForFirstCopy,
 * and Dispose stops events, closes the stream and deletes the stable file.
 */
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.External
{
    /// <summary>
    /// Single-writer, always-open, pre-verified copy of a source image file.
    /// Event-driven (FileSystemWatcher); coalesces bursts of changes and retries a bounded
    /// number of times when the producer is mid-write, so the stable file only ever
    /// receives complete frames.
    /// </summary>
    internal sealed class StableImageFileMirror : IDisposable
    {
        /// <summary>
        /// Each change gets at most 10 attempts, with a 50 ms sleep after every failed one, so
        /// giving up takes roughly 500 ms plus read time.
        /// </summary>
        private const int MaxReadAttempts = 10;
        private const int RetryDelayMs = 50;
        /// <summary>
        /// A source that is empty or larger than 64 MiB fails the read and is retried like a
        /// partial file.
        /// </summary>
        private const long MaxImageSizeBytes = 64L * 1024L * 1024L;

        internal static readonly TimeSpan DefaultFirstCopyTimeout = TimeSpan.FromSeconds(2);

        private readonly string sourcePath;
        private readonly string imageFormat;
        private readonly ILog log;
        private readonly FileSystemWatcher watcher;
        private readonly FileStream stableStream;
        /// <summary>
        /// Completed with true by the first successful write or with false by Dispose; TrySetResult
        /// makes any later completion a no-op.
        /// </summary>
        private readonly TaskCompletionSource<bool> firstCopyDone;

        /// <summary>
        /// 1 while a RunOperation task owns the copy work, 0 otherwise; Interlocked.Exchange on it
        /// acts as a try-lock, so at most one copy runs at a time.
        /// </summary>
        private int operationInFlight;
        /// <summary>
        /// Bumped once per change; RunOperation compares it before and after a copy to detect
        /// changes the copy may have missed.
        /// </summary>
        private long pendingVersion;
        private long disposed;

        public StableImageFileMirror(string sourcePath, string stablePath, string imageFormat, ILog log)
        {
            this.firstCopyDone = new TaskCompletionSource<bool>();

            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                throw new ArgumentException(nameof(sourcePath));
            }
            if (string.IsNullOrWhiteSpace(stablePath))
            {
                throw new ArgumentException(nameof(stablePath));
            }

            this.sourcePath = sourcePath;
            this.StablePath = stablePath;
            // A null format becomes empty, which reaches the accept-anything branch of
            // IsValidImagePayload.
            this.imageFormat = (imageFormat ?? string.Empty).ToLowerInvariant();
            this.log = log;

            // The watcher needs the folder and the file-name filter separately, so a bare name
            // such as "frame.jpg", with an empty directory, is rejected.
            string directory = Path.GetDirectoryName(sourcePath);
            string fileName = Path.GetFileName(sourcePath);
            if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("sourcePath must include directory and file name: " + sourcePath);
            }

            FileStream handle = null;
            FileSystemWatcher watch = null;
            try
            {
                // FileMode.Create creates or truncates the stable file; sharing Read and Delete
                // lets consumers open it while this handle stays open.
                handle = new FileStream(
                    stablePath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.Read | FileShare.Delete,
                    bufferSize: 4096,
                    options: FileOptions.None);
                // Events stay off until the handlers are attached and both fields are assigned, so
                // a callback never finds them unset.
                watch = new FileSystemWatcher(directory, fileName)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    EnableRaisingEvents = false
                };
                watch.Changed += OnSourceChanged;
                watch.Created += OnSourceChanged;
                watch.Renamed += OnSourceChanged;
                this.stableStream = handle;
                this.watcher = watch;
                watch.EnableRaisingEvents = true;
            }
            catch
            {
                // Releases whatever was created before the failure, then rethrows the original
                // exception.
                try { watch?.Dispose(); } catch { }
                try { handle?.Dispose(); } catch { }
                throw;
            }

            // Schedules an initial copy so the stable file gets content even if the source never
            // changes again.
            Interlocked.Increment(ref this.pendingVersion);
            if (Interlocked.Exchange(ref this.operationInFlight, 1) == 0)
            {
                Task.Run(this.RunOperation);
            }
        }

        public string StablePath { get; }

        /// <summary>Waits for the first successful stable copy, or for disposal / timeout.</summary>
        public bool WaitForFirstCopy(TimeSpan timeout)
        {
            try
            {
                // Wait reports completion, not the result, so a task completed with false by
                // Dispose also returns true here.
                return this.firstCopyDone.Task.Wait(timeout);
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        private void OnSourceChanged(object sender, FileSystemEventArgs e)
        {
            // Events that arrive once Dispose has started are ignored.
            if (Interlocked.Read(ref this.disposed) != 0)
            {
                return;
            }

            Interlocked.Increment(ref this.pendingVersion);
            // Only the caller that flips the flag from 0 to 1 starts a task; the others rely on
            // the running task noticing the bumped version.
            if (Interlocked.Exchange(ref this.operationInFlight, 1) == 0)
            {
                Task.Run(this.RunOperation);
            }
        }

        private void RunOperation()
        {
            long observedVersion;
            for (;;)
            {
                if (Interlocked.Read(ref this.disposed) != 0)
                {
                    // Releases the slot before leaving so the flag never stays stuck at 1.
                    Interlocked.Exchange(ref this.operationInFlight, 0);
                    return;
                }

                // Read before copying, so any increment after this point counts as a change this
                // copy may have missed.
                observedVersion = Interlocked.Read(ref this.pendingVersion);
                this.TryMirrorWithRetry();
                // The slot is released before the recheck: an event landing after the release
                // starts its own task, and one landing before it is caught by the comparison.
                // Example: observed 5, an event raises it to 6 mid-copy, 6 differs from 5, so the
                // loop reacquires the slot and copies again.
                Interlocked.Exchange(ref this.operationInFlight, 0);
                if (Interlocked.Read(ref this.pendingVersion) == observedVersion)
                {
                    return;
                }

                // A newer change arrived while we were copying — try to grab the slot and
                // loop again so the stable file catches up without busy-waiting.
                if (Interlocked.Exchange(ref this.operationInFlight, 1) != 0)
                {
                    // Another task took the slot after the release and will handle the newer
                    // version.
                    return;
                }
            }
        }

        private void TryMirrorWithRetry()
        {
            byte[] bytes = null;
            for (int attempt = 0; attempt < MaxReadAttempts; attempt++)
            {
                if (Interlocked.Read(ref this.disposed) != 0)
                {
                    return;
                }

                // A failed read, a partially written payload or a failed write is retried
                // after a short delay so the next attempt can observe the complete frame.
                if (this.TryReadSource(out bytes))
                {
                    if (this.IsValidImagePayload(bytes))
                    {
                        if (this.TryWriteStable(bytes))
                        {
                            this.firstCopyDone.TrySetResult(true);
                            return;
                        }
                    }
                }

                // Also sleeps after the last failed attempt.
                Thread.Sleep(RetryDelayMs);
            }

            // After every attempt fails, the stable file keeps its previous complete frame.
            if (null != this.log && this.log.IsDebugEnabled)
            {
                this.log.Debug("StableImageFileMirror skipping incomplete payload from " + this.sourcePath + " after retries");
            }
        }

        private bool TryReadSource(out byte[] bytes)
        {
            bytes = null;
            try
            {
                // Broad sharing lets the open succeed while the producer still holds the file open
                // for writing or deletion.
                using (FileStream source = new FileStream(
                    this.sourcePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete,
                    bufferSize: 4096,
                    options: FileOptions.SequentialScan))
                {
                    // Length is sampled once; if the file shrinks during the read, Read returns 0
                    // early and the attempt fails.
                    long length = source.Length;
                    if (length <= 0 || length > MaxImageSizeBytes)
                    {
                        return false;
                    }

                    byte[] buffer = new byte[length];
                    int offset = 0;
                    // Read may return fewer bytes than requested, so it loops until the buffer is
                    // full.
                    while (offset < buffer.Length)
                    {
                        int read = source.Read(buffer, offset, buffer.Length - offset);
                        if (read <= 0)
                        {
                            return false;
                        }
                        offset += read;
                    }

                    bytes = buffer;
                    return true;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return false;
        }

        private bool TryWriteStable(byte[] bytes)
        {
            try
            {
                // Overwrites from the start, then SetLength trims leftover bytes when the new
                // frame is shorter: a 900-byte frame written over a 1000-byte one would leave 100
                // stale bytes until SetLength cuts the file to 900. Flush pushes buffered bytes to
                // the file so readers see the whole frame.
                this.stableStream.Seek(0, SeekOrigin.Begin);
                this.stableStream.Write(bytes, 0, bytes.Length);
                this.stableStream.SetLength(bytes.Length);
                this.stableStream.Flush();
                return true;
            }
            catch (IOException io)
            {
                if (null != this.log)
                {
                    this.log.Warn("StableImageFileMirror failed to write " + this.StablePath, io);
                }
            }
            catch (ObjectDisposedException)
            {
            }

            return false;
        }

        private bool IsValidImagePayload(byte[] b)
        {
            // Every branch below reads at least the first four bytes, so shorter buffers are
            // rejected up front.
            if (null == b || b.Length < 4)
            {
                return false;
            }

            // Magic byte(s) plus a terminator where the format has one (JPEG ends 0xFF 0xD9; PNG ends IEND CRC;
            // GIF ends 0x3B). Catches the common "partially written" case without parsing headers.
            if (this.imageFormat == "jpg" || this.imageFormat == "jpeg")
            {
                if (b.Length < 4)
                {
                    return false;
                }

                if (b[0] != 0xFF || b[1] != 0xD8 || b[2] != 0xFF)
                {
                    return false;
                }

                // The end-of-image marker may be followed by a few trailing bytes, so search the tail.
                int start = Math.Max(3, b.Length - 64);
                for (int i = b.Length - 2; i >= start; i--)
                {
                    if (b[i] == 0xFF && b[i + 1] == 0xD9)
                    {
                        return true;
                    }
                }

                return false;
            }

            if (this.imageFormat == "png")
            {
                // Needs the 8-byte signature plus the 8 trailing bytes checked below.
                if (b.Length < 16)
                {
                    return false;
                }

                // Checks the PNG signature at the start and the IEND chunk type followed by its
                // fixed CRC in the last eight bytes.
                return b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47
                    && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A
                    && b[b.Length - 8] == 0x49 && b[b.Length - 7] == 0x45 && b[b.Length - 6] == 0x4E && b[b.Length - 5] == 0x44
                    && b[b.Length - 4] == 0xAE && b[b.Length - 3] == 0x42 && b[b.Length - 2] == 0x60 && b[b.Length - 1] == 0x82;
            }

            if (this.imageFormat == "gif")
            {
                // The four-byte prefix is shared by the GIF87a and GIF89a headers.
                bool headerOk = b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x38;
                return headerOk && b[b.Length - 1] == 0x3B;
            }

            if (this.imageFormat == "bmp")
            {
                if (b.Length < 6)
                {
                    return false;
                }

                if (b[0] != 0x42 || b[1] != 0x4D)
                {
                    return false;
                }

                // The BMP header stores the file size as a little-endian 32-bit value at offset 2;
                // bytes 36 10 0E 00 give 921654. Zero is accepted, otherwise it must equal the
                // byte count, which rejects a truncated file.
                uint claimedSize = (uint)b[2] | ((uint)b[3] << 8) | ((uint)b[4] << 16) | ((uint)b[5] << 24);
                return claimedSize == 0 || claimedSize == b.Length;
            }

            if (this.imageFormat == "tif" || this.imageFormat == "tiff")
            {
                // Only the byte-order header is checked; TIFF has no end marker here, so a
                // truncated TIFF passes.
                bool littleEndianTiff = b[0] == 0x49 && b[1] == 0x49 && b[2] == 0x2A && b[3] == 0x00;
                bool bigEndianTiff = b[0] == 0x4D && b[1] == 0x4D && b[2] == 0x00 && b[3] == 0x2A;
                return littleEndianTiff || bigEndianTiff;
            }

            // Unknown / loader-resolved container: no further checks.
            return true;
        }

        public void Dispose()
        {
            // Only the first call proceeds; later calls return at once.
            if (Interlocked.Exchange(ref this.disposed, 1) != 0)
            {
                return;
            }

            // Releases any thread blocked in WaitForFirstCopy.
            this.firstCopyDone.TrySetResult(false);

            try
            {
                // Events are switched off before disposal; failures are swallowed so cleanup
                // continues.
                this.watcher.EnableRaisingEvents = false;
                this.watcher.Dispose();
            }
            catch
            {
            }

            try
            {
                this.stableStream.Dispose();
            }
            catch
            {
            }

            try
            {
                // Runs after the stream is closed, and deletes the stable file.
                if (File.Exists(this.StablePath))
                {
                    File.Delete(this.StablePath);
                }
            }
            catch
            {
            }
        }
    }
}
