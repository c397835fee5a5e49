using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

/// <summary>
/// Restarts the app after an update in a new process whose environment holds only a short
/// allow-list of variables.
/// </summary>
internal static class WindowsUpdateRestart
{
    internal static System.Diagnostics.ProcessStartInfo StartInfo(string parent)
    {
        // The executable is expected at parent\window\WorkLinkV02.exe, while the working directory
        // stays the parent folder.
        string root = Path.Combine(parent, "window");
        string exe = Path.Combine(root, "WorkLinkV02.exe");
        // Runs before the process is created, so a link placed along the executable's path stops
        // the restart.
        WindowsEntry.NoLinks(exe);
        // UseShellExecute must stay false, or the EnvironmentVariables set below would not apply
        // to the child.
        var info = new System.Diagnostics.ProcessStartInfo(exe, "")
        {
            WorkingDirectory = parent,
            UseShellExecute = false,
            CreateNoWindow = false
        };
        // The child starts from an empty environment. Variables missing from this process are left
        // out rather than set to empty.
        info.EnvironmentVariables.Clear();
        foreach (string name in new[] { "SystemRoot", "SystemDrive", "TEMP", "TMP", "LOCALAPPDATA", "USERPROFILE", "ProgramData" })
        {
            string value = Environment.GetEnvironmentVariable(name);
            if (value != null) info.EnvironmentVariables[name] = value;
        }
        // PATH becomes only SystemRoot\System32. If SystemRoot is unset or empty, the child gets
        // no PATH at all.
        string system = Environment.GetEnvironmentVariable("SystemRoot");
        if (!string.IsNullOrEmpty(system))
            info.EnvironmentVariables["PATH"] = Path.Combine(system, "System32");
        return info;
    }

    internal static void Launch(string parent)
    {
        // The Process object is disposed at once. This releases only this side's handle; the child
        // keeps running.
        using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(StartInfo(parent)))
        {
            if (process == null) throw new InvalidOperationException("V02_UPDATE_RESTART_FAILED");
        }
    }
}

internal static class CompiledWindowRoots
{
    /// <summary>
    /// Builds the launch capsule as base64 of UTF-8 JSON. The pin must be exactly 64 lowercase hex
    /// digits, or nothing is built.
    /// </summary>
    public static string Bind(string templateBase64, string proofParentBase64, string manifestSha256)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(manifestSha256, "\\A[0-9a-f]{64}\\z"))
            throw new InvalidDataException("Program manifest pin invalid.");
        // MaxJsonLength of 131072 limits both reading the template and writing the result, so a
        // larger output throws on serialize.
        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 131072 };
        var capsule = serializer.Deserialize<Dictionary<string, object>>(
            System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(templateBase64)));
        // An empty value selects LocalApplicationData\WorkLinkV02. Any other value is base64 of a
        // UTF-8 path and is made absolute.
        string proofParent = proofParentBase64.Length == 0
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WorkLinkV02")
            : System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(proofParentBase64));
        proofParent = Path.GetFullPath(proofParent);
        // These are the WorkLink folders, not WorkLinkV02, plus the OneDrive folder under the user
        // profile.
        string[] forbidden = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WorkLink"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WorkLink"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive")
        };
        var roots = new Dictionary<string, object>
        {
            { "keyRoot", Path.Combine(proofParent, "keys") },
            { "dataRoot", Path.Combine(proofParent, "data") },
            { "backupRoot", Path.Combine(proofParent, "backup") },
            { "privateProfileKeyRoot", Path.Combine(proofParent, "private-profiles") },
            { "forbiddenRoots", forbidden }
        };
        // Throws if the template has no "recipe". Add also throws if the recipe already holds
        // "roots".
        var recipe = (Dictionary<string, object>)capsule["recipe"];
        recipe.Add("roots", roots);
        object value;
        // With bootstrapV2 present, the template's flags and whole limits block are replaced:
        // files 50000, directories 4096, one file 8 GiB (8589934592), total 64 GiB (68719476736),
        // database 16 GiB (17179869184).
        if (recipe.TryGetValue("bootstrapV2", out value))
        {
            var bootstrap = (Dictionary<string, object>)value;
            recipe["installationMode"] = "online-only";
            bootstrap["bootstrapV2ApplyEnabled"] = false;
            bootstrap["onlinePartialReadsEnabled"] = true;
            bootstrap["onlineReadStoreEnabled"] = true;
            recipe["limits"] = new Dictionary<string, object>
            {
                { "maxFiles", 50000 },
                { "maxDirectories", 4096 },
                { "maxFileBytes", 8589934592L },
                { "maxTotalBytes", 68719476736L },
                { "maxDatabaseBytes", 17179869184L }
            };
        }
        // Copies the entries of roots, then adds three keys. A duplicate key here would throw.
        var program = new Dictionary<string, object>(roots)
        {
            { "allowedInstallParent", proofParent },
            { "programRoot", Path.Combine(proofParent, "program") },
            { "expectedManifestSha256", manifestSha256 }
        };
        var outer = new Dictionary<string, object>
        {
            { "format", "worklink-v02-windows-launch-capsule-v1" },
            { "program", program },
            { "recipe", recipe },
            { "serverOrigin", capsule["serverOrigin"] }
        };
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(serializer.Serialize(outer)));
    }
}

internal static class BuildTrust
{
    internal const string TemplateBase64 =
"ewogICJmb3JtYXQiOiAid29ya2xpbmstdjAyLXdpbmRvd3MtY29ubmVjdGlvbi10ZW1wbGF0ZS12MSIsCiAgInJlY2lwZSI6IHsKICAgICJmb3JtYXQiOiAid29ya2xpbmstdjAyLWluc3RhbGxhdGlvbi1yZWNpcGUtdjEiLAogICAgImZlYXR1cmUiOiAidjAuMi4wIiwKICAgICJwcm9qZWN0TmFtZSI6ICJ3b3JrbGluay1wcm9kIiwKICAgICJwcm9qZWN0UmVmIjogImJjeHl0aGNqZGlzeHFrd2h4aGN1IiwKICAgICJhY2NvdW50IjogewogICAgICAiZmVhdHVyZSI6ICJ2MC4yLjAiLAogICAgICAicHJvamVjdE5hbWUiOiAid29ya2xpbmstcHJvZCIsCiAgICAgICJwcm9qZWN0UmVmIjogImJjeHl0aGNqZGlzeHFrd2h4aGN1IiwKICAgICAgInVybCI6ICJodHRwczovL2JjeHl0aGNqZGlzeHFrd2h4aGN1LnN1cGFiYXNlLmNvIiwKICAgICAgInB1Ymxpc2hhYmxlS2V5IjogInNiX3B1Ymxpc2hhYmxlX0ZINVFiWEcxSFJyTllPaEhPbzlCTWdfZVI1VXlZZXgiCiAgICB9LAogICAgImxpbWl0cyI6IHsKICAgICAgIm1heEZpbGVzIjogNTAwMDAsCiAgICAgICJtYXhEaXJlY3RvcmllcyI6IDE2Mzg0LAogICAgICAibWF4RmlsZUJ5dGVzIjogODU4OTkzNDU5MiwKICAgICAgIm1heFRvdGFsQnl0ZXMiOiA2ODcxOTQ3NjczNiwKICAgICAgIm1heERhdGFiYXNlQnl0ZXMiOiAxNzE3OTg2OTE4NAogICAgfSwKICAgICJtYXhCYXRjaGVzIjogOCwKICAgICJ0aW1lb3V0TXMiOiAzMDAwMCwKICAgICJkb2N1bWVudFNlcnZlciI6IHsKICAgICAgInNlcnZlck9yaWdpbiI6ICJodHRwczovL3dvcmtsaW5rLWFwaS04OTE5OTYwMDQ5MzAuYXNpYS1ub3J0aGVhc3QzLnJ1bi5hcHAiLAogICAgICAidGltZW91dE1zIjogMzAwMDAKICAgIH0sCiAgICAib2ZmbGluZUdyYW50U2VydmVyIjogewogICAgICAic2VydmVyT3JpZ2luIjogImh0dHBzOi8vd29ya2xpbmstYXBpLTg5MTk5NjAwNDkzMC5hc2lhLW5vcnRoZWFzdDMucnVuLmFwcCIsCiAgICAgICJ0aW1lb3V0TXMiOiAzMDAwMAogICAgfSwKICAgICJvcmRlclNlcnZlciI6IHsKICAgICAgInNlcnZlck9yaWdpbiI6ICJodHRwczovL3dvcmtsaW5rLWFwaS04OTE5OTYwMDQ5MzAuYXNpYS1ub3J0aGVhc3QzLnJ1bi5hcHAiLAogICAgICAidGltZW91dE1zIjogMzAwMDAKICAgIH0sCiAgICAic2NoZWR1bGVTZXJ2ZXIiOiB7CiAgICAgICJzZXJ2ZXJPcmlnaW4iOiAiaHR0cHM6Ly93b3JrbGluay1hcGktODkxOTk2MDA0OTMwLmFzaWEtbm9ydGhlYXN0My5ydW4uYXBwIiwKICAgICAgInRpbWVvdXRNcyI6IDMwMDAwCiAgICB9LAogICAgImVudGl0eVNlcnZlciI6IHsKICAgICAgInNlcnZlck9yaWdpbiI6ICJodHRwczovL3dvcmtsaW5rLWFwaS04OTE5OTYwMDQ5MzAuYXNpYS1ub3J0aGVhc3QzLnJ1bi5hcHAiLAogICAgICAidGltZW91dE1zIjogMzAwMDAKICAgIH0sCiAgICAiZGV2aWNlUmVjZWlwdFRydXN0IjogewogICAgICAia2V5c2V0IjogewogICAgICAgICJrZXlzZXRWZXJzaW9uIjogMSwKICAgICAgICAia2V5cyI6IFsKICAgICAgICAgIHsKICAgICAgICAgICAgImtleUlkIjogIndsLWVkMjU1MTktc2hhMjU2LXYxLnJlY2VpcHQtMjAyNjEwIiwKICAgICAgICAgICAgInB1YmxpY0tleUJhc2U2NFVybCI6ICJmZVpBQzhXZDA1MkZXbm1MNks4cEJYMGFGTVRCUUt2bTVvZ1I5aVJuNmFJIiwKICAgICAgICAgICAgIm5vdEJlZm9yZSI6ICIyMDI2LTEwLTE5VDA1OjEzOjA2LjAwMFoiLAogICAgICAgICAgICAibm90QWZ0ZXIiOiBudWxsLAogICAgICAgICAgICAic3RhdHVzIjogImFjdGl2ZSIsCiAgICAgICAgICAgICJwdXJwb3NlcyI6IFsKICAgICAgICAgICAgICAiYm9vdHN0cmFwX2F1dGhvcml0YXRpdmVfcHJvamVjdGlvbiIsCiAgICAgICAgICAgICAgImRldmljZV9ib290c3RyYXBfY29tcGxldGUiLAogICAgICAgICAgICAgICJkZXZpY2VfYm9vdHN0cmFwX2NvbXBsZXRlX3YyIiwKICAgICAgICAgICAgICAiZGV2aWNlX2Jvb3RzdHJhcF9tYW5pZmVzdCIsCiAgICAgICAgICAgICAgImRldmljZV9ib290c3RyYXBfc2VnbWVudCIsCiAgICAgICAgICAgICAgImRldmljZV9ib290c3RyYXBfc3RhcnQiLAogICAgICAgICAgICAgICJkZXZpY2VfYm9vdHN0cmFwX3N0YXJ0X3YyIiwKICAgICAgICAgICAgICAiZGV2aWNlX2RvY3VtZW50X2NoYW5nZXMiLAogICAgICAgICAgICAgICJkZXZpY2VfZG9jdW1lbnRfcmVzdWx0IiwKICAgICAgICAgICAgICAiZGV2aWNlX2hhbmRvZmZfY2hlY2twb2ludCIsCiAgICAgICAgICAgICAgImRldmljZV9oYW5kb2ZmX2hlYWQiLAogICAgICAgICAgICAgICJkZXZpY2Vfb2ZmbGluZV9hY2Nlc3MiLAogICAgICAgICAgICAgICJkZXZpY2Vfb3BlcmF0aW9uX3Jlc3VsdCIsCiAgICAgICAgICAgICAgImRldmljZV9wcmVzZXRfY2hhbmdlcyIsCiAgICAgICAgICAgICAgImRldmljZV9wcml2YXRlX3Byb2ZpbGVfY2hhbmdlcyIsCiAgICAgICAgICAgICAgImRldmljZV9wdWJsaWNfY2hhbmdlcyIsCiAgICAgICAgICAgICAgIm9mZmljZV9lcG9jaCIsCiAgICAgICAgICAgICAgIm9wZXJhdGlvbl9hY2siLAogICAgICAgICAgICAgICJyYXRlX3RhYmxlc19jb25mbGljdCIsCiAgICAgICAgICAgICAgIndvcmtlcl9wcm9maWxlX2NvbmZsaWN0IiwKICAgICAgICAgICAgICAid29ya2VyX3NjaGVkdWxlX2JhdGNoX2FjayIsCiAgICAgICAgICAgICAgIndvcmtlcl9zY2hlZHVsZV9iYXRjaF9jb25mbGljdCIsCiAgICAgICAgICAgICAgIndvcmtlcl9zY2hlZHVsZV9kYXRlZF9zbmFwc2hvdCIsCiAgICAgICAgICAgICAgIndvcmtlcl9zY2hlZHVsZV9zY2FsYXJfYWNrIgogICAgICAgICAgICBdLAogICAgICAgICAgICAiaW52YWxpZEFmdGVyIjogbnVsbAogICAgICAgICAgfQogICAgICAgIF0sCiAgICAgICAgImFuY2hvcktleXMiOiBbXSwKICAgICAgICAicmV2b2tlZFJlY2VpcHRJZHMiOiBbXSwKICAgICAgICAicmV2b2tlZFBheWxvYWRTaGEyNTZzIjogW10KICAgICAgfSwKICAgICAgIm1pbmltdW1LZXlzZXRWZXJzaW9uIjogMSwKICAgICAgInBpbm5lZEtleXNldFNoYTI1NiI6ICIxZTg3ZTg1NjhlYmNhZTZkOTgyYzA4NDBiZTVjZGIzM2YzMTAyYjEzZGJiMmRmNzJjZDkxN2MwNGZiYTIzZDRjIgogICAgfSwKICAgICJib290c3RyYXBWMiI6IHsKICAgICAgImJvb3RzdHJhcFYyQXBwbHlFbmFibGVkIjogdHJ1ZSwKICAgICAgIm9ubGluZVBhcnRpYWxSZWFkc0VuYWJsZWQiOiB0cnVlLAogICAgICAib25saW5lUmVhZFN0b3JlRW5hYmxlZCI6IHRydWUsCiAgICAgICJzZXJ2ZXJPcmlnaW4iOiAiaHR0cHM6Ly93b3JrbGluay1hcGktODkxOTk2MDA0OTMwLmFzaWEtbm9ydGhlYXN0My5ydW4uYXBwIgogICAgfQogIH0sCiAgInNlcnZlck9yaWdpbiI6ICJodHRwczovL3dvcmtsaW5rLWFwaS04OTE5OTYwMDQ5MzAuYXNpYS1ub3J0aGVhc3QzLnJ1bi5hcHAiCn0K";
  internal const string ProofParentBase64 = "";
  internal const string ManifestSha256 = "8a3cc5b597496999912b48535319e2194d9695195de523a945aa1d609dc38b58";
  internal const string NodeSha256 = "3602f2bb1a10f2cbab4c36886218a33c1ab3db87290e73b033c46c77147d0237";
  internal static readonly string[][] Dependencies = new[]
  {
        new[] { "Microsoft.Web.WebView2.Core.dll", "d60e6e94245078cb56e44ebd5f360dc04bf18e460136be93bfc4cfca43b98505" },
        new[] { "Microsoft.Web.WebView2.WinForms.dll", "6a9e6856f23c463783c3afb0ca5d78f56324c86657162ccb16d5227b3233b32a" },
        new[] { "WebView2Loader.dll", "3426dcc55fdfb8b5e7ac623cf33b4ccf283fbf68a0c5a65bddfdb4d749a8abee" }
    };

  /// <summary>
  /// Rebuilt on every read, so each access parses the template and checks the pin again.
  /// </summary>
  internal static string CapsuleBase64
  {
    get { return CompiledWindowRoots.Bind(TemplateBase64, ProofParentBase64, ManifestSha256); }
  }
}

/// <summary>
/// Holds the chosen runtime folder and keeps its binaries open for reading. Null means the runtime
/// WebView2 finds by itself, with no files held.
/// </summary>
internal sealed class WebViewRuntimeSelection : IDisposable
{
    internal readonly string BrowserExecutableFolder;
    private readonly List<FileStream> locks;

    internal WebViewRuntimeSelection(string folder, List<FileStream> files)
    {
        this.BrowserExecutableFolder = folder;
        this.locks = files;
    }

    /// <summary>
    /// Can be called twice; the list is emptied after the first call.
    /// </summary>
    public void Dispose()
    {
        foreach (FileStream file in this.locks) file.Dispose();
        this.locks.Clear();
    }
}

internal static class WebViewRuntimeLocator
{
    /// <summary>
    /// WebView2 reads WEBVIEW2_* variables to change which runtime it uses, so any non-empty one
    /// stops start-up.
    /// </summary>
    internal static WebViewRuntimeSelection Find()
    {
        foreach (DictionaryEntry item in Environment.GetEnvironmentVariables())
        {
            if (((string)item.Key).StartsWith("WEBVIEW2_", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty((string)item.Value))
                throw new InvalidOperationException("V02_WINDOWS_BROWSER_OVERRIDE_REJECTED");
        }
        return Select(
            delegate(string folder) { return CoreWebView2Environment.GetAvailableBrowserVersionString(folder); },
            Candidates,
            VerifyCandidate);
    }

    /// <summary>
    /// Prefers the runtime WebView2 reports for a null folder. Otherwise it tries candidates in the
    /// order given and keeps the first that passes verify and reports a version equal to its folder
    /// name, for example folder 120.0.2210.91 and report 120.0.2210.91.
    /// </summary>
    internal static WebViewRuntimeSelection Select(
        Func<string, string> query,
        Func<List<string>> candidates,
        Func<string, WebViewRuntimeSelection> verify)
    {
        try
        {
            // Returns only on a non-empty version string. A not-found error falls through to the
            // candidate folders.
            if (!string.IsNullOrEmpty(query(null))) return new WebViewRuntimeSelection(null, new List<FileStream>());
        }
        catch (WebView2RuntimeNotFoundException) { }
        var folders = candidates();
        foreach (string folder in folders)
        {
            WebViewRuntimeSelection selected = verify(folder);
            if (selected == null) continue;
            try
            {
                Version reported;
                string reportedVersion = query(folder);
                if (Version.TryParse(reportedVersion, out reported) &&
                    reported.Equals(new Version(Path.GetFileName(folder))))
                    return selected;
            }
            catch (WebView2RuntimeNotFoundException) { }
            catch { selected.Dispose(); throw; }
            selected.Dispose();
        }
        // An empty list yields a runtime-not-found error. Folders that were found but all refused
        // yield V02_WEBVIEW_FALLBACK_REJECTED.
        if (folders.Count != 0) throw new InvalidOperationException("V02_WEBVIEW_FALLBACK_REJECTED");
        throw new WebView2RuntimeNotFoundException();
    }

    /// <summary>
    /// Accepts exactly four dot-separated parts of 1 to 5 digits, and not 0.0.0.0. Five digits stay
    /// below int range, so the later new Version calls cannot fail.
    /// </summary>
    internal static bool NumericVersion(string value)
    {
        Version parsed;
        return value != null &&
               System.Text.RegularExpressions.Regex.IsMatch(value, "\\A[0-9]{1,5}\\.[0-9]{1,5}\\.[0-9]{1,5}\\.[0-9]{1,5}\\z") &&
               Version.TryParse(value, out parsed) && parsed > new Version(0, 0, 0, 0);
    }

    /// <summary>
    /// Walks from the full path up to the drive root and rejects any existing part that is a
    /// reparse point. Parts that do not exist are skipped.
    /// </summary>
    internal static void NoLinks(string path)
    {
        for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("V02_WEBVIEW_LINK_REJECTED");
        }
    }

    /// <summary>
    /// In some process layouts the two Program Files folders are the same, so duplicates are
    /// dropped ignoring case. Empty folder paths are skipped.
    /// </summary>
    private static List<string> OfficialRoots()
    {
        var roots = new List<string>();
        foreach (Environment.SpecialFolder folder in new[] {
            Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            string programFiles = Environment.GetFolderPath(folder);
            if (!string.IsNullOrEmpty(programFiles))
            {
                string root = Path.GetFullPath(Path.Combine(
                    programFiles, "Microsoft", "EdgeWebView", "Application"));
                if (!roots.Exists(delegate(string item)
                {
                    return string.Equals(item, root, StringComparison.OrdinalIgnoreCase);
                })) roots.Add(root);
            }
        }
        return roots;
    }

    private static List<string> Candidates()
    {
        var folders = new List<string>();
        foreach (string root in OfficialRoots())
        {
            NoLinks(root);
            if (!Directory.Exists(root)) continue;
            string[] names = Directory.GetDirectories(root);
            // More than 128 entries stops start-up instead of scanning them.
            if (names.Length > 128) throw new InvalidOperationException("V02_WEBVIEW_INVENTORY_REJECTED");
            foreach (string folder in names)
                if (NumericVersion(Path.GetFileName(folder))) folders.Add(folder);
        }
        // Newest first: b is compared to a.
        folders.Sort(delegate(string a, string b)
        {
            return new Version(Path.GetFileName(b)).CompareTo(new Version(Path.GetFileName(a)));
        });
        return folders;
    }

    /// <summary>
    /// Throws if the folder is not a version-named child of an official root. Returns null if a
    /// required binary is missing or an .exe/.dll fails the signer check.
    /// </summary>
    private static WebViewRuntimeSelection VerifyCandidate(string folder)
    {
        if (!NumericVersion(Path.GetFileName(folder)) ||
            !OfficialRoots().Exists(delegate(string root)
            {
                return string.Equals(Path.GetDirectoryName(Path.GetFullPath(folder)), root,
                    StringComparison.OrdinalIgnoreCase);
            }))
        {
            throw new InvalidOperationException("V02_WEBVIEW_PATH_REJECTED");
        }
        NoLinks(folder);
        var files = new List<FileStream>();
        try
        {
            foreach (string required in new[] { "msedgewebview2.exe", "msedge.dll", "msedge_elf.dll" })
            {
                if (!File.Exists(Path.Combine(folder, required))) return null;
            }
            string[] entries = Directory.GetFiles(folder);
            // More than 256 files stops start-up.
            if (entries.Length > 256) throw new InvalidOperationException("V02_WEBVIEW_INVENTORY_REJECTED");
            foreach (string file in entries)
            {
                string extension = Path.GetExtension(file);
                if ((string.Equals(extension, ".dll", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase)))
                {
                    NoLinks(file);
                    // FileShare.Read lets others read the file but not write or delete it while
                    // the handle is open. The same handle is given to the signature check.
                    FileStream handle = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                    files.Add(handle);
                    if (!MicrosoftSignature(file, handle)) return null;
                }
            }
            var selected = new WebViewRuntimeSelection(folder, files);
            // Ownership of the handles passes to the selection; clearing the local keeps finally
            // from closing them.
            files = null;
            return selected;
        }
        finally { if (files != null) foreach (FileStream file in files) file.Dispose(); }
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        internal uint Size;
        internal IntPtr Policy;
        internal IntPtr Sip;
        internal uint UI;
        internal uint Revocation;
        internal uint Choice;
        internal IntPtr File;
        internal uint StateAction;
        internal IntPtr State;
        internal IntPtr Url;
        internal uint Flags;
        internal uint Context;
        internal IntPtr SignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile
    {
        internal uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] internal string Path;
        internal IntPtr Handle;
        internal IntPtr KnownSubject;
    }

    /// <summary>
    /// Requires a valid Authenticode signature for the open handle, then an exact, case-sensitive
    /// match of the signer certificate's subject. The runtime DLLs listed below may carry the
    /// compatibility-publisher subject, and prefs_enclave_x64.dll the enclave-signer subject.
    /// </summary>
    internal static bool MicrosoftSignature(string file, FileStream handle)
    {
        var signatureFile = new TrustFile
        {
            Size = (uint)Marshal.SizeOf(typeof(TrustFile)),
            Path = file,
            Handle = handle.SafeFileHandle.DangerousGetHandle()
        };
        IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));
        Marshal.StructureToPtr(signatureFile, pointer, false);
        var data = new TrustData
        {
            Size = (uint)Marshal.SizeOf(typeof(TrustData)),
            UI = 2,
            Choice = 1,
            File = pointer,
            StateAction = 1,
            Flags = 0x00003080,
        };
        // The generic Authenticode verify action. UI 2 shows no dialogs, Choice 1 checks a file,
        // and StateAction 1 opens state that is closed below.
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        try
        {
            // A handle of -1 means no window. Any nonzero result counts as unsigned.
            if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) return false;
            using (var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(file)))
            {
                string subjectName = certificate.Subject;
                if (string.Equals(subjectName, "CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US", StringComparison.Ordinal))
                    return true;
                string name = Path.GetFileName(file);
                if (Array.IndexOf(new[] {"concrt140.dll", "msvcp140_codecvt_ids.dll", "msvcp140.dll", "vccorlib140.dll", "vcruntime140_1.dll", "vcruntime140.dll"}, name) >= 0)
                    return string.Equals(subjectName, "CN=Microsoft Windows Software Compatibility Publisher, O=Microsoft Corporation, L=Redmond, S=Washington, C=US", StringComparison.Ordinal);
                return name == "prefs_enclave_x64.dll" && string.Equals(subjectName, "CN=Microsoft Corp Enclave Signer, O=Microsoft Corporation, L=Redmond, S=Washington, C=US", StringComparison.Ordinal);
            }
        }
        catch (System.Security.Cryptography.CryptographicException) { return false; }
        finally
        {
            // StateAction 2 closes the verify state. DestroyStructure frees the marshalled path
            // string before the block itself is freed.
            data.StateAction = 2;
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            Marshal.DestroyStructure(pointer, typeof(TrustFile));
            Marshal.FreeHGlobal(pointer);
        }
    }
}

internal static class WorkLinkVersion
{
    /// <summary>
    /// Keep all four values on the same release label.
    /// </summary>
    internal const string DisplayVersion = "0.2.20";
    internal const string AssemblyVersion = "0.2.20.0";
    internal const string WindowTitle = "소개노트 v0.2.20";
    internal const string SetupTitle = "소개노트 v0.2.20 설치";

    /// <summary>
    /// Accepts only 0.2.0 or 0.2 followed by exactly two digits, and returns the patch number:
    /// "0.2.20" gives 20 and "0.2.05" gives 5. "0.2.9" is rejected.
    /// </summary>
    internal static int ParsePatch(string label)
    {
        if (label == null || !System.Text.RegularExpressions.Regex.IsMatch(label, "\\A0\\.2\\.(0|[0-9]{2})\\z"))
            throw new InvalidOperationException("V02_RELEASE_LABEL_INVALID");
        return int.Parse(label.Substring(4), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Orders labels by patch number. It throws if either label is invalid.
    /// </summary>
    internal static int CompareLabels(string left, string right)
    {
        return ParsePatch(left).CompareTo(ParsePatch(right));
    }
}
