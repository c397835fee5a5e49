using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

/// <summary>
/// The uninstaller's start. Windows runs the installed copy with no arguments; that copy cannot
/// delete itself, so it copies itself to a temp folder and starts the copy, which removes the
/// install, the stages, the shortcuts and last the registration.
/// </summary>
static class WindowsUninstall {
    [STAThread]
    static int Main(string[] args) {
        try {
            UninstallScope scope = UninstallScope.CurrentUser();
            string self = typeof(WindowsUninstall).Assembly.Location;
            if (args.Length == 0) { return StartTempCopy(scope, self); }
            if (!scope.ValidateTempArguments(self, args)) { return 1; }
            return RemoveAll(scope, self, args[2]);
        } catch {
            return 1;
        }
    }

    static int StartTempCopy(UninstallScope scope, string self) {
        if (!UninstallScope.Exact(self, scope.InstalledExe)) { return 1; }
        string nonce = Guid.NewGuid().ToString("N");
        string folder = Directory.CreateDirectory(Path.Combine(scope.TempRoot, "WorkLinkV02-uninstall-" + nonce)).FullName;
        using (FileStream image = new FileStream(self, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            string digest = WorkLinkUninstallRegistration.Digest(image);
            image.Position = 0;
            WorkLinkUninstallRegistration.InstallUninstallerCopy(scope, nonce, image, digest);
        }
        ProcessStartInfo copy = new ProcessStartInfo(Path.Combine(folder, UninstallScope.ExeName), "--from-temp \"" + scope.InstallParent + "\" " + nonce) {
            UseShellExecute = false,
            WorkingDirectory = folder
        };
        using (Process started = Process.Start(copy)) { return started == null ? 1 : 0; }
    }

    /// <summary>
    /// Stops at the first step that is not Removed. The install is tried again while it is Busy,
    /// since the installed copy that started this one may still be exiting.
    /// </summary>
    static int RemoveAll(UninstallScope scope, string self, string nonce) {
        try {
            UninstallFileTree.Outcome outcome = UninstallFileTree.RemoveInstall(scope, scope.InstallParent);
            for (int attempt = 1; outcome == UninstallFileTree.Outcome.Busy && attempt < 20; attempt++) {
                Thread.Sleep(500);
                outcome = UninstallFileTree.RemoveInstall(scope, scope.InstallParent);
            }
            if (outcome == UninstallFileTree.Outcome.Removed) { outcome = UninstallFileTree.RemoveStages(scope); }
            if (outcome == UninstallFileTree.Outcome.Removed) { outcome = UninstallShortcuts.Remove(scope); }
            if (outcome != UninstallFileTree.Outcome.Removed) { return 1; }
            WorkLinkUninstallRegistration.RemoveLast(scope);
            return 0;
        } finally {
            // Windows does not delete a running image, so this copy's own folder may stay; that
            // does not change the exit code.
            try { UninstallFileTree.RemoveTempCopy(scope, Path.GetDirectoryName(self), nonce); } catch { }
        }
    }
}
