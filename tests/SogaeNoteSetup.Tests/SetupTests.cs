/*
 * Tests for the setup window, the WebView runtime prerequisite, the setup stage naming rules and
 * the private uninstaller writer. The window test drives a real form by clicking and pumping
 * messages. The prerequisite tests feed scripted check answers and installer results to Ensure,
 * and run small shell scripts for Probe and RunPinnedInstaller. The uninstaller test reaches the
 * private InstallFile through reflection to check each refusal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class SetupWindowTests
{
    [Fact]
    public void AFailedInstallShowsTheFailureTextAndTheNextClickCloses()
    {
        using (SetupForm form = new SetupForm())
        {
            form.Show();
            Button install = form.Controls.OfType<Button>().Single();
            Label status = form.Controls.OfType<Label>().Single();
            Assert.Equal("설치", install.Text);
            try
            {
                // Here the install stops at the user's folders, which need Windows paths.
                install.PerformClick();
                Stopwatch waited = Stopwatch.StartNew();
                while (install.Text != "닫기" && waited.ElapsedMilliseconds < 20000) Application.DoEvents();
                Assert.Equal("설치를 확인할 수 없습니다. 원본 자료는 초기화하지 않았습니다.", status.Text);
                Assert.Equal(1, Environment.ExitCode);
                Assert.True(install.Enabled);
            }
            finally { Environment.ExitCode = 0; }
            // After a failure the same button closes the form instead of starting another install.
            install.PerformClick();
            Assert.False(form.Visible);
        }
    }

    [Fact]
    public void CompletionTextNamesTheDesktopIconOnlyWhenItIsThere()
    {
        Assert.Equal("소개노트 설치가 끝났습니다.", SetupForm.CompletionText(SetupShortcuts.NotApplicable));
        // Only the "existing" result names the icon; "created" with another shortcut name and
        // "failed" both get the failure text.
        string made = SetupForm.CompletionText(new SetupShortcuts.Result("existing", "소개노트.lnk"));
        Assert.Contains("바탕화면의 소개노트 아이콘으로 실행할 수 있습니다.", made);
        Assert.Contains("바탕화면 아이콘을 만들지 못했습니다.", SetupForm.CompletionText(new SetupShortcuts.Result("created", "WorkLink.lnk")));
        Assert.Contains("바탕화면 아이콘을 만들지 못했습니다.", SetupForm.CompletionText(new SetupShortcuts.Result("failed", "")));
    }
}

public class WebViewPrerequisiteTests
{
    static Func<Task<bool>> Answers(params bool[] answers)
    {
        // The counter is captured by the lambda, so each call returns the next answer, and one
        // call too many throws IndexOutOfRangeException.
        int next = 0;
        return () => Task.FromResult(answers[next++]);
    }

    [Fact]
    public async Task EnsureInstallsOnlyWhenAbsentAndChecksAgain()
    {
        int installs = 0;
        Func<Task<int>> install = () => { installs++; return Task.FromResult(0); };
        Assert.False(await WebViewRuntimePrerequisite.Ensure(Answers(true), install));
        Assert.Equal(0, installs);
        // Absent, then installed with exit 0, then present on the second check: one install and a
        // true result.
        Assert.True(await WebViewRuntimePrerequisite.Ensure(Answers(false, true), install));
        Assert.Equal(1, installs);
        Assert.Equal("V02_SETUP_WEBVIEW_NOT_AVAILABLE", (await Assert.ThrowsAsync<InvalidOperationException>(
            () => WebViewRuntimePrerequisite.Ensure(Answers(false, false), install))).Message);
        // Only one answer is given, so a second check would throw a different exception type; this
        // proves a nonzero installer exit (1603) fails without checking again.
        Assert.Equal("V02_SETUP_WEBVIEW_INSTALL_FAILED", (await Assert.ThrowsAsync<InvalidOperationException>(
            () => WebViewRuntimePrerequisite.Ensure(Answers(false), () => Task.FromResult(1603)))).Message);
    }

    [Fact]
    public void OnlyProbeExitsZeroAndTwoHaveAMeaning()
    {
        Assert.True(WebViewRuntimePrerequisite.ProbeExitMeansAvailable(0));
        Assert.False(WebViewRuntimePrerequisite.ProbeExitMeansAvailable(2));
        // Any exit other than 0 or 2 is an error rather than a no.
        Assert.Equal("V02_SETUP_WEBVIEW_CHECK_FAILED",
            Assert.Throws<InvalidOperationException>(() => WebViewRuntimePrerequisite.ProbeExitMeansAvailable(1)).Message);
    }

    static string Script(string folder, string body)
    {
        string file = Path.Combine(folder, "tool");
        // Needs a Unix shell and chmod, so these tests depend on a host that has them.
        File.WriteAllText(file, "#!/bin/sh\n" + body + "\n");
        using (Process chmod = Process.Start("chmod", "+x " + file)) chmod.WaitForExit();
        return file;
    }

    static string Sha256(string file)
    {
        using (FileStream stream = File.OpenRead(file)) return WorkLinkUninstallRegistration.Digest(stream);
    }

    [Fact]
    public async Task ProbeAndInstallerRunTheFileTheyAreGiven()
    {
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            Assert.False(await WebViewRuntimePrerequisite.Probe(Script(folder, "exit 2")));
            await Assert.ThrowsAsync<InvalidOperationException>(() => WebViewRuntimePrerequisite.Probe(Script(folder, "exit 3")));
            string marker = Path.Combine(folder, "ran");
            // The script writes its arguments to the marker and exits 7, so the test can see both
            // whether it ran and what it was passed.
            string installer = Script(folder, "echo \"$@\" > \"" + marker + "\"; exit 7");
            Assert.Equal("V02_SETUP_WEBVIEW_INSTALLER_CHANGED", (await Assert.ThrowsAsync<InvalidOperationException>(
                () => WebViewRuntimePrerequisite.RunPinnedInstaller(installer, new string('0', 64)))).Message);
            // A pin mismatch is refused before the installer runs.
            Assert.False(File.Exists(marker));
            Assert.Equal(7, await WebViewRuntimePrerequisite.RunPinnedInstaller(installer, Sha256(installer)));
            Assert.Equal("/silent /install", File.ReadAllText(marker).Trim());
        }
        finally { Directory.Delete(folder, true); }
    }
}

public class SetupStageAndUninstallerRuleTests
{
    const string Stage = "WorkLinkV02-setup-stage-0123456789abcdef0123456789abcdef";

    [Fact]
    public void StagesAreExactNamesDirectlyInTemp()
    {
        Assert.True(SetupStageCleanup.NameMatches(Stage));
        Assert.False(SetupStageCleanup.NameMatches(Stage.ToUpperInvariant()));
        Assert.True(SetupStageCleanup.InTempScope(Path.Combine(Path.GetTempPath(), Stage)));
        // Only a stage directly under the temp root counts; nested, relative or other names are
        // rejected.
        Assert.False(SetupStageCleanup.InTempScope(Path.Combine(Path.GetTempPath(), "nested", Stage)));
        Assert.False(SetupStageCleanup.InTempScope(Stage));
        Assert.False(SetupStageCleanup.InTempScope(Path.Combine(Path.GetTempPath(), "other")));
    }

    static string Install(string file, byte[] bytes, string pin)
    {
        MethodInfo install = typeof(WorkLinkUninstallRegistration).GetMethod("InstallFile", BindingFlags.NonPublic | BindingFlags.Static);
        try { install.Invoke(null, new object[] { file, new MemoryStream(bytes), pin }); }
        catch (TargetInvocationException error) { return error.InnerException.Message; }
        return null;
    }

    [Fact]
    public void TheUninstallerIsRefusedBeforeAnythingIsWritten()
    {
        // The GUID folder is never created, which lets the final assertion show that no refusal
        // left anything on disk.
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), UninstallScope.ExeName);
        byte[] bytes = { 1, 2, 3 };
        string pin = WorkLinkUninstallRegistration.Digest(new MemoryStream(bytes));
        // The pin pattern accepts only lowercase hex, so the same digest in uppercase is refused.
        Assert.Equal("V02_SETUP_UNINSTALLER_PIN_REQUIRED", Install(file, bytes, pin.ToUpperInvariant()));
        Assert.Equal("V02_SETUP_UNINSTALLER_PIN_REQUIRED", Install(file, bytes, null));
        Assert.Equal("V02_SETUP_UNINSTALLER_CHANGED", Install(file, new byte[] { 1, 2, 4 }, pin));
        // One byte over 8 MiB trips the size limit while reading, before the digest is compared.
        Assert.Equal("V02_SETUP_UNINSTALLER_CAPACITY", Install(file, new byte[8 * 1024 * 1024 + 1], pin));
        Assert.False(Directory.Exists(Path.GetDirectoryName(file)));
    }
}
