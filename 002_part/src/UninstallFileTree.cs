/*
 * Removes directory trees and files on Windows by working through open handles rather than paths.
 * PinAncestors opens every ancestor directory from the volume root down. Preflight then opens each
 * entry of the target tree, parent before children, and rejects reparse points. Delete marks each
 * entry delete-on-close and closes it, walking that list in reverse so children go before their
 * parents. Pins owns the open handles and releases them in reverse. The Remove methods turn
 * exceptions into an Outcome, and TreeBytes, Gone and StagesGone pin the same way to measure a
 * tree or test whether something exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SafeHandles = Microsoft.Win32.SafeHandles;

internal static class UninstallFileTree
{
    private const uint ReadAttributes = 0x80;
    private const uint WriteAttributes = 0x100;
    private const uint DeleteAccess = 0x00010000;
    private const uint Read = 0x80000000;
    private const uint Write = 0x40000000;
    private const uint OpenExisting = 3;
    private const uint OpenAlways = 4;
    /// <summary>
    /// Opens a reparse point itself rather than its target, so Inspect sees the ReparsePoint
    /// attribute and can reject it.
    /// </summary>
    private const uint NoFollow = 0x00200000;
    /// <summary>
    /// Required for CreateFile to return a handle to a directory at all.
    /// </summary>
    private const uint BackupSemantics = 0x02000000;

    [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeHandles.SafeFileHandle CreateFile(string file, uint access, FileShare share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeHandles.SafeFileHandle file, out Information information);

    [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeHandles.SafeFileHandle file, int kind, ref Disposition information, uint size);

    [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeHandles.SafeFileHandle file, int kind, ref BasicInformation information, uint size);

    /// <summary>
    /// Treats Win32 file-not-found (2) and path-not-found (3) as "already absent".
    /// </summary>
    internal static bool Missing(Win32Exception error)
    {
        return error.NativeErrorCode == 2 || error.NativeErrorCode == 3;
    }

    /// <summary>
    /// Because Open passes NoFollow, a symlink or junction anywhere on a pinned path throws here
    /// instead of being traversed.
    /// </summary>
    internal static Information Inspect(SafeHandles.SafeFileHandle handle)
    {
        Information information;
        if (!GetFileInformationByHandle(handle, out information)) throw new Win32Exception(Marshal.GetLastWin32Error());
        if ((information.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("V02_UNINSTALL_LINK_REJECTED");
        return information;
    }

    private static Entry Open(string file, uint access, FileShare share, uint creation)
    {
        // ReadAttributes is always added so that Inspect's GetFileInformationByHandle call can
        // succeed even when the caller asks for access 0.
        SafeHandles.SafeFileHandle handle = CreateFile(file, ReadAttributes | access, share, IntPtr.Zero, creation, NoFollow | BackupSemantics, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            int error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new Win32Exception(error);
        }
        // If Inspect throws, the handle would otherwise leak, so it is closed before rethrowing.
        try
        {
            return new Entry(handle, file, Inspect(handle));
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    internal static Entry ReadFile(string file, bool deleting)
    {
        // When deleting, the handle also gets Delete and WriteAttributes access, which Delete
        // needs to clear ReadOnly and set the disposition.
        Entry entry = Open(file, Read | (deleting ? DeleteAccess | WriteAttributes : 0), FileShare.Read, OpenExisting);
        if (entry.Info.Directory) { entry.Dispose(); throw new InvalidOperationException("V02_UNINSTALL_FILE_REQUIRED"); }
        return entry;
    }

    internal static Entry WriteFile(string file)
    {
        // OpenAlways creates the file if absent. FileShare.None makes the handle exclusive, and
        // Links != 1 refuses a file that has other hard-link names.
        Entry entry = Open(file, Read | Write, FileShare.None, OpenAlways);
        if (entry.Info.Directory || entry.Info.Links != 1) { entry.Dispose(); throw new InvalidOperationException("V02_UNINSTALL_FILE_REQUIRED"); }
        return entry;
    }

    internal static bool PinAncestors(string directory, Pins pins)
    {
        Stack<string> ancestors = new Stack<string>();
        // Walks up with GetDirectoryName until it returns null past the root. The stack then
        // yields root first: C:\a\b pushes C:\a\b, C:\a, C:\ and opens C:\, C:\a, C:\a\b.
        for (string path = UninstallScope.FullPath(directory); !String.IsNullOrEmpty(path); path = Path.GetDirectoryName(path)) ancestors.Push(path);
        foreach (string path in ancestors)
        {
            Entry entry;
            // Share ReadWrite without Delete keeps each ancestor from being renamed or removed
            // while pinned.
            try { entry = Open(path, 0, FileShare.ReadWrite, OpenExisting); }
            catch (Win32Exception error) { if (Missing(error)) return false; throw; }
            // The entry is added before the directory check so Pins still closes it if the check
            // throws.
            pins.Entries.Add(entry);
            if (!entry.Info.Directory) throw new InvalidOperationException("V02_UNINSTALL_DIRECTORY_REQUIRED");
        }
        return true;
    }

    internal static Entry PinDirectory(string directory)
    {
        Entry entry = Open(directory, 0, FileShare.Read, OpenExisting);
        if (!entry.Info.Directory) { entry.Dispose(); throw new InvalidOperationException("V02_UNINSTALL_DIRECTORY_REQUIRED"); }
        return entry;
    }

    private static void Preflight(string file, Pins tree, bool deleting)
    {
        // The parent is added before recursing, so tree.Entries lists T, T\d, T\d\f in discovery
        // order, and reverse order removes children first.
        Entry entry = Open(file, deleting ? DeleteAccess | WriteAttributes : 0, FileShare.Read, OpenExisting);
        tree.Entries.Add(entry);
        // A read-only file with several links is refused up front, because clearing its attribute
        // would change it for every link.
        if (deleting && !entry.Info.Directory && entry.Info.Links > 1 && (entry.Info.Attributes & FileAttributes.ReadOnly) != 0)
            throw new InvalidOperationException("V02_UNINSTALL_READONLY_HARDLINK_REJECTED");
        if (entry.Info.Directory) foreach (string child in Directory.GetFileSystemEntries(file)) Preflight(child, tree, deleting);
    }

    internal static void Delete(Entry entry)
    {
        // Re-reads attributes through the handle because they may have changed since Preflight.
        Information information = Inspect(entry.Handle);
        if ((information.Attributes & FileAttributes.ReadOnly) != 0)
        {
            if (!information.Directory && information.Links > 1) throw new InvalidOperationException("V02_UNINSTALL_READONLY_HARDLINK_REJECTED");
            BasicInformation basic = new BasicInformation { Attributes = information.Attributes & ~FileAttributes.ReadOnly };
            // In the basic-information struct, zero attributes (like zero times) means "leave
            // unchanged", so Normal is sent when only ReadOnly was set.
            if (basic.Attributes == 0) basic.Attributes = FileAttributes.Normal;
            if (!SetFileInformationByHandle(entry.Handle, 0, ref basic, (uint)Marshal.SizeOf(typeof(BasicInformation))))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        // Information class 4 with this struct requests delete-on-close. The entry actually
        // disappears when its handle closes, so a directory still holding children fails here or
        // on close.
        Disposition disposition = new Disposition { Delete = 1 };
        if (!SetFileInformationByHandle(entry.Handle, 4, ref disposition, (uint)Marshal.SizeOf(typeof(Disposition))))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        // Pins later disposes this entry again, which SafeHandle tolerates.
        entry.Dispose();
    }

    internal enum Outcome { Removed = 0, Busy = 1, Refused = 2 }

    internal static Outcome Failure(Exception error)
    {
        Win32Exception win32 = error as Win32Exception;
        // The listed native codes map to Busy and any other Win32 error to Refused. This includes
        // codes 2 and 3, so a child vanishing mid-removal is Refused.
        if (win32 != null) return win32.NativeErrorCode == 5 || win32.NativeErrorCode == 32 || win32.NativeErrorCode == 33
            || win32.NativeErrorCode == 1224 || win32.NativeErrorCode == 145 ? Outcome.Busy : Outcome.Refused;
        if (error is IOException || error is UnauthorizedAccessException || (error is InvalidOperationException && error.Message.StartsWith("V02_UNINSTALL_", StringComparison.Ordinal))) return Outcome.Refused;
        // Any exception type not recognised here is rethrown wrapped, so callers of RemoveExact
        // can still see an exception.
        throw new InvalidOperationException("V02_UNINSTALL_UNEXPECTED", error);
    }

    /// <summary>
    /// The field order follows the Win32 by-handle file information layout and must not be
    /// rearranged.
    /// </summary>
    internal struct Information
    {
        internal FileAttributes Attributes;
        internal System.Runtime.InteropServices.ComTypes.FILETIME Creation;
        internal System.Runtime.InteropServices.ComTypes.FILETIME Access;
        internal System.Runtime.InteropServices.ComTypes.FILETIME Write;
        internal uint Volume;
        internal uint SizeHigh;
        internal uint SizeLow;
        internal uint Links;
        internal uint IndexHigh;
        internal uint IndexLow;
        internal bool Directory { get { return (Attributes & FileAttributes.Directory) != 0; } }
        /// <summary>
        /// Joins the two size halves: SizeHigh 1 and SizeLow 16 give 4294967312.
        /// </summary>
        internal long Bytes { get { return ((long)SizeHigh << 32) | SizeLow; } }
    }

    internal sealed class Entry : IDisposable
    {
        internal readonly SafeHandles.SafeFileHandle Handle;
        internal readonly string PathName;
        internal readonly Information Info;
        internal Entry(SafeHandles.SafeFileHandle handle, string path, Information info) { Handle = handle; PathName = path; Info = info; }
        public void Dispose() { Handle.Dispose(); }
    }

    internal sealed class Pins : IDisposable
    {
        internal readonly List<Entry> Entries = new List<Entry>();
        /// <summary>
        /// Releases in reverse order of opening, so children close before the directories that
        /// contain them.
        /// </summary>
        public void Dispose() { for (int index = Entries.Count - 1; index >= 0; index--) Entries[index].Dispose(); }
    }

    /// <summary>
    /// A lazy iterator over entries in reverse, except the installed executable, its directory and
    /// the install parent, which are held back and yielded last in that order. With a null install
    /// it is a plain reverse.
    /// </summary>
    internal static IEnumerable<Entry> DeletionOrder(List<Entry> entries, UninstallScope install)
    {
        Entry root = null;
        Entry directory = null;
        Entry executable = null;
        string installDirectory = install == null ? null : Path.GetDirectoryName(install.InstalledExe);
        for (int index = entries.Count - 1; index >= 0; index--)
        {
            Entry candidate = entries[index];
            if (install != null)
            {
                string path = UninstallScope.FullPath(candidate.PathName);
                if (UninstallScope.Same(path, install.InstalledExe)) { executable = candidate; continue; }
                if (UninstallScope.Same(path, installDirectory)) { directory = candidate; continue; }
                if (UninstallScope.Same(path, install.InstallParent)) { root = candidate; continue; }
            }
            yield return candidate;
        }
        if (executable != null) yield return executable;
        if (directory != null) yield return directory;
        if (root != null) yield return root;
    }

    private static Outcome RemoveExact(string target, UninstallScope install = null)
    {
        using (Pins ancestors = new Pins())
        using (Pins tree = new Pins())
        {
            try
            {
                // A missing ancestor means the target cannot exist, so that counts as Removed.
                if (!PinAncestors(Path.GetDirectoryName(target), ancestors)) return Outcome.Removed;
                try { Preflight(target, tree, true); }
                catch (Win32Exception error) { if (Missing(error) && tree.Entries.Count == 0) return Outcome.Removed; throw; }
                foreach (Entry entry in DeletionOrder(tree.Entries, install)) Delete(entry);
                return Outcome.Removed;
            }
            catch (Exception error) { return Failure(error); }
        }
    }

    internal static Outcome RemoveInstall(UninstallScope scope, string target)
    {
        // Only the install parent itself, compared with UninstallScope.Exact, may be removed this
        // way.
        if (!UninstallScope.Exact(target, scope.InstallParent)) return Outcome.Refused;
        return RemoveExact(target, scope);
    }
    internal static Outcome RemoveStage(UninstallScope scope, string target)
    {
        if (!scope.IsStage(target)) return Outcome.Refused;
        return RemoveExact(target);
    }
    internal static Outcome RemoveTempCopy(UninstallScope scope, string folder, string nonce)
    {
        // The folder is accepted only when its copy of the executable passes IsTempCopy with this
        // nonce.
        if (!scope.IsTempCopy(Path.Combine(folder, UninstallScope.ExeName), nonce)) return Outcome.Refused;
        return RemoveExact(folder);
    }

    internal static long TreeBytes(string directory)
    {
        using (Pins ancestors = new Pins())
        using (Pins pins = new Pins())
        {
            if (!PinAncestors(Path.GetDirectoryName(directory), ancestors)) throw new DirectoryNotFoundException();
            // With deleting false, entries are opened with only ReadAttributes, so measuring needs
            // no delete rights.
            Preflight(directory, pins, false);
            long bytes = 0;
            // Directory sizes are skipped, and checked turns an overflowing total into an
            // OverflowException.
            foreach (Entry entry in pins.Entries) if (!entry.Info.Directory) bytes = checked(bytes + entry.Info.Bytes);
            return bytes;
        }
    }

    internal static Outcome RemoveStages(UninstallScope scope)
    {
        using (Pins pin = new Pins())
        {
            try
            {
                // TempRoot and its ancestors stay pinned while each stage is removed. RemoveStage
                // pins its own ancestors again.
                if (!PinAncestors(scope.TempRoot, pin)) return Outcome.Removed;
                foreach (string parent in Directory.GetDirectories(scope.TempRoot))
                {
                    if (!UninstallScope.StageName(Path.GetFileName(parent))) continue;
                    Outcome outcome = RemoveStage(scope, parent);
                    // Stops at the first stage that is not removed and returns its outcome.
                    if (outcome != Outcome.Removed) return outcome;
                }
                return Outcome.Removed;
            }
            catch (Exception error) { return Failure(error); }
        }
    }

    internal static bool Gone(string path)
    {
        using (Pins ancestors = new Pins())
        {
            if (!PinAncestors(Path.GetDirectoryName(path), ancestors)) return true;
            Entry entry;
            // Opening successfully means the path still exists. The handle is closed at once, and
            // errors other than missing propagate.
            try { entry = Open(path, 0, FileShare.ReadWrite, OpenExisting); using (entry) return false; }
            catch (Win32Exception error) { if (Missing(error)) return true; throw; }
        }
    }

    internal static bool StagesGone(UninstallScope scope)
    {
        using (Pins pin = new Pins())
        {
            if (!PinAncestors(scope.TempRoot, pin)) return true;
            foreach (string parent in Directory.GetDirectories(scope.TempRoot))
                if (UninstallScope.StageName(Path.GetFileName(parent))) return false;
            return true;
        }
    }

    /// <summary>
    /// This layout is the Win32 basic file information struct. Leaving the times at zero keeps the
    /// existing timestamps.
    /// </summary>
    private struct BasicInformation
    {
        internal long Creation;
        internal long Access;
        internal long Write;
        internal long Change;
        internal FileAttributes Attributes;
    }

    /// <summary>
    /// A single byte matching the Win32 disposition struct's boolean. A value of 1 requests
    /// deletion.
    /// </summary>
    private struct Disposition
    {
        internal byte Delete;
    }
}
