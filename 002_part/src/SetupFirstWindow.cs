/*
 * Brings a form to the front once and, if another window still holds the foreground, flashes its
 * taskbar button three times instead. A separate call stops that flashing. Both paths fill the
 * same FLASHWINFO-shaped struct and swallow every error.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

internal static class SetupFirstWindow {
  /// <summary>
  /// Field order mirrors FLASHWINFO, so it must not be rearranged; a zero Timeout means the default
  /// blink rate.
  /// </summary>
  private struct FlashInfo {
    internal UInt32 Size;
    internal IntPtr Window;
    internal UInt32 Flags;
    internal UInt32 Count;
    internal UInt32 Timeout;
  }

  [DllImport("user32.dll")]
  [return: MarshalAs(UnmanagedType.Bool)]
  private static extern Boolean SetForegroundWindow(IntPtr window);

  [DllImport("user32.dll")]
  private static extern IntPtr GetForegroundWindow();

  [DllImport("user32.dll")]
  [return: MarshalAs(UnmanagedType.Bool)]
  private static extern Boolean FlashWindowEx(ref FlashInfo info);

  internal static void StopFlashing(Form window) {
    // Reading Handle would create the window handle, so stopping is skipped for a form without
    // one.
    if (!window.IsHandleCreated) return;
    try {
      FlashInfo information = new FlashInfo {
        Size = (UInt32)Marshal.SizeOf(typeof(FlashInfo)),
        Window = window.Handle,
        Flags = 0
      };
      FlashWindowEx(ref information);
    } catch {}
  }

  internal static void ShowOnce(Form window) {
    try {
      // TopMost is set only for the activation attempt; the finally clears it even if activation
      // throws.
      window.TopMost = true;
      window.Activate();
      SetForegroundWindow(window.Handle);
    } catch {}
    finally { window.TopMost = false; }
    try {
      // Flags 2 flashes only the taskbar button, three times, when activation didn't take the
      // foreground.
      if (GetForegroundWindow() != window.Handle) {
        FlashInfo information = new FlashInfo {
          Size = (UInt32)Marshal.SizeOf(typeof(FlashInfo)),
          Window = window.Handle,
          Flags = 2,
          Count = 3
        };
        FlashWindowEx(ref information);
      }
    } catch {}
  }
}
