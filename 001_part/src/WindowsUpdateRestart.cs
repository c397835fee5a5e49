/*
 * Starts a fresh copy of the launcher from the window folder under the install parent, as Main
 * does after the user chooses retry.
 */
using System;
using System.IO;

internal static class WindowsUpdateRestart
{
    internal static System.Diagnostics.ProcessStartInfo StartInfo(string parent)
    {
        string root = Path.Combine(parent, "window");
        string exe = Path.Combine(root, "WorkLinkV02.exe");
        WindowsEntry.NoLinks(exe);
        var info = new System.Diagnostics.ProcessStartInfo(exe, "")
        {
            WorkingDirectory = parent,
            UseShellExecute = false,
            CreateNoWindow = false
        };
        // The child gets an emptied environment holding only these seven variables, where set,
        // plus a PATH of System32 alone when SystemRoot is non-empty.
        info.EnvironmentVariables.Clear();
        foreach (string name in new[] { "SystemRoot", "SystemDrive", "TEMP", "TMP", "LOCALAPPDATA", "USERPROFILE", "ProgramData" })
        {
            string value = Environment.GetEnvironmentVariable(name);
            if (value != null) info.EnvironmentVariables[name] = value;
        }
        string system = Environment.GetEnvironmentVariable("SystemRoot");
        if (!string.IsNullOrEmpty(system))
            info.EnvironmentVariables["PATH"] = Path.Combine(system, "System32");
        return info;
    }

    internal static void Launch(string parent)
    {
        // The Process object is released at once and the launcher is not waited on; only a null
        // start is reported as V02_UPDATE_RESTART_FAILED.
        using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(StartInfo(parent)))
        {
            if (process == null) throw new InvalidOperationException("V02_UPDATE_RESTART_FAILED");
        }
    }
}
