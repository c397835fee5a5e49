/*
 * A one-button setup window whose click runs WindowsSetup.Install asynchronously and then shows a
 * message chosen from the outcome. While the install runs the window refuses to close; afterwards
 * the same button closes it, and on success a second button starts the installed program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
internal sealed class SetupForm : Form
{
    readonly Label status = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Text = "소개노트 v0.2.20 설치\n이전 버전 소개노트와 그 자료는 바꾸지 않습니다.\nMicrosoft WebView2가 없으면 인터넷으로 다운로드해 설치합니다." };
    readonly Button install = new Button { Dock = DockStyle.Bottom, Text = "설치", Height = 45 };
    /// <summary>
    /// installing blocks closing during the await; finished turns the next click into Close after
    /// success and failure alike.
    /// </summary>
    bool installing, finished;
    public SetupForm()
    {
        Text = WorkLinkVersion.SetupTitle; ClientSize = new System.Drawing.Size(470, 200); StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(status); Controls.Add(install);
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        FormClosing += (s, e) => { if (installing) e.Cancel = true; }; install.Click += async (s, e) => {
            if (finished) { Close(); return; }
            installing = true; install.Enabled = false; status.Text = "필수 화면 엔진을 확인하고 프로그램을 설치하고 있습니다.\n엔진이 없는 PC는 다운로드에 시간이 걸릴 수 있습니다.";
            try { var result = await WindowsSetup.Install(); ShowSuccess(result); }
            catch (Exception ex) {
                // A failed install leaves exit code 1; the message is chosen by exact match on
                // known exception messages, and any other message gets the generic text.
                Environment.ExitCode = 1;
                status.Text = ex.Message == "V02_SETUP_WEBVIEW_INSTALL_IN_PROGRESS" ? "Microsoft 화면 엔진 설치가 아직 진행 중입니다.\n설치가 끝난 뒤 소개노트 설치를 다시 실행해 주세요." : ex.Message == "V02_SETUP_WEBVIEW_INSTALL_FAILED" || ex.Message == "V02_SETUP_WEBVIEW_NOT_AVAILABLE" ? "Microsoft 화면 엔진을 설치하지 못했습니다.\n인터넷 연결을 확인한 뒤 설치를 다시 실행해 주세요.\n기존 업무자료는 변경하지 않았습니다." : "설치를 확인할 수 없습니다. 원본 자료는 초기화하지 않았습니다.";
                install.Text = "닫기";
            } finally { finished = true; installing = false; install.Enabled = true; }
        };
    }
    /// <summary>
    /// The desktop-icon hint appears only when the shortcut state is created or existing and its
    /// file name is exactly 소개노트.lnk; any other state or name points the user to the launch button
    /// instead.
    /// </summary>
    internal static string CompletionText(SetupShortcuts.Result desktop)
    { return desktop.State == "not-applicable" ? "소개노트 설치가 끝났습니다." : (desktop.State == "created" || desktop.State == "existing") && desktop.FileName == "소개노트.lnk" ? "소개노트 설치가 끝났습니다.\n바탕화면의 소개노트 아이콘으로 실행할 수 있습니다." : "소개노트 설치가 끝났습니다.\n바탕화면 아이콘을 만들지 못했습니다. [소개노트 열기]로 실행해 주세요."; }
    void ShowSuccess(SetupInstallResult result)
    {
        status.Text = CompletionText(result.Desktop); install.Text = "닫기";
        var actions = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 45, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        var launch = new Button { Text = "소개노트 열기", Dock = DockStyle.Fill, Height = 45, Margin = Padding.Empty };
        // A null process counts as a failure, so the user gets the shortcut hint rather than
        // nothing; only a started process closes the window.
        launch.Click += (s, e) => { try { using (var process = Process.Start(new ProcessStartInfo(result.Exe) { WorkingDirectory = Path.GetDirectoryName(result.Exe), UseShellExecute = true })) { if (process == null) throw new InvalidOperationException(); } Close(); } catch { MessageBox.Show(this, "소개노트를 열지 못했습니다. 바탕화면의 소개노트 아이콘으로 실행해 주세요.", "소개노트 설치"); } };
        // The close button moves into the right half of a two-column row, beside the launch
        // button.
        Controls.Remove(install); install.Dock = DockStyle.Fill; install.Margin = Padding.Empty; actions.Controls.Add(launch, 0, 0); actions.Controls.Add(install, 1, 0); Controls.Add(actions);
    }
}
