/*
 * Ensures that a folder holds one shortcut to the given executable and, once it does, tries to
 * delete a legacy link in the same folder. Ensure runs on an STA thread and leaves an existing
 * shortcut alone. Otherwise it saves a new link into a uniquely named placeholder and then moves
 * it to the final name, so no half-written link appears under that name. Legacy removal reads the
 * old link through an already opened handle, compares every field with fixed expected values, and
 * deletes it through that same handle only on an exact match. Outcomes come back as short state
 * and reason strings, not exceptions.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Creates only SoGae's dedicated Start menu shortcut. The shortcut is
/// written under a temporary name before it appears under its final name.
/// </summary>
internal static partial class SetupShortcuts {
  /// <summary>
  /// Shell change-notification codes for a created item and a changed folder; PATHW says the items
  /// are wide-character paths, which matches the Unicode import.
  /// </summary>
  private const int SHCNE_CREATE = 0x00000002;
  private const int SHCNE_UPDATEDIR = 0x00001000;
  private const UInt32 SHCNF_PATHW = 0x00000005;
  private const UInt32 SHCNF_FLUSHNOWAIT = 0x00003000;

  [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
  private static extern void SHChangeNotify(
    Int32 wEventId,
    UInt32 uFlags,
    String dwItem1,
    IntPtr dwItem2
  );

  /// <summary>
  /// Wraps a byte array in an in-memory IStream, so a link can be parsed from bytes already read
  /// instead of reopening its path.
  /// </summary>
  [DllImport("shlwapi.dll")]
  private static extern IntPtr SHCreateMemStream(
    Byte[] bytes,
    UInt32 length
  );

  /// <summary>
  /// SetLastError lets a failure be read with Marshal.GetLastWin32Error and turned into a
  /// Win32Exception for RemoveLegacy's error mapping.
  /// </summary>
  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern Boolean SetFileInformationByHandle(
    SafeFileHandle file,
    Int32 kind,
    ref Disposition information,
    UInt32 size
  );

  /// <summary>
  /// Ensure sets State to not-applicable, failed, skipped, existing or created; FileName holds the
  /// final name only for existing and created.
  /// </summary>
  internal sealed class Result {
    internal readonly String State;
    internal readonly String FileName;
    internal readonly Cleanup LegacyCleanup;

    /// <summary>
    /// Used where no legacy cleanup ran. For example, new Result("failed", "") carries
    /// Cleanup("not-attempted", "new-link-unavailable"), while "not-applicable" puts that word in
    /// both fields.
    /// </summary>
    internal Result(String state, String fileName) : this(
      state,
      fileName,
      new Cleanup(
        state == "not-applicable" ? "not-applicable" : "not-attempted",
        state == "not-applicable" ? "not-applicable" : "new-link-unavailable"
      )
    ) {}

    internal Result(String state, String fileName, Cleanup cleanup) {
      State = state;
      FileName = fileName;
      LegacyCleanup = cleanup;
    }
  }

  /// <summary>
  /// RemoveLegacy sets State to absent, kept, removed or failed; Reason names the check or error
  /// that decided it.
  /// </summary>
  internal sealed class Cleanup {
    internal readonly String State;
    internal readonly String Reason;
    internal Cleanup(String state, String reason) {
      State = state;
      Reason = reason;
    }
  }

  /// <summary>
  /// All fields are readonly, so this one instance can be shared by every caller.
  /// </summary>
  internal static readonly Result NotApplicable = new Result(
    "not-applicable",
    ""
  );

  /// <summary>
  /// Every path returns a Result instead of throwing: the catch maps any exception to failed, and
  /// the finally deletes a leftover placeholder.
  /// </summary>
  internal static Result Ensure(
    String exe,
    String workingDirectory,
    String folder
  ) {
    // Holds the placeholder path only while it exists and hasn't yet become the final shortcut;
    // the finally deletes it whenever it is non-null.
    String temporary = null;
    try {
      if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA) {
        // The shell link COM objects are used from an STA thread.
        Result result = null;
        // Runs the whole method again on a new STA thread and waits. The inner call passes the
        // apartment check, and its own catch turns failures into a Result.
        Thread thread = new Thread(delegate() {
          result = Ensure(exe, workingDirectory, folder);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return result;
      }

      // Normalizes both paths so that Targets can compare the link's absolute path with exe.
      exe = Path.GetFullPath(exe);
      workingDirectory = Path.GetFullPath(workingDirectory);
      // A null, empty or missing folder fails before anything is created.
      if (String.IsNullOrEmpty(folder) || !Directory.Exists(folder)) {
        return new Result("failed", "");
      }

      String finalName = "소개노트.lnk";
      String finalFile = Path.Combine(folder, finalName);
      // Missing lists the folder with the file name as the pattern, so a directory of that name
      // also counts as present.
      Boolean requiresCreation = Missing(finalFile);
      if (!requiresCreation) {
        // An entry that isn't a link to exe with empty arguments, or that can't be read, is left
        // untouched, and no legacy cleanup runs.
        if (!Targets(finalFile, exe)) {
          return new Result("skipped", "");
        }
        return new Result(
          "existing",
          finalName,
          RemoveLegacy(folder, exe, workingDirectory)
        );
      }

      // A random hex GUID in the name keeps the temporary link unique within the folder.
      String temporaryFile = Path.Combine(
        folder,
        ".WorkLink-" + Guid.NewGuid().ToString("N") + ".lnk"
      );

      // CreateNew throws instead of overwriting. temporary is set only after creation succeeds, so
      // the finally never deletes a file this call didn't create.
      using (FileStream placeholder = new FileStream(
        temporaryFile,
        FileMode.CreateNew,
        FileAccess.Write,
        FileShare.None
      )) {
        temporary = temporaryFile;
      }

      // Saves the link over the placeholder, then renames it. File.Move throws if the final name
      // appeared in the meantime, which ends as failed with the placeholder deleted.
      Write(temporary, exe, workingDirectory);
      File.Move(temporary, finalFile);
      // Cleared once the placeholder has become the final shortcut, so the finally no longer
      // treats it as leftover.
      temporary = null;

      // Notify both that exact file and its folder; UI refresh must never
      // block Setup.
      try {
        SHChangeNotify(
          SHCNE_CREATE,
          SHCNF_PATHW | SHCNF_FLUSHNOWAIT,
          finalFile,
          IntPtr.Zero
        );
        SHChangeNotify(
          SHCNE_UPDATEDIR,
          SHCNF_PATHW | SHCNF_FLUSHNOWAIT,
          folder,
          IntPtr.Zero
        );
      } catch {}

      // Legacy removal runs only after the new shortcut exists, so the old link is never removed
      // when no replacement was made.
      return new Result(
        "created",
        finalName,
        RemoveLegacy(folder, exe, workingDirectory)
      );
    } catch {
      // Any exception, including one from starting the thread or normalizing a path, becomes
      // failed with cleanup not attempted.
      return new Result("failed", "");
    } finally {
      if (temporary != null) {
        try { File.Delete(temporary); } catch {}
      }
    }
  }

  /// <summary>
  /// FinalReleaseComObject drops all of the wrapper's references at once, so the shell object is
  /// released without waiting for finalization.
  /// </summary>
  private static void Release(Object link) {
    if (link != null) Marshal.FinalReleaseComObject(link);
  }

  /// <summary>
  /// Builds a link to exe with exe's own icon at index 0, a fixed description and no arguments. The
  /// path and the empty arguments are what Targets checks on a later run.
  /// </summary>
  private static void Write(
    String file,
    String exe,
    String workingDirectory
  ) {
    Object persistObject = null;
    try {
      persistObject = new ShellLink();
      IShellLinkW link = (IShellLinkW)persistObject;
      link.SetPath(exe);
      link.SetWorkingDirectory(workingDirectory);
      link.SetIconLocation(exe, 0);
      link.SetDescription("소개노트");
      link.SetArguments("");

      IPersistFile persist = (IPersistFile)persistObject;
      // Save with remember true writes to file, which already exists as the empty placeholder.
      persist.Save(file, true);
    } finally {
      Release(persistObject);
    }
  }

  /// <summary>
  /// True when no file or directory in the parent folder matches the name.
  /// </summary>
  private static Boolean Missing(String file) {
    return Directory.GetFileSystemEntries(
      Path.GetDirectoryName(file),
      Path.GetFileName(file)
    ).Length == 0;
  }

  /// <summary>
  /// Loads the link with mode 0 (read) and accepts it only if it has no arguments and its raw path,
  /// made absolute, equals exe ignoring case. Any load or read error counts as not matching.
  /// </summary>
  private static Boolean Targets(
    String file,
    String exe
  ) {
    Object link = null;
    try {
      link = new ShellLink();
      ((IPersistFile)link).Load(file, 0);
      // 32768 characters covers the longest extended-length Windows path.
      StringBuilder path = new StringBuilder(32768);
      ((IShellLinkW)link).GetPath(
        path,
        path.Capacity,
        IntPtr.Zero,
        0x00000004 // SLGP_RAWPATH: inspect data, not an environment expansion.
      );
      StringBuilder arguments = new StringBuilder(32768);
      ((IShellLinkW)link).GetArguments(arguments, arguments.Capacity);
      return arguments.Length == 0
        && path.Length != 0
        && String.Equals(Path.GetFullPath(path.ToString()), exe, StringComparison.OrdinalIgnoreCase);
    } catch {
      return false;
    } finally {
      Release(link);
    }
  }

  /// <summary>
  /// Compares volume, file index, creation time, size, link count and attributes; RemoveLegacy uses
  /// this to confirm that the open handle still shows the file as it was first observed.
  /// </summary>
  private static Boolean SameIdentity(
    UninstallFileTree.Information first,
    UninstallFileTree.Information second
  ) {
    return first.Volume == second.Volume
      && first.IndexHigh == second.IndexHigh
      && first.IndexLow == second.IndexLow
      && first.Creation.dwHighDateTime == second.Creation.dwHighDateTime
      && first.Creation.dwLowDateTime == second.Creation.dwLowDateTime
      && first.Bytes == second.Bytes
      && first.Links == second.Links
      && first.Attributes == second.Attributes;
  }

  /// <summary>
  /// Checks the legacy link in this order: read-only, link count, field match, unchanged identity.
  /// The first failed check returns kept with its reason. Errors are mapped to absent, kept or
  /// failed instead of being thrown.
  /// </summary>
  private static Cleanup RemoveLegacy(
    String folder,
    String exe,
    String workingDirectory
  ) {
    String file = Path.Combine(folder, "WorkLink.lnk");
    try {
      using (UninstallFileTree.Pins pins = new UninstallFileTree.Pins()) {
        // A false result from pinning the folder's ancestors is reported as absent.
        if (!UninstallFileTree.PinAncestors(folder, pins)) {
          return new Cleanup("absent", "not-found");
        }
        // ReadFile supplies the handle and the observed Info that every later check and the delete
        // rely on.
        using (UninstallFileTree.Entry observation = UninstallFileTree.ReadFile(
          file,
          true
        )) {
          if ((observation.Info.Attributes & FileAttributes.ReadOnly) != 0) {
            return new Cleanup("kept", "read-only");
          }
          // A link count other than 1 means other names share this file's data, so the file is
          // kept.
          if (observation.Info.Links != 1) {
            return new Cleanup("kept", "multiple-links");
          }
          if (!MatchesLegacy(observation, exe, workingDirectory)) {
            return new Cleanup("kept", "customized");
          }
          // Re-reads the information from the same handle after the content check, so deletion
          // goes ahead only if none of the compared properties changed in between.
          if (!SameIdentity(observation.Info, UninstallFileTree.Inspect(
            observation.Handle
          ))) {
            return new Cleanup("kept", "identity-changed");
          }

          // Marks the file for deletion through the open handle, so exactly the inspected file is
          // removed, not whatever the path names later.
          Disposition disposition = new Disposition { Delete = 1 };
          if (!SetFileInformationByHandle(
            observation.Handle,
            4, // FileDispositionInfo
            ref disposition,
            (UInt32)Marshal.SizeOf(typeof(Disposition))
          )) {
            throw new Win32Exception(Marshal.GetLastWin32Error());
          }
          // Windows removes the link when its handle is closed.
          return new Cleanup("removed", "exact-match");
        }
      }
    } catch (Exception exception) {
      // Win32 codes 32 and 33 are sharing and lock violations (busy) and 5 is access denied;
      // UninstallFileTree.Missing decides which codes mean not found.
      Win32Exception win32 = exception as Win32Exception;
      if (win32 != null) {
        if (UninstallFileTree.Missing(win32)) return new Cleanup("absent", "not-found");
        if (win32.NativeErrorCode == 32 || win32.NativeErrorCode == 33) {
          return new Cleanup("kept", "busy");
        }
        return new Cleanup(
          "failed",
          win32.NativeErrorCode == 5
            ? "access-denied"
            : "io-error"
        );
      }
      // These two messages are matched by exact text, so they must stay identical to the ones
      // thrown elsewhere.
      if (exception is InvalidOperationException
        && exception.Message == "V02_UNINSTALL_LINK_REJECTED") {
        return new Cleanup("kept", "reparse-point");
      }
      if (exception is InvalidOperationException
        && exception.Message == "V02_UNINSTALL_FILE_REQUIRED") {
        return new Cleanup("kept", "not-file");
      }
      // COM errors, such as a link that won't parse, keep the file as invalid-link.
      if (exception is COMException) return new Cleanup("kept", "invalid-link");
      return new Cleanup(
        "failed",
        exception is UnauthorizedAccessException
          ? "access-denied"
          : "io-error"
      );
    }
  }

  /// <summary>
  /// Matches the one-byte BOOLEAN of FILE_DISPOSITION_INFO; Marshal.SizeOf yields 1, the size
  /// passed to the call.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct Disposition { internal Byte Delete; }

  /// <summary>
  /// Reads the link's bytes through the pinned handle, parses them in memory, and requires the
  /// path, working directory, icon, description, hotkey and show command to equal the expected
  /// legacy values, with no arguments.
  /// </summary>
  private static Boolean MatchesLegacy(
    UninstallFileTree.Entry entry,
    String exe,
    String workingDirectory
  ) {
    Byte[] bytes;
    // Wrap the pinned read handle without taking ownership of it, and bound
    // the stream size before reading.
    Boolean referenced = false;
    // AddRef keeps the SafeHandle from being closed while the clone borrows its raw value; the
    // finally releases it only if the add succeeded.
    entry.Handle.DangerousAddRef(ref referenced);
    try {
      using (SafeFileHandle clone = new SafeFileHandle(entry.Handle.DangerousGetHandle(), false))
      using (FileStream stream = new FileStream(clone, FileAccess.Read)) {
        // Empty files and files over 1 MiB (1048576 bytes) are rejected before any read.
        if (stream.Length <= 0 || stream.Length > 1048576) return false;
        using (MemoryStream captured = new MemoryStream()) {
          stream.CopyTo(captured);
          bytes = captured.ToArray();
          // The number of bytes read must equal the size recorded when the file was observed;
          // otherwise the content isn't compared at all.
          if (bytes.LongLength != entry.Info.Bytes) return false;
        }
      }
    } finally {
      if (referenced) entry.Handle.DangerousRelease();
    }
    Object link = null;
    Object streamObject = null;
    IntPtr unknown = IntPtr.Zero;
    try {
      // A zero pointer is raised as OutOfMemoryException, which RemoveLegacy maps to io-error.
      unknown = SHCreateMemStream(bytes, (UInt32)bytes.Length);
      if (unknown == IntPtr.Zero) throw new OutOfMemoryException();
      // GetObjectForIUnknown adds its own reference, so both the wrapper and the raw pointer are
      // released in the finally.
      streamObject = Marshal.GetObjectForIUnknown(unknown);
      link = new ShellLink();
      ((IPersistStream)link).Load((IStream)streamObject);
      IShellLinkW shortcut = (IShellLinkW)link;
      StringBuilder path = new StringBuilder(32768);
      // Uses the same raw-path flag as Targets, but here the stored path is compared as-is,
      // without GetFullPath.
      shortcut.GetPath(path, path.Capacity, IntPtr.Zero, 0x00000004);
      StringBuilder arguments = new StringBuilder(32768);
      shortcut.GetArguments(arguments, arguments.Capacity);
      StringBuilder working = new StringBuilder(32768);
      shortcut.GetWorkingDirectory(working, working.Capacity);
      StringBuilder icon = new StringBuilder(32768);
      Int32 iconIndex;
      shortcut.GetIconLocation(icon, icon.Capacity, out iconIndex);
      StringBuilder description = new StringBuilder(32768);
      shortcut.GetDescription(description, description.Capacity);
      Int16 hotKey;
      shortcut.GetHotkey(out hotKey);
      Int32 show;
      shortcut.GetShowCmd(out show);
      // Show command 1 is SW_SHOWNORMAL; the description must match exactly, case included, while
      // the paths ignore case.
      return String.Equals(path.ToString(), exe, StringComparison.OrdinalIgnoreCase)
        && arguments.Length == 0
        && String.Equals(working.ToString(), workingDirectory, StringComparison.OrdinalIgnoreCase)
        && String.Equals(icon.ToString(), exe, StringComparison.OrdinalIgnoreCase)
        && iconIndex == 0
        && String.Equals(description.ToString(), "WorkLink", StringComparison.Ordinal)
        && hotKey == 0
        && show == 1;
    } finally {
      if (streamObject != null) Marshal.FinalReleaseComObject(streamObject);
      if (unknown != IntPtr.Zero) Marshal.Release(unknown);
      if (link != null) Marshal.FinalReleaseComObject(link);
    }
  }

  /// <summary>
  /// Methods of these COM interfaces are called by vtable slot, so their order must match the
  /// native interface, including methods that are never called.
  /// </summary>
  [ComImport]
  [Guid("0000010b-0000-0000-c000-000000000046")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IPersistFile {
    void GetClassID(out Guid classId);
    [PreserveSig]
    Int32 IsDirty();
    /// <summary>
    /// mode is an STGM value; Targets passes 0, which is read access.
    /// </summary>
    void Load(
      [MarshalAs(UnmanagedType.LPWStr)] String file,
      UInt32 mode
    );
    void Save(
      [MarshalAs(UnmanagedType.LPWStr)] String file,
      [MarshalAs(UnmanagedType.Bool)] Boolean remember
    );
    void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] String file);
    void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out String file);
  }

  [ComImport]
  [Guid("00000109-0000-0000-c000-000000000046")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IPersistStream {
    void GetClassID(out Guid classId);
    [PreserveSig]
    Int32 IsDirty();
    void Load([MarshalAs(UnmanagedType.Interface)] IStream stream);
    void Save(
      [MarshalAs(UnmanagedType.Interface)] IStream stream,
      [MarshalAs(UnmanagedType.Bool)] Boolean clear
    );
    void GetSizeMax(out Int64 size);
  }

  /// <summary>
  /// Declared in native vtable order, which is why SetPath comes last.
  /// </summary>
  [ComImport]
  [Guid("000214F9-0000-0000-C000-000000000046")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IShellLinkW {
    void GetPath(
      [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path,
      Int32 count,
      IntPtr findData,
      UInt32 flags
    );
    void GetIDList(out IntPtr list);
    void SetIDList(IntPtr list);
    void GetDescription(
      [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder text,
      Int32 count
    );
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] String text);
    void GetWorkingDirectory(
      [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path,
      Int32 count
    );
    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] String path);
    void GetArguments(
      [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder text,
      Int32 count
    );
    void SetArguments([MarshalAs(UnmanagedType.LPWStr)] String text);
    void GetHotkey(out Int16 hotkey);
    void SetHotkey(Int16 hotkey);
    void GetShowCmd(out Int32 command);
    void SetShowCmd(Int32 command);
    void GetIconLocation(
      [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path,
      Int32 count,
      out Int32 index
    );
    void SetIconLocation(
      [MarshalAs(UnmanagedType.LPWStr)] String path,
      Int32 index
    );
    void SetRelativePath(
      [MarshalAs(UnmanagedType.LPWStr)] String path,
      UInt32 reserved
    );
    void Resolve(IntPtr window, UInt32 flags);
    void SetPath([MarshalAs(UnmanagedType.LPWStr)] String path);
  }

  /// <summary>
  /// The shell's ShellLink COM class. Creating it makes the shell's object, which is then used
  /// through the interfaces above.
  /// </summary>
  [ComImport]
  [Guid("00021401-0000-0000-C000-000000000046")]
  private class ShellLink {}
}
