/*
 * Provides the launcher's failure log and its recovery dialog. WindowsRecoveryLog writes one-line
 * records of an action and a code to a file in the installation's logs folder. It rotates the file
 * when it grows large, reports through an environment variable whether the folder could be
 * prepared for the host, and opens the folder in Explorer. WindowsRecoveryDialog shows Korean text
 * chosen by code, along with retry, details, open-logs and close buttons. Both classes pass codes
 * through WindowsHostDiagnostics.SafeCode, so only listed codes reach the file or the screen. The
 * caller reads Retry or Cancel from the dialog result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

sealed class WindowsRecoveryLog {
    internal readonly string Folder, FilePath; readonly object gate = new object();
    internal WindowsRecoveryLog(string installation) { Folder = Path.Combine(installation, "logs"); FilePath = Path.Combine(Folder, "window-launcher.log"); }
    /// <summary>
    /// Preparation errors are swallowed, so the host still starts. It receives "0" in the
    /// environment variable instead of "1".
    /// </summary>
    internal void PrepareHost(ProcessStartInfo info) {
        bool ready = false;
        try { WindowsEntry.PrivateDirectory(Folder); ready = true; } catch {}
        info.EnvironmentVariables["WORKLINK_V02_LOG_DIRECTORY_READY"] = ready ? "1" : "0";
    }
    /// <summary>
    /// Any action outside the fixed set is recorded as "failure", so the log holds only known
    /// action words.
    /// </summary>
    internal void Record(string action, string code) {
        if (action != "failure" && action != "retry" && action != "forced-stop" && action != "stale-stop"
            && action != "clean-stop" && action != "existing-window" && action != "shutdown-wait"
            && action != "update-in-progress" && action != "update-disabled") action = "failure";
        // The lock belongs to this instance and serializes rotation and appends made through it.
        lock (gate) {
            // Any failure while logging is swallowed so that recording never interrupts recovery.
            try {
                WindowsEntry.PrivateDirectory(Folder); WindowsEntry.NoLinks(FilePath);
                // At 262144 bytes (256 KiB) or more, the file is copied over ".previous" and then
                // emptied. The archive path is checked for links before it is overwritten.
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length >= 262144L) {
                    string archive = FilePath + ".previous";
                    WindowsEntry.NoLinks(archive);
                    File.Copy(FilePath, archive, true); File.WriteAllText(FilePath, "", new UTF8Encoding(false));
                }
                // Each line holds a UTC round-trip ("o") timestamp, the action and the sanitized
                // code, ends with CRLF and is written as UTF-8 without a BOM.
                File.AppendAllText(FilePath, DateTime.UtcNow.ToString("o") + " " + action + " " + WindowsHostDiagnostics.SafeCode(code) + "\r\n", new UTF8Encoding(false));
            } catch {}
        }
    }
    internal void OpenFolder(IWin32Window owner) {
        try {
            WindowsEntry.PrivateDirectory(Folder);
            // Explorer is started by its full path in the Windows folder, and the folder path is
            // quoted so that spaces survive.
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + Folder + "\"") { UseShellExecute = false });
        } catch { MessageBox.Show(owner, "로그 폴더를 열 수 없습니다. [자세히 보기]에서 기록 위치를 확인해 주세요.", "소개노트", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); }
    }
}

sealed class WindowsRecoveryDialog : Form {
    /// <summary>
    /// Unlisted codes become the generic code through SafeCode and so get the default text.
    /// </summary>
    internal static string Explanation(string code) {
        switch (WindowsHostDiagnostics.SafeCode(code)) {
            case "V02_WINDOWS_WEBVIEW_RUNTIME_REQUIRED": return "화면을 표시할 Microsoft WebView2가 없습니다.\r\n소개노트 설치파일을 다시 실행하면 필요한 엔진을 설치합니다.";
            case "V02_WINDOWS_ALREADY_RUNNING": return "소개노트가 시작되거나 종료되고 있습니다.\r\n잠시 기다린 뒤 다시 시도해 주세요.";
            case "V02_WINDOWS_HOST_NOT_READY": return "소개노트 시작이 예상보다 오래 걸려 중단했습니다.\r\n[다시 시도]를 누르면 PC를 재부팅하지 않고 다시 시작합니다.";
            case "V02_WINDOWS_HOST_STOP_FAILED": return "이전에 실행한 소개노트의 종료를 확인하지 못했습니다.\r\n잠시 기다린 뒤 다시 시도해 주세요.";
            case "DEVICE_ROOT_LEASE_UNAVAILABLE": return "이 PC에서 이전 작업이 아직 종료되지 않았습니다.\r\n잠시 기다린 뒤 다시 시도해 주세요.";
            case "V02_WINDOWS_HOST_ENDED": return "소개노트의 업무 연결이 종료되었습니다.\r\n다시 시작한 뒤 마지막 저장 결과를 확인해 주세요.";
            default: return "소개노트를 시작하지 못했습니다.\r\n[다시 시도]로 다시 시작할 수 있습니다. 문제가 계속되면 로그를 확인해 주세요.";
        }
    }
    internal WindowsRecoveryDialog(string code, WindowsRecoveryLog log) {
        // If the icon cannot be extracted, the form keeps its default icon.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
        code = WindowsHostDiagnostics.SafeCode(code); Text = "소개노트 실행 안내";
        Font = new System.Drawing.Font("Malgun Gothic", 10F); ClientSize = new System.Drawing.Size(650, 270);
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        var message = new Label { Dock = DockStyle.Fill, AutoSize = false, Padding = new Padding(24), Text = Explanation(code) };
        // The details box stays hidden until the toggle button is pressed. It shows the code and
        // the log path, or fallback text when there is no log.
        var detail = new TextBox { Name = "details", Dock = DockStyle.Bottom, Height = 78, Multiline = true, ReadOnly = true, Visible = false,
            Text = "확인 코드: " + code + "\r\n로그 위치: " + (log == null ? "기록 위치를 확인할 수 없습니다." : log.FilePath) };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(10), FlowDirection = FlowDirection.LeftToRight };
        var retry = new Button { Name = "retry", Text = "다시 시도", AutoSize = true, DialogResult = DialogResult.Retry };
        var details = new Button { Name = "show-details", Text = "자세히 보기", AutoSize = true };
        // Opening logs is disabled when no log object is given, and the click handler checks for
        // null again.
        var open = new Button { Name = "open-logs", Text = "로그 폴더 열기", AutoSize = true, Enabled = log != null };
        var close = new Button { Name = "close", Text = "닫기", AutoSize = true, DialogResult = DialogResult.Cancel };
        details.Click += delegate { detail.Visible = !detail.Visible; details.Text = detail.Visible ? "간단히 보기" : "자세히 보기"; };
        open.Click += delegate { if (log != null) log.OpenFolder(this); };
        actions.Controls.AddRange(new Control[] { retry, details, open, close });
        // WinForms docks controls in reverse order of addition. The action panel takes the bottom
        // edge first, the details box sits above it, and the label fills the rest.
        Controls.Add(message); Controls.Add(detail); Controls.Add(actions);
        // Enter triggers retry, and Escape closes the dialog with Cancel.
        AcceptButton = retry; CancelButton = close;
    }
}
