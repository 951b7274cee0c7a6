/*
 * Keeps this process registered with a guard process over a named pipe that is scoped to the
 * current user SID and logon session. Start queues a Register message carrying the pid, the
 * executable path and the quoted launch arguments, then arms a ping timer. Each tick sends a Ping,
 * updates IsConnectedToGuard, and queues an unregister and register pair when the reply is missing
 * or not ok. Stop disarms the timer and queues an Unregister. Start, Stop and re-registration run
 * one at a time through a single task chain. Every message opens a fresh connection, writes one
 * JSON line and reads one reply.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.IO.Pipes;
using System.ComponentModel;
using log4net;

namespace Camera.UI
{
    public sealed class GuardClient : INotifyPropertyChanged, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(GuardClient));
        /// <summary>
        /// UTF8Encoding(false) stops the writer from emitting a byte order mark, so the first bytes
        /// the guard reads are the JSON itself.
        /// </summary>
        private static readonly UTF8Encoding NoBomUtf8 = new UTF8Encoding(false);
        /// <summary>
        /// An argument containing any of these characters, or an empty argument, is wrapped in
        /// quotes by QuoteArgumentIfNeeded.
        /// </summary>
        private static readonly char[] CmdlineSpecials = new[] {' ', '\t', '\n', '\v', '\"'};

        private readonly string   pipeName;
        private readonly int      pingIntervalMs;
        private readonly int      connectTimeoutMs;
        private readonly int      ackTimeoutMs;

        /// <summary>
        /// The lock covers only the read and reassignment of lastRegistration. The queued
        /// operations themselves run outside it.
        /// </summary>
        private readonly object   registrationOrderLock = new object();
        private readonly Timer    pingTimer;

        /// <summary>
        /// This is the tail of the registration chain. It starts as a completed task, so the first
        /// queued operation runs at once.
        /// </summary>
        private          Task     lastRegistration = Task.FromResult(0);

        private readonly int      pid;
        private readonly string   exePath;
        private readonly string   exeArgs;

        /// <summary>
        /// These flags are volatile so the timer thread and pool tasks see Stop and Dispose without
        /// taking a lock.
        /// </summary>
        private volatile bool     isDisposed,
                                  isStopped;
        /// <summary>
        /// This holds 0 or 1 and is set through Interlocked, so at most one ping cycle runs at a
        /// time and overlapping ticks are skipped.
        /// </summary>
        private          int      pingRunning;

        private PropertyChangedEventHandler propertyChanged;
        /// <summary>
        /// isInitialized stays false if the constructor threw. Start and Stop then return without
        /// doing anything.
        /// </summary>
        private bool isConnectedToGuard, isStarted, isInitialized;

        public bool IsConnectedToGuard
        {
            get { return isConnectedToGuard; }
            set
            {
                // Because of this check, PropertyChanged fires only on a real change and not on
                // every ping.
                if (value == isConnectedToGuard) return;
                isConnectedToGuard = value;
                OnPropertyChanged(nameof(IsConnectedToGuard));
            }
        }

        public bool IsStarted
        {
            get { return isStarted; }
            set
            {
                if (value == isStarted) return;

                isStarted = value;
                OnPropertyChanged(nameof(IsStarted));
            }
        }

        public GuardClient(int pingIntervalMs = 3000,
                           int connectTimeoutMs = 250,
                           int ackTimeoutMs = 250,
                           string exePathOverride = null,
                           string exeArgsOverride = null)
        {
            // Any failure here is logged and leaves isInitialized false, and pingTimer may then
            // never be created.
            try
            {
                WindowsIdentity me  = WindowsIdentity.GetCurrent();
                var meSid = me?.User;
                string userUid = meSid != null ? meSid.Value : "auth";

                int sessionId = Process.GetCurrentProcess().SessionId;
                // The name contains the user SID and the session id, so each user and logon
                // session reaches its own guard. A null SID gives "auth" in its place, as in the
                // guard's own pipe name.
                pipeName = $"Guard.{userUid}.{sessionId}.pi";

                this.pingIntervalMs    = pingIntervalMs;
                this.connectTimeoutMs  = connectTimeoutMs;
                this.ackTimeoutMs      = ackTimeoutMs;

                var currentProcess     = Process.GetCurrentProcess();
                pid                    = currentProcess.Id;
                exePath                = !string.IsNullOrWhiteSpace(exePathOverride)
                    ? exePathOverride
                    : currentProcess.MainModule.FileName;
                if (!string.IsNullOrWhiteSpace(exeArgsOverride))
                {
                    exeArgs            = exeArgsOverride;
                }
                else
                {
                    // Element 0 of GetCommandLineArgs is the program itself, so it is skipped. For
                    // example, the arguments a b and c are rejoined as "a b" c.
                    string[] args      = Environment.GetCommandLineArgs();
                    exeArgs            = args != null && args.Length > 1
                        ? string.Join(" ", args.Skip(1).Select(QuoteArgumentIfNeeded))
                        : string.Empty;
                }

                // The timer is created disarmed. Start arms it and Stop disarms it again.
                pingTimer              = new Timer(PingTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
                isInitialized          = true;
            }
            catch (Exception e)
            {
                Log.Error($"[{nameof(GuardClient)}] {nameof(GuardClient)}", e);
            }
        }

        public void Start()
        {
            if (!isInitialized)
                return;
            if (isDisposed)
                throw new ObjectDisposedException(nameof(GuardClient));
            // The flag is cleared before the timer is armed, so the first tick is not skipped as
            // stopped.
            isStopped = false;

            #pragma warning disable CS4014
            // The queued task is not awaited, so Start returns before Register is sent. IsStarted
            // becomes true once the send finishes, whatever the reply was.
            EnqueueRegistration(async () => 
            {
                try
                {
                    string response = await SendAsync(new GuardMessage
                        {
                            Operation    = "Register",
                            ExeProcessId = pid,
                            ExeFullPath  = exePath,
                            ExeLaunchArgs = exeArgs
                        })
                        .ConfigureAwait(false);
                    IsStarted = true;
                }
                catch { }
            });
            #pragma warning restore CS4014

            TimeSpan pingInterval = TimeSpan.FromMilliseconds(pingIntervalMs);
            // The first tick comes one full interval after Start. With the default of 3000 ms,
            // pings go out 3 s after Start and every 3 s after that.
            pingTimer.Change(pingInterval, pingInterval);
        }

        public void Stop()
        {
            if (!isInitialized || isDisposed)
                return;
            // The timer is disarmed and isStopped is set before Unregister is queued. A ping
            // already in flight then sees isStopped and does not re-register.
            pingTimer.Change(Timeout.Infinite, Timeout.Infinite);
            isStopped = true;

            #pragma warning disable CS4014
            // This goes into the same chain as Register, so a Start followed quickly by Stop
            // reaches the guard as Register and then Unregister.
            EnqueueRegistration(async () =>
            {
                try
                {
                    _ = await SendAsync(new GuardMessage
                        {
                            Operation = "Unregister",
                            ExeProcessId = pid
                        })
                        .ConfigureAwait(false);

                    IsStarted = false;
                    IsConnectedToGuard = false;
                }
                catch { }
            });
            #pragma warning restore CS4014
        }

        /// <summary>
        /// ContinueWith with TaskContinuationOptions.None runs whether the previous task succeeded
        /// or faulted, so one failure does not stall the chain. Unwrap makes the next link wait for
        /// the async operation to finish, not just for it to begin. The returned task lets a caller
        /// await its own turn.
        /// </summary>
        private Task EnqueueRegistration(Func<Task> operation)
        {
            Task chain;
            lock (registrationOrderLock)
            {
                lastRegistration = lastRegistration
                    .ContinueWith(_ => operation(), 
                                  CancellationToken.None,
                                  TaskContinuationOptions.None,
                                  TaskScheduler.Default)
                    .Unwrap();
                chain                = lastRegistration;
            }
            return chain;
        }

        /// <summary>
        /// This runs on a thread-pool thread. It can overlap with Start, Stop or Dispose on other
        /// threads.
        /// </summary>
        private void PingTimerCallback(object state)
        {
            if (isDisposed)
                return;
            if (isStopped)
                return;

            if (Interlocked.Exchange(ref pingRunning, 1) == 1)
                return;

            try
            {
                // The flags are checked again after pingRunning is claimed, because Stop or
                // Dispose may have run in between.
                if (isDisposed)
                    return;
                if (isStopped)
                    return;

                // Wait blocks this timer thread until the ping and any re-registration finish.
                // pingRunning therefore stays 1 for the whole cycle, and ticks that fire meanwhile
                // return at once.
                Task.Run(async () =>
                {
                    try
                    {
                        string response = await SendAsync(new GuardMessage
                            {
                                Operation    = "Ping",
                                ExeProcessId = pid
                            })
                            .ConfigureAwait(false);
                        if (isDisposed || isStopped)
                            return;

                        // Any reply containing "ok":true, with any spacing and in any letter
                        // case, counts as connected. A null reply from a failed send counts as
                        // disconnected.
                        IsConnectedToGuard
                            = !string.IsNullOrWhiteSpace(response) &&
                              Regex.IsMatch(response, @"""ok""\s*:\s*true", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

                        // A missing or not-ok reply makes the guard forget this process, so the
                        // unregister and register pair goes through the same queue as Start and
                        // Stop and cannot interleave with them.
                        if (!IsConnectedToGuard && !isDisposed && !isStopped)
                            await EnqueueRegistration(ReRegisterAsync);
                    }
                    catch
                    {
                        // This catches failures from the re-registration queued above, since
                        // SendAsync itself returns null instead of throwing.
                        IsConnectedToGuard = false;
                    }

                }).Wait();
            }
            finally
            {
                // The flag is released in finally so that a failed cycle does not block every
                // later tick.
                Interlocked.Exchange(ref pingRunning, 0);
            }
        }

        /// <summary>
        /// Each call makes a new pipe connection. Any exception gives a null result instead of
        /// propagating.
        /// </summary>
        private async Task<string> SendAsync(GuardMessage msg)
        {
            string responseString = null;

            try
            {
                using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous)
                ) {
                    // If no guard accepts within connectTimeoutMs, this throws. The outer catch
                    // then turns that into a null reply.
                    pipe.Connect(connectTimeoutMs);

                    try
                    {
                        // A failure to switch to message mode is ignored. The reply is still read
                        // in the default byte mode.
                        pipe.ReadMode = PipeTransmissionMode.Message;
                    }
                    catch
                    {
                    }

                    // leaveOpen is true, so disposing the writer after the write leaves the pipe
                    // open for reading the reply.
                    StreamWriter writer = new StreamWriter(pipe, NoBomUtf8, 1024, true);
                    writer.AutoFlush    = true;

                    try
                    {
                        string output = SerializeToJson(msg);
                        await writer.WriteLineAsync(output).ConfigureAwait(false);
                    }
                    finally
                    {
                        writer?.Dispose();
                    }

                    // After ackTimeoutMs the token cancels the read. The resulting cancellation
                    // exception reaches the outer catch and yields null.
                    using (var cts = new CancellationTokenSource(ackTimeoutMs))
                    {
                        // Only what a single read returns, at most 1024 bytes, is looked at for
                        // the reply.
                        byte[] buffer = new byte[1024];
                        try
                        {
                            var read = await pipe
                                .ReadAsync(buffer, 0, buffer.Length, cts.Token)
                                .ConfigureAwait(false);
                            if (read > 0)
                            {
                                var responseRaw = Encoding.UTF8.GetString(buffer, 0, read);
                                var newLineIndex = responseRaw.IndexOf('\n');
                                // Only the first line is kept. For example, {"ok":true}\r\n
                                // becomes {"ok":true}.
                                responseString = newLineIndex >= 0 
                                    ? responseRaw.Substring(0,newLineIndex).TrimEnd('\r') 
                                    : responseRaw.TrimEnd('\r');
                            }
                        }
                        finally
                        {
                            buffer = null;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return responseString;
        }

        /// <summary>
        /// Stop runs before isDisposed is set, because Stop returns early once the object is
        /// disposed. A queued Unregister may still be running after the timer is disposed.
        /// </summary>
        public void Dispose()
        {
            if (isDisposed)
                return;

            try { Stop(); } catch {}
            isDisposed = true;

            try { pingTimer.Dispose(); } catch {}
        }

        /// <summary>
        /// The GuardMessage is written by DataContractJsonSerializer into memory, and the UTF-8
        /// bytes are decoded into a single JSON string.
        /// </summary>
        private static string SerializeToJson(GuardMessage message)
        {
            string json = default;

            var  jsonSerializer = new DataContractJsonSerializer(typeof(GuardMessage));
            MemoryStream ms = null;

            try
            {
                ms = new MemoryStream();
                jsonSerializer.WriteObject(ms, message);
                json = Encoding.UTF8.GetString(ms.ToArray());
            }
            finally
            {
                ms?.Dispose();
            }

            return json;
        }

        /// <summary>
        /// This quotes using the Windows command-line parsing rule, where backslashes are literal
        /// unless they come before a quote. For example, x y\ becomes "x y\\", a"b becomes "a\"b",
        /// and an empty string becomes "".
        /// </summary>
        private static string QuoteArgumentIfNeeded(string argument)
        {
            if (argument == null) return "\"\"";
            
            // decide whether we need quotes: 
            if (argument.IndexOfAny(CmdlineSpecials) < 0 && argument.Length > 0)
                return argument;

            // escape
            var sb = new StringBuilder();
            sb.Append('\"');
            int backslashes = 0;
            for (int i = 0; i < argument.Length; i++)
            {
                char c = argument[i];
                // Backslashes are held back until the next character decides whether they must be
                // doubled.
                if (c == '\\') { backslashes++; continue; }
                // n backslashes before a quote become 2n+1, so the backslashes stay literal and
                // the quote is escaped. For example, \" becomes \\\".
                if (c == '\"') { sb.Append('\\', backslashes * 2 + 1); backslashes = 0; sb.Append('\"'); continue; }
                // Before any other character, held backslashes are written unchanged, since they
                // are literal there.
                sb.Append('\\', backslashes); backslashes = 0;
                sb.Append(c);
            }
            // duplicate backslashes before closing quote
            sb.Append('\\', backslashes * 2);
            sb.Append('\"');

            return sb.ToString();
        }

        /// <summary>
        /// The compare-exchange loop retries if another thread changed the handler list between the
        /// read and the swap, so no lock is needed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler prevHandler;
                PropertyChangedEventHandler newHandler;

                do
                {
                    prevHandler = propertyChanged;
                    newHandler = (PropertyChangedEventHandler)Delegate.Combine(
                        prevHandler, value);
                }
                while (Interlocked.CompareExchange
                       (ref propertyChanged, newHandler, prevHandler) != prevHandler);
            }
            remove
            {
                PropertyChangedEventHandler prevHandler;
                PropertyChangedEventHandler newHandler;

                do
                {
                    prevHandler = propertyChanged;
                    newHandler = (PropertyChangedEventHandler)Delegate.Remove(
                        prevHandler, value);
                }
                while (Interlocked.CompareExchange
                       (ref propertyChanged, newHandler, prevHandler) != prevHandler);
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The event is raised on whatever thread changed the property, which is often a
            // thread-pool thread from a ping or the registration chain.
            propertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The Unregister reply is ignored, and Register is sent even if Unregister failed. The
        /// flag check between them skips Register when Stop or Dispose happens partway through.
        /// </summary>
        private async Task ReRegisterAsync()
        {
            if (isDisposed || isStopped)
                return;

            await SendAsync(new GuardMessage
                {
                    Operation    = "Unregister",
                    ExeProcessId = pid,
                    ExeFullPath  = exePath
                });

            if (isDisposed || isStopped)
                return;

            await SendAsync(new GuardMessage
                {
                    Operation     = "Register",
                    ExeProcessId  = pid,
                    ExeFullPath   = exePath,
                    ExeLaunchArgs = exeArgs
                });
        }
    }
}
