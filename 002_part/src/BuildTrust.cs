/// <summary>
/// Pins release integrity data as compile-time values. BuildTrust pairs a Base64 template, a proof
/// parent string and two SHA-256 digests, and exposes CapsuleBase64, which hands the first three to
/// CompiledWindowRoots.Bind on every read. SetupTrust pins digests for the setup archive and helper
/// executables, a manifest byte size, and the per-file digests of the installed window files. Both
/// file tables use the same shape: each inner array is a file name at index 0 and a lowercase hex
/// SHA-256 digest at index 1. The three WebView2 entries appear with identical digests in
/// BuildTrust.Dependencies and SetupTrust.WindowFiles.
/// </summary>
internal static class BuildTrust {
    /// <summary>
    /// Goes to Bind as its first argument, ahead of ProofParentBase64 and ManifestSha256. Any edit
    /// to this value changes what CapsuleBase64 returns.
    /// </summary>
    internal const string TemplateBase64 = "ewogICJmb3JtYXQiOiAid29ya2xpbmstdjAyLXdpbmRvd3MtY29ubmVjdGlvbi10ZW1wbGF0ZS12MSIsCiAgInJlY2lwZSI6IHsKICAgICJmb3JtYXQiOiAid29ya2xpbmstdjAyLWluc3RhbGxhdGlvbi1yZWNpcGUtdjEiLAogICAgImZlYXR1cmUiOiAidjAuMi4wIiwKICAgICJwcm9qZWN0TmFtZSI6ICJ3b3JrbGluay1wcm9kIiwKICAgICJwcm9qZWN0UmVmIjogImJjeHl0aGNqZGlzeHFrd2h4aGN1IiwKICAgICJhY2NvdW50IjogewogICAgICAiZmVhdHVyZSI6ICJ2MC4yLjAiLAogICAgICAicHJvamVjdE5hbWUiOiAid29ya2xpbmstcHJvZCIsCiAgICAgICJwcm9qZWN0UmVmIjogImJjeHl0aGNqZGlzeHFrd2h4aGN1IiwKICAgICAgInVybCI6ICJodHRwczovL2JjeHl0aGNqZGlzeHFrd2h4aGN1LnN1cGFiYXNlLmNvIiwKICAgICAgInB1Ymxpc2hhYmxlS2V5IjogInNiX3B1Ymxpc2hhYmxlX0ZINVFiWEcxSFJyTllPaEhPbzlCTWdfZVI1VXlZZXgiCiAgICB9LAogICAgImxpbWl0cyI6IHsKICAgICAgIm1heEZpbGVzIjogNTAwMDAsCiAgICAgICJtYXhEaXJlY3RvcmllcyI6IDE2Mzg0LAogICAgICAibWF4RmlsZUJ5dGVzIjogODU4OTkzNDU5MiwKICAgICAgIm1heFRvdGFsQnl0ZXMiOiA2ODcxOTQ3NjczNiwKICAgICAgIm1heERhdGFiYXNlQnl0ZXMiOiAxNzE3OTg2OTE4NAogICAgfSwKICAgICJtYXhCYXRjaGVzIjogOCwKICAgICJ0aW1lb3V0TXMiOiAzMDAwMCwKICAgICJkb2N1bWVudFNlcnZlciI6IHsKICAgICAgInNlcnZlck9yaWdpbiI6ICJodHRwczovL3dvcmtsaW5rLWFwaS04OTE5OTYwMDQ5MzAuYXNpYS1ub3J0aGVhc3QzLnJ1bi5hcHAiLAogICAgICAidGltZW91dE1zIjogMzAwMDAKICAgIH0sCiAgICAib2ZmbGluZUdyYW50U2VydmVyIjogewogICAgICAic2VydmVyT3JpZ2luIjogImh0dHBzOi8vd29ya2xpbmstYXBpLTg5MTk5NjAwNDkzMC5hc2lhLW5vcnRoZWFzdDMucnVuLmFwcCIsCiAgICAgICJ0aW1lb3V0TXMiOiAzMDAwMAogICAgfSwKICAgICJvcmRlclNlcnZlciI6IHsKICAgICAgInNlcnZlck9yaWdpbiI6ICJodHRwczovL3dvcmtsaW5rLWFwaS04OTE5OTYwMDQ5MzAuYXNpYS1ub3J0aGVhc3QzLnJ1bi5hcHAiLAogICAgICAidGltZW91dE1zIjogMzAwMDAKICAgIH0sCiAgICAic2NoZWR1bGVTZXJ2ZXIiOiB7CiAgICAgICJzZXJ2ZXJPcmlnaW4iOiAiaHR0cHM6Ly93b3JrbGluay1hcGktODkxOTk2MDA0OTMwLmFzaWEtbm9ydGhlYXN0My5ydW4uYXBwIiwKICAgICAgInRpbWVvdXRNcyI6IDMwMDAwCiAgICB9LAogICAgImVudGl0eVNlcnZlciI6IHsKICAgICAgInNlcnZlck9yaWdpbiI6ICJodHRwczovL3dvcmtsaW5rLWFwaS04OTE5OTYwMDQ5MzAuYXNpYS1ub3J0aGVhc3QzLnJ1bi5hcHAiLAogICAgICAidGltZW91dE1zIjogMzAwMDAKICAgIH0sCiAgICAiZGV2aWNlUmVjZWlwdFRydXN0IjogewogICAgICAia2V5c2V0IjogewogICAgICAgICJrZXlzZXRWZXJzaW9uIjogMSwKICAgICAgICAia2V5cyI6IFsKICAgICAgICAgIHsKICAgICAgICAgICAgImtleUlkIjogIndsLWVkMjU1MTktc2hhMjU2LXYxLnJlY2VpcHQtMjAyNjEwIiwKICAgICAgICAgICAgInB1YmxpY0tleUJhc2U2NFVybCI6ICJmZVpBQzhXZDA1MkZXbm1MNks4cEJYMGFGTVRCUUt2bTVvZ1I5aVJuNmFJIiwKICAgICAgICAgICAgIm5vdEJlZm9yZSI6ICIyMDI2LTEwLTE5VDA1OjEzOjA2LjAwMFoiLAogICAgICAgICAgICAibm90QWZ0ZXIiOiBudWxsLAogICAgICAgICAgICAic3RhdHVzIjogImFjdGl2ZSIsCiAgICAgICAgICAgICJwdXJwb3NlcyI6IFsKICAgICAgICAgICAgICAiYm9vdHN0cmFwX2F1dGhvcml0YXRpdmVfcHJvamVjdGlvbiIsCiAgICAgICAgICAgICAgImRldmljZV9ib290c3RyYXBfY29tcGxldGUiLAogICAgICAgICAgICAgICJkZXZpY2VfYm9vdHN0cmFwX2NvbXBsZXRlX3YyIiwKICAgICAgICAgICAgICAiZGV2aWNlX2Jvb3RzdHJhcF9tYW5pZmVzdCIsCiAgICAgICAgICAgICAgImRldmljZV9ib290c3RyYXBfc2VnbWVudCIsCiAgICAgICAgICAgICAgImRldmljZV9ib290c3RyYXBfc3RhcnQiLAogICAgICAgICAgICAgICJkZXZpY2VfYm9vdHN0cmFwX3N0YXJ0X3YyIiwKICAgICAgICAgICAgICAiZGV2aWNlX2RvY3VtZW50X2NoYW5nZXMiLAogICAgICAgICAgICAgICJkZXZpY2VfZG9jdW1lbnRfcmVzdWx0IiwKICAgICAgICAgICAgICAiZGV2aWNlX2hhbmRvZmZfY2hlY2twb2ludCIsCiAgICAgICAgICAgICAgImRldmljZV9oYW5kb2ZmX2hlYWQiLAogICAgICAgICAgICAgICJkZXZpY2Vfb2ZmbGluZV9hY2Nlc3MiLAogICAgICAgICAgICAgICJkZXZpY2Vfb3BlcmF0aW9uX3Jlc3VsdCIsCiAgICAgICAgICAgICAgImRldmljZV9wcmVzZXRfY2hhbmdlcyIsCiAgICAgICAgICAgICAgImRldmljZV9wcml2YXRlX3Byb2ZpbGVfY2hhbmdlcyIsCiAgICAgICAgICAgICAgImRldmljZV9wdWJsaWNfY2hhbmdlcyIsCiAgICAgICAgICAgICAgIm9mZmljZV9lcG9jaCIsCiAgICAgICAgICAgICAgIm9wZXJhdGlvbl9hY2siLAogICAgICAgICAgICAgICJyYXRlX3RhYmxlc19jb25mbGljdCIsCiAgICAgICAgICAgICAgIndvcmtlcl9wcm9maWxlX2NvbmZsaWN0IiwKICAgICAgICAgICAgICAid29ya2VyX3NjaGVkdWxlX2JhdGNoX2FjayIsCiAgICAgICAgICAgICAgIndvcmtlcl9zY2hlZHVsZV9iYXRjaF9jb25mbGljdCIsCiAgICAgICAgICAgICAgIndvcmtlcl9zY2hlZHVsZV9kYXRlZF9zbmFwc2hvdCIsCiAgICAgICAgICAgICAgIndvcmtlcl9zY2hlZHVsZV9zY2FsYXJfYWNrIgogICAgICAgICAgICBdLAogICAgICAgICAgICAiaW52YWxpZEFmdGVyIjogbnVsbAogICAgICAgICAgfQogICAgICAgIF0sCiAgICAgICAgImFuY2hvcktleXMiOiBbXSwKICAgICAgICAicmV2b2tlZFJlY2VpcHRJZHMiOiBbXSwKICAgICAgICAicmV2b2tlZFBheWxvYWRTaGEyNTZzIjogW10KICAgICAgfSwKICAgICAgIm1pbmltdW1LZXlzZXRWZXJzaW9uIjogMSwKICAgICAgInBpbm5lZEtleXNldFNoYTI1NiI6ICIxZTg3ZTg1NjhlYmNhZTZkOTgyYzA4NDBiZTVjZGIzM2YzMTAyYjEzZGJiMmRmNzJjZDkxN2MwNGZiYTIzZDRjIgogICAgfSwKICAgICJib290c3RyYXBWMiI6IHsKICAgICAgImJvb3RzdHJhcFYyQXBwbHlFbmFibGVkIjogdHJ1ZSwKICAgICAgIm9ubGluZVBhcnRpYWxSZWFkc0VuYWJsZWQiOiB0cnVlLAogICAgICAib25saW5lUmVhZFN0b3JlRW5hYmxlZCI6IHRydWUsCiAgICAgICJzZXJ2ZXJPcmlnaW4iOiAiaHR0cHM6Ly93b3JrbGluay1hcGktODkxOTk2MDA0OTMwLmFzaWEtbm9ydGhlYXN0My5ydW4uYXBwIgogICAgfQogIH0sCiAgInNlcnZlck9yaWdpbiI6ICJodHRwczovL3dvcmtsaW5rLWFwaS04OTE5OTYwMDQ5MzAuYXNpYS1ub3J0aGVhc3QzLnJ1bi5hcHAiCn0K";
    internal const string ProofParentBase64 = "";
    /// <summary>
    /// Each digest here is 64 hex characters, which is a 256-bit SHA-256 value written in
    /// lowercase. ManifestSha256 goes to Bind, while NodeSha256 is read elsewhere.
    /// </summary>
    internal const string ManifestSha256 = "8a3cc5b597496999912b48535319e2194d9695195de523a945aa1d609dc38b58";
    internal const string NodeSha256 = "3602f2bb1a10f2cbab4c36886218a33c1ab3db87290e73b033c46c77147d0237";
    /// <summary>
    /// Nothing is cached, so every read calls Bind again. Any exception that Bind throws reaches
    /// whoever reads the property.
    /// </summary>
    internal static string CapsuleBase64 {
        get { return CompiledWindowRoots.Bind(TemplateBase64, ProofParentBase64, ManifestSha256); }
    }
    /// <summary>
    /// The readonly modifier fixes only the outer array reference, so the inner arrays can still be
    /// modified in place. Readers index [0] for the file name and [1] for the digest. These entries
    /// must stay in step with the matching rows of SetupTrust.WindowFiles.
    /// </summary>
    internal static readonly string[][] Dependencies = new string[][] {
        new string[] { "Microsoft.Web.WebView2.Core.dll", "d60e6e94245078cb56e44ebd5f360dc04bf18e460136be93bfc4cfca43b98505" },
        new string[] { "Microsoft.Web.WebView2.WinForms.dll", "6a9e6856f23c463783c3afb0ca5d78f56324c86657162ccb16d5227b3233b32a" },
        new string[] { "WebView2Loader.dll", "3426dcc55fdfb8b5e7ac623cf33b4ccf283fbf68a0c5a65bddfdb4d749a8abee" }
    };
}
internal static class SetupTrust {
    /// <summary>
    /// These four constants are SHA-256 digests in the same 64-character lowercase hex form used by
    /// BuildTrust.
    /// </summary>
    internal const string ZipSha256 = "687457cd27c85764061f71b1f8cd48972555149bba82c416d9899e35bb96a3ad";
    internal const string WebViewBootstrapperSha256 = "baa78c71c5615533a1ee0c4d2ca2ea3fd24dae01965f9033ac530a61b5aa93a0";
    internal const string WebViewProbeSha256 = "a149d97da14b41fc94f92ccc642d76ea31a528391fa36e57e74c055b30b557d3";
    internal const string UninstallerSha256 = "55a6bcb5e1aeca09ad12da2aaf7b56ec8ae2f422e9cc6b7f285a3df8511b0281";
    /// <summary>
    /// The long suffix makes this constant a 64-bit value, the same type as file lengths and stream
    /// positions.
    /// </summary>
    internal const long ManifestByteSize = 92378L;
    /// <summary>
    /// This table is a superset of BuildTrust.Dependencies. It adds the main executable and the
    /// license text and repeats the three DLL digests unchanged, so replacing a DLL means editing
    /// both tables.
    /// </summary>
    internal static readonly string[][] WindowFiles = new string[][] {
        new string[] { "WorkLinkV02.exe", "42c7cb9993332fd451efd5534853ba0aa84f2c0bf7e6cf9119ae1549b6dc3e59" },
        new string[] { "Microsoft.Web.WebView2.Core.dll", "d60e6e94245078cb56e44ebd5f360dc04bf18e460136be93bfc4cfca43b98505" },
        new string[] { "Microsoft.Web.WebView2.WinForms.dll", "6a9e6856f23c463783c3afb0ca5d78f56324c86657162ccb16d5227b3233b32a" },
        new string[] { "WebView2Loader.dll", "3426dcc55fdfb8b5e7ac623cf33b4ccf283fbf68a0c5a65bddfdb4d749a8abee" },
        new string[] { "WebView2-LICENSE.txt", "0af8f1b807512aae39c2ac1aa4d0cae65cabecb6fd554b8439a5162a0d6eca55" }
    };
}
