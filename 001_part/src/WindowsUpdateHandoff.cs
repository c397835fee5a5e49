/*
 * Hands the launcher over to an external update CLI, run by the given node executable, and cleans
 * up when that handoff does not go through. VerifyCli checks the CLI script against a hashed
 * manifest. Startup then runs it inside a job with a reduced environment, writes one JSON request
 * line and reads newline-delimited JSON replies within a 90-second budget counted from launch.
 * TryStartup drives Startup from a WinForms message loop and shows a preparing form. On rejection
 * or timeout the child is killed and CleanupStartup removes the partial download and rewrites
 * state.json. Launch tickets, pipe names and in-progress checks are all keyed to a SHA-256 of the
 * install root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal static class WindowsUpdateHandoff
{
    /// <summary>
    /// Budget in milliseconds, measured against the caller's launch stopwatch, for the whole
    /// preparation, including the child's reply.
    /// </summary>
    internal const int PreparationMilliseconds = 90000;
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool WaitNamedPipe(string name, uint milliseconds);
    /// <summary>
    /// Returns the top-level JSON object, or null for an empty or oversized file, a short read, or
    /// a non-object root; invalid UTF-8 or invalid JSON throws, so callers rely on their own catch
    /// blocks.
    /// </summary>
    static Dictionary<string, object> ReadSmall(string file, int maximum)
    {
        WindowsEntry.NoLinks(file);
        using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
        {
            if (stream.Length == 0 || stream.Length > maximum) return null;
            byte[] bytes = new byte[(int)stream.Length];
            int index = 0;
            while (index < bytes.Length)
            {
                int count = stream.Read(bytes, index, bytes.Length - index);
                if (count == 0) return null;
                index += count;
            }
            // A further byte means the file grew after Length was read, so the content is rejected
            // rather than parsed half-read.
            if (stream.ReadByte() != -1) return null;
            return new JavaScriptSerializer { MaxJsonLength = maximum, RecursionLimit = 16 }.DeserializeObject(new UTF8Encoding(false, true).GetString(bytes)) as Dictionary<string, object>;
        }
    }
    /// <summary>
    /// The ticket is first renamed to a unique .used name, so only one caller can claim it; any
    /// later caller finds no published file, Move throws, and the result is false. The claimed file
    /// is then checked for exactly five keys.
    /// </summary>
    internal static bool ConsumeLaunchTicket(string parent, DateTime now)
    {
        string published = Path.Combine(parent, "updates", "launch-ticket.json"), used = Path.Combine(parent, "updates", "launch-ticket-" + Guid.NewGuid().ToString("N") + ".used");
        try
        {
            WindowsEntry.NoLinks(published);
            WindowsEntry.NoLinks(used);
            File.Move(published, used);
            Dictionary<string, object> ticket = ReadSmall(used, 1024);
            object format, installation, attemptId, createdAt, expiresAt;
            DateTime issued, expires;
            DateTimeStyles styles = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
            return ticket != null && ticket.Count == 5 &&
                ticket.TryGetValue("format", out format) && Equals(format, "worklink-v02-update-launch-ticket-v1") &&
                ticket.TryGetValue("installationSha256", out installation) && Equals(installation, PipeName(parent).Substring(@"\\.\pipe\WorkLinkV02.update.".Length)) &&
                ticket.TryGetValue("attemptId", out attemptId) && attemptId is string && Regex.IsMatch((string)attemptId, @"\A[a-f0-9]{32}\z") &&
                ticket.TryGetValue("createdAt", out createdAt) && ticket.TryGetValue("expiresAt", out expiresAt) && createdAt is string && expiresAt is string &&
                DateTime.TryParseExact((string)createdAt, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture, styles, out issued) &&
                DateTime.TryParseExact((string)expiresAt, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture, styles, out expires) &&
                issued <= now.ToUniversalTime() && expires > now.ToUniversalTime() && (expires - issued).TotalMilliseconds == 1200000;
        }
        catch { return false; }
        finally
        {
            // Runs whether validation passed, failed or threw, so a claimed ticket is never left
            // behind for reuse.
            try { WindowsEntry.NoLinks(used); File.Delete(used); } catch { }
        }
    }
    /// <summary>
    /// The timer tick starts Startup on the UI thread, so its progress callbacks can update the
    /// form directly. Application.Run blocks until the tick's finally block exits the context. The
    /// result is whatever Startup set into form.Starting.
    /// </summary>
    internal static bool TryStartup(Dictionary<string, object> config, string version, string node, Stopwatch launched)
    {
        try
        {
            if (!VerifyCli(config, version) || launched.ElapsedMilliseconds >= PreparationMilliseconds) return false;
            string parent = (string)((Dictionary<string, object>)config["program"])["allowedInstallParent"];
            using (WindowsUpdatePreparingForm form = new WindowsUpdatePreparingForm(parent))
            using (ApplicationContext context = new ApplicationContext())
            using (System.Windows.Forms.Timer pulse = new System.Windows.Forms.Timer { Interval = 25 })
            {
                bool running = false;
                bool finished = false;
                bool newer = false;
                Stopwatch checking = Stopwatch.StartNew();
                pulse.Tick += async delegate
                {
                    // The form stays hidden for quick checks: it appears once a newer version is
                    // reported or 1.5 s of checking have passed, and never after completion.
                    if (!finished && !form.Visible && (newer || checking.ElapsedMilliseconds > 1500)) form.Show();
                    // Ticks keep firing every 25 ms while Startup is awaited, so this flag keeps
                    // Startup to a single run and leaves later ticks handling visibility only.
                    if (running) return;
                    running = true;
                    try
                    {
                        form.Starting = await Startup(config, version, node, launched, delegate (StartupProgress value)
                        {
                            if (value.DisplayVersion != null) newer = true;
                            form.SetStage(value.Phase, value.DisplayVersion, value.Received, value.Total);
                            if (newer && !form.Visible) form.Show();
                        });
                    }
                    catch { }
                    finally
                    {
                        // Every outcome, including an exception, stops the timer and ends the
                        // message loop, so Application.Run always returns.
                        finished = true;
                        pulse.Stop();
                        form.Complete();
                        context.ExitThread();
                    }
                };
                pulse.Start();
                Application.Run(context);
                return form.Starting;
            }
        }
        catch { return false; }
    }
    /// <summary>
    /// Carries the validated fields of one progress reply to the UI callback.
    /// </summary>
    internal sealed class StartupProgress
    {
        internal string Phase;
        internal string DisplayVersion;
        internal long Received;
        internal long Total;
    }
    /// <summary>
    /// Reads stdout one character at a time, with lines capped at 2048 characters and 385 lines in
    /// total. Each line must be a JSON object with type and code. The end of the stream before a
    /// result line means false.
    /// </summary>
    static async Task<bool> StartupExchange(Process child, object request, Action<StartupProgress> progress)
    {
        byte[] requestBytes = Encoding.UTF8.GetBytes(WindowsEntry.Json.Serialize(request) + "\n");
        await child.StandardInput.BaseStream.WriteAsync(requestBytes, 0, requestBytes.Length);
        await child.StandardInput.BaseStream.FlushAsync();
        StringBuilder buffer = new StringBuilder();
        char[] character = new char[1];
        int count = 0;
        bool sawStage = false;
        while (await child.StandardOutput.ReadAsync(character, 0, 1) != 0)
        {
            if (character[0] != '\n')
            {
                if (buffer.Length >= 2048) return false;
                buffer.Append(character[0]);
                continue;
            }
            // The count includes the result line, so a child that streams progress without end is
            // cut off.
            if (++count > 385) return false;
            // Malformed JSON throws here; the faulted task is caught by Startup's try, which
            // treats it like an unknown code.
            Dictionary<string, object> reply = new JavaScriptSerializer { MaxJsonLength = 2048, RecursionLimit = 4 }.DeserializeObject(buffer.ToString()) as Dictionary<string, object>;
            buffer.Clear();
            object type, code;
            if (reply == null || !reply.TryGetValue("type", out type) || !reply.TryGetValue("code", out code)) return false;
            if (Equals(type, "update-startup-result"))
            {
                object result;
                if (reply.Count != 3 || !reply.TryGetValue("result", out result)) return false;
                if (Equals(result, "open-installed"))
                {
                    // An unknown code throws instead of returning false, so Startup never sets
                    // started, and the cleanup runs as interrupted.
                    if (!(code is string) || !StartupCodes.Contains((string)code)) throw new InvalidDataException();
                    return false;
                }
                // True only when the last progress line had phase installing: checking,
                // downloading, verifying, installing, then apply-starting gives true; ending on
                // verifying gives false.
                return Equals(result, "apply-starting") && code == null && sawStage;
            }
            object phase, version, receivedValue, totalValue;
            // A progress line needs six keys, a null code, a known phase, a version newer than the
            // running one or null, and 0 ≤ received ≤ total ≤ 512 MiB.
            if (!Equals(type, "update-startup-progress") || reply.Count != 6 || code != null || !reply.TryGetValue("phase", out phase) || !(phase is string) ||
                Array.IndexOf(new string[] { "checking", "downloading", "verifying", "installing" }, (string)phase) < 0 ||
                !reply.TryGetValue("displayVersion", out version) || (version != null && (!(version is string) || WorkLinkVersion.ParsePatch((string)version) <= WorkLinkVersion.ParsePatch(WorkLinkVersion.DisplayVersion))) ||
                !reply.TryGetValue("receivedBytes", out receivedValue) || !Integer(receivedValue, 0, 536870912) ||
                !reply.TryGetValue("totalBytes", out totalValue) || !Integer(totalValue, Convert.ToInt64(receivedValue), 536870912)) return false;
            // Past checking, a version and a nonzero total are required, so downloading with
            // totalBytes 0 ends the exchange.
            if (!Equals(phase, "checking") && (version == null || Convert.ToInt64(totalValue) == 0)) return false;
            sawStage = Equals(phase, "installing");
            progress(new StartupProgress { Phase = (string)phase, DisplayVersion = (string)version, Received = Convert.ToInt64(receivedValue), Total = Convert.ToInt64(totalValue) });
        }
        return false;
    }
    /// <summary>
    /// Codes allowed with an open-installed result; any other code makes the exchange throw.
    /// </summary>
    private static readonly HashSet<string> StartupCodes = new HashSet<string>(StringComparer.Ordinal)
    {
        "V02_UPDATE_NOT_READY", "V02_UPDATE_NOT_CONFIGURED", "V02_UPDATE_HELD", "V02_UPDATE_QUARANTINED",
        "V02_UPDATE_DEFERRED", "V02_UPDATE_TIMEOUT", "V02_UPDATE_CANCELLED", "V02_UPDATE_ALREADY_APPLYING",
        "V02_UPDATE_FAILED"
    };
    /// <summary>
    /// Returns true only if the child accepted in time; in that case it is left running after
    /// ProtectOwner. Otherwise the child is stopped, Startup waits for it and the job to be empty,
    /// and then cleans up.
    /// </summary>
    internal static async Task<bool> Startup(Dictionary<string, object> config, string version, string node, Stopwatch launched, Action<StartupProgress> progress)
    {
        if (launched.ElapsedMilliseconds >= PreparationMilliseconds) return false;
        ProcessStartInfo info = UpdateProcess(version, node);
        string parent = (string)((Dictionary<string, object>)config["program"])["allowedInstallParent"];
        string attempt = Guid.NewGuid().ToString("N");
        bool preparing = false;
        bool started = false;
        using (WindowsHostJob job = new WindowsHostJob(true))
        using (Process child = Process.Start(info))
        {
            if (child == null) return false;
            try
            {
                job.Add(child);
                // Standard error is read and discarded so the child cannot block on a full stderr
                // pipe.
                Task drain = Drain(child.StandardError);
                // The continuation reads the exception so a faulted drain does not surface as an
                // unobserved task exception.
                drain.ContinueWith(delegate (Task task) { object ignored = task.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                // Remaining budget, clamped so the int cast is safe: 30,000 ms since launch gives
                // 60,000; anything past 90,000 gives 0.
                int prepare = Math.Max(0, PreparationMilliseconds - (int)Math.Min(PreparationMilliseconds, launched.ElapsedMilliseconds));
                Task<bool> exchange = StartupExchange(child, new { format = "worklink-v02-update-startup-request-v1", capsule = config, bundleRoot = version, launcherPid = Process.GetCurrentProcess().Id, remainingMs = prepare, attemptId = attempt }, progress);
                exchange.ContinueWith(delegate (Task<bool> task) { object ignored = task.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                // If the delay wins, started stays false, and the cleanup treats the attempt as
                // interrupted.
                if (await Task.WhenAny(exchange, Task.Delay(Math.Max(0, PreparationMilliseconds - (int)Math.Min(PreparationMilliseconds, launched.ElapsedMilliseconds)))) == exchange)
                {
                    bool accepted = await exchange;
                    started = true;
                    // Checked again after the await, because acceptance that arrives after the
                    // budget is spent must not hand over.
                    if (accepted && launched.ElapsedMilliseconds < PreparationMilliseconds)
                    {
                        job.ProtectOwner();
                        preparing = true;
                    }
                }
            }
            catch { }
            if (preparing) return true;
            // Closing stdin before termination tells the child no further input is coming.
            try { child.StandardInput.Close(); } catch { }
            try
            {
                if (!job.Empty) job.Terminate();
            }
            catch
            {
                try { if (!child.HasExited) child.Kill(); } catch { }
            }
            if (!child.HasExited)
            {
                try { child.Kill(); } catch { }
            }
            while (!child.HasExited || !job.Empty) await Task.Delay(10);
            CleanupStartup(parent, attempt, !started);
            return preparing;
        }
    }
    /// <summary>
    /// Holds a single-instance pipe for the duration of the cleanup, deletes the attempt's .part
    /// file and repairs state.json. Non-interrupted runs only touch the downloading and applying
    /// phases. Any failure ends the cleanup silently.
    /// </summary>
    static void CleanupStartup(string parent, string attempt, bool interrupted)
    {
        Stopwatch cleanup = Stopwatch.StartNew();
        try
        {
            // Substring(9) strips the \\.\pipe\ prefix that the constructor does not take. With
            // one instance allowed, a second concurrent cleanup for the same root throws here and
            // skips everything.
            using (NamedPipeServerStream lifetime = new NamedPipeServerStream(PipeName(parent).Substring(9) + ".preparing", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                string part = Path.Combine(parent, "updates", "part", attempt + ".part");
                try
                {
                    CleanupRetry(cleanup, delegate
                    {
                        WindowsEntry.NoLinks(part);
                        if (File.Exists(part)) File.Delete(part);
                    });
                }
                catch { }
                string file = Path.Combine(parent, "updates", "state.json");
                Dictionary<string, object> state;
                // A missing state file is rebuilt as idle only after an interrupted run, with
                // releaseSequence set to the running version. Other read failures reach the outer
                // catch.
                try { state = ReadSmall(file, 65536); }
                catch (FileNotFoundException) { if (!interrupted) return; state = new Dictionary<string, object> { { "format", "worklink-v02-update-state-v1" }, { "highWater", new { policySequence = 0, envelopeSha256 = (string)null, keysetVersion = 0, releaseSequence = WorkLinkVersion.ParsePatch(WorkLinkVersion.DisplayVersion), releaseArtifactSha256 = (string)null } }, { "phase", "idle" }, { "ready", null }, { "deferredUntil", null }, { "lastCheck", null }, { "failures", new object[0] }, { "lastApply", null } }; }
                object format, phase;
                if (state == null || !state.TryGetValue("format", out format) || !Equals(format, "worklink-v02-update-state-v1") || !state.TryGetValue("phase", out phase)) return;
                if (!interrupted && !Equals(phase, "downloading") && !Equals(phase, "applying")) return;
                if (Equals(phase, "downloading")) state["phase"] = "failed";
                else if (Equals(phase, "applying")) state["phase"] = state.ContainsKey("ready") && state["ready"] != null ? "ready" : "failed";
                DateTime deferred = DateTime.UtcNow.AddMinutes(5);
                object existing;
                DateTime existingTime;
                // Keeps the later of the two: an existing deferral one hour ahead survives, while
                // one two minutes ahead becomes now plus 5 minutes.
                if (state.TryGetValue("deferredUntil", out existing) && existing is string && DateTime.TryParseExact((string)existing, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out existingTime) && existingTime > deferred) deferred = existingTime;
                state["deferredUntil"] = deferred.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
                string temp = Path.Combine(parent, "updates", "state-" + attempt + ".tmp");
                try
                {
                    CleanupRetry(cleanup, delegate
                    {
                        WindowsEntry.NoLinks(file);
                        WindowsEntry.NoLinks(temp);
                        // CreateNew fails on a leftover temp file; the per-attempt name keeps runs
                        // from colliding.
                        using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            byte[] bytes = Encoding.UTF8.GetBytes(WindowsEntry.Json.Serialize(state) + "\n");
                            output.Write(bytes, 0, bytes.Length);
                            // Flushing to disk before the swap keeps state.json from being
                            // replaced by content that was never written.
                            output.Flush(true);
                        }
                    });
                    CleanupRetry(cleanup, delegate
                    {
                        WindowsEntry.NoLinks(file);
                        WindowsEntry.NoLinks(temp);
                        // File.Replace needs an existing target, so a first write moves the temp
                        // file instead.
                        if (File.Exists(file)) File.Replace(temp, file, null);
                        else File.Move(temp, file);
                    });
                    // Reads the state back and compares serializations; a mismatch throws and the
                    // outer catch ends the cleanup.
                    if (WindowsEntry.Json.Serialize(ReadSmall(file, 65536)) != WindowsEntry.Json.Serialize(state)) throw new InvalidDataException();
                }
                finally { try { CleanupRetry(cleanup, delegate { WindowsEntry.NoLinks(temp); File.Delete(temp); }); } catch { } }
            }
        }
        catch { }
    }
    /// <summary>
    /// Retries only access denials and IOExceptions with HRESULT 0x80070020 (sharing violation) or
    /// 0x80070021 (lock violation). The delays are 20, 40, 80, 160, then 200 ms, within 2 s shared
    /// by every call that uses the same stopwatch.
    /// </summary>
    static void CleanupRetry(Stopwatch cleanup, Action action)
    {
        int delay = 20;
        while (true)
        {
            try { action(); break; }
            catch (Exception exception)
            {
                if (!(exception is UnauthorizedAccessException) && (!(exception is IOException) || (exception.HResult != unchecked((int)0x80070020) && exception.HResult != unchecked((int)0x80070021)))) throw;
                long remaining = 2000 - cleanup.ElapsedMilliseconds;
                if (remaining <= 0) throw;
                Thread.Sleep((int)Math.Min(delay, remaining));
                delay = Math.Min(delay * 2, 200);
            }
        }
    }
    /// <summary>
    /// Returns null only when the root is LocalAppData\WorkLinkV02, compared ignoring case and
    /// trailing separators, and the metadata exists without a rehearsal marker. The root is checked
    /// first.
    /// </summary>
    internal static string DisabledReason(string parent, Dictionary<string, object> metadata)
    {
        try
        {
            string fixedRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WorkLinkV02");
            if (!string.Equals(Path.GetFullPath(parent).TrimEnd(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }), fixedRoot, StringComparison.OrdinalIgnoreCase))
                return "V02_UPDATE_DISABLED_INSTALL_ROOT";
            if (metadata == null) return "V02_UPDATE_DISABLED_BUILD";
            return metadata.ContainsKey("rehearsalBuildMarker") ? "V02_UPDATE_DISABLED_REHEARSAL" : null;
        }
        catch { return "V02_UPDATE_DISABLED_BUILD"; }
    }
    internal static string PipeName(string parent)
    {
        // Lowercasing and trimming trailing backslashes make C:\X\ and c:\x produce the same name.
        string root = Path.GetFullPath(parent).TrimEnd('\\').ToLowerInvariant();
        // Hex digits of a UTF-8 SHA-256, joined without dashes and lowercased, give a 64-character
        // suffix.
        using (SHA256 sha = SHA256.Create()) return @"\\.\pipe\WorkLinkV02.update." + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(root))).Replace("-", "").ToLowerInvariant();
    }
    internal static bool InProgress(string capsuleBase64)
    {
        try
        {
            Dictionary<string, object> capsule = WindowsEntry.Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(capsuleBase64)));
            string parent = (string)((Dictionary<string, object>)capsule["program"])["allowedInstallParent"];
            // A 1 ms wait is enough to test whether the pipe exists. Error 121 (semaphore timeout)
            // or 231 (pipe busy) also means a server is present, whereas any other failure means
            // no update is running.
            bool busy = WaitNamedPipe(PipeName(parent), 1);
            int error = Marshal.GetLastWin32Error();
            if (!busy && error != 121 && error != 231) return false;
            new WindowsRecoveryLog(parent).Record("update-in-progress", "V02_UPDATE_ALREADY_APPLYING");
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Accepts only boxed int or long, so fractional or string numbers from the JSON are rejected.
    /// </summary>
    static bool Integer(object value, long minimum, long maximum)
    {
        return (value is int || value is long) && Convert.ToInt64(value) >= minimum && Convert.ToInt64(value) <= maximum;
    }
    /// <summary>
    /// Requires exactly 64 lowercase hex characters.
    /// </summary>
    static bool Hash(object value) { return value is string && Regex.IsMatch((string)value, @"\A[a-f0-9]{64}\z"); }
    /// <summary>
    /// Checks the manifest's size (up to 512 KiB) and digest against the configuration, then
    /// requires exactly one entry for the CLI script, whose byteSize and sha256 must match the file
    /// on disk. Missing keys or failed casts return false.
    /// </summary>
    internal static bool VerifyCli(Dictionary<string, object> config, string version)
    {
        try
        {
            string manifestPath = Path.Combine(version, "development-components.json"), cliPath = Path.Combine(version, "app", "host", "v02-update-cli.cjs");
            WindowsEntry.NoLinks(manifestPath); WindowsEntry.NoLinks(cliPath);
            Dictionary<string, object> program = (Dictionary<string, object>)config["program"];
            if (new FileInfo(manifestPath).Length > 524288 || WindowsEntry.Digest(manifestPath) != (string)program["expectedManifestSha256"]) return false;
            Dictionary<string, object> manifest = WindowsEntry.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(manifestPath, Encoding.UTF8)), expected = null;
            foreach (object raw in (System.Collections.IEnumerable)manifest["files"])
            {
                Dictionary<string, object> file = (Dictionary<string, object>)raw;
                if (!Equals(file["path"], "app/host/v02-update-cli.cjs")) continue;
                // A duplicate entry for the script makes verification fail rather than trusting
                // either one.
                if (expected != null) return false;
                expected = file;
            }
            object size, hashValue;
            return expected != null && expected.TryGetValue("sha256", out hashValue) && Hash(hashValue) && expected.TryGetValue("byteSize", out size) && Integer(size, 1, 536870912) && new FileInfo(cliPath).Length == Convert.ToInt64(size) && WindowsEntry.Digest(cliPath) == (string)hashValue;
        }
        catch { return false; }
    }
    /// <summary>
    /// Reads until end of stream and discards the text.
    /// </summary>
    static async Task Drain(StreamReader reader)
    {
        char[] buffer = new char[512];
        while (await reader.ReadAsync(buffer, 0, buffer.Length) != 0) { }
    }
    internal static ProcessStartInfo UpdateProcess(string version, string node)
    {
        // Standard output decodes strictly as UTF-8, so invalid bytes from the child throw during
        // the exchange instead of being replaced.
        ProcessStartInfo info = new ProcessStartInfo(node, "\"" + Path.Combine(version, "app", "host", "v02-update-cli.cjs") + "\"")
        { WorkingDirectory = version, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = new UTF8Encoding(false, true), StandardErrorEncoding = Encoding.UTF8 };
        // The child sees only the listed variables that exist here, plus a PATH holding just
        // System32.
        info.EnvironmentVariables.Clear();
        foreach (string name in new string[] { "SystemRoot", "SystemDrive", "TEMP", "TMP", "LOCALAPPDATA", "USERPROFILE", "ProgramData" })
        {
            string value = Environment.GetEnvironmentVariable(name);
            if (value != null) info.EnvironmentVariables[name] = value;
        }
        info.EnvironmentVariables["PATH"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32");
        return info;
    }
}
