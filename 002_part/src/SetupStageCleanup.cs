/*
 * Deletes installer staging folders that sit directly under the Windows temp directory and carry
 * the exact stage token in their name. Every folder from the volume root down to the stage's
 * parent is held open first. Next, the stage's entire tree is opened for delete. Only after that
 * are the program's transaction journals read, and any journal that is not finished and still
 * references the stage keeps it. Deletion marks each held handle for delete, children before
 * parents. Each attempt reports one status string, and RemoveLeftovers tallies these per stage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

// Pins the ancestors of setup-owned staging folders, then opens every entry of
// the stage with delete access. The safety pin purposely omits FILE_SHARE_DELETE;
// therefore an independent loader/OLE/antivirus open fails ERROR_SHARING_VIOLATION
// instead of being silently detached. Every discovered entry is pinned before any
// delete begins. Reparse points are never followed, and a pending transaction
// journal that references the folder vetoes cleanup.
internal static class SetupStageCleanup {
    /// <summary>
    /// OpenReparsePoint opens a link itself rather than its target, and BackupSemantics is what
    /// lets CreateFile return a directory handle.
    /// </summary>
    const uint ReadAttributes=0x00000080, DeleteAccess=0x00010000,
      Read=0x80000000, Write=0x40000000, OpenExisting=3, OpenReparsePoint=0x00200000,
      BackupSemantics=0x02000000;
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
    static extern SafeFileHandle CreateFile(string file,uint access,FileShare share,
      IntPtr security,uint creation,uint flags,IntPtr template);
    [DllImport("kernel32.dll",SetLastError=true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle file,
      out FileInformation information);
    [DllImport("kernel32.dll",SetLastError=true)]
    static extern bool SetFileInformationByHandle(SafeFileHandle file,int kind,
      ref Disposition information,uint size);

    // Exact installer-owned staging token.
    internal static bool NameMatches(string name) {
      return name!=null && Regex.IsMatch(name,
        @"\AWorkLinkV02-setup-stage-[0-9a-f]{32}\z",RegexOptions.CultureInvariant);
    }
    /// <summary>
    /// Canonicalizes the path and strips trailing separators, but never strips the root itself. For
    /// example, "C:\Temp\" becomes "C:\Temp", while "C:\" stays unchanged because its length equals
    /// the root's.
    /// </summary>
    static string FullPath(string file) {
      string full=Path.GetFullPath(file);
      var root=Path.GetPathRoot(full);
      while(full.Length>root.Length && (full.EndsWith("\\")||full.EndsWith("/")))
        full=full.Substring(0,full.Length-1);
      return full;
    }
    // Refuse non-rooted, traversal text, a non-exact-token leaf, or a canonical
    // path that escaped the exact Windows temp root.
    internal static bool InTempScope(string stage) {
      try {
        if(String.IsNullOrEmpty(stage) || !Path.IsPathRooted(stage)) return false;
        var leaf=stage.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        if(!NameMatches(Path.GetFileName(leaf))) return false;
        string candidate=FullPath(stage);
        return NameMatches(Path.GetFileName(candidate)) &&
               String.Equals(Path.GetDirectoryName(candidate),
                 FullPath(Path.GetTempPath()),StringComparison.OrdinalIgnoreCase);
      } catch { return false; }
    }
    internal static bool IsReparsePoint(FileAttributes attributes){
      return (attributes & FileAttributes.ReparsePoint)!=0;
    }
    /// <summary>
    /// The reparse check runs on the handle itself, so a link swapped in after an attribute probe
    /// is still caught.
    /// </summary>
    static FileInformation Information(SafeFileHandle handle){
      FileInformation info;
      if(!GetFileInformationByHandle(handle,out info))
        throw new Win32Exception(Marshal.GetLastWin32Error());
      if(IsReparsePoint(info.Attributes))
        throw new InvalidOperationException("V02_SETUP_CLEANUP_LINK_REJECTED");
      return info;
    }
    /// <summary>
    /// Directories are opened sharing Read only, which blocks other openers that ask for write or
    /// delete access. Files being deleted get Read, Write and Delete access with no sharing, which
    /// makes them exclusive. Journal reads share Read and Delete. If the opened type differs from
    /// the expected one, the handle is disposed and an exception is thrown.
    /// </summary>
    static Entry Open(string file,bool directory,bool deleting){
      uint access=ReadAttributes|(deleting?DeleteAccess:0)|
        ((!directory)?(Read|(deleting?Write:0)):0);
      FileShare share=directory?FileShare.Read:
        (deleting?FileShare.None:(FileShare.Read|FileShare.Delete));
      SafeFileHandle handle=CreateFile(file,access,share,IntPtr.Zero,OpenExisting,
        OpenReparsePoint|BackupSemantics,IntPtr.Zero);
      if(handle.IsInvalid){
        int last=Marshal.GetLastWin32Error();
        handle.Dispose();
        throw new Win32Exception(last);
      }
      try{
        bool isDirectory=(Information(handle).Attributes & FileAttributes.Directory)!=0;
        if(isDirectory!=directory) throw new InvalidOperationException("V02_SETUP_CLEANUP_TYPE_CHANGED");
        return new Entry{Handle=handle};
      } catch { handle.Dispose(); throw; }
    }
    /// <summary>
    /// Pushing from the leaf up to the root and then iterating the stack opens the root first.
    /// "File not found" or "path not found" returns false, and handles already added stay in the
    /// list for the caller to dispose.
    /// </summary>
    static bool PinDirectories(string directory,List<Entry> pinned){
      var chain=new Stack<string>();
      for(var current=FullPath(directory);!String.IsNullOrEmpty(current);
        current=Path.GetDirectoryName(current)) chain.Push(current);
      foreach(string item in chain)
        try { pinned.Add(Open(item,true,false)); }
        catch(Win32Exception error){
          if(error.NativeErrorCode==2 || error.NativeErrorCode==3) return false;
          throw;
        }
      return true;
    }
    /// <summary>
    /// Each directory is added before its children, so walking the list backwards reaches every
    /// child before its parent. A reparse entry anywhere aborts the whole walk.
    /// </summary>
    static void PinTree(string directory,List<Entry> tree){
      tree.Add(Open(directory,true,true));
      foreach(string item in Directory.GetFileSystemEntries(directory)){
        FileAttributes attributes=File.GetAttributes(item);
        if(IsReparsePoint(attributes)) throw new InvalidOperationException("V02_SETUP_CLEANUP_LINK_REJECTED");
        if((attributes & FileAttributes.Directory)!=0) PinTree(item,tree);
        else tree.Add(Open(item,false,true));
      }
    }
    /// <summary>
    /// Recursively walks the deserialized dictionaries and arrays. A match needs equality or a
    /// separator after the stage path, so a sibling "...stage-ab" never matches "...stage-a". A
    /// non-string or relative sourceRoot or bundleRoot throws.
    /// </summary>
    static bool ReferencesStage(object value,string stage){
      var obj=value as Dictionary<string,object>;
      if(obj!=null){
        foreach(var item in obj){
          if(item.Key=="sourceRoot" || item.Key=="bundleRoot"){
            string path=item.Value as string;
            if(path==null || !Path.IsPathRooted(path))
              throw new InvalidOperationException("V02_SETUP_CLEANUP_JOURNAL_INVALID");
            path=FullPath(path);
            if(String.Equals(path,stage,StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith(stage+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
              return true;
          }
          if(ReferencesStage(item.Value,stage)) return true;
        }
      } else if(value is IEnumerable && !(value is string)){
        foreach(object child in (IEnumerable)value)
          if(ReferencesStage(child,stage)) return true;
      }
      return false;
    }
    /// <summary>
    /// A missing journals folder means nothing is pending. More than 1000 *.json files throws, even
    /// when some fail the 36-character name filter. Only phases other than "committed" and
    /// "rolled-back" can veto cleanup.
    /// </summary>
    internal static bool PendingTransaction(string program,string stage){
      var pinned=new List<Entry>();
      try {
        if(!PinDirectories(Path.Combine(program,"journals"),pinned)) return false;
        string[] files=Directory.GetFiles(Path.Combine(program,"journals"),"*.json");
        if(files.Length>1000) throw new InvalidOperationException("V02_SETUP_CLEANUP_JOURNAL_CAPACITY");
        var serializer=new JavaScriptSerializer{MaxJsonLength=512*1024};
        foreach(string file in files){
          if(!Regex.IsMatch(Path.GetFileName(file),
            @"\A[a-f0-9-]{36}\.json\z")) continue;
          using(var handle=Open(file,false,false))
          using(var stream=new FileStream(handle.Handle,FileAccess.Read)){
            if(stream.Length>512*1024)
              throw new InvalidOperationException("V02_SETUP_CLEANUP_JOURNAL_INVALID");
            Dictionary<string,object> journal;
            using(var reader=new StreamReader(stream,Encoding.UTF8))
              journal=serializer.Deserialize<Dictionary<string,object>>(reader.ReadToEnd());
            object phase;
            if(journal==null || !journal.TryGetValue("phase",out phase) || !(phase is string))
              throw new InvalidOperationException("V02_SETUP_CLEANUP_JOURNAL_INVALID");
            if((string)phase!="committed" && (string)phase!="rolled-back" &&
               ReferencesStage(journal,stage)) return true;
          }
        }
        return false;
      } finally { for(int i=pinned.Count-1;i>=0;i--) pinned[i].Dispose(); }
    }
    /// <summary>
    /// Returns "removed", "kept-pending-transaction", "kept-in-use" or "failed". The journal check
    /// runs only after the whole tree is pinned, so the tree cannot change while the decision is
    /// made.
    /// </summary>
    internal static string Remove(string stage,string program){
      var locks=new List<Entry>();
      var tree=new List<Entry>();
      try {
        if(!InTempScope(stage)) return "failed";
        stage=FullPath(stage);
        if(!PinDirectories(Path.GetDirectoryName(stage),locks)) return "failed";
        try { PinTree(stage,tree); }
        catch(Win32Exception error){
          // Only a stage that vanished before anything was pinned counts as removed; a "not found"
          // error partway through rethrows and yields "failed".
          if(error.NativeErrorCode==2 || error.NativeErrorCode==3)
            if(tree.Count==0) return "removed";
          throw;
        }
        if(PendingTransaction(program,stage)) return "kept-pending-transaction";
        for(int i=tree.Count-1;i>=0;i--){
          // Re-checks each entry immediately before marking it, and throws if it has become a
          // reparse point or can no longer be queried.
          Information(tree[i].Handle);
          var disposition=new Disposition{Delete=1};
          // Information class 4 is FileDispositionInfo. Closing the handle right after marking
          // lets the entry go before its parent is marked.
          if(!SetFileInformationByHandle(tree[i].Handle,4,ref disposition,
            (uint)Marshal.SizeOf(typeof(Disposition)))) throw new Win32Exception(Marshal.GetLastWin32Error());
          tree[i].Dispose();
        }
        return "removed";
      } catch(Win32Exception error){
        return (error.NativeErrorCode==32 || error.NativeErrorCode==33 ||
          error.NativeErrorCode==1224)?"kept-in-use":"failed";
      } catch { return "failed"; }
      finally {
        for(int i=tree.Count-1;i>=0;i--) tree[i].Dispose();
        for(int i=locks.Count-1;i>=0;i--) locks[i].Dispose();
      }
    }
    /// <summary>
    /// Only direct subdirectories of temp are examined. Every status other than "removed",
    /// including "failed", counts as kept, and an exception simply ends the scan with the counts
    /// gathered so far.
    /// </summary>
    internal static Counts RemoveLeftovers(string program){
      var result=new Counts();
      var locks=new List<Entry>();
      try {
        string temp=FullPath(Path.GetTempPath());
        if(!PinDirectories(temp,locks)) return result;
        foreach(string stage in Directory.GetDirectories(temp))
          if(NameMatches(Path.GetFileName(stage))){
            string status=Remove(stage,program);
            if(status=="removed") result.removed++;
            else result.kept++;
          }
      } catch { }
      finally { for(int i=locks.Count-1;i>=0;i--) locks[i].Dispose(); }
      return result;
    }
    internal sealed class Counts { public int removed; public int kept; }
    sealed class Entry : IDisposable {
      internal SafeFileHandle Handle;
      public void Dispose(){ Handle.Dispose(); }
    }
    /// <summary>
    /// Mirrors the single-byte layout passed with SetFileInformationByHandle, with its size taken
    /// from Marshal.SizeOf.
    /// </summary>
    struct Disposition { internal byte Delete; }
    /// <summary>
    /// Field order follows the BY_HANDLE_FILE_INFORMATION layout; only Attributes is read.
    /// </summary>
    struct FileInformation {
      internal FileAttributes Attributes;
      internal System.Runtime.InteropServices.ComTypes.FILETIME Creation,Access,Write;
      internal uint Volume,SizeHigh,SizeLow,Links,IndexHigh,IndexLow;
    }
}
