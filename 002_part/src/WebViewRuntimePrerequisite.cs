using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

// Ordered WebView2 prerequisite helper for setup: probe, install when absent,
// then probe again. Any probe meaning other than present or recoverably absent
// is a hard stop. The Microsoft bootstrapper is hash-checked right before it
// runs, and process waits happen off the GUI thread.
internal static class WebViewRuntimePrerequisite {
    /// <summary>
    /// Returns true only when this call installed the runtime, false when it was already present. A
    /// nonzero installer exit, or a runtime still absent afterwards, throws.
    /// </summary>
    internal static async Task<bool> Ensure(Func<Task<bool>> present,Func<Task<int>> install){
      if(await present()) return false;
      if(await install()!=0) throw new InvalidOperationException("V02_SETUP_WEBVIEW_INSTALL_FAILED");
      if(!await present()) throw new InvalidOperationException("V02_SETUP_WEBVIEW_NOT_AVAILABLE");
      return true;
    }
    // Process 0 means the runtime is available, so no bootstrapper should run;
    // 2 means recoverably absent. Every other exit code is a failure.
    internal static bool ProbeExitMeansAvailable(int exitCode){
      if(exitCode==0) return true; // runtime already available
      if(exitCode==2) return false; // recoverably absent; run the verified bootstrapper now
      throw new InvalidOperationException("V02_SETUP_WEBVIEW_CHECK_FAILED");
    }
    // Run the probe without shell activation, wait off the GUI thread, then map
    // only the probe exit code.
    internal static async Task<bool> Probe(string file){
      using (var process=new Process()) {
        process.StartInfo=new ProcessStartInfo(file){
          WorkingDirectory=Path.GetDirectoryName(file),
          UseShellExecute=false,
          CreateNoWindow=true
        };
        if(!process.Start()) throw new InvalidOperationException("V02_SETUP_WEBVIEW_CHECK_FAILED");
        // The probe gets 30 seconds; a timeout is reported as a check failure.
        if(!await Task.Run(()=>process.WaitForExit(30000)))
          throw new InvalidOperationException("V02_SETUP_WEBVIEW_CHECK_FAILED");
        return ProbeExitMeansAvailable(process.ExitCode);
      }
    }
    // Keep the bootstrapper open for reading while it runs and revalidate its
    // hash immediately before launch, then execute it with unattended arguments
    // and no shell activation.
    internal static async Task<int> RunPinnedInstaller(string file,string expectedSha256){
      // FileShare.Read keeps writers out between hashing and launch while still letting the
      // process loader read the file.
      using (var pin=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read)) {
        string observed;
        // The hash is taken from the held stream; expectedSha256 must be 64 lowercase hex
        // characters with no separators to match.
        using(var hash=SHA256.Create()) observed=BitConverter.ToString(hash.ComputeHash(pin)).Replace("-","").ToLowerInvariant();
        if(observed!=expectedSha256) throw new InvalidOperationException("V02_SETUP_WEBVIEW_INSTALLER_CHANGED");
        using (var process=new Process()) {
          process.StartInfo=new ProcessStartInfo(file,"/silent /install"){
            WorkingDirectory=Path.GetDirectoryName(file),
            UseShellExecute=false,
            CreateNoWindow=true
          };
          if(!process.Start()) throw new InvalidOperationException("V02_SETUP_WEBVIEW_INSTALL_FAILED");
          // Ten minutes (600000 ms). A timeout throws in-progress rather than install-failed, and
          // nothing here stops the process.
          if(!await Task.Run(()=>process.WaitForExit(600000)))
            throw new InvalidOperationException("V02_SETUP_WEBVIEW_INSTALL_IN_PROGRESS");
          return process.ExitCode;
        }
      }
    }
}
