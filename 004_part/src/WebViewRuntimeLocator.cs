using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

/// <summary>One verified runtime candidate, with read-shared handles held
/// open on every executable or library in it until the selection is
/// disposed.</summary>
internal sealed class WebViewRuntimeSelection : IDisposable
{
    internal readonly string BrowserExecutableFolder;
    /// <summary>
    /// Owned by this selection once constructed; the caller no longer closes these streams.
    /// </summary>
    private readonly List<FileStream> locks;

    internal WebViewRuntimeSelection(string folder, List<FileStream> files)
    {
        BrowserExecutableFolder = folder;
        locks = files;
    }

    public void Dispose()
    {
        // Closing and then clearing the list makes a repeated Dispose do nothing.
        foreach (FileStream stream in locks) stream.Dispose();
        locks.Clear();
    }
}

internal static class WebViewRuntimeLocator
{
    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false)]
    private static extern int WinVerifyTrust(
        IntPtr window, ref Guid action, ref TrustData data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile
    {
        internal uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] internal string Path;
        internal IntPtr Handle;
        internal IntPtr KnownSubject;
    }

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

    /// <summary>Rejects any WEBVIEW2_ environment override, then selects a
    /// runtime. The returned selection holds read-shared handles on the
    /// verified folder's images.</summary>
    internal static WebViewRuntimeSelection Find()
    {
        // Any non-empty WEBVIEW2_* variable could redirect runtime
        // selection, so it is rejected whether or not its value names a
        // real folder.
        foreach (System.Collections.DictionaryEntry entry
            in Environment.GetEnvironmentVariables())
        {
            // The prefix match ignores case, so lower-case variants are also caught, while an
            // empty value is ignored.
            if (((string)entry.Key).StartsWith(
                    "WEBVIEW2_", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty((string)entry.Value))
            {
                throw new InvalidOperationException(
                    "V02_WINDOWS_BROWSER_OVERRIDE_REJECTED");
            }
        }
        return Select(
            CoreWebView2Environment.GetAvailableBrowserVersionString,
            Candidates,
            VerifyCandidate);
    }

    /// <summary>If the default query finds a runtime it is used as is.
    /// Otherwise verified candidates are tried newest to oldest, and one is
    /// accepted only when the version resolved for it equals its folder
    /// name; a candidate the resolver does not find does not hide the
    /// next one.</summary>
    internal static WebViewRuntimeSelection Select(
        Func<string, string> query,
        Func<List<string>> candidates,
        Func<string, WebViewRuntimeSelection> verify)
    {
        try
        {
            // A null folder uses the loader's default lookup, and such a selection holds no
            // handles.
            if (!string.IsNullOrEmpty(query(null)))
                return new WebViewRuntimeSelection(null, new List<FileStream>());
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Not installed at the default location: check the candidate
            // folders instead.
        }
        // A link or an oversized inventory throws here, which ends the run as rejected.
        List<string> found = candidates();
        foreach (string folder in found)
        {
            WebViewRuntimeSelection selection = verify(folder);
            // A null selection marks an incomplete or unsigned folder, which is skipped without
            // querying the resolver.
            if (selection == null) continue;
            try
            {
                string resolved = query(folder);
                Version version;
                // The folder name already passed NumericVersion, so it parses, and all four fields
                // must match, as in a folder named 120.0.2210.91 resolving to 120.0.2210.91.
                if (Version.TryParse(resolved, out version)
                    && version.Equals(new Version(Path.GetFileName(folder))))
                {
                    return selection;
                }
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Try the next newest verified folder.
            }
            catch
            {
                // Any other failure releases this folder's handles before it propagates.
                selection.Dispose();
                throw;
            }
            // A version mismatch or a not-found result releases the handles before the next folder
            // is tried.
            selection.Dispose();
        }
        // Folders existed but none both verified and matched, which counts as rejected rather than
        // not installed.
        if (found.Count > 0)
            throw new InvalidOperationException("V02_WEBVIEW_FALLBACK_REJECTED");
        throw new WebView2RuntimeNotFoundException();
    }

    /// <summary>Exactly four dotted numeric fields of one to five digits
    /// each, not all zero.</summary>
    internal static bool NumericVersion(string value)
    {
        // Five digits per field keeps each value within int range for Version, and \z, unlike $,
        // rejects a trailing newline.
        if (value == null
            || !Regex.IsMatch(
                value,
                @"\A[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}\z"))
        {
            return false;
        }
        Version version;
        return Version.TryParse(value, out version)
            && version > new Version(0, 0, 0, 0);
    }

    /// <summary>No component of the path may be a link, so the verified
    /// files cannot be redirected after the certificate checks.</summary>
    internal static void NoLinks(string path)
    {
        // Checks the path and every ancestor up to the drive root, where GetDirectoryName returns
        // null and ends the loop.
        string current = Path.GetFullPath(path);
        while (!string.IsNullOrEmpty(current))
        {
            // A component that does not exist is skipped, so a missing path passes.
            if ((File.Exists(current) || Directory.Exists(current))
                && (File.GetAttributes(current)
                    & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("V02_WEBVIEW_LINK_REJECTED");
            }
            current = Path.GetDirectoryName(current);
        }
    }

    /// <summary>x86 Program Files first, then Program Files; duplicate
    /// names canonicalize to one root.</summary>
    private static List<string> OfficialRoots()
    {
        List<string> roots = new List<string>();
        foreach (Environment.SpecialFolder folder in new[] {
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.ProgramFiles
        })
        {
            string programFiles = Environment.GetFolderPath(folder);
            if (string.IsNullOrEmpty(programFiles)) continue;
            string root = Path.GetFullPath(Path.Combine(
                programFiles, "Microsoft", "EdgeWebView", "Application"));
            // When both special folders resolve to the same directory, the root is kept once,
            // compared without case.
            if (!roots.Exists(p => string.Equals(p, root, StringComparison.OrdinalIgnoreCase)))
                roots.Add(root);
        }
        return roots;
    }

    /// <summary>Candidate order is by parsed numeric version, newest
    /// first.</summary>
    private static List<string> Candidates()
    {
        List<string> candidates = new List<string>();
        foreach (string root in OfficialRoots())
        {
            // The root and its ancestors are checked before the root is listed.
            NoLinks(root);
            if (!Directory.Exists(root)) continue;
            string[] folders = Directory.GetDirectories(root);
            // More than 128 entries rejects the whole inventory instead of truncating it.
            if (folders.Length > 128)
                throw new InvalidOperationException("V02_WEBVIEW_INVENTORY_REJECTED");
            foreach (string folder in folders)
            {
                // Only version-shaped names are kept, so the sort's Version constructor cannot
                // throw.
                if (!NumericVersion(Path.GetFileName(folder))) continue;
                candidates.Add(folder);
            }
        }
        candidates.Sort((a, b) => new Version(Path.GetFileName(b))
            .CompareTo(new Version(Path.GetFileName(a))));
        return candidates;
    }

    /// <summary>Verifies one candidate: a single official parent, the three
    /// host files present, no links, and a Microsoft signer on every
    /// executable and library. The returned selection keeps read-shared
    /// handles on every one of them. Returns null for an incomplete or
    /// rejected folder.</summary>
    private static WebViewRuntimeSelection VerifyCandidate(string folder)
    {
        // The name and immediate parent are checked again here, and a failure throws, aborting the
        // run instead of skipping the folder.
        if (!NumericVersion(Path.GetFileName(folder))
            || !OfficialRoots().Exists(
                p => string.Equals(Path.GetDirectoryName(Path.GetFullPath(folder)),
                    p, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("V02_WEBVIEW_PATH_REJECTED");
        }
        NoLinks(folder);
        List<FileStream> locks = new List<FileStream>();
        // Set only after the selection owns the streams, so the finally block closes them on every
        // other exit.
        bool transferred = false;
        try
        {
            string[] required = { "msedgewebview2.exe", "msedge.dll", "msedge_elf.dll" };
            foreach (string one in required)
            {
                // A missing host file means an incomplete folder, which yields null, not an error.
                if (!File.Exists(Path.Combine(folder, one))) return null;
            }
            string[] files = Directory.GetFiles(folder);
            if (files.Length > 256)
                throw new InvalidOperationException("V02_WEBVIEW_INVENTORY_REJECTED");
            foreach (string file in files)
            {
                string extension = Path.GetExtension(file);
                if (!string.Equals(extension, ".dll", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                NoLinks(file);
                // FileShare.Read admits other readers but blocks writing and deleting while the
                // handle is held.
                FileStream stream = new FileStream(
                    file, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The stream is added before verification so a rejection still closes it.
                locks.Add(stream);
                if (!MicrosoftSignature(file, stream)) return null;
            }
            WebViewRuntimeSelection selection =
                new WebViewRuntimeSelection(folder, locks);
            transferred = true;
            return selection;
        }
        finally
        {
            if (!transferred)
            {
                foreach (FileStream stream in locks) stream.Dispose();
            }
        }
    }

    /// <summary>Requires a valid Authenticode signature whose signer is
    /// Microsoft Corporation. The Visual C++ runtime images may instead be
    /// signed by the Windows Software Compatibility Publisher, and the
    /// preferences enclave image by the enclave signer.</summary>
    internal static bool MicrosoftSignature(string file, FileStream handle)
    {
        TrustFile subject = new TrustFile
        {
            Size = (uint)Marshal.SizeOf(typeof(TrustFile)),
            Path = file,
            // Verification reads the handle already held open.
            Handle = handle.SafeFileHandle.DangerousGetHandle()
        };
        IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));
        Marshal.StructureToPtr(subject, pointer, false);
        TrustData trust = new TrustData
        {
            Size = (uint)Marshal.SizeOf(typeof(TrustData)),
            UI = 2,            // WTD_UI_NONE: no dialogs
            Choice = 1,        // WTD_CHOICE_FILE
            File = pointer,
            StateAction = 1,   // WTD_STATEACTION_VERIFY
            Flags = 0x00003080 // chain revocation without root, cached URLs only, no MD2/MD4
        };
        Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        try
        {
            // INVALID_HANDLE_VALUE is the required HWND pseudo-window.
            if (WinVerifyTrust(new IntPtr(-1), ref action, ref trust) != 0)
                return false;
            // WinVerifyTrust has already validated the chain, and this reads the signer
            // certificate for the exact ordinal subject comparison.
            using (X509Certificate2 certificate = new X509Certificate2(
                X509Certificate.CreateFromSignedFile(file)))
            {
                string subjectName = certificate.Subject;
                if (string.Equals(
                    subjectName,
                    "CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US",
                    StringComparison.Ordinal))
                {
                    return true;
                }
                string name = Path.GetFileName(file);
                // Visual C++ runtime images shipped with the browser.
                string[] tooling = {
                    "concrt140.dll", "msvcp140_codecvt_ids.dll",
                    "msvcp140.dll", "vccorlib140.dll",
                    "vcruntime140_1.dll", "vcruntime140.dll"
                };
                // The lookup is case-sensitive, so the file name must match the listed spelling.
                if (Array.IndexOf(tooling, name) >= 0)
                {
                    return string.Equals(subjectName,
                        "CN=Microsoft Windows Software Compatibility Publisher, O=Microsoft Corporation, L=Redmond, S=Washington, C=US",
                        StringComparison.Ordinal);
                }
                // Any other signer rejects the image.
                return name == "prefs_enclave_x64.dll"
                    && string.Equals(subjectName,
                        "CN=Microsoft Corp Enclave Signer, O=Microsoft Corporation, L=Redmond, S=Washington, C=US",
                        StringComparison.Ordinal);
            }
        }
        catch (CryptographicException)
        {
            // An unreadable signature counts as unsigned.
            return false;
        }
        finally
        {
            // Close runs even after a failed verify, and its result is ignored.
            trust.StateAction = 2; // WTD_STATEACTION_CLOSE
            WinVerifyTrust(new IntPtr(-1), ref action, ref trust);
            // DestroyStructure frees the marshaled path string before the block itself is freed.
            Marshal.DestroyStructure(pointer, typeof(TrustFile));
            Marshal.FreeHGlobal(pointer);
        }
    }
}
