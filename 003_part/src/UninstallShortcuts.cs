/*
 * Finds shortcut files under the Desktop and Programs folders whose target lies within the install
 * parent and deletes them. Remove pins each folder's ancestors, then Preflight walks the folder
 * tree, pinning every directory, skipping reparse points and reading each .lnk file through a
 * handle. Target parses the bytes in memory with the shell's link object. A match is reopened with
 * delete access and checked again through that handle. Only after both folders have been walked
 * are the kept shortcuts deleted, with errors mapped through UninstallFileTree.Failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Microsoft.Win32.SafeHandles;

static partial class UninstallShortcuts {
    const long MaxShortcutBytes = 1048576L;
    const uint RawPath = 4u;

    [DllImport("shlwapi.dll", SetLastError=false)]
    static extern IntPtr SHCreateMemStream(byte[] bytes, uint length);

    /// <summary>
    /// Reads the shortcut through the entry's own handle rather than reopening by path, so the
    /// bytes parsed are those of the pinned file; returns null when the link has no path.
    /// </summary>
    internal static string Target(UninstallFileTree.Entry entry) {
        byte[] bytes;
        bool referenced = false;
        // The reference keeps the handle alive while a second, non-owning SafeFileHandle wraps the
        // same raw value, so disposing the FileStream does not close the entry's handle.
        entry.Handle.DangerousAddRef(ref referenced);
        try {
            using (SafeFileHandle view = new SafeFileHandle(entry.Handle.DangerousGetHandle(), false))
            using (FileStream source = new FileStream(view, FileAccess.Read)) {
                // Files over 1 MiB are rejected before any bytes are copied.
                if (source.Length > MaxShortcutBytes) {
                    throw new InvalidOperationException("V02_UNINSTALL_SHORTCUT_CAPACITY");
                }
                // Reading starts from the beginning whatever position the shared handle was left
                // at.
                source.Position = 0;
                using (MemoryStream copy = new MemoryStream()) {
                    source.CopyTo(copy);
                    bytes = copy.ToArray();
                }
            }
        } finally {
            if (referenced) { entry.Handle.DangerousRelease(); }
        }
        object link = new ShellLink();
        object stream = null;
        // A null pointer from SHCreateMemStream is treated as an allocation failure.
        IntPtr native = SHCreateMemStream(bytes, (uint) bytes.Length);
        try {
            if (native == IntPtr.Zero) { throw new OutOfMemoryException(); }
            stream = Marshal.GetObjectForIUnknown(native);
            ((IPersistStream) link).Load((IStream) stream);
            StringBuilder target = new StringBuilder(32768);
            ((IShellLinkW) link).GetPath(target, target.Capacity, IntPtr.Zero, RawPath);
            return target.Length == 0 ? null : target.ToString();
        } finally {
            if (stream != null) { Marshal.FinalReleaseComObject(stream); }
            // GetObjectForIUnknown adds its own reference, so the runtime wrapper and the raw
            // pointer from SHCreateMemStream are each released.
            if (native != IntPtr.Zero) { Marshal.Release(native); }
            Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>
    /// COM calls go by slot order, so these methods must stay in this order and none may be
    /// removed, even if unused.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW {
        void GetPath([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int count, IntPtr data, uint flags);
        void GetIDList(out IntPtr list);
        void SetIDList(IntPtr list);
        void GetDescription([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int count);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string text);
        void GetWorkingDirectory([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int count);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string path);
        void GetArguments([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int count);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string text);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int command);
        void SetShowCmd(int command);
        void GetIconLocation([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int count, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }

    [ComImport, Guid("00000109-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPersistStream {
        void GetClassID(out Guid classId);
        [PreserveSig] int IsDirty();
        void Load([MarshalAs(UnmanagedType.Interface)] IStream stream);
        void Save([MarshalAs(UnmanagedType.Interface)] IStream stream, [MarshalAs(UnmanagedType.Bool)] bool clear);
        void GetSizeMax(out long size);
    }

    static void Preflight(UninstallScope scope, string folder, UninstallFileTree.Pins directories, UninstallFileTree.Pins owned, HashSet<string> visited) {
        // The case-insensitive visited set keeps a folder reached twice, such as one folder under
        // the other, from being pinned and scanned again.
        if (!visited.Add(folder)) { return; }
        directories.Entries.Add(UninstallFileTree.PinDirectory(folder));
        foreach (string item in Directory.GetFileSystemEntries(folder)) {
            FileAttributes attributes = File.GetAttributes(item);
            // Unlike UninstallFileTree, reparse points here are skipped rather than rejected.
            if ((attributes & FileAttributes.ReparsePoint) != 0) { continue; }
            if ((attributes & FileAttributes.Directory) != 0) {
                Preflight(scope, item, directories, owned, visited);
                continue;
            }
            if (!String.Equals(Path.GetExtension(item), ".lnk", StringComparison.OrdinalIgnoreCase)) { continue; }
            bool ours;
            try {
                using (UninstallFileTree.Entry probe = UninstallFileTree.ReadFile(item, false)) {
                    ours = UninstallScope.Within(Target(probe), scope.InstallParent);
                }
            } catch (COMException) { continue; }
            if (!ours) { continue; }
            // The read-only probe is closed first; the file is then reopened with delete access
            // and its target checked again through this handle, so a file swapped between the two
            // opens fails with SHORTCUT_CHANGED instead of being deleted.
            UninstallFileTree.Entry link = UninstallFileTree.ReadFile(item, true);
            owned.Entries.Add(link);
            if (!UninstallScope.Within(Target(link), scope.InstallParent)) {
                throw new InvalidOperationException("V02_UNINSTALL_SHORTCUT_CHANGED");
            }
        }
    }

    internal static UninstallFileTree.Outcome Remove(UninstallScope scope) {
        using (UninstallFileTree.Pins parents = new UninstallFileTree.Pins(), directories = new UninstallFileTree.Pins(), owned = new UninstallFileTree.Pins()) {
            try {
                HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string folder in new string[] { scope.Desktop, scope.Programs }) {
                    // A folder whose parent chain is absent is skipped.
                    if (!UninstallFileTree.PinAncestors(Path.GetDirectoryName(folder), parents)) { continue; }
                    int before = directories.Entries.Count;
                    try { Preflight(scope, folder, directories, owned, visited); }
                    catch (Win32Exception error) { if (UninstallFileTree.Missing(error) && directories.Entries.Count == before) { continue; } else { throw; } }
                }
                // Only the kept shortcuts are deleted; the directories are just held open, and the
                // three Pins are disposed in reverse order: owned, directories, parents.
                foreach (UninstallFileTree.Entry entry in owned.Entries) {
                    UninstallFileTree.Delete(entry);
                }
                return UninstallFileTree.Outcome.Removed;
            } catch (Exception error) {
                return UninstallFileTree.Failure(error);
            }
        }
    }

    /// <summary>
    /// The shell's ShellLink COM class, used through the two interfaces above.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink { }
}
