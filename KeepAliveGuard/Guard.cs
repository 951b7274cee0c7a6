/*
 * Serves a named pipe per user and session that takes one JSON request per line (register, ping or
 * unregister) and keeps registrations keyed by process id. A timer, started with the pipe loop,
 * removes entries whose last ping is older than the tolerance, kills the old process if it still
 * runs and its file name matches, and starts the executable again when allowRelaunch permits. Pipe
 * tasks and the timer share the registrations dictionary and the GuardMessage objects in it;
 * regLock keeps each check-and-update whole, and monitorRunning keeps timer callbacks from
 * overlapping.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace KeepAliveGuard
{
    internal class Guard
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Guard));

        /// <summary>
        /// Held for every check-then-change on registrations and for writes to LastPingUtc, since
        /// the stored messages are mutable.
        /// </summary>
        private readonly object regLock = new object();

        /// <summary>
        /// Created anew by each RunGuardAsync call; a later register for the same process id
        /// replaces the earlier entry.
        /// </summary>
        private ConcurrentDictionary<int, GuardMessage> registrations;
        private Timer checkTimer;

        /// <summary>
        /// Rejects a second call while one is running and is reset in the method's finally block,
        /// which allows a later call.
        /// </summary>
        private bool isLaunched;
        /// <summary>
        /// Set to 1 while MonitorAndRelaunch runs.
        /// </summary>
        private int monitorRunning; // 0/1

        /// <summary>
        /// Returns only after cancellation; the body has no await of its own, so the accept loop
        /// runs synchronously on the calling thread.
        /// </summary>
        public async Task RunGuardAsync(
            TimeSpan checkPeriod,
            TimeSpan pingAbsenceTolerance,
            Func<bool> allowRelaunch,
            CancellationToken ct)
        {
            if (isLaunched)
            {
                throw new InvalidOperationException("Guard is already running");
            }
            isLaunched = true;

            Log.Info($"Guard starting; checkPeriod={checkPeriod}, pingAbsenceTolerance={pingAbsenceTolerance}");

            try
            {
                var sid = WindowsIdentity.GetCurrent()?.User;
                // Without a user SID the name uses "auth" and the pipe admits authenticated users
                // instead of one account.
                var userSid = sid?.Value ?? "auth";
                var sessionId = Process.GetCurrentProcess().SessionId;

                var pipeName = $"Guard.{userSid}.{sessionId}.pi";

                registrations = new ConcurrentDictionary<int, GuardMessage>();
                var pipeSecurity = BuildPipeSecurity(sid);

                // timer: relaunch stale apps
                checkTimer = new Timer(_ =>
                {
                    // Exchange returns the old value, so if a previous callback is still running
                    // this tick is skipped rather than queued.
                    if (Interlocked.Exchange(ref monitorRunning, 1) == 1)
                    {
                        return;
                    }
                    try
                    {
                        MonitorAndRelaunch(pingAbsenceTolerance, allowRelaunch);
                    }
                    finally
                    {
                        Interlocked.Exchange(ref monitorRunning, 0);
                    }
                }, null, TimeSpan.Zero, checkPeriod);

                // Each pass creates one pipe instance, waits for a client, then hands the instance
                // to a task and loops to create the next; the instance limit allows many connected
                // clients at once.
                while (!ct.IsCancellationRequested)
                {
                    NamedPipeServerStream server = null;
                    CancellationTokenRegistration ctReg = default;
                    bool handedOff = false;

                    try
                    {
                        // PipeOptions.Asynchronous => use WaitForConnection (blocking per-instance)
                        server = new NamedPipeServerStream(
                            pipeName,
                            PipeDirection.InOut,
                            maxNumberOfServerInstances: NamedPipeServerStream.MaxAllowedServerInstances,
                            transmissionMode: PipeTransmissionMode.Message,
                            options: PipeOptions.Asynchronous,
                            inBufferSize: 0,
                            outBufferSize: 0,
                            pipeSecurity: pipeSecurity);

                        // If cancellation requested while blocked in WaitForConnection, Dispose() will throw IOException.
                        ctReg = ct.Register(() =>
                        {
                            try { server.Dispose(); } catch { }
                        });

                        server.WaitForConnection();

                        // Each connection is served on its own task, so other clients can connect meanwhile.
                        handedOff = true;
                        // handedOff is set before the task starts, so the outer finally leaves
                        // server and ctReg to the task, which disposes both itself.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // If client opened in MESSAGE mode, make sure server reads in MESSAGE mode too.
                                try { server.ReadMode = PipeTransmissionMode.Message; } catch { }

                                // Protocol: one JSON line / request, one JSON line / response
                                using (var reader = new StreamReader(server))
                                using (var writer = new StreamWriter(server) { AutoFlush = true })
                                {
                                    // Ends on disconnect, on cancellation, or when ReadLineAsync
                                    // returns null because the client closed its end.
                                    while (server.IsConnected && !ct.IsCancellationRequested)
                                    {
                                        var line = await reader.ReadLineAsync().ConfigureAwait(false);
                                        if (line == null) break;
                                        if (string.IsNullOrWhiteSpace(line)) continue;

                                        GuardMessage msg = null;
                                        try
                                        {
                                            // A JSON literal null becomes an empty message; its
                                            // empty operation then gets the unknown op reply.
                                            msg = DeserializeFromJson(line) ?? new GuardMessage();
                                        }
                                        catch
                                        {
                                            Log.Warn($"Invalid message received: {line}");
                                            // A bad line gets an error reply but the connection
                                            // stays open for further requests.
                                            await writer.WriteLineAsync("{\"ok\":false,\"err\":\"bad json\"}").ConfigureAwait(false);
                                            continue;
                                        }

                                        // Matching ignores case, so "Register" and "REGISTER" both
                                        // count as register.
                                        var op = (msg.Operation ?? string.Empty).ToLowerInvariant();

                                        if (op == "register")
                                        {
                                            lock (regLock)
                                            {
                                                // LastPingUtc is never read from JSON, so the server
                                                // time of registration starts the tolerance window.
                                                msg.LastPingUtc = DateTime.UtcNow;
                                                registrations[msg.ExeProcessId] = msg;
                                            }
                                            Log.Info($"register from {msg.ExeFullPath}");
                                            await writer.WriteLineAsync("{\"ok\":true}").ConfigureAwait(false);
                                            continue;
                                        }
                                        else if (op == "ping")
                                        {
                                            bool found;
                                            lock (regLock)
                                            {
                                                // A ping only refreshes the time; its path and
                                                // arguments are ignored, so only register can change
                                                // them.
                                                found = registrations.TryGetValue(msg.ExeProcessId, out var existing);
                                                if (found)
                                                {
                                                    existing.LastPingUtc = DateTime.UtcNow;
                                                }
                                            }

                                            if (found)
                                            {
                                                await writer.WriteLineAsync("{\"ok\":true}").ConfigureAwait(false);
                                                continue;
                                            }

                                            Log.Info($"Ping from not registered {(msg.ExeProcessId)}");
                                            await writer.WriteLineAsync("{\"ok\":false,\"err\":\"not registered process id\"}").ConfigureAwait(false);
                                            continue;
                                        }
                                        else if (op == "unregister")
                                        {
                                            lock (regLock)
                                            {
                                                // Removing an unknown id is not an error and still
                                                // gets an ok reply.
                                                registrations.TryRemove(msg.ExeProcessId, out _);
                                            }

                                            Log.Info($"unregister from {msg.ExeFullPath}");

                                            await writer.WriteLineAsync("{\"ok\":true}").ConfigureAwait(false);
                                            continue;
                                        }
                                        else
                                        {
                                            Log.Info($"unknown operation from {msg.ExeFullPath}");
                                            await writer.WriteLineAsync("{\"ok\":false,\"err\":\"unknown op\"}").ConfigureAwait(false);
                                        }

                                        msg = null;
                                    }

                                    return;
                                }
                            }
                            catch (IOException) { }
                            catch (ObjectDisposedException) { }
                            catch (Exception ex)
                            {
                                Log.Warn($"Error in RunGuardAsync", ex);
                            }
                            finally
                            {
                                try { ctReg.Dispose(); } catch { }
                                try { server.Dispose(); } catch { }
                            }
                        });

                        continue;
                    }
                    catch (IOException)
                    {
                        continue;
                    }
                    catch (ObjectDisposedException)
                    {
                        if (ct.IsCancellationRequested)
                        {
                            return;
                        }

                        continue;
                    }
                    catch (Exception ex)
                    {
                        Log.Warn($"Error in RunGuardAsync", ex);
                        continue;
                    }
                    finally
                    {
                        // Only instances never handed to a task are disposed here.
                        if (!handedOff)
                        {
                            try { ctReg.Dispose(); } catch { }
                            try { server?.Dispose(); } catch { }
                        }
                    }
                }
            }
            finally
            {
                Log.Warn("RunGuardAsync exited");

                // Stop timer
                try { checkTimer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
                checkTimer?.Dispose();

                isLaunched = false;
            }
        }

        /// <summary>
        /// With a user SID only that user gets full control; without one, authenticated users get
        /// read and write.
        /// </summary>
        private static PipeSecurity BuildPipeSecurity(SecurityIdentifier userSid)
        {
            var ps = new PipeSecurity();

            if (userSid != null)
            {
                ps.AddAccessRule(new PipeAccessRule(userSid, PipeAccessRights.FullControl, AccessControlType.Allow));
            }
            else
            {
                // Fallback: authenticated users (less strict)
                var authUsers = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                ps.AddAccessRule(new PipeAccessRule(authUsers, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            }

            // Prevent weird inheritance surprises
            ps.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            return ps;
        }

        private void MonitorAndRelaunch(TimeSpan pingAbsenceTolerance, Func<bool> allowRelaunch)
        {
            // While the gate is closed nothing is removed, so stale entries wait and are handled
            // on the first tick after it opens.
            if (!allowRelaunch())
            {
                return;
            }

            // Iterates a snapshot so pipe tasks can change the dictionary meanwhile.
            foreach (var kv in registrations.ToArray())
            {
                var reg = kv.Value;
                lock (regLock)
                {
                    // Skips entries unregistered or re-registered since the snapshot, checked by
                    // object identity under the lock.
                    if (!registrations.TryGetValue(kv.Key, out var inDict) || !ReferenceEquals(inDict, reg))
                    {
                        continue; // config changed
                    }

                    // With a 20 second tolerance, a last ping 15 seconds ago keeps the entry; one
                    // 25 seconds ago removes it.
                    if ((DateTime.UtcNow - reg.LastPingUtc) <= pingAbsenceTolerance)
                    {
                        continue; // pinging normally
                    }

                    // Removed under the same lock as the check, so a ping cannot refresh the entry
                    // in between; later pings for this id get the not registered reply.
                    registrations.TryRemove(kv.Key, out _); // it's not pinging anymore
                }

                Log.Info($"Detected stale app: {reg.ExeFullPath}");

                // try to make sure old process is gone before relaunch
                try
                {
                    // The process id may now belong to another program, so the kill also needs a
                    // running process with a matching file name.
                    var p = TryGetProcess(reg.ExeProcessId);
                    if (p != null && !p.HasExited && IsSameExecutable(p, reg.ExeFullPath))
                    {
                        p.Kill();
                    }
                }
                catch { /* ignore*/ }

                // Runs whether or not the kill happened or succeeded, and without waiting for the
                // old process to exit.
                Relaunch(reg);
            }
        }

        private void Relaunch(GuardMessage registration)
        {
            try
            {
                // The entry is already removed, so a missing or blank path drops the app for good
                // with no retry.
                if (string.IsNullOrWhiteSpace(registration.ExeFullPath) || !File.Exists(registration.ExeFullPath))
                {
                    return;
                }

                // The executable's own folder is the working directory; GetDirectoryName gives
                // null for a root path, which falls back to the current directory.
                var wd = Path.GetDirectoryName(registration.ExeFullPath) ?? Environment.CurrentDirectory;

                var psi = new ProcessStartInfo
                {
                    FileName = registration.ExeFullPath,
                    Arguments = registration.ExeLaunchArgs ?? string.Empty,
                    WorkingDirectory = wd,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    ErrorDialog = false
                };

                // Disposing the Process object does not stop the started program; nothing waits
                // for it.
                using (var p = Process.Start(psi)) { /* no-op */ }

                Log.Info($"Stale app was relaunched: {registration.ExeFullPath}");
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed; the registration stays removed.
                Log.Info($"Error while relaunching stale app: {registration.ExeFullPath}", ex);
            }
        }

        /// <summary>
        /// Compares file names only, without folders and ignoring case, so C:\A\app.exe matches
        /// D:\B\APP.EXE. A blank expected path, a missing module name or a failure to read it all
        /// count as a match.
        /// </summary>
        private static bool IsSameExecutable(Process p, string expectedPath)
        {
            if (string.IsNullOrWhiteSpace(expectedPath)) return true;

            try
            {
                var actual = p.MainModule != null ? p.MainModule.FileName : null;
                if (string.IsNullOrWhiteSpace(actual)) return true;

                return string.Equals(
                    Path.GetFileName(actual),
                    Path.GetFileName(expectedPath),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Returns null when no process has this id or the lookup throws.
        /// </summary>
        private static Process TryGetProcess(int pid)
        {
            try { return Process.GetProcessById(pid); }
            catch { return null; }
        }

        /// <summary>
        /// Malformed JSON throws here and the caller turns that into the bad json reply; a missing
        /// ExeProcessId reads as 0.
        /// </summary>
        private static GuardMessage DeserializeFromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            var serializer = new DataContractJsonSerializer(typeof(GuardMessage));

            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (GuardMessage)serializer.ReadObject(ms);
            }
        }
    }
}
