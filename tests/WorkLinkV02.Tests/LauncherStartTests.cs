/*
 * Tests for launcher start-up: the recovery dialog reached when Main runs outside the install
 * location, the build's launch capsule and its rebinding to another install parent, and one-shot
 * update launch tickets. They also cover when update-at-start is disabled, verification of the
 * update script against the pinned manifest, and the environment filter used on restart. Folder
 * gives each test a fresh temp directory, which the test deletes when done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

// The launcher's windows and its named lock belong to one thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherStartTests
{
    /// <summary>
    /// The per-user install parent under LocalApplicationData that the capsule and the update
    /// checks compare against.
    /// </summary>
    static readonly string LocalParent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WorkLinkV02");

    internal static string Folder()
    {
        // The N format gives 32 hex digits with no dashes, so concurrent or leftover folders do
        // not collide.
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "worklink-test-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    static Dictionary<string, object> Decode(string capsule)
    {
        // A capsule is base64 of UTF-8 JSON, decoded here into nested dictionaries for field
        // checks.
        return WindowsEntry.Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(capsule)));
    }

    [Fact]
    public void TheStartEndsInTheRecoveryDialogWithItsCode()
    {
        // This test host is not the installed launcher, so the location pin stops the start.
        string details = null;
        // Main blocks in the dialog's message loop, so a WinForms timer ticks inside that loop.
        // Once the dialog is open, the tick copies its details text and clicks close, which lets
        // Main return 1.
        using (var timer = new Timer { Interval = 100 })
        {
            timer.Tick += delegate
            {
                WindowsRecoveryDialog dialog = Application.OpenForms.OfType<WindowsRecoveryDialog>().FirstOrDefault();
                if (dialog == null) return;
                timer.Stop();
                details = dialog.Controls.Find("details", true)[0].Text;
                ((Button)dialog.Controls.Find("close", true)[0]).PerformClick();
            };
            timer.Start();
            Assert.Equal(1, typeof(WindowsEntry).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
        }
        Assert.StartsWith("확인 코드: V02_WINDOWS_LOCATION_MISMATCH\r\n", details);
    }

    [Fact]
    public void TheCapsuleBindsTheRootsUnderTheInstallParentAndReplacesTheBootstrapLimits()
    {
        // The capsule places program, data and keys directly under LocalParent, pins BuildTrust's
        // manifest hash, and sets bootstrap apply to off. Its top-level server origin must equal
        // the one inside recipe.bootstrapV2.
        Dictionary<string, object> capsule = Decode(BuildTrust.CapsuleBase64);
        var program = (Dictionary<string, object>)capsule["program"];
        var recipe = (Dictionary<string, object>)capsule["recipe"];
        var roots = (Dictionary<string, object>)recipe["roots"];
        var limits = (Dictionary<string, object>)recipe["limits"];
        Assert.Equal("worklink-v02-windows-launch-capsule-v1", capsule["format"]);
        Assert.Equal(LocalParent, program["allowedInstallParent"]);
        Assert.Equal(Path.Combine(LocalParent, "program"), program["programRoot"]);
        Assert.Equal(BuildTrust.ManifestSha256, program["expectedManifestSha256"]);
        Assert.Equal(Path.Combine(LocalParent, "data"), roots["dataRoot"]);
        Assert.Equal(Path.Combine(LocalParent, "keys"), program["keyRoot"]);
        Assert.Equal("online-only", recipe["installationMode"]);
        Assert.Equal(false, ((Dictionary<string, object>)recipe["bootstrapV2"])["bootstrapV2ApplyEnabled"]);
        Assert.Equal(4096, limits["maxDirectories"]);
        // 68719476736 is 2^36 bytes, which is 64 GiB.
        Assert.Equal(68719476736L, limits["maxTotalBytes"]);
        Assert.Equal(((Dictionary<string, object>)recipe["bootstrapV2"])["serverOrigin"], capsule["serverOrigin"]);

        string proof = Convert.ToBase64String(Encoding.UTF8.GetBytes("/srv/proof"));
        // Bind puts the base64-decoded proof path in place of the install parent. Given an empty
        // proof and an uppercase hash, it throws InvalidDataException instead.
        Assert.Equal("/srv/proof", ((Dictionary<string, object>)Decode(CompiledWindowRoots.Bind(BuildTrust.TemplateBase64, proof, BuildTrust.ManifestSha256))["program"])["allowedInstallParent"]);
        Assert.Throws<InvalidDataException>(() => CompiledWindowRoots.Bind(BuildTrust.TemplateBase64, "", BuildTrust.ManifestSha256.ToUpperInvariant()));
    }

    /// <summary>
    /// Writes updates/launch-ticket.json. By default the installation hash is the suffix of this
    /// parent's update pipe name, and expiresAt is createdAt plus the lifetime in ms, both written
    /// in UTC with milliseconds. Setting extra adds an unknown "note" key.
    /// </summary>
    static string Ticket(string parent, DateTime created, int lifetime, string installation = null, bool extra = false)
    {
        string file = Path.Combine(Directory.CreateDirectory(Path.Combine(parent, "updates")).FullName, "launch-ticket.json");
        var ticket = new Dictionary<string, object>
        {
            { "format", "worklink-v02-update-launch-ticket-v1" },
            { "installationSha256", installation ?? WindowsUpdateHandoff.PipeName(parent).Substring(@"\\.\pipe\WorkLinkV02.update.".Length) },
            { "attemptId", "0123456789abcdef0123456789abcdef" },
            { "createdAt", created.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") },
            { "expiresAt", created.AddMilliseconds(lifetime).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") }
        };
        if (extra) ticket["note"] = "x";
        File.WriteAllText(file, WindowsEntry.Json.Serialize(ticket));
        return file;
    }

    [Fact]
    public void ALaunchTicketIsAcceptedOnceAndAlwaysSpent()
    {
        string parent = Folder();
        DateTime created = new DateTime(2026, 12, 15, 8, 0, 0, DateTimeKind.Utc);
        string file = Ticket(parent, created, 1200000);
        // 1200000 ms is 20 minutes, so one minute after creation the ticket is valid. It is
        // accepted and its file deleted, which means a second call finds nothing.
        Assert.True(WindowsUpdateHandoff.ConsumeLaunchTicket(parent, created.AddMinutes(1)));
        Assert.False(File.Exists(file));
        Assert.False(WindowsUpdateHandoff.ConsumeLaunchTicket(parent, created.AddMinutes(1)));

        // A lifetime of 1199999 ms, an all-zero installation hash, or an extra key each make the
        // ticket refused, yet its file is still removed.
        foreach (Func<string> refused in new Func<string>[]
        {
            () => Ticket(parent, created, 1199999),
            () => Ticket(parent, created, 1200000, new string('0', 64)),
            () => Ticket(parent, created, 1200000, null, true),
        })
        {
            file = refused();
            Assert.False(WindowsUpdateHandoff.ConsumeLaunchTicket(parent, created.AddMinutes(1)));
            Assert.False(File.Exists(file));
        }
        Ticket(parent, created, 1200000);
        // Checked 20 minutes after creation, the moment it expires, the ticket is refused and
        // deleted, leaving the updates folder empty.
        Assert.False(WindowsUpdateHandoff.ConsumeLaunchTicket(parent, created.AddMinutes(20)));
        Assert.Empty(Directory.GetFiles(Path.Combine(parent, "updates")));
        Directory.Delete(parent, true);
    }

    [Fact]
    public void UpdateAtStartIsDisabledOutsideTheUsersInstallOrForARehearsalOrUnreadableBuild()
    {
        var metadata = new Dictionary<string, object>();
        // A trailing separator on LocalParent is still accepted. Null metadata counts as an
        // unreadable build, while the rehearsal marker and a sibling folder under LocalParent each
        // give their own reason.
        Assert.Null(WindowsUpdateHandoff.DisabledReason(LocalParent + Path.DirectorySeparatorChar, metadata));
        Assert.Equal("V02_UPDATE_DISABLED_BUILD", WindowsUpdateHandoff.DisabledReason(LocalParent, null));
        Assert.Equal("V02_UPDATE_DISABLED_REHEARSAL", WindowsUpdateHandoff.DisabledReason(LocalParent, new Dictionary<string, object> { { "rehearsalBuildMarker", "1" } }));
        Assert.Equal("V02_UPDATE_DISABLED_INSTALL_ROOT", WindowsUpdateHandoff.DisabledReason(Path.Combine(LocalParent, "other"), metadata));
    }

    [Fact]
    public void TheUpdateScriptMustBeTheOneThePinnedManifestLists()
    {
        string version = Folder();
        string cli = Path.Combine(Directory.CreateDirectory(Path.Combine(version, "app", "host")).FullName, "v02-update-cli.cjs");
        File.WriteAllText(cli, "cli");
        // Writes the manifest and returns a config pinning the manifest's current SHA-256, so any
        // later edit to the file breaks that pin.
        Func<string, Dictionary<string, object>> manifest = entries =>
        {
            File.WriteAllText(Path.Combine(version, "development-components.json"), "{\"files\":[" + entries + "]}");
            return new Dictionary<string, object> { { "program", new Dictionary<string, object> { { "expectedManifestSha256", WindowsEntry.Digest(Path.Combine(version, "development-components.json")) } } } };
        };
        // byteSize 3 matches the three bytes of "cli".
        string entry = "{\"path\":\"app/host/v02-update-cli.cjs\",\"sha256\":\"" + WindowsEntry.Digest(cli) + "\",\"byteSize\":3}";
        Dictionary<string, object> config = manifest(entry);
        Assert.True(WindowsUpdateHandoff.VerifyCli(config, version));
        // Same length but different content: the recorded hash no longer matches.
        File.WriteAllText(cli, "clj");
        Assert.False(WindowsUpdateHandoff.VerifyCli(config, version));
        File.WriteAllText(cli, "cli");
        // Two identical entries for the script are refused even though each one matches.
        Assert.False(WindowsUpdateHandoff.VerifyCli(manifest(entry + "," + entry), version));
        config = manifest(entry);
        // The config was pinned before the space was appended, so the manifest's digest now
        // differs from the pin.
        File.AppendAllText(Path.Combine(version, "development-components.json"), " ");
        Assert.False(WindowsUpdateHandoff.VerifyCli(config, version));
        Directory.Delete(version, true);
    }

    [Fact]
    public void RetryRestartsTheInstalledLauncherWithOnlyTheAllowedEnvironment()
    {
        string parent = Folder();
        // A variable outside the allowed list, which must not reach the restarted launcher's
        // environment.
        Environment.SetEnvironmentVariable("WORKLINK_TEST_SECRET", "1");
        try
        {
            ProcessStartInfo info = WindowsUpdateRestart.StartInfo(parent);
            Assert.Equal(Path.Combine(parent, "window", "WorkLinkV02.exe"), info.FileName);
            Assert.Equal(parent, info.WorkingDirectory);
            Assert.False(info.UseShellExecute);
            var allowed = new[] { "SystemRoot", "SystemDrive", "TEMP", "TMP", "LOCALAPPDATA", "USERPROFILE", "ProgramData", "PATH" };
            // Names are compared case-insensitively, as Windows environment names are.
            foreach (string name in info.EnvironmentVariables.Keys)
                Assert.Contains(allowed, one => string.Equals(one, name, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            Environment.SetEnvironmentVariable("WORKLINK_TEST_SECRET", null);
            Directory.Delete(parent, true);
        }
    }
}
