/*
 * Removes uninstall targets (an install tree, stage directories, a temporary copy folder) by
 * opening each ancestor directory and each node of the target tree as a handle, rejecting any
 * reparse point, and holding those handles in Pins while deleting through them. RemoveExact pins
 * the ancestors, Preflight opens the tree parent-first, DeletionOrder walks that list backwards so
 * children go before parents and the installed executable, its directory and the install parent go
 * last, and Delete marks each handle for deletion and closes it. Errors become Busy or Refused
 * through Failure. Gone, StagesGone and TreeBytes reuse the same pinning to check for or measure a
 * tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

static class UninstallFileTree {
    const uint ReadAttributes = 0x80u, WriteAttributes = 0x100u, DeleteAccess = 0x10000u;
    const uint Read = 0x80000000u, Write = 0x40000000u, OpenExisting = 3u, OpenAlways = 4u;
    /// <summary>
    /// Every open passes both flags: backup semantics lets CreateFile open directories, and
    /// NoFollow opens a reparse point itself rather than its target, so Inspect sees the attribute
    /// and rejects it.
    /// </summary>
    const uint NoFollow = 0x00200000u, BackupSemantics = 0x02000000u;

    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string file, uint access, FileShare share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle file, out Information information);

    /// <summary>
    /// Treats these two native codes as the entry or its path being absent; callers report an
    /// absent target as already removed.
    /// </summary>
    internal static bool Missing(Win32Exception error) { return error.NativeErrorCode == 2 || error.NativeErrorCode == 3; }

    internal struct Information {
        internal FileAttributes Attributes;
        internal FILETIME Creation, Access, Write;
        internal uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        internal bool Directory { get { return (Attributes & FileAttributes.Directory) != 0; } }
        /// <summary>
        /// Joins the two 32-bit halves, e.g. SizeHigh 1 and SizeLow 16 give 4294967312.
        /// </summary>
        internal long Bytes { get { return (long) SizeHigh << 32 | SizeLow; } }
    }

    /// <summary>
    /// Every handle from Open passes through here, so a reparse point anywhere on a pinned path or
    /// in a pinned tree fails the whole operation.
    /// </summary>
    internal static Information Inspect(SafeFileHandle handle) {
        Information information;
        if (!GetFileInformationByHandle(handle, out information)) {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        if ((information.Attributes & FileAttributes.ReparsePoint) != 0) { throw new InvalidOperationException("V02_UNINSTALL_LINK_REJECTED"); }
        return information;
    }

    internal sealed class Entry : IDisposable {
        internal readonly SafeFileHandle Handle;
        internal readonly string PathName;
        internal readonly Information Info;
        internal Entry(SafeFileHandle handle, string path, Information info) { Handle = handle; PathName = path; Info = info; }
        public void Dispose() { Handle.Dispose(); }
    }

    internal sealed class Pins : IDisposable {
        internal readonly List<Entry> Entries = new List<Entry>();
        public void Dispose() {
            for (int i = Entries.Count - 1; i >= 0; i--) { Entries[i].Dispose(); }
        }
    }

    /// <summary>
    /// ReadAttributes is always added so that GetFileInformationByHandle works even when the caller
    /// asks for no access (0u).
    /// </summary>
    static Entry Open(string file, uint access, FileShare share, uint creation) {
        SafeFileHandle handle = CreateFile(file, ReadAttributes | access, share, IntPtr.Zero, creation, BackupSemantics | NoFollow, IntPtr.Zero);
        if (handle.IsInvalid) {
            // The error is read before Dispose so that closing the handle cannot overwrite it.
            int error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new Win32Exception(error);
        }
        try { return new Entry(handle, file, Inspect(handle)); }
        catch { handle.Dispose(); throw; }
    }

    internal static Entry ReadFile(string file, bool deleting) {
        // With deleting, delete and write-attribute access are added so Delete can later clear
        // ReadOnly and set the disposition through this handle; sharing only Read keeps others
        // from writing or deleting while it is held.
        Entry entry = Open(file, Read | (deleting ? DeleteAccess | WriteAttributes : 0u), FileShare.Read, OpenExisting);
        if (entry.Info.Directory) { entry.Dispose(); throw new InvalidOperationException("V02_UNINSTALL_FILE_REQUIRED"); }
        return entry;
    }

    internal static Entry WriteFile(string file) {
        Entry entry = Open(file, Read | Write, FileShare.None, OpenAlways);
        // Requires exactly one link, so writes cannot reach the same data under another name; the
        // entry is closed before throwing.
        if (entry.Info.Directory || entry.Info.Links != 1u) { entry.Dispose(); throw new InvalidOperationException("V02_UNINSTALL_FILE_REQUIRED"); }
        return entry;
    }

    /// <summary>
    /// Opens every level from the drive root down to directory; returns false if any level is
    /// absent, leaving already opened levels in pins for the caller to close.
    /// </summary>
    internal static bool PinAncestors(string directory, Pins pins) {
        Stack<string> ancestors = new Stack<string>();
        for (string path = UninstallScope.FullPath(directory); !String.IsNullOrEmpty(path); path = Path.GetDirectoryName(path)) {
            ancestors.Push(path);
        }
        // A Stack enumerates last-pushed first, so the root is opened first and the walk goes
        // downward.
        foreach (string path in ancestors) {
            Entry entry;
            // Sharing ReadWrite but not Delete means no one else can open these directories for
            // delete or rename while they are pinned.
            try { entry = Open(path, 0u, FileShare.ReadWrite, OpenExisting); }
            catch (Win32Exception error) {
                if (Missing(error)) { return false; }
                throw;
            }
            // Added before the directory check so that a non-directory entry is still closed when
            // pins is disposed.
            pins.Entries.Add(entry);
            if (!entry.Info.Directory) { throw new InvalidOperationException("V02_UNINSTALL_DIRECTORY_REQUIRED"); }
        }
        return true;
    }

    internal static Entry PinDirectory(string directory) {
        Entry entry = Open(directory, 0u, FileShare.Read, OpenExisting);
        if (!entry.Info.Directory) { entry.Dispose(); throw new InvalidOperationException("V02_UNINSTALL_DIRECTORY_REQUIRED"); }
        return entry;
    }

    /// <summary>
    /// Opens file and, for a directory, all its descendants, appending each to tree before its
    /// children, so the list is in parent-first order; each child is reopened by name and
    /// inspected, so a reparse-point child stops the walk.
    /// </summary>
    static void Preflight(string file, Pins tree, bool deleting) {
        Entry entry = Open(file, deleting ? DeleteAccess | WriteAttributes : 0u, FileShare.Read, OpenExisting);
        tree.Entries.Add(entry);
        // Delete clears ReadOnly on the file itself, which for a file with several links would
        // change it under its other names too, so such files are refused up front.
        if (deleting && !entry.Info.Directory && entry.Info.Links > 1u && (entry.Info.Attributes & FileAttributes.ReadOnly) != 0) {
            throw new InvalidOperationException("V02_UNINSTALL_READONLY_HARDLINK_REJECTED");
        }
        if (entry.Info.Directory) {
            foreach (string child in Directory.GetFileSystemEntries(file)) {
                Preflight(child, tree, deleting);
            }
        }
    }

    internal static void Delete(Entry entry) {
        // Reads fresh attributes through the handle instead of the cached Info, because they may
        // have changed since Preflight.
        Information information = Inspect(entry.Handle);
        if ((information.Attributes & FileAttributes.ReadOnly) != 0) {
            if (!information.Directory && information.Links > 1u) { throw new InvalidOperationException("V02_UNINSTALL_READONLY_HARDLINK_REJECTED"); }
            BasicInformation restore = new BasicInformation { Attributes = information.Attributes & ~FileAttributes.ReadOnly };
            // In the basic-information struct a zero attribute value means leave unchanged, so a
            // file whose only attribute was ReadOnly is set to Normal instead; the zero timestamps
            // likewise leave times untouched.
            if (restore.Attributes == 0) { restore.Attributes = FileAttributes.Normal; }
            if (!SetFileInformationByHandle(entry.Handle, 0, ref restore, (uint) Marshal.SizeOf(typeof(BasicInformation)))) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        // Marking the disposition only schedules removal; it happens when the handle is closed
        // below. A directory can only be removed once empty, which is why DeletionOrder puts
        // children first.
        Disposition dispose = new Disposition { Delete = 1 };
        if (!SetFileInformationByHandle(entry.Handle, 4, ref dispose, (uint) Marshal.SizeOf(typeof(Disposition)))) {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        entry.Dispose();
    }

    struct Disposition { internal byte Delete; }

    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool SetFileInformationByHandle(SafeFileHandle file, int kind, ref Disposition information, uint size);
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool SetFileInformationByHandle(SafeFileHandle file, int kind, ref BasicInformation information, uint size);
    struct BasicInformation { internal long Creation, Access, Write, Change; internal FileAttributes Attributes; }

    internal enum Outcome { Removed, Busy, Refused }

    /// <summary>
    /// Sorts a caught error: the listed native codes mean the object is in use and map to Busy,
    /// other native codes and tagged or I/O errors map to Refused, and anything else is rethrown
    /// wrapped so it escapes the caller's catch.
    /// </summary>
    internal static Outcome Failure(Exception error) {
        Win32Exception native = error as Win32Exception;
        if (native != null) {
            return native.NativeErrorCode == 5 || native.NativeErrorCode == 32 || native.NativeErrorCode == 33 || native.NativeErrorCode == 1224 || native.NativeErrorCode == 145 ? Outcome.Busy : Outcome.Refused;
        }
        if (error is IOException || error is UnauthorizedAccessException || (error is InvalidOperationException && error.Message.StartsWith("V02_UNINSTALL_", StringComparison.Ordinal))) { return Outcome.Refused; }
        throw new InvalidOperationException("V02_UNINSTALL_UNEXPECTED", error);
    }

    /// <summary>
    /// Returns Removed when the parent chain or the target itself is absent; the two Pins are
    /// disposed in reverse order, exact before parents.
    /// </summary>
    static Outcome RemoveExact(string target, UninstallScope install = null) {
        using (Pins parents = new Pins(), exact = new Pins()) {
            try {
                if (!PinAncestors(Path.GetDirectoryName(target), parents)) {
                    return Outcome.Removed;
                }
                try { Preflight(target, exact, true); }
                catch (Win32Exception error) { if (Missing(error) && exact.Entries.Count == 0) { return Outcome.Removed; } throw; }
                // DeletionOrder is lazy, so each Delete runs before the next entry is chosen, and
                // each child's handle is closed before its parent is marked.
                foreach (Entry entry in DeletionOrder(exact.Entries, install)) {
                    Delete(entry);
                }
                return Outcome.Removed;
            } catch (Exception error) {
                return Failure(error);
            }
        }
    }

    internal static Outcome RemoveInstall(UninstallScope scope, string target) {
        if (!UninstallScope.Exact(target, scope.InstallParent)) { return Outcome.Refused; }
        // Passing the scope lets DeletionOrder hold back the installed executable, its directory
        // and the install parent.
        return RemoveExact(target, scope);
    }

    internal static Outcome RemoveStage(UninstallScope scope, string target) {
        if (!scope.IsStage(target)) { return Outcome.Refused; }
        return RemoveExact(target, null);
    }

    internal static Outcome RemoveTempCopy(UninstallScope scope, string folder, string nonce) {
        // The executable inside folder is checked against nonce before the whole folder is
        // removed.
        if (!scope.IsTempCopy(Path.Combine(folder, UninstallScope.ExeName), nonce)) {
            return Outcome.Refused;
        }
        return RemoveExact(folder, null);
    }

    /// <summary>
    /// Sums the sizes of all files in the tree through pinned, no-access handles; an absent parent
    /// chain throws DirectoryNotFoundException, and checked throws OverflowException if the total
    /// exceeds a long.
    /// </summary>
    internal static long TreeBytes(string directory) {
        using (Pins ancestors = new Pins(), entries = new Pins()) {
            if (!PinAncestors(Path.GetDirectoryName(directory), ancestors)) { throw new DirectoryNotFoundException(); }
            Preflight(directory, entries, false);
            long total = 0;
            foreach (Entry entry in entries.Entries) { if (!entry.Info.Directory) { total = checked(total + entry.Info.Bytes); } }
            return total;
        }
    }

    internal static Outcome RemoveStages(UninstallScope scope) {
        using (Pins parents = new Pins()) {
            try {
                if (!PinAncestors(scope.TempRoot, parents)) { return Outcome.Removed; }
                // Stops at the first stage that is not Removed and leaves the rest untouched; each
                // RemoveStage pins TempRoot's ancestors again inside RemoveExact.
                foreach (string stage in Directory.GetDirectories(scope.TempRoot)) {
                    if (UninstallScope.StageName(Path.GetFileName(stage))) {
                        Outcome outcome = RemoveStage(scope, stage);
                        if (outcome != Outcome.Removed) { return outcome; }
                    }
                }
                return Outcome.Removed;
            } catch (Exception error) {
                return Failure(error);
            }
        }
    }

    /// <summary>
    /// True only when the parent chain or path is missing; an openable path gives false, and other
    /// errors, including a rejected reparse point, propagate.
    /// </summary>
    internal static bool Gone(string path) {
        using (Pins parents = new Pins()) {
            if (!PinAncestors(Path.GetDirectoryName(path), parents)) { return true; }
            try {
                using (Entry entry = Open(path, 0u, FileShare.ReadWrite, OpenExisting)) {
                    return false;
                }
            } catch (Win32Exception error) {
                if (Missing(error)) { return true; }
                throw;
            }
        }
    }

    internal static bool StagesGone(UninstallScope scope) {
        using (Pins parents = new Pins()) {
            if (!PinAncestors(scope.TempRoot, parents)) { return true; }
            // Only names are matched; stage directories are not opened here.
            foreach (string stage in Directory.GetDirectories(scope.TempRoot)) {
                if (UninstallScope.StageName(Path.GetFileName(stage))) { return false; }
            }
            return true;
        }
    }

    /// <summary>
    /// Walks the parent-first list backwards so children come before parents. With install, three
    /// entries are held back and yielded last in this order: e.g. for [A, A\x.exe, A\y] with
    /// A\x.exe installed, the order is A\y, A\x.exe, A.
    /// </summary>
    internal static IEnumerable<Entry> DeletionOrder(List<Entry> entries, UninstallScope install) {
        string ownedDirectory = install == null ? null : Path.GetDirectoryName(install.InstalledExe);
        Entry executable = null, exactDirectory = null, forcedParent = null;
        for (int i = entries.Count - 1; i >= 0; i--) {
            Entry entry = entries[i];
            if (install != null) {
                string full = UninstallScope.FullPath(entry.PathName);
                if (UninstallScope.Same(full, install.InstalledExe)) { executable = entry; continue; }
                if (UninstallScope.Same(full, ownedDirectory)) { exactDirectory = entry; continue; }
                if (UninstallScope.Same(full, install.InstallParent)) { forcedParent = entry; continue; }
            }
            yield return entry;
        }
        if (executable != null) {
            yield return executable;
        }
        if (exactDirectory != null) {
            yield return exactDirectory;
        }
        if (forcedParent != null) {
            yield return forcedParent;
        }
    }
}
