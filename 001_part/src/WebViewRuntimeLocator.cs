/*
 * Picks the WebView2 runtime the window will use and keeps its files open while it is in use. Find
 * refuses any non-empty WEBVIEW2_ environment variable, then Select prefers the runtime the system
 * already reports. Failing that, it walks version-named folders under the Program Files
 * EdgeWebView roots, newest first. A folder must pass path, link, inventory and signature checks,
 * and WebView2 must report the same version as the folder's name. The returned selection owns
 * read-shared handles on that folder's .dll and .exe files until it is disposed.
 */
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
/// Result of Select: a null folder means the system-reported runtime, otherwise a verified
/// fixed-version folder whose files stay open.
/// </summary>
internal sealed class WebViewRuntimeSelection : IDisposable
{
    internal readonly string BrowserExecutableFolder;
    /// <summary>
    /// Owned handles, opened with FileShare.Read so no other process can open these files for
    /// writing until Dispose.
    /// </summary>
    private readonly List<FileStream> locks;

    internal WebViewRuntimeSelection(string folder, List<FileStream> files)
    {
        this.BrowserExecutableFolder = folder;
        this.locks = files;
    }

    public void Dispose()
    {
        foreach (FileStream file in this.locks) file.Dispose();
        this.locks.Clear();
    }
}

internal static class WebViewRuntimeLocator
{
    internal static WebViewRuntimeSelection Find()
    {
        foreach (DictionaryEntry item in Environment.GetEnvironmentVariables())
        {
            // Any such variable set to a non-empty value stops the search before the runtime is
            // queried.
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
    /// The query, candidate list and verifier arrive as delegates; Find supplies
    /// CoreWebView2Environment's version query, Candidates and VerifyCandidate.
    /// </summary>
    internal static WebViewRuntimeSelection Select(
        Func<string, string> query,
        Func<List<string>> candidates,
        Func<string, WebViewRuntimeSelection> verify)
    {
        try
        {
            // A null folder asks about the installed runtime; any version string returned means no
            // folder is pinned and no files are locked.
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
                // Accepted only if the reported string parses and equals the folder name:
                // 120.0.2210.91 matches a folder named 120.0.2210.91, while 120.0.2210.90 or an
                // unparsable answer falls through and releases the locks.
                if (Version.TryParse(reportedVersion, out reported) &&
                    reported.Equals(new Version(Path.GetFileName(folder))))
                    return selected;
            }
            catch (WebView2RuntimeNotFoundException) { }
            catch { selected.Dispose(); throw; }
            selected.Dispose();
        }
        // Candidates existed but none was accepted, which is reported apart from having no runtime
        // at all.
        if (folders.Count != 0) throw new InvalidOperationException("V02_WEBVIEW_FALLBACK_REJECTED");
        throw new WebView2RuntimeNotFoundException();
    }

    internal static bool NumericVersion(string value)
    {
        Version parsed;
        return value != null &&
               System.Text.RegularExpressions.Regex.IsMatch(value, "\\A[0-9]{1,5}\\.[0-9]{1,5}\\.[0-9]{1,5}\\.[0-9]{1,5}\\z") &&
               Version.TryParse(value, out parsed) && parsed > new Version(0, 0, 0, 0);
    }

    internal static void NoLinks(string path)
    {
        // GetDirectoryName returns null at the root, ending the walk; for C:\a\b\c it checks c, b,
        // a and C:\ in that order.
        for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            // Parts that do not exist are skipped, so a path not yet created passes as long as no
            // existing ancestor is a reparse point.
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("V02_WEBVIEW_LINK_REJECTED");
        }
    }

    /// <summary>
    /// Application folders under both Program Files locations, with a case-insensitive duplicate
    /// dropped when both special folders resolve to the same path.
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
            // The root and its ancestors are checked for links even when the root itself is
            // absent.
            NoLinks(root);
            if (!Directory.Exists(root)) continue;
            string[] names = Directory.GetDirectories(root);
            if (names.Length > 128) throw new InvalidOperationException("V02_WEBVIEW_INVENTORY_REJECTED");
            foreach (string folder in names)
                if (NumericVersion(Path.GetFileName(folder))) folders.Add(folder);
        }
        folders.Sort(delegate(string a, string b)
        {
            return new Version(Path.GetFileName(b)).CompareTo(new Version(Path.GetFileName(a)));
        });
        return folders;
    }

    private static WebViewRuntimeSelection VerifyCandidate(string folder)
    {
        // The folder must be named as a version and sit directly under an official root; anything
        // else throws instead of returning null.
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
                // A folder missing any of these three files is skipped, not rejected.
                if (!File.Exists(Path.Combine(folder, required))) return null;
            }
            string[] entries = Directory.GetFiles(folder);
            if (entries.Length > 256) throw new InvalidOperationException("V02_WEBVIEW_INVENTORY_REJECTED");
            foreach (string file in entries)
            {
                string extension = Path.GetExtension(file);
                if ((string.Equals(extension, ".dll", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase)))
                {
                    NoLinks(file);
                    // Each handle joins the list before its signature check, so the finally block
                    // closes it too when the check fails.
                    FileStream handle = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                    files.Add(handle);
                    if (!MicrosoftSignature(file, handle)) return null;
                }
            }
            var selected = new WebViewRuntimeSelection(folder, files);
            // Ownership moves to the selection; clearing the local keeps the finally block from
            // closing the handles the selection now holds.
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
    /// WinVerifyTrust receives both the path and the caller's open handle through a TrustFile
    /// copied into unmanaged memory.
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
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        try
        {
            // A non-zero result rejects the file, and the finally block still runs.
            if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) return false;
            using (var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(file)))
            {
                string subjectName = certificate.Subject;
                // Subjects compare exactly and case-sensitively. The main Microsoft subject
                // accepts any file, the compatibility-publisher subject only the six named runtime
                // libraries, and the enclave-signer subject only prefs_enclave_x64.dll; file names
                // also compare case-sensitively.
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
            // This second call, with StateAction changed to 2, is made in every outcome, including
            // after a non-zero first result or an unreadable certificate.
            data.StateAction = 2;
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            // DestroyStructure frees the unmanaged string marshalled for Path; FreeHGlobal then
            // frees the block itself.
            Marshal.DestroyStructure(pointer, typeof(TrustFile));
            Marshal.FreeHGlobal(pointer);
        }
    }
}
