using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.ConstrainedExecution;

/// <summary>
/// Outcome of one install: the installed program's path and desktop shortcut result.
/// </summary>
internal sealed class SetupInstallResult
{
    internal string Exe;
    internal SetupShortcuts.Result Desktop;
}

/// <summary>
/// The setup's start and its install. The install copies the embedded release payload into this
/// user's install parent, each file checked against its pinned digest, and never touches the data
/// folders (data, keys, backup).
/// </summary>
internal static class WindowsSetup
{
    /// <summary>
    /// No argument opens the setup window. "--update", as the update process starts the setup,
    /// installs in the update window and then reopens the installed launcher.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        SetupUpdateForm.EnableWindowDpi();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (args.Length == 0)
        {
            Application.Run(new SetupForm());
            return Environment.ExitCode;
        }
        if (args.Length != 1 || args[0] != "--update") return 1;
        SetupInstallResult result = null;
        using (SetupUpdateForm form = new SetupUpdateForm(async () => result = await Install(true)))
        {
            Application.Run(form);
            if (form.Failure != null) return 1;
        }
        // Started as the setup window's open button starts it.
        try
        {
            using (Process process = Process.Start(new ProcessStartInfo(result.Exe) { WorkingDirectory = Path.GetDirectoryName(result.Exe), UseShellExecute = true }))
                return process == null ? 1 : 0;
        }
        catch { return 1; }
    }

    /// <summary>
    /// Runs off the window's thread; the shortcuts make their own STA thread for the shell's
    /// objects.
    /// </summary>
    internal static Task<SetupInstallResult> Install(bool update = false)
    {
        return Task.Run(() => InstallPayload(update));
    }

    static async Task<SetupInstallResult> InstallPayload(bool update)
    {
        UninstallScope scope = UninstallScope.CurrentUser();
        string parent = scope.InstallParent, program = Path.Combine(parent, "program"), window = Path.Combine(parent, "window");
        SetupStageCleanup.RemoveLeftovers(program);
        string stage = Path.Combine(Path.GetTempPath(), "WorkLinkV02-setup-stage-" + Guid.NewGuid().ToString("N"));
        try
        {
            Extract(stage);
            string probe = Path.Combine(stage, "WebViewRuntimeProbe.exe");
            Verify(probe, SetupTrust.WebViewProbeSha256);
            await WebViewRuntimePrerequisite.Ensure(
                () => WebViewRuntimePrerequisite.Probe(probe),
                () => WebViewRuntimePrerequisite.RunPinnedInstaller(Path.Combine(stage, "MicrosoftEdgeWebview2Setup.exe"), SetupTrust.WebViewBootstrapperSha256));
            InstallBundle(Path.Combine(stage, "program"), Path.Combine(program, "versions", BuildTrust.ManifestSha256));
            foreach (string[] file in SetupTrust.WindowFiles)
                Copy(Path.Combine(stage, "window", file[0]), Path.Combine(window, file[0]), file[1]);
            using (FileStream uninstaller = new FileStream(Path.Combine(stage, UninstallScope.ExeName), FileMode.Open, FileAccess.Read, FileShare.Read))
                WorkLinkUninstallRegistration.InstallUninstaller(parent, uninstaller, SetupTrust.UninstallerSha256);
            WorkLinkUninstallRegistration.Write(true, parent);
            string exe = Path.Combine(window, "WorkLinkV02.exe");
            SetupShortcuts.Result desktop = SetupShortcuts.NotApplicable;
            if (!update)
            {
                // The uninstaller looks for its shortcuts in these same two folders.
                SetupShortcuts.Ensure(exe, window, scope.Programs);
                desktop = SetupShortcuts.Ensure(exe, window, scope.Desktop);
            }
            return new SetupInstallResult { Exe = exe, Desktop = desktop };
        }
        finally
        {
            SetupStageCleanup.Remove(stage, program);
        }
    }

    /// <summary>
    /// The payload is checked whole before any entry is written, and no entry may leave the stage.
    /// </summary>
    static void Extract(string stage)
    {
        using (Stream payload = typeof(WindowsSetup).Assembly.GetManifestResourceStream("WorkLinkV02.zip"))
        {
            if (payload == null) throw new InvalidOperationException("V02_SETUP_PAYLOAD_MISSING");
            if (WorkLinkUninstallRegistration.Digest(payload) != SetupTrust.ZipSha256) throw new InvalidOperationException("V02_SETUP_PAYLOAD_CHANGED");
            payload.Position = 0;
            Directory.CreateDirectory(stage);
            using (ZipArchive zip = new ZipArchive(payload, ZipArchiveMode.Read))
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string target = Inside(stage, entry.FullName);
                    // A name ending in a separator is a folder entry.
                    if (entry.Name.Length == 0) { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target);
                }
        }
    }

    /// <summary>
    /// The manifest is pinned by size and digest; each file it lists is copied, digest checked,
    /// into the version folder, with the manifest beside them.
    /// </summary>
    static void InstallBundle(string source, string version)
    {
        string manifest = Path.Combine(source, "development-components.json");
        if (new FileInfo(manifest).Length != SetupTrust.ManifestByteSize) throw new InvalidOperationException("V02_SETUP_PAYLOAD_CHANGED");
        Copy(manifest, Path.Combine(version, "development-components.json"), BuildTrust.ManifestSha256);
        Dictionary<string, object> components = new JavaScriptSerializer { MaxJsonLength = 524288 }.Deserialize<Dictionary<string, object>>(
            File.ReadAllText(Path.Combine(version, "development-components.json"), Encoding.UTF8));
        foreach (object raw in (IEnumerable)components["files"])
        {
            Dictionary<string, object> file = (Dictionary<string, object>)raw;
            string path = (string)file["path"], from = Inside(source, path);
            if (new FileInfo(from).Length != Convert.ToInt64(file["byteSize"])) throw new InvalidOperationException("V02_SETUP_PAYLOAD_CHANGED");
            Copy(from, Inside(version, path), (string)file["sha256"]);
        }
    }

    static string Inside(string root, string relative)
    {
        string target = Path.GetFullPath(Path.Combine(root, relative));
        if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("V02_SETUP_PAYLOAD_INVALID");
        return target;
    }

    /// <summary>
    /// The copy itself is checked, so what stays installed is what the pin names.
    /// </summary>
    static void Copy(string source, string target, string sha256)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.Copy(source, target, true);
        Verify(target, sha256);
    }

    static void Verify(string file, string sha256)
    {
        using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            if (WorkLinkUninstallRegistration.Digest(stream) != sha256) throw new InvalidOperationException("V02_SETUP_PAYLOAD_CHANGED");
    }
}
