/*
 * Tests for the launcher's host handling: stopping a child host by its close line or its job, and
 * turning host output lines into one diagnostic code. The tests also cover flagging a host whose
 * log folder could not be prepared, judging process descent by id and lifetime, and refusing
 * symlinked folders in a path. The child processes are real sh, sleep and ln processes, so these
 * tests need a Unix-like host with those tools.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

public class LauncherHostTests
{
    [Fact]
    public async Task StopSendsTheCloseLineAndAHostThatEndsWasNotForced()
    {
        string folder = LauncherStartTests.Folder(), received = Path.Combine(folder, "received");
        var log = new WindowsRecoveryLog(folder);
        // The shell child reads one line from stdin and writes it to "received", so that file
        // shows exactly what WriteControl sent.
        using (Process child = Process.Start(new ProcessStartInfo("sh", "-c 'read line; echo \"$line\" > \"" + received + "\"'") { UseShellExecute = false, RedirectStandardInput = true }))
        {
            // Stop returns false here because the child exits on its own after the close line,
            // within the 5000 ms limit.
            Assert.False(await WindowsHostRecovery.Stop(child, null,
                () => WindowsHostRecovery.WriteControl(child.StandardInput.BaseStream, new { format = "worklink-v02-windows-host-close-v1" }), log, 5000));
            Assert.True(child.HasExited);
        }
        Assert.Equal("{\"format\":\"worklink-v02-windows-host-close-v1\"}", File.ReadAllText(received).Trim());
        // sleep ignores stdin, no close action is given, and the wait is only 50 ms, so Stop is
        // expected to throw. The finally block kills the process so it does not outlive the test.
        using (Process child = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
        {
            try
            {
                // A host that says it is safe to stop can only be ended through its job.
                Assert.Equal("V02_WINDOWS_HOST_STOP_FAILED", (await Assert.ThrowsAsync<InvalidOperationException>(
                    () => WindowsHostRecovery.Stop(child, null, null, log, 50, () => Task.FromResult(true)))).Message);
            }
            finally { child.Kill(); }
        }
        Directory.Delete(folder, true);
    }

    [Fact]
    public void DiagnosticsKeepTheFirstListedCodeAndReportTheEnd()
    {
        // Until a listed code arrives, ChildCode stays at the ended code. Ordinary output and a
        // code with a trailing space are ignored, and the first exact listed code sticks even when
        // another listed code follows.
        var diagnostics = new WindowsHostDiagnostics();
        Assert.Equal("V02_WINDOWS_HOST_ENDED", diagnostics.ChildCode);
        diagnostics.Receive("listening on 5173");
        diagnostics.Receive("V02_WINDOWS_HOST_NOT_READY ");
        Assert.Equal("V02_WINDOWS_HOST_ENDED", diagnostics.ChildCode);
        diagnostics.Receive("DEVICE_ROOT_LEASE_UNAVAILABLE");
        diagnostics.Receive("V02_WINDOWS_HOST_NOT_READY");
        Assert.Equal("DEVICE_ROOT_LEASE_UNAVAILABLE", diagnostics.ChildCode);
        Assert.False(diagnostics.Drained.IsCompleted);
        // Drained completes only after the second null line, not the first.
        diagnostics.Receive(null);
        diagnostics.Receive(null);
        Assert.True(diagnostics.Drained.IsCompleted);
        // SafeCode passes an exact code through and maps free text or null to the start-failed
        // code.
        Assert.Equal("V02_WINDOWS_START_FAILED", WindowsHostDiagnostics.SafeCode("Could not find file"));
        Assert.Equal("V02_WINDOWS_START_FAILED", WindowsHostDiagnostics.SafeCode(null));
        Assert.Equal("V02_WINDOWS_LINK_REJECTED", WindowsHostDiagnostics.SafeCode("V02_WINDOWS_LINK_REJECTED"));
    }

    [Fact]
    public void AHostWhoseLogFolderCannotBePreparedIsToldSo()
    {
        // Mono has no directory access lists, so the private log folder cannot be made here.
        var info = new ProcessStartInfo("node");
        // PrepareHost does not throw here; it records the failure in the child's environment as
        // READY set to "0".
        new WindowsRecoveryLog(Path.Combine(Path.GetTempPath(), "worklink-no-install")).PrepareHost(info);
        Assert.Equal("0", info.EnvironmentVariables["WORKLINK_V02_LOG_DIRECTORY_READY"]);
    }

    static WindowsOwnedProcesses.Identity Identity(int id, int parent, long created, long exited)
    {
        return new WindowsOwnedProcesses.Identity(id, parent, created, exited);
    }

    [Fact]
    public void ADescendantStartsWithinTheLifetimeOfTheParentItNames()
    {
        // The parent lived from 100 to 200. A child created at 150 passes. A child created at 250
        // passes when the later record for id 10 shows no exit, but fails when that record shows
        // the exit at 200. A child created at 50, before the parent, fails, and so does a child
        // naming parent 12 instead of 10.
        var parent = Identity(10, 1, 100, 200);
        Assert.True(WindowsOwnedProcesses.IsDescendantIdentity(Identity(11, 10, 150, 0), parent, parent, 10));
        Assert.True(WindowsOwnedProcesses.IsDescendantIdentity(Identity(11, 10, 250, 0), parent, Identity(10, 1, 100, 0), 10));
        Assert.False(WindowsOwnedProcesses.IsDescendantIdentity(Identity(11, 10, 250, 0), parent, parent, 10));
        Assert.False(WindowsOwnedProcesses.IsDescendantIdentity(Identity(11, 10, 50, 0), parent, parent, 10));
        Assert.False(WindowsOwnedProcesses.IsDescendantIdentity(Identity(11, 10, 150, 0), parent, parent, 12));
        // The id was reused by a process created later.
        Assert.False(WindowsOwnedProcesses.IsDescendantIdentity(Identity(11, 10, 150, 0), parent, Identity(10, 1, 120, 0), 10));
    }

    [Fact]
    public void NoLinksRejectsALinkedFolderOnThePath()
    {
        string folder = LauncherStartTests.Folder(), real = Directory.CreateDirectory(Path.Combine(folder, "real")).FullName;
        // ln -s makes "link" point at "real". A path through real passes NoLinks, while the same
        // file reached through link is rejected.
        using (Process link = Process.Start("ln", "-s \"" + real + "\" \"" + Path.Combine(folder, "link") + "\"")) link.WaitForExit();
        WindowsEntry.NoLinks(Path.Combine(real, "file"));
        Assert.Equal("V02_WINDOWS_LINK_REJECTED", Assert.Throws<InvalidOperationException>(
            () => WindowsEntry.NoLinks(Path.Combine(folder, "link", "file"))).Message);
        Directory.Delete(folder, true);
    }
}
