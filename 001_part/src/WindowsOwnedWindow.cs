/*
 * Brings to the front the first visible top-level window owned by the same user and session whose
 * process image matches the given executable.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

internal static class WindowsOwnedWindow {
  private delegate Boolean WindowVisitor(IntPtr window, IntPtr parameter);

  [DllImport("user32.dll")]
  static extern Boolean EnumWindows(WindowVisitor visit, IntPtr parameter);

  [DllImport("user32.dll")]
  static extern UInt32 GetWindowThreadProcessId(IntPtr window, out UInt32 process);

  [DllImport("user32.dll")]
  static extern Boolean IsWindowVisible(IntPtr window);

  [DllImport("user32.dll")]
  static extern Boolean ShowWindowAsync(IntPtr window, Int32 command);

  [DllImport("user32.dll")]
  static extern Boolean SetForegroundWindow(IntPtr window);

  internal static Boolean Activate(String executable, Int32 excludedPid) {
    var found = false;
    // Returning false stops the enumeration, which happens only after a window has been activated.
    // The excluded pid is skipped and any exception moves on to the next window.
    EnumWindows(delegate(IntPtr window, IntPtr parameter) {
      UInt32 pid;
      GetWindowThreadProcessId(window, out pid);
      if (pid == (UInt32)excludedPid || !IsWindowVisible(window)) return true;
      try {
        using (var process = Process.GetProcessById((Int32)pid)) {
          if (process.SessionId != Process.GetCurrentProcess().SessionId || !WindowsOwnedProcesses.CurrentUser(process)) return true;
          if (!WindowsOwnedProcesses.SamePath(WindowsOwnedProcesses.Image(process), executable)) return true;
          // Restores the window before asking for foreground.
          ShowWindowAsync(window, 9);
          SetForegroundWindow(window);
          found = true;
          return false;
        }
      } catch {
        return true;
      }
    }, IntPtr.Zero);
    return found;
  }
}
