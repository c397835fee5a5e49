/*
 * Tests for launcher windows and their helpers: the recovery dialog's text and controls, and the
 * logo's path-data and transform parser. They also cover the preparing window's layout and
 * progress segments, window placement across screens with its saved file, and release label
 * parsing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class LauncherWindowTests
{
    [Fact]
    public void TheRecoveryDialogExplainsItsCodeAndShowsTheDetailsOnRequest()
    {
        var log = new WindowsRecoveryLog(Path.Combine(Path.GetTempPath(), "worklink-install"));
        // The first control holds the code's explanation plus a fixed sentence. The details
        // control holds the code and log path, stays hidden until show-details is clicked, and
        // that click also relabels the toggle.
        using (var dialog = new WindowsRecoveryDialog("V02_WINDOWS_HOST_NOT_READY", log))
        {
            dialog.Show();
            Control details = dialog.Controls.Find("details", true)[0], toggle = dialog.Controls.Find("show-details", true)[0];
            Assert.Contains(WindowsRecoveryDialog.Explanation("V02_WINDOWS_HOST_NOT_READY"), dialog.Controls[0].Text);
            Assert.Contains("재부팅하지 않고", dialog.Controls[0].Text);
            Assert.Equal("확인 코드: V02_WINDOWS_HOST_NOT_READY\r\n로그 위치: " + log.FilePath, details.Text);
            Assert.False(details.Visible);
            ((Button)toggle).PerformClick();
            Assert.True(details.Visible);
            Assert.Equal("간단히 보기", toggle.Text);
            Assert.Equal(DialogResult.Retry, ((Button)dialog.Controls.Find("retry", true)[0]).DialogResult);
        }
        // Free text given as the code is shown as the start-failed code with the null-code
        // explanation. With no log, the location line is a fixed message and open-logs is
        // disabled.
        using (var dialog = new WindowsRecoveryDialog("Could not find file", null))
        {
            Assert.Equal(WindowsRecoveryDialog.Explanation(null), dialog.Controls[0].Text);
            Assert.Equal("확인 코드: V02_WINDOWS_START_FAILED\r\n로그 위치: 기록 위치를 확인할 수 없습니다.", dialog.Controls.Find("details", true)[0].Text);
            Assert.False(dialog.Controls.Find("open-logs", true)[0].Enabled);
        }
    }

    [Fact]
    public void TheLogoParserReadsItsSubsetOfPathData()
    {
        // After Z the current point is the figure's start, so m-5 -5 moves to (5, 15).
        using (GraphicsPath path = WindowsStackedLogo.Parse("M10 20 h30 v10 H10 Z m-5 -5 l1,1"))
            Assert.Equal(new RectangleF(5, 15, 35, 15), path.GetBounds());
        // The second curve is relative, with numbers separated only by minus signs; it adds points
        // beyond the four from the move and the first curve.
        using (GraphicsPath path = WindowsStackedLogo.Parse("M0 0 C10 0 10 10 0 10 c-1-1-1-1 0-2"))
            Assert.True(path.PointCount > 4);
        // Whitespace alone yields an empty path rather than an error.
        using (GraphicsPath path = WindowsStackedLogo.Parse(" "))
            Assert.Equal(0, path.PointCount);
        // Each of these throws FormatException: a command before M, a bare number, the arc
        // command, a number after Z, a missing coordinate, and a value too large for float.
        foreach (string bad in new[] { "L0 0", "5 5", "M0 0 A1 1 0 0 0 2 2", "M0 0 Z 5 5", "M0 0 L5", "M0 0 L1e99 0" })
            Assert.Throws<FormatException>(() => WindowsStackedLogo.Parse(bad).Dispose());
        // Only translate followed by scale is accepted; here that gives scale 0.5 with offset
        // 170,12.
        using (Matrix matrix = WindowsStackedLogo.Transform("translate(170 12) scale(0.5)"))
            Assert.Equal(new[] { 0.5f, 0, 0, 0.5f, 170, 12 }, matrix.Elements);
        Assert.Throws<FormatException>(() => WindowsStackedLogo.Transform("scale(0.5) translate(1 2)"));
        Assert.Throws<FormatException>(() => WindowsStackedLogo.Transform("translate(1.2.3 2) scale(1)"));
        // The built logo fits inside the 460 by 390 box that Arrange is given below.
        using (GraphicsPath logo = WindowsStackedLogo.Create())
            Assert.True(new RectangleF(0, 0, 460, 390).Contains(logo.GetBounds()));
    }

    [Fact]
    public void ThePreparingWindowLaysOutItsPartsAndBar()
    {
        // At 96 dpi, the 104-wide logo is centred in 460: (460-104)/2 = 178. At 144 dpi, every
        // size grows by 1.5, so the bar is 246 by 3 and centred at (690-246)/2 = 222.
        WindowsUpdatePreparingForm.Parts parts = WindowsUpdatePreparingForm.Arrange(new Size(460, 280), new RectangleF(0, 0, 460, 390), 96);
        Assert.Equal(178f, parts.Logo.X, 3);
        Assert.Equal(104f, parts.Logo.Width, 3);
        Assert.Equal(new Rectangle(24, 144, 412, 24), parts.Title);
        Assert.Equal(new Rectangle(24, 174, 412, 20), parts.Subtitle);
        Assert.Equal(new Rectangle(148, 212, 164, 2), parts.Progress);
        Assert.Equal(new Rectangle(16, 222, 428, 20), parts.Stage);
        Assert.Equal(new Rectangle(222, 318, 246, 3), WindowsUpdatePreparingForm.Arrange(new Size(690, 420), new RectangleF(0, 0, 460, 390), 144).Progress);

        Rectangle line = parts.Progress;
        // On the 164-wide bar, 50 of 100 gives 82, 100 of 100 gives 163, and a zero total gives an
        // empty segment instead of a division.
        Assert.Equal(82f, WindowsUpdatePreparingForm.DownloadSegment(line, 50, 100).Width);
        Assert.Equal(163f, WindowsUpdatePreparingForm.DownloadSegment(line, 100, 100).Width);
        Assert.Equal(0f, WindowsUpdatePreparingForm.DownloadSegment(line, 50, 0).Width);
        // The moving segment is 65.6 wide; it sits at X 82.4 at both 0 ms and 1400 ms and at X
        // 197.2 at 700 ms.
        Assert.Equal(82.4f, WindowsUpdatePreparingForm.ProgressSegment(line, 0).X, 3);
        Assert.Equal(197.2f, WindowsUpdatePreparingForm.ProgressSegment(line, 700).X, 3);
        Assert.Equal(82.4f, WindowsUpdatePreparingForm.ProgressSegment(line, 1400).X, 3);
        Assert.Equal(65.6f, WindowsUpdatePreparingForm.ProgressSegment(line, 700).Width, 3);
    }

    [Fact]
    public void PlacementKeepsSavedBoundsOnTheirScreenElseCentresOnThePrimary()
    {
        var primary = new WindowsWindowPlacement.Display { Area = new Rectangle(0, 0, 1920, 1040), Dpi = 96 };
        var second = new WindowsWindowPlacement.Display { Area = new Rectangle(1920, 0, 1280, 984), Dpi = 144 };
        var screens = new List<WindowsWindowPlacement.Display> { primary, second };
        // Saved bounds that lie on the second screen are kept unchanged. Bounds on no screen
        // become 1280x800 centred in the primary area: (1920-1280)/2 = 320 and (1040-800)/2 = 120.
        WindowsWindowPlacement.Decision kept = WindowsWindowPlacement.Decide(new Rectangle(2000, 100, 800, 600), screens);
        Assert.Same(second, kept.Screen);
        Assert.Equal(new Rectangle(2000, 100, 800, 600), kept.Bounds);
        WindowsWindowPlacement.Decision lost = WindowsWindowPlacement.Decide(new Rectangle(5000, 100, 800, 600), screens);
        Assert.Same(primary, lost.Screen);
        Assert.Equal(new Rectangle(320, 120, 1280, 800), lost.Bounds);
        var small = new WindowsWindowPlacement.Display { Area = new Rectangle(0, 0, 1024, 700), Dpi = 144 };
        // With no saved bounds on a 1024x700 screen, the result is the whole screen area.
        Assert.Equal(new Rectangle(0, 0, 1024, 700), WindowsWindowPlacement.Decide(null, new List<WindowsWindowPlacement.Display> { small }).Bounds);
    }

    [Fact]
    public void TheClosingWindowsPlacementIsReadBack()
    {
        string data = LauncherStartTests.Folder();
        // Read gives null when there is no file or when a field is not a number. A negative x
        // survives the round trip.
        Assert.Null(WindowsWindowPlacement.Read(data));
        WindowsWindowPlacement.Write(data, new Rectangle(-8, 40, 1200, 700));
        Assert.Equal(new Rectangle(-8, 40, 1200, 700), WindowsWindowPlacement.Read(data));
        File.WriteAllText(Path.Combine(data, "window-placement.json"), "{\"x\":\"left\"}");
        Assert.Null(WindowsWindowPlacement.Read(data));
        Directory.Delete(data, true);
    }

    [Fact]
    public void ReleaseLabelsAreZeroOrTwoPatchDigits()
    {
        // The patch must be "0" or exactly two digits, so "05" parses as 5. A single nonzero
        // digit, a trailing newline, or null each throw the label-invalid code.
        Assert.Equal(20, WorkLinkVersion.ParsePatch("0.2.20"));
        Assert.Equal(5, WorkLinkVersion.ParsePatch("0.2.05"));
        Assert.Equal(0, WorkLinkVersion.ParsePatch("0.2.0"));
        foreach (string bad in new[] { "0.2.9", "0.2.20\n", null })
            Assert.Equal("V02_RELEASE_LABEL_INVALID", Assert.Throws<InvalidOperationException>(() => WorkLinkVersion.ParsePatch(bad)).Message);
    }
}
