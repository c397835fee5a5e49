/*
 * Stops a child host process and its job: it asks the host to close and waits, and only when a
 * safety check reports true does it terminate the job. Stop runs the sequence. Wait polls for
 * process exit and an empty job. ConfirmSafeStop connects to a per-process named pipe, checks that
 * the server is the child, and sends one request line. Exchange reads the reply up to a newline or
 * 64 bytes. CloseStale finds leftover hosts, asks for confirmation, attaches each one to a new
 * job, runs Stop on it, and then disposes every host entry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class WindowsHostRecovery {
  [DllImport("kernel32.dll")]
  static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint process);

  internal const int GracefulMilliseconds = 10000;
  internal const int ForcedMilliseconds = 3000;

  internal static async Task<bool> ConfirmSafeStop(Process child) {
    if (child.HasExited) return false;
    using (var pipe = new NamedPipeClientStream(".", "WorkLinkV02.recovery." + child.Id, PipeDirection.InOut, PipeOptions.Asynchronous)) {
      try { await Task.Run(() => pipe.Connect(1000)); }
      catch (TimeoutException) { return false; }
      catch (IOException) { return false; }
      uint process;
      // The pipe's server process must be the child itself, so that another process holding the
      // same pipe name cannot answer. A mismatch throws instead of returning false.
      if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out process) ||
          process != (uint)child.Id || WindowsOwnedProcesses.ReadIdentity(child).Exited != 0) {
        throw new InvalidOperationException("V02_WINDOWS_HOST_IDENTITY_REJECTED");
      }
      var request = Encoding.ASCII.GetBytes("prepare-stop\n");
      var response = new byte[64];
      var read = Exchange(pipe, request, response);
      // This observes the fault of a read that may be abandoned after the one-second timeout, so
      // its exception is not left unobserved.
      read.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
      if (await Task.WhenAny(read, Task.Delay(1000)) != read) return false;
      var answer = await read;
      // A "protected" reply returns false, so Stop keeps waiting and asks again later.
      if (answer == "protected\n") return false;
      if (answer != "safe\n") throw new InvalidOperationException("V02_WINDOWS_HOST_STOP_FAILED");
      return true;
    }
  }

  static async Task<string> Exchange(Stream pipe, byte[] request, byte[] response) {
    await pipe.WriteAsync(request, 0, request.Length);
    await pipe.FlushAsync();
    int length = 0, read;
    while (length < response.Length && (read = await pipe.ReadAsync(response, length, response.Length - length)) > 0) {
      length += read;
      // Reading stops at the first newline. A reply of 64 bytes or more without a newline is cut
      // off, fails the "safe" comparison and throws.
      if (response[length - 1] == (byte)'\n') break;
    }
    return Encoding.ASCII.GetString(response, 0, length);
  }

  internal static async Task WriteControl(Stream input, object value) {
    var line = Encoding.UTF8.GetBytes(WindowsEntry.Json.Serialize(value) + "\n");
    await input.WriteAsync(line, 0, line.Length);
    await input.FlushAsync();
  }

  internal static Task<bool> Wait(Process child, WindowsHostJob job, int milliseconds) {
    return Task.Run(() => {
      var elapsed = Stopwatch.StartNew();
      do {
        // With milliseconds 0 the loop body runs once, so Wait(child, job, 0) is a single check
        // that blocks about 25 to 50 ms.
        bool exited = child == null || child.HasExited || child.WaitForExit(25);
        if (exited && (job == null || job.Empty)) return true;
        Thread.Sleep(25);
      } while (elapsed.ElapsedMilliseconds < milliseconds);
      return (child == null || child.HasExited) && (job == null || job.Empty);
    });
  }

  internal static async Task<bool> Stop(Process child, WindowsHostJob job, Func<Task> requestClose, WindowsRecoveryLog log, int milliseconds, Func<Task<bool>> confirmSafe = null, Action pending = null) {
    if (child == null) return false;
    if (!child.HasExited && requestClose != null) {
      try {
        var close = requestClose();
        close.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
      } catch { }
    }
    // False means the host ended without force. True is returned only after the job was
    // terminated.
    if (await Wait(child, job, milliseconds)) return false;
    log.Record("shutdown-wait", "V02_WINDOWS_SHUTDOWN_PENDING");
    if (pending != null) pending();
    // Each round asks whether stopping is safe. If not, it waits one more second. The loop ends
    // once the process has exited and the job is empty.
    while (!await Wait(child, job, 0)) {
      bool safe;
      if (confirmSafe != null) safe = await confirmSafe();
      else safe = await ConfirmSafeStop(child);
      if (safe) {
        // A forced stop needs a job to terminate, so a null job with a safe answer is a failure.
        if (job == null) throw new InvalidOperationException("V02_WINDOWS_HOST_STOP_FAILED");
        log.Record("forced-stop", "V02_WINDOWS_HOST_STOP_CONFIRMED");
        job.Terminate();
        if (!await Wait(child, job, ForcedMilliseconds)) throw new InvalidOperationException("V02_WINDOWS_HOST_STOP_FAILED");
        return true;
      }
      if (await Wait(child, job, 1000)) return false;
    }
    return false;
  }

  internal static async Task CloseStale(string node, string script, string program, Func<bool> confirm, WindowsRecoveryLog log, int milliseconds, Action pending = null) {
    var hosts = WindowsOwnedProcesses.Hosts(node, script, program);
    try {
      // An empty list or a declined confirmation still reaches the finally block, which disposes
      // the host entries.
      if (hosts.Count == 0) return;
      if (!confirm()) throw new WindowsStaleStartDeclined();
      foreach (var p in hosts) {
        var child = p.Process;
        if (child.HasExited) continue;
        if (!WindowsOwnedProcesses.IsHost(child, p.Node, p.Script)) throw new InvalidOperationException("V02_WINDOWS_HOST_IDENTITY_REJECTED");
        // Each stale host gets its own job, which is disposed after Stop returns or throws.
        using (var job = new WindowsHostJob(false)) {
          try { WindowsOwnedProcesses.AttachTree(child, job); }
          catch { log.Record("failure", "V02_WINDOWS_HOST_STOP_FAILED"); throw; }
          log.Record("stale-stop", "V02_WINDOWS_HOST_ENDED");
          await Stop(child, job, null, log, milliseconds, null, pending);
        }
      }
    } finally {
      foreach (var host in hosts) host.Dispose();
    }
  }
}
