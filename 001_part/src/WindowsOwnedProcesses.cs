/*
 * Finds running node host processes that belong to the current user and session, checks that each
 * is the expected host, and attaches a host's process tree to a job. Hosts looks up processes by
 * image name. Each one is accepted by IsHost when its image and command line match the given node
 * and script paths exactly. Otherwise InstalledHost accepts it when its image sits in a versions
 * layout whose inventory digest and recorded file hashes match. AttachTree repeatedly takes
 * process snapshots and adds children whose parent is already attached. Identity records with
 * creation times are used to reject a reused PID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class WindowsOwnedProcesses {
  /// <summary>
  /// Id, parent id and the creation and exit times from GetProcessTimes. IsDescendantIdentity reads
  /// an Exited of 0 as a parent that has not exited, and uses Created to tell a reused PID from the
  /// process first seen.
  /// </summary>
  internal sealed class Identity {
    internal readonly Int32 Id;
    internal readonly Int32 Parent;
    internal readonly Int64 Created;
    internal readonly Int64 Exited;

    internal Identity(Int32 id, Int32 parent, Int64 created, Int64 exited) {
      Id = id;
      Parent = parent;
      Created = created;
      Exited = exited;
    }
  }

  /// <summary>
  /// One unverified snapshot row: the pid and the parent pid as reported when the snapshot was
  /// taken.
  /// </summary>
  internal sealed class Candidate {
    internal readonly Int32 Id;
    internal readonly Int32 Parent;

    internal Candidate(Int32 id, Int32 parent) {
      Id = id;
      Parent = parent;
    }
  }

  /// <summary>
  /// A matched host with the paths it was verified against. It holds the Process, so whoever
  /// receives a Host from Hosts must dispose it.
  /// </summary>
  internal sealed class Host : IDisposable {
    internal readonly Process Process;
    internal readonly String Node;
    internal readonly String Script;

    internal Host(Process process, String node, String script) {
      Process = process;
      Node = node;
      Script = script;
    }

    public void Dispose() {
      Process.Dispose();
    }
  }

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
  static extern Boolean QueryFullProcessImageName(IntPtr process, UInt32 flags, StringBuilder name, ref UInt32 size);

  [DllImport("ntdll.dll")]
  static extern Int32 NtQueryInformationProcess(IntPtr process, Int32 kind, IntPtr buffer, UInt32 size, out UInt32 returned);

  [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
  static extern IntPtr CommandLineToArgvW(String command, out Int32 count);

  [DllImport("kernel32.dll")]
  static extern IntPtr LocalFree(IntPtr memory);

  [DllImport("kernel32.dll")]
  static extern IntPtr CreateToolhelp32Snapshot(UInt32 flags, UInt32 id);

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
  static extern Boolean Process32FirstW(IntPtr snapshot, ref ProcessEntry entry);

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
  static extern Boolean Process32NextW(IntPtr snapshot, ref ProcessEntry entry);

  [DllImport("kernel32.dll")]
  static extern Boolean CloseHandle(IntPtr handle);

  [DllImport("kernel32.dll")]
  static extern Boolean GetProcessTimes(IntPtr process, out Int64 created, out Int64 exited, out Int64 kernel, out Int64 user);

  [DllImport("advapi32.dll")]
  static extern Boolean OpenProcessToken(IntPtr process, UInt32 access, out IntPtr token);

  /// <summary>
  /// Both paths are normalized before a case-insensitive compare, so "C:\A\..\b.exe" equals
  /// "c:\B.EXE". A null path makes GetFullPath throw, and the callers catch that as no match.
  /// </summary>
  internal static Boolean SamePath(String left, String right) {
    return String.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Parent id comes from the basic-information query (class 0) and times from GetProcessTimes. If
  /// either fails, this throws InvalidOperationException, which AttachTree tolerates only for an
  /// exited child.
  /// </summary>
  internal static Identity ReadIdentity(Process process) {
    var buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BasicProcessInformation)));
    try {
      UInt32 returned;
      Int64 created, exited, kernel, user;
      if (NtQueryInformationProcess(process.Handle, 0, buffer, (UInt32)Marshal.SizeOf(typeof(BasicProcessInformation)), out returned) != 0 || !GetProcessTimes(process.Handle, out created, out exited, out kernel, out user)) throw new InvalidOperationException("V02_WINDOWS_HOST_IDENTITY_REJECTED");
      var basic = (BasicProcessInformation)Marshal.PtrToStructure(buffer, typeof(BasicProcessInformation));
      // Checks that the handle really describes the process whose Id was asked for.
      if (basic.Id.ToInt64() != process.Id) throw new InvalidOperationException("V02_WINDOWS_HOST_IDENTITY_REJECTED");
      // checked makes a parent id that does not fit Int32 throw OverflowException instead of
      // wrapping.
      return new Identity(process.Id, checked((Int32)basic.Parent.ToInt64()), created, exited);
    } finally {
      Marshal.FreeHGlobal(buffer);
    }
  }

  /// <summary>
  /// The snapshot parent, the child's recorded parent and the held parent id must all agree. The
  /// parent now must have the creation time first recorded, the child must be created no earlier
  /// than it, and if the parent exited the child must predate that exit. Example: held parent
  /// created at 100 and child created at 90 means the child's parent id belonged to an older
  /// process, so it is rejected.
  /// </summary>
  internal static Boolean IsDescendantIdentity(Identity child, Identity heldParent, Identity parentNow, Int32 snapshotParent) {
    return child.Parent == snapshotParent && child.Parent == heldParent.Id && parentNow.Id == heldParent.Id && parentNow.Created == heldParent.Created && child.Created >= heldParent.Created && (parentNow.Exited == 0 || child.Created <= parentNow.Exited);
  }

  internal static String Image(Process process) {
    // size is in/out: it goes in as the buffer capacity in characters and comes back as the length
    // written.
    UInt32 size = 32768;
    var name = new StringBuilder((Int32)size);
    if (!QueryFullProcessImageName(process.Handle, 0, name, ref size)) return null;
    return name.ToString();
  }

  /// <summary>
  /// Opens the process token for querying and compares its user SID with the current process's
  /// user. An unopenable token yields false, and the token handle is closed whatever happens.
  /// </summary>
  internal static Boolean CurrentUser(Process process) {
    IntPtr token;
    if (!OpenProcessToken(process.Handle, 0x0008, out token)) return false;
    try {
      using (var owner = new WindowsIdentity(token))
      using (var current = WindowsIdentity.GetCurrent()) return owner.User.Equals(current.User);
    } finally {
      CloseHandle(token);
    }
  }

  /// <summary>
  /// Two calls: the first, with a zero-length buffer, only reports the size needed. Sizes smaller
  /// than the UnicodeText header or above 128 KiB are refused.
  /// </summary>
  static String Command(Process process) {
    UInt32 required;
    NtQueryInformationProcess(process.Handle, NativeCommandKind, IntPtr.Zero, 0, out required);
    if (required < Marshal.SizeOf(typeof(UnicodeText)) || required > 131072) return null;
    var buffer = Marshal.AllocHGlobal((Int32)required);
    try {
      UInt32 returned;
      if (NtQueryInformationProcess(process.Handle, NativeCommandKind, buffer, required, out returned) != 0) return null;
      var text = (UnicodeText)Marshal.PtrToStructure(buffer, typeof(UnicodeText));
      // The returned string's Buffer points inside this same allocation. An odd byte count, or a
      // range that starts before the allocation or runs past required bytes, is refused.
      var offset = text.Buffer.ToInt64() - buffer.ToInt64();
      var bytes = (UInt64)text.Length;
      if ((text.Length & 1) != 0 || offset < 0 || (UInt64)offset + bytes > required) return null;
      // Length counts bytes, so halving gives UTF-16 characters.
      return Marshal.PtrToStringUni(text.Buffer, text.Length / 2);
    } finally {
      Marshal.FreeHGlobal(buffer);
    }
  }

  internal static Boolean IsHost(Process process, String node, String script) {
    try {
      // Cheap checks (exited, session, owner, image path) run before the command line is read. Any
      // exception anywhere makes the answer false.
      if (process.HasExited || process.SessionId != Process.GetCurrentProcess().SessionId || !CurrentUser(process) || !SamePath(Image(process), node)) return false;
      var command = Command(process);
      if (command == null) return false;
      Int32 count;
      var argv = CommandLineToArgvW(command, out count);
      if (argv == IntPtr.Zero) return false;
      try {
        // Exactly two arguments are allowed. A command line with the node path and then the script
        // path gives count 2; any extra flag gives 3 and fails.
        return count == 2 && SamePath(Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv)), node) && SamePath(Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, IntPtr.Size)), script);
      } finally {
        LocalFree(argv);
      }
    } catch {
      return false;
    }
  }

  /// <summary>
  /// Accepts an image laid out as &lt;program&gt;\versions\&lt;64 lowercase
  /// hex&gt;\runtime\node.exe. The script and inventory are expected in that same version
  /// directory.
  /// </summary>
  static Boolean InstalledHost(Process process, String program, out String node, out String script) {
    node = script = null;
    if (program == null) return false;
    try {
      var image = Image(process);
      // Two levels up from the image: C:\P\versions\ab…\runtime\node.exe gives C:\P\versions\ab…,
      // whose name is the digest.
      var version = Path.GetDirectoryName(Path.GetDirectoryName(image));
      var digest = Path.GetFileName(version);
      if (!Regex.IsMatch(digest, "^[a-f0-9]{64}$") || !SamePath(Path.GetDirectoryName(version), Path.Combine(program, "versions")) || !SamePath(image, Path.Combine(version, "runtime", "node.exe"))) return false;
      var candidateScript = Path.Combine(version, "app", "host", "v02-windows-desktop-cli.cjs");
      var inventory = Path.Combine(version, "development-components.json");
      WindowsEntry.NoLinks(image);
      WindowsEntry.NoLinks(candidateScript);
      WindowsEntry.NoLinks(inventory);
      // The inventory is capped at 512 KiB, its digest must equal the directory name, and the
      // process must also pass IsHost with the derived script.
      if (new FileInfo(inventory).Length > 524288 || WindowsEntry.Digest(inventory) != digest || !IsHost(process, image, candidateScript)) return false;
      var authority = WindowsEntry.Json.Deserialize<Dictionary<String, Object>>(File.ReadAllText(inventory, Encoding.UTF8));
      Boolean bundledNode = false, cli = false;
      // A missing key or wrong type throws and becomes false. If a path appears twice, the last
      // entry decides, and an absent entry leaves its flag false.
      foreach (Object value in (IEnumerable)authority["files"]) {
        var file = (Dictionary<String, Object>)value;
        var path = (String)file["path"];
        if (path == "runtime/node.exe") bundledNode = WindowsEntry.Digest(image) == (String)file["sha256"];
        if (path == "app/host/v02-windows-desktop-cli.cjs") cli = WindowsEntry.Digest(candidateScript) == (String)file["sha256"];
      }
      if (!bundledNode || !cli) return false;
      node = image;
      script = candidateScript;
      return true;
    } catch {
      return false;
    }
  }

  internal static List<Host> Hosts(String node, String script, String program) {
    var hosts = new List<Host>();
    // Lookup uses the node file name without extension, so "node.exe" searches for "node".
    foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(node))) {
      if (IsHost(process, node, script)) {
        hosts.Add(new Host(process, node, script));
        // An exact match on the given paths wins, and InstalledHost is tried only otherwise.
        // Processes that match neither are disposed here, and matched ones pass to the caller
        // inside Host.
        continue;
      }
      String candidateNode, candidateScript;
      if (InstalledHost(process, program, out candidateNode, out candidateScript)) hosts.Add(new Host(process, candidateNode, candidateScript));
      else process.Dispose();
    }
    return hosts;
  }

  static IList<Candidate> Snapshot() {
    var rows = new List<Candidate>();
    // A process-only snapshot; the invalid handle value -1 becomes the stop-failed error.
    var snapshot = CreateToolhelp32Snapshot(0x00000002, 0);
    if (snapshot == new IntPtr(-1)) throw new InvalidOperationException("V02_WINDOWS_HOST_STOP_FAILED");
    try {
      var row = new ProcessEntry();
      // Size must be set before Process32FirstW accepts the entry.
      row.Size = (UInt32)Marshal.SizeOf(row);
      if (Process32FirstW(snapshot, ref row)) do rows.Add(new Candidate((Int32)row.Id, (Int32)row.Parent)); while (Process32NextW(snapshot, ref row));
    } finally {
      CloseHandle(snapshot);
    }
    return rows;
  }

  internal static void AttachTree(Process root, WindowsHostJob job) {
    // The live snapshot source. The other overload takes any row source, so fixed rows can drive
    // it.
    AttachTree(root, job, Snapshot);
  }

  /// <summary>
  /// Runs until a pass over a fresh snapshot adds nothing. A child listed before its parent was
  /// attached is picked up on a later pass.
  /// </summary>
  internal static void AttachTree(Process root, WindowsHostJob job, Func<IList<Candidate>> snapshotRows) {
    job.Add(root);
    var associated = new Dictionary<Int32, Process>();
    var identities = new Dictionary<Int32, Identity>();
    associated.Add(root.Id, root);
    // The root's identity is read once and kept as the baseline that later parent checks compare
    // against.
    identities.Add(root.Id, ReadIdentity(root));
    var started = Stopwatch.StartNew();
    try {
      Boolean added;
      do {
        // Bounds the search at 2 seconds or 4096 attached processes; exceeding either raises the
        // stop-failed error.
        if (started.ElapsedMilliseconds > 2000 || associated.Count > 4096) throw new InvalidOperationException("V02_WINDOWS_HOST_STOP_FAILED");
        var rows = snapshotRows();
        added = false;
        foreach (var row in rows) {
          Process parent;
          // Skips rows already attached and rows whose parent is not attached yet.
          if (associated.ContainsKey(row.Id) || !associated.TryGetValue(row.Parent, out parent)) continue;
          Process child = null;
          try {
            child = Process.GetProcessById(row.Id);
            var childIdentity = ReadIdentity(child);
            // The parent is read again each time and compared with its held identity, which
            // catches a parent that exited and had its PID reused.
            if (!IsDescendantIdentity(childIdentity, identities[parent.Id], ReadIdentity(parent), row.Parent) || child.SessionId != root.SessionId || !CurrentUser(child)) {
              child.Dispose();
              continue;
            }
            job.Add(child);
            associated.Add(child.Id, child);
            identities.Add(child.Id, childIdentity);
            // Clearing child hands ownership to associated, so no catch below disposes a process
            // that is now attached.
            child = null;
            added = true;
          } catch (ArgumentException) {
            if (child != null) child.Dispose();
          } catch (InvalidOperationException) {
            if (child != null) {
              var exited = child.HasExited;
              child.Dispose();
              if (!exited) throw;
            }
          } catch (System.ComponentModel.Win32Exception) {
            if (child != null) child.Dispose();
            throw new InvalidOperationException("V02_WINDOWS_HOST_STOP_FAILED");
          }
        }
      } while (added);
    } finally {
      // Every attached process except root is disposed here; the caller keeps ownership of root.
      foreach (var process in associated.Values) if (!process.Equals(root)) process.Dispose();
    }
  }

  /// <summary>
  /// Information class for the command-line query used by Command.
  /// </summary>
  const Int32 NativeCommandKind = 60;

  /// <summary>
  /// Only Id and Parent are read. All fields are pointer-sized, so the layout fits both 32- and
  /// 64-bit processes.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  struct BasicProcessInformation {
    internal IntPtr Reserved1;
    internal IntPtr Peb;
    internal IntPtr Reserved2;
    internal IntPtr Reserved3;
    internal IntPtr Id;
    internal IntPtr Parent;
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  struct ProcessEntry {
    /// <summary>
    /// Must hold the struct's marshaled size before enumeration starts.
    /// </summary>
    internal UInt32 Size;
    internal UInt32 Usage;
    internal UInt32 Id;
    internal UIntPtr Heap;
    internal UInt32 Module;
    internal UInt32 Threads;
    internal UInt32 Parent;
    internal Int32 Priority;
    internal UInt32 Flags;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    internal String Name;
  }

  /// <summary>
  /// Length and Capacity count bytes, and Buffer points at UTF-16 data that is not null-terminated.
  /// </summary>
  struct UnicodeText {
    internal UInt16 Length;
    internal UInt16 Capacity;
    internal IntPtr Buffer;
  }
}
