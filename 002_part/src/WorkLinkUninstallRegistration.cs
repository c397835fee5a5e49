/*
 * Places the uninstaller executable under a pinned SHA-256 hash and writes or removes its per-user
 * uninstall registry entry. Both install paths feed InstallFile, which buffers the whole source,
 * checks its hash, writes it through UninstallFileTree handles while the parent folders stay
 * pinned, then reads it back and checks again. Write fills the key under HKCU from the scope;
 * RemoveLast deletes it only once the install and stage files are gone, so the entry outlives any
 * partial uninstall.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

internal static class WorkLinkUninstallRegistration
{
    internal static string Digest(Stream source)
    {
        // Returns lowercase hex without dashes, 64 characters for SHA-256, the same form
        // InstallFile requires of expectedHash.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(source)).Replace("-", "").ToLowerInvariant();
    }

    internal static void InstallUninstaller(string parent, Stream source, string expectedHash)
    {
        parent = UninstallScope.FullPath(parent);
        InstallFile(Path.Combine(parent, "program", UninstallScope.ExeName), source, expectedHash);
    }

    internal static void InstallUninstallerCopy(UninstallScope scope, string nonce, Stream source, string expectedHash)
    {
        // The nonce is checked before it becomes part of the temp folder name.
        if (!UninstallScope.Nonce(nonce)) throw new InvalidOperationException("V02_UNINSTALL_NONCE_REJECTED");
        InstallFile(Path.Combine(scope.TempRoot, "WorkLinkV02-uninstall-" + nonce, UninstallScope.ExeName), source, expectedHash);
    }

    private static void InstallFile(string file, Stream source, string expectedHash)
    {
        // The limit is 8 MiB (8,388,608 bytes); the check runs before each chunk is kept, so a
        // source of exactly that size passes and one more byte throws.
        const int maximumUninstaller = 8 * 1024 * 1024;
        if (expectedHash == null || !Regex.IsMatch(expectedHash, "\\A[a-f0-9]{64}\\z")) throw new InvalidOperationException("V02_SETUP_UNINSTALLER_PIN_REQUIRED");
        using (MemoryStream bytes = new MemoryStream())
        {
            byte[] buffer = new byte[8192];
            int count;
            while ((count = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                if (bytes.Length + count > maximumUninstaller) throw new InvalidOperationException("V02_SETUP_UNINSTALLER_CAPACITY");
                bytes.Write(buffer, 0, count);
            }
            // Hashing the buffered copy rather than the stream means the bytes written below are
            // exactly the bytes that were checked.
            bytes.Position = 0;
            if (Digest(bytes) != expectedHash) throw new InvalidOperationException("V02_SETUP_UNINSTALLER_CHANGED");
            using (UninstallFileTree.Pins ancestors = new UninstallFileTree.Pins())
            {
                if (!UninstallFileTree.PinAncestors(Path.GetDirectoryName(file), ancestors)) throw new DirectoryNotFoundException();
                using (UninstallFileTree.Entry entry = UninstallFileTree.WriteFile(file))
                using (FileStream output = new FileStream(entry.Handle, FileAccess.ReadWrite))
                {
                    // Truncates any earlier file so a shorter image leaves no old tail;
                    // Flush(true) pushes the data to disk before the readback hash.
                    output.SetLength(0);
                    bytes.Position = 0;
                    bytes.CopyTo(output);
                    output.Flush(true);
                    output.Position = 0;
                    if (Digest(output) != expectedHash) throw new InvalidOperationException("V02_SETUP_UNINSTALLER_READBACK_FAILED");
                }
            }
        }
    }

    internal static void Write(bool customerInstall, string parent)
    {
        if (!customerInstall) return;
        UninstallScope scope = UninstallScope.CurrentUser();
        // Only the current user's own install parent, compared with Exact, may be registered.
        if (!UninstallScope.Exact(parent, scope.InstallParent)) throw new InvalidOperationException("V02_SETUP_UNINSTALL_LOCATION_REJECTED");
        Write(scope, true);
    }

    internal static void Write(UninstallScope scope, bool customerInstall)
    {
        if (!customerInstall) return;
        // Rounds up to whole kilobytes: 1,025 bytes gives (1025 + 1023) / 1024 = 2.
        long estimatedKilobytes = (UninstallFileTree.TreeBytes(scope.InstallParent) + 1023) / 1024;
        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(scope.RegistrySubKey))
        {
            key.SetValue("DisplayName", "소개노트", Microsoft.Win32.RegistryValueKind.String);
            key.SetValue("DisplayVersion", "0.2.20", Microsoft.Win32.RegistryValueKind.String);
            key.SetValue("Publisher", "torleNia", Microsoft.Win32.RegistryValueKind.String);
            key.SetValue("DisplayIcon", Path.Combine(scope.InstallParent, "window", "WorkLinkV02.exe") + ",0", Microsoft.Win32.RegistryValueKind.String);
            key.SetValue("InstallLocation", scope.InstallParent, Microsoft.Win32.RegistryValueKind.String);
            key.SetValue("UninstallString", "\"" + scope.InstalledExe + "\"", Microsoft.Win32.RegistryValueKind.String);
            key.SetValue("EstimatedSize", (int)Math.Min(estimatedKilobytes, UInt32.MaxValue), Microsoft.Win32.RegistryValueKind.DWord);
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
            key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
            key.SetValue("URLInfoAbout", "https://product.example", Microsoft.Win32.RegistryValueKind.String);
        }
    }

    internal static void RemoveLast(UninstallScope scope)
    {
        if (!UninstallFileTree.Gone(scope.InstallParent) || !UninstallFileTree.StagesGone(scope)) throw new IOException("V02_UNINSTALL_FILES_REMAIN");
        // DeleteSubKeyTree with false raises no error when the key is already gone, so a repeated
        // run can still finish.
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(scope.RegistrySubKey, false);
    }
}
