using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// The launcher's start: one launcher at a time, the pinned files, stale hosts, the update at
/// start, the WebView2 runtime, then the app's host and its window. Every failure code ends in the
/// recovery dialog.
/// </summary>
internal static class WindowsEntry {
    /// <summary>
    /// Shared by every reader and writer of the launcher's JSON.
    /// </summary>
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// Walks from the full path up to the root and rejects any existing part that is a reparse
    /// point, as the runtime locator does under its own code.
    /// </summary>
    internal static void NoLinks(string path) {
        try { WebViewRuntimeLocator.NoLinks(path); }
        catch (InvalidOperationException) { throw new InvalidOperationException("V02_WINDOWS_LINK_REJECTED"); }
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the file's bytes.
    /// </summary>
    internal static string Digest(string file) {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Creates the folder, refusing links, with an access list that holds the current user alone:
    /// inherited entries are dropped.
    /// </summary>
    internal static void PrivateDirectory(string path) {
        NoLinks(path);
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        using (var current = WindowsIdentity.GetCurrent())
            security.AddAccessRule(new FileSystemAccessRule(current.User, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        Directory.CreateDirectory(path, security);
        NoLinks(path);
    }

    [STAThread]
    static int Main() {
        // TryStartup's budget counts from the launcher's start.
        Stopwatch launched = Stopwatch.StartNew();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        string capsule = BuildTrust.CapsuleBase64;
        var config = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(capsule)));
        var program = (Dictionary<string, object>)config["program"];
        string parent = (string)program["allowedInstallParent"];
        var log = new WindowsRecoveryLog(parent);
        using (Mutex single = new Mutex(false, "Local\\WorkLinkV02.window")) {
            bool owned = false;
            string code;
            try {
                try { owned = single.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
                if (!owned) {
                    if (!WindowsOwnedWindow.Activate(Application.ExecutablePath, Process.GetCurrentProcess().Id)) throw new InvalidOperationException("V02_WINDOWS_ALREADY_RUNNING");
                    log.Record("existing-window", "V02_WINDOWS_ALREADY_RUNNING");
                    return 0;
                }
                return Start(capsule, config, log, launched);
            } catch (WindowsStaleStartDeclined) {
                return 0;
            } catch (Exception error) {
                code = WindowsHostDiagnostics.SafeCode(error.Message);
            }
            while (true) {
                log.Record("failure", code);
                using (var dialog = new WindowsRecoveryDialog(code, log))
                    if (dialog.ShowDialog() != DialogResult.Retry) return 1;
                log.Record("retry", code);
                // The fresh launcher must find this one's lock released.
                if (owned) { single.ReleaseMutex(); owned = false; }
                try { WindowsUpdateRestart.Launch(parent); return 0; }
                catch { code = "V02_UPDATE_RESTART_FAILED"; }
            }
        }
    }

    static int Start(string capsule, Dictionary<string, object> config, WindowsRecoveryLog log, Stopwatch launched) {
        var program = (Dictionary<string, object>)config["program"];
        string parent = (string)program["allowedInstallParent"], programRoot = (string)program["programRoot"], window = Path.Combine(parent, "window");
        string version = Path.Combine(programRoot, "versions", (string)program["expectedManifestSha256"]);
        string node = Path.Combine(version, "runtime", "node.exe"), script = Path.Combine(version, "app", "host", "v02-windows-desktop-cli.cjs");
        if (WindowsUpdateHandoff.InProgress(capsule)) throw new InvalidOperationException("V02_UPDATE_ALREADY_APPLYING");
        if (!WindowsOwnedProcesses.SamePath(Application.ExecutablePath, Path.Combine(window, "WorkLinkV02.exe"))) throw new InvalidOperationException("V02_WINDOWS_LOCATION_MISMATCH");
        foreach (string[] dependency in BuildTrust.Dependencies)
            if (!Pinned(Path.Combine(window, dependency[0]), dependency[1])) throw new InvalidOperationException("V02_WINDOWS_DEPENDENCY_MISMATCH");
        if (!Pinned(node, BuildTrust.NodeSha256)) throw new InvalidOperationException("V02_WINDOWS_PROGRAM_MISMATCH");
        // No window has been made yet, so no continuation of this wait needs this thread.
        WindowsHostRecovery.CloseStale(node, script, programRoot,
            () => MessageBox.Show("이전에 실행한 소개노트가 아직 실행 중입니다.\r\n이전 소개노트를 종료하고 다시 시작할까요?", "소개노트",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes,
            log, WindowsHostRecovery.GracefulMilliseconds).GetAwaiter().GetResult();
        // A launch ticket means the update itself has just started this launcher.
        if (!WindowsUpdateHandoff.ConsumeLaunchTicket(parent, DateTime.UtcNow)) {
            string reason = WindowsUpdateHandoff.DisabledReason(parent, Manifest(version));
            if (reason != null) log.Record("update-disabled", reason);
            else if (WindowsUpdateHandoff.TryStartup(config, version, node, launched)) return 0;
        }
        WebViewRuntimeSelection runtime;
        try { runtime = WebViewRuntimeLocator.Find(); }
        catch (WebView2RuntimeNotFoundException) { throw new InvalidOperationException("V02_WINDOWS_WEBVIEW_RUNTIME_REQUIRED"); }
        using (runtime) return Host(config, Path.Combine(parent, "data"), version, node, script, runtime, log);
    }

    static bool Pinned(string file, string sha256) {
        NoLinks(file);
        try { return Digest(file) == sha256; } catch (IOException) { return false; }
    }

    /// <summary>
    /// The version's development-components.json, or null when it cannot be read.
    /// </summary>
    static Dictionary<string, object> Manifest(string version) {
        try { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(version, "development-components.json"), Encoding.UTF8)); }
        catch { return null; }
    }

    /// <summary>
    /// The host reads one request line, prints its loopback address when it is ready (any other
    /// line is a failure code for WindowsHostDiagnostics) and stops after one close line. Its job
    /// ends whatever is left of it when this returns.
    /// </summary>
    static int Host(Dictionary<string, object> config, string data, string version, string node, string script, WebViewRuntimeSelection runtime, WindowsRecoveryLog log) {
        // The update process's start and environment allow-list, running the host script instead.
        ProcessStartInfo info = WindowsUpdateHandoff.UpdateProcess(version, node);
        info.Arguments = "\"" + script + "\"";
        log.PrepareHost(info);
        using (var job = new WindowsHostJob(true)) {
            Process child;
            try { child = Process.Start(info); } catch { child = null; }
            if (child == null) throw new InvalidOperationException("V02_WINDOWS_HOST_START_FAILED");
            using (child) {
                job.Add(child);
                var diagnostics = new WindowsHostDiagnostics();
                var ready = new TaskCompletionSource<string>();
                child.OutputDataReceived += delegate(object sender, DataReceivedEventArgs line) {
                    if (line.Data != null && Regex.IsMatch(line.Data, @"\Ahttp://127\.0\.0\.1:[0-9]{1,5}/\S*\z") && ready.TrySetResult(line.Data)) return;
                    diagnostics.Receive(line.Data);
                };
                child.ErrorDataReceived += delegate { };
                child.BeginOutputReadLine();
                child.BeginErrorReadLine();
                Stream input = child.StandardInput.BaseStream;
                Task.Run(() => WindowsHostRecovery.WriteControl(input, new { format = "worklink-v02-windows-host-request-v1", capsule = config, bundleRoot = version, launcherPid = Process.GetCurrentProcess().Id })).GetAwaiter().GetResult();
                Task.WhenAny(ready.Task, diagnostics.Drained, Task.Delay(60000)).GetAwaiter().GetResult();
                if (!ready.Task.IsCompleted) throw new InvalidOperationException(diagnostics.Drained.IsCompleted ? diagnostics.ChildCode : "V02_WINDOWS_HOST_NOT_READY");
                bool ended = false;
                using (Form window = MainWindow(data, ready.Task.Result, runtime)) {
                    // The host ending while the window is open closes it, with the host's code.
                    window.Shown += delegate {
                        diagnostics.Drained.ContinueWith(delegate { if (!window.IsDisposed) { ended = true; window.Close(); } }, TaskScheduler.FromCurrentSynchronizationContext());
                    };
                    Application.Run(window);
                }
                if (ended) throw new InvalidOperationException(diagnostics.ChildCode);
                bool forced = Task.Run(() => WindowsHostRecovery.Stop(child, job,
                    () => WindowsHostRecovery.WriteControl(input, new { format = "worklink-v02-windows-host-close-v1" }),
                    log, WindowsHostRecovery.GracefulMilliseconds)).GetAwaiter().GetResult();
                if (!forced) log.Record("clean-stop", "V02_WINDOWS_HOST_ENDED");
                return 0;
            }
        }
    }

    static Form MainWindow(string data, string address, WebViewRuntimeSelection runtime) {
        WindowsWindowPlacement.Decision place = WindowsWindowPlacement.Decide(WindowsWindowPlacement.Read(data), WindowsWindowPlacement.ConnectedScreens());
        var window = new Form { Text = WorkLinkVersion.WindowTitle, StartPosition = FormStartPosition.Manual, Bounds = place.Bounds };
        try { window.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        window.Controls.Add(new WebView2 {
            Dock = DockStyle.Fill,
            CreationProperties = new CoreWebView2CreationProperties { BrowserExecutableFolder = runtime.BrowserExecutableFolder, UserDataFolder = Path.Combine(data, "webview2") },
            Source = new Uri(address)
        });
        window.FormClosing += delegate { WindowsWindowPlacement.Write(data, window.WindowState == FormWindowState.Normal ? window.Bounds : window.RestoreBounds); };
        return window;
    }
}
