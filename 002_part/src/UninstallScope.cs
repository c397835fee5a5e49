/*
 * Holds the uninstaller's path rules. A private constructor normalizes every root through
 * FullPath, and CurrentUser builds those roots from the per-user local application data, temp,
 * desktop and Start menu Programs folders plus the fixed uninstall registry key. The static
 * predicates then accept a path only if it is already in canonical form and equal to, or beneath,
 * one of those roots. ValidateTempArguments joins these checks for a run from a temp copy.
 */
using System;
using System.IO;
using System.Security.Cryptography;

internal sealed class UninstallScope {
    internal const string ExeName = "WorkLinkV02-Uninstall.exe";
    internal const string RegistryPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\WorkLinkV02";
    internal readonly string InstallParent;
    internal readonly string TempRoot;
    internal readonly string Desktop;
    internal readonly string Programs;
    internal readonly string RegistrySubKey;
    internal string InstalledExe { get { return Path.Combine(InstallParent, "program", ExeName); } }
    private UninstallScope(string parent, string temp, string desktop, string programs, string registry) {
        // Every root except the registry key passes through FullPath here. A bad folder therefore
        // throws V02_UNINSTALL_PATH_REJECTED at construction, and later comparisons can assume
        // canonical roots.
        InstallParent = FullPath(parent); TempRoot = FullPath(temp); Desktop = FullPath(desktop); Programs = FullPath(programs); RegistrySubKey = registry;
    }
    internal static UninstallScope CurrentUser() {
        return new UninstallScope(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WorkLinkV02"), Path.GetTempPath(), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs), RegistryPath);
    }
    internal static string FullPath(string path) {
        // Relative, empty and null inputs are refused before GetFullPath runs, so the result never
        // depends on the current directory.
        if (path == null || path.Length == 0 || !Path.IsPathRooted(path)) throw new InvalidOperationException("V02_UNINSTALL_PATH_REJECTED");
        string full = Path.GetFullPath(path);
        string root = Path.GetPathRoot(full);
        // Only a three-character drive root such as C:\ passes. UNC roots, any colon after index 2
        // (for example an alternate data stream suffix), double quotes and forward slashes all
        // throw.
        if (root.Length != 3 || root[1] != ':' || full.IndexOf(':', 2) >= 0 || full.Contains("\"") || full.Contains("/")) throw new InvalidOperationException("V02_UNINSTALL_PATH_REJECTED");
        // Trailing backslashes are trimmed unless that would cut into the root. For example, "C:\"
        // trims to "C:" (length 2, less than 3), so the root "C:\" is returned instead, while
        // "C:\A\\" becomes "C:\A".
        return full.TrimEnd('\\').Length < root.Length ? root : full.TrimEnd('\\');
    }
    internal static bool Same(string left, string right) { return string.Equals(left, right, StringComparison.OrdinalIgnoreCase); }
    internal static bool Exact(string path, string expected) {
        // Both checks are required. The raw text must already match, and so must its normalized
        // form, so non-canonical spellings such as "C:\A\..\A" or a trailing backslash are
        // rejected even though they resolve to the expected path.
        try { return Same(path, expected) && Same(FullPath(path), expected); } catch { return false; }
    }
    internal static bool Within(string path, string root) {
        // The added backslash keeps sibling names out. For example, C:\Root\X lies within C:\Root,
        // but C:\RootX does not.
        try { string full = FullPath(path); return Same(full, root) || full.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase); } catch { return false; }
    }
    internal static bool Nonce(string nonce) { return nonce != null && System.Text.RegularExpressions.Regex.IsMatch(nonce, "\\A[a-f0-9]{32}\\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant); }
    internal static bool StageName(string name) { return name != null && System.Text.RegularExpressions.Regex.IsMatch(name, "\\AWorkLinkV02-setup-stage-[a-f0-9]{32}\\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant); }
    /// <summary>
    /// Exact(path, FullPath(path)) demands that the path is already canonical. The parent must then
    /// equal TempRoot, and the leaf must be the fixed stage prefix followed by exactly 32 lowercase
    /// hex characters.
    /// </summary>
    internal bool IsStage(string path) { try { return Exact(path, FullPath(path)) && Same(Path.GetDirectoryName(path), TempRoot) && StageName(Path.GetFileName(path)); } catch { return false; } }
    internal bool IsTempCopy(string path, string nonce) { return Nonce(nonce) && Exact(path, Path.Combine(TempRoot, "WorkLinkV02-uninstall-" + nonce, ExeName)); }
    /// <summary>
    /// This accepts exactly three arguments: the literal flag, the exact install parent, and a
    /// nonce. That nonce must also name the temp folder holding this running executable.
    /// </summary>
    internal bool ValidateTempArguments(string self, string[] args) { return args != null && args.Length == 3 && args[0] == "--from-temp" && Exact(args[1], InstallParent) && IsTempCopy(self, args[2]); }
}
