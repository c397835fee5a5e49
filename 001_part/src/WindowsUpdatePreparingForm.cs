/*
 * Shows a borderless splash window while an update is checked, downloaded and verified. The
 * constructor reads a saved placement to pick a screen and its DPI, builds three labels, then
 * sizes, lays out and centres the form. LayoutDpi derives every rectangle from Arrange and
 * rebuilds the fonts whenever the DPI changes; it runs at construction, on load and on a
 * DPI-change message. OnPaint draws a radial background, the scaled logo and a progress line that
 * is either a sliding segment driven by the stopwatch and a 33 ms timer, or a proportional bar
 * once SetStage reports downloading. The form cancels every close until Complete is called, and
 * Dispose frees the fonts and GDI font handles it gathered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal sealed class WindowsUpdatePreparingForm : Form {
    internal const string TitleText = "업데이트를 준비하고 있습니다.";
    internal const string SubtitleText = "잠시만 기다려 주세요.";
    static readonly Color Pine = ColorTranslator.FromHtml("#123A2E");
    static readonly Color Center = ColorTranslator.FromHtml("#1A4A3C");
    static readonly Color Ivory = ColorTranslator.FromHtml("#F6F3E9");
    static readonly Color Sage = ColorTranslator.FromHtml("#DCE6DB");
    static readonly Color Ochre = ColorTranslator.FromHtml("#D5AC67");
    readonly Label first, second, third;
    /// <summary>
    /// Only "downloading" switches OnPaint to the proportional bar; any other value paints the
    /// sliding segment.
    /// </summary>
    string stage = "checking";
    long receivedBytes, totalBytes;
    /// <summary>
    /// Chosen once in the constructor; it supplies the starting dpi and the work area used for
    /// centring.
    /// </summary>
    readonly WindowsWindowPlacement.Display screen;
    readonly GraphicsPath logo;
    readonly Timer animation;
    readonly Stopwatch clock = new Stopwatch();
    /// <summary>
    /// complete gates the FormClosing handler; firstShown keeps the clock, timer and ShowOnce from
    /// starting twice.
    /// </summary>
    bool complete, firstShown;
    /// <summary>
    /// fontDpi starts at 0, so the first LayoutDpi always builds fonts.
    /// </summary>
    int dpi = 96, fontDpi;
    IntPtr titleFont;
    Font subtitleFont;
    Rectangle progressLine;
    Parts parts;

    internal sealed class Parts {
        internal RectangleF Logo;
        internal Rectangle Title, Subtitle, Progress, Stage;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct NativeRect { internal int Left, Top, Right, Bottom; }

    internal bool Starting;
    /// <summary>
    /// Every Font and HFONT created on any DPI change is appended here and released only in
    /// Dispose.
    /// </summary>
    readonly List<Font> fonts = new List<Font>();
    readonly List<IntPtr> nativeFonts = new List<IntPtr>();
    [DllImport("user32.dll")]
    static extern uint GetDpiForWindow(IntPtr window);
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr CreateFontW(
        int height, int width, int escapement, int orientation, int weight,
        uint italic, uint underline, uint strikeout, uint charset,
        uint output, uint clip, uint quality, uint pitch, string face);
    [DllImport("gdi32.dll")]
    static extern bool DeleteObject(IntPtr value);

    internal WindowsUpdatePreparingForm() : this(null) { }
    internal WindowsUpdatePreparingForm(string parent) {
        first = new Label { Name = "preparing-title", Text = TitleText, AutoSize = false,
            BackColor = Color.Transparent, ForeColor = Ivory,
            TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false };
        second = new Label { Name = "preparing-subtitle", Text = SubtitleText, AutoSize = false,
            BackColor = Color.Transparent, ForeColor = Sage,
            TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false };
        third = new Label { Name = "preparing-stage", Text = "새 버전을 확인하고 있습니다", AutoSize = false,
            BackColor = Color.Transparent, ForeColor = Sage,
            TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false };
        // With no parent, null is passed to Decide, which then works from the connected screens
        // alone.
        var saved = parent == null ? null : WindowsWindowPlacement.Read(Path.Combine(parent, "data"));
        screen = WindowsWindowPlacement.Decide(saved, WindowsWindowPlacement.ConnectedScreens()).Screen;
        dpi = screen.Dpi;
        logo = WindowsStackedLogo.Create();
        animation = new Timer { Interval = 33 };
        Text = "소개노트 업데이트";
        // Scaling is done by hand through Pixels and dpi, so WinForms must not rescale again.
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None; ControlBox = MinimizeBox = MaximizeBox = false;
        StartPosition = FormStartPosition.Manual; ShowInTaskbar = true; TopMost = false;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        DoubleBuffered = true; BackColor = Pine;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Controls.AddRange(new Control[] { first, second, third });
        LayoutDpi(); CentreOnSavedScreen();
        // Only the progress strip is invalidated, so each tick repaints just that area and OnPaint
        // skips the logo.
        animation.Tick += delegate { Invalidate(progressLine); };
        Activated += delegate { SetupFirstWindow.StopFlashing(this); };
        // Cancels every close, including one by the user, until Complete has set complete.
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (!complete) e.Cancel = true; };
    }

    /// <summary>
    /// Converts 96-dpi logical units, e.g. 460 at 144 dpi gives 690.
    /// </summary>
    int Pixels(int logical) { return (int)Math.Round(logical * dpi / 96.0); }
    void LayoutDpi() {
        ClientSize = new Size(Pixels(460), Pixels(280));
        parts = Arrange(ClientSize, logo.GetBounds(), dpi);
        progressLine = parts.Progress;
        first.Bounds = parts.Title; second.Bounds = parts.Subtitle; third.Bounds = parts.Stage;
        if (fontDpi != dpi) {
            // A negative height asks GDI for character height in pixels: 11 pt at 144 dpi gives
            // -22; weight 600, charset 1 (DEFAULT_CHARSET), quality 5 (CLEARTYPE_QUALITY).
            titleFont = CreateFontW(-(int)Math.Round(11.0 * dpi / 72), 0, 0, 0,
                600, 0, 0, 0, 1, 0, 0, 5, 0, "Malgun Gothic"); nativeFonts.Add(titleFont);
            // The native font only supplies family and style; the label gets a managed pixel-unit
            // copy and the temporary is disposed.
            using (Font native = Font.FromHfont(titleFont))
                first.Font = Keep(new Font(native.FontFamily,
                    11f * dpi / 72, native.Style, GraphicsUnit.Pixel));
            subtitleFont = Keep(new Font("Malgun Gothic", 9f * dpi / 72, FontStyle.Regular, GraphicsUnit.Pixel));
            second.Font = subtitleFont; third.Font = subtitleFont; fontDpi = dpi;
        }
        Invalidate();
    }
    /// <summary>
    /// The logo is 104 logical units wide with its aspect kept, and logo plus 116 units of text and
    /// line is centred vertically. At 96 dpi in 460x280 with a square logo: top 30, title 152–176,
    /// subtitle 182–202, line at x 148, y 220, 164x2, stage from y 230.
    /// </summary>
    internal static Parts Arrange(Size client, RectangleF logoBounds, int dpi) {
        float scale = dpi / 96f, width = 104f * scale,
            height = width * logoBounds.Height / logoBounds.Width,
            total = height + 116f * scale, top = (client.Height - total) / 2f;
        var logo = new RectangleF((client.Width - width) / 2f, top, width, height);
        var title = new RectangleF(24f * scale, logo.Bottom + 18f * scale,
            client.Width - 48f * scale, 24f * scale);
        var subtitle = new RectangleF(24f * scale, title.Bottom + 6f * scale,
            client.Width - 48f * scale, 20f * scale);
        var line = new RectangleF((client.Width - 164f * scale) / 2f,
            subtitle.Bottom + 18f * scale, 164f * scale, 2f * scale);
        return new Parts { Logo = logo, Title = Rectangle.Round(title), Subtitle = Rectangle.Round(subtitle),
            Progress = Rectangle.Round(line), Stage = Rectangle.Round(new RectangleF(
                16f * scale, line.Bottom + 8f * scale, client.Width - 32f * scale, 20f * scale)) };
    }
    /// <summary>
    /// An ellipse centred 42% down with radii of 75% and 95% of the client, larger than the window,
    /// so the gradient fades to Pine at the edges.
    /// </summary>
    internal static RectangleF HighlightBounds(Size client) {
        float cx = client.Width / 2f, cy = client.Height * .42f,
            rx = client.Width * .75f, ry = client.Height * .95f;
        return new RectangleF(cx - rx, cy - ry, rx * 2, ry * 2);
    }
    void CentreOnSavedScreen() {
        Location = new Point(screen.Area.Left + (screen.Area.Width - Width) / 2,
            screen.Area.Top + (screen.Area.Height - Height) / 2);
    }
    /// <summary>
    /// Megabytes are floored for received and rounded up for total: 2,500,000 of 7,200,001 bytes
    /// shows "2 / 8 MB".
    /// </summary>
    internal void SetStage(string value, string version, long received, long total) {
        stage = value; receivedBytes = received; totalBytes = total;
        if (value == "checking") third.Text = "새 버전을 확인하고 있습니다";
        else if (value == "downloading") third.Text = "새 버전 v" + version + " 내려받는 중 · "
            + received / 1000000 + " / " + (total + 999999) / 1000000 + " MB";
        else third.Text = "내려받은 파일을 확인하고 있습니다";
        Invalidate(progressLine);
    }
    /// <summary>
    /// Width is received/total of the line, capped one pixel short of full; a total of zero or less
    /// gives width 0. Half of a 164-pixel line gives 82.
    /// </summary>
    internal static RectangleF DownloadSegment(Rectangle line, long received, long total) {
        return new RectangleF(line.Left, line.Top, total <= 0 ? 0 :
            Math.Min(line.Width - 1, line.Width * (float)((double)received / total)), line.Height);
    }
    /// <summary>
    /// One pass takes 1400 ms; a segment 40% of the line wide moves from wholly left of the line to
    /// its right end. With width 164 the segment is 65.6 wide and at 700 ms starts at Left + 49.2.
    /// </summary>
    internal static RectangleF ProgressSegment(Rectangle line, double milliseconds) {
        float width = line.Width * .4f, t = (float)(milliseconds % 1400 / 1400);
        return new RectangleF(line.Left - width + (line.Width + width) * t, line.Top, width, line.Height);
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var brush = new SolidBrush(Pine)) g.FillRectangle(brush, ClientRectangle);
        using (var path = new GraphicsPath()) {
            path.AddEllipse(HighlightBounds(ClientSize));
            using (var brush = new PathGradientBrush(path) { CenterColor = Center,
                SurroundColors = new[] { Pine }, CenterPoint = new PointF(ClientSize.Width / 2f, ClientSize.Height * .42f) })
                g.FillPath(brush, path);
        }
        // Skipped when the clip misses the logo, as with timer repaints of the progress strip.
        if (e.ClipRectangle.IntersectsWith(Rectangle.Ceiling(parts.Logo))) {
            RectangleF box = logo.GetBounds();
            // Scales the path's bounds to the arranged width and translates so their top-left
            // lands on parts.Logo's top-left.
            float scale = parts.Logo.Width / box.Width;
            GraphicsState saved = g.Save();
            using (var matrix = new Matrix(scale, 0, 0, scale,
                parts.Logo.Left - box.Left * scale, parts.Logo.Top - box.Top * scale)) {
                g.MultiplyTransform(matrix);
                using (var brush = new SolidBrush(Ivory)) g.FillPath(brush, logo);
            }
            g.Restore(saved);
        }
        using (var track = new SolidBrush(Color.FromArgb(41, Ivory))) g.FillRectangle(track, progressLine);
        // Clipping to the line hides the parts of the sliding segment that lie outside it; the
        // saved state removes the clip afterwards.
        GraphicsState clipped = g.Save(); g.SetClip(progressLine, CombineMode.Intersect);
        using (var fill = new SolidBrush(Ochre)) g.FillRectangle(fill,
            stage == "downloading" ? DownloadSegment(progressLine, receivedBytes, totalBytes)
            : ProgressSegment(progressLine, clock.Elapsed.TotalMilliseconds));
        g.Restore(clipped);
    }

    Font Keep(Font font) { fonts.Add(font); return font; }
    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        // On failure dpi keeps the value taken from the chosen screen.
        try { dpi = (int)GetDpiForWindow(Handle); } catch { }
        // Attribute 33 is DWMWA_WINDOW_CORNER_PREFERENCE and 2 asks for rounded corners; failure
        // leaves square corners.
        int roundCorners = 2; try { DwmSetWindowAttribute(Handle, 33, ref roundCorners, 4); } catch { }
    }
    protected override void OnLoad(EventArgs e) {
        // Repeated here because OnHandleCreated may have replaced dpi with the window's own value.
        LayoutDpi(); CentreOnSavedScreen();
        base.OnLoad(e);
    }
    protected override void OnShown(EventArgs e) {
        // The clock restarts on first show, so the sliding segment begins its pass from the left.
        if (!firstShown) { firstShown = true; clock.Restart(); animation.Start(); SetupFirstWindow.ShowOnce(this); }
        base.OnShown(e);
    }
    protected override void WndProc(ref Message m) {
        // 0x02E0 is WM_DPICHANGED: the low word of wParam is the new dpi and lParam points to a
        // suggested rectangle, of which only the top-left is used because LayoutDpi sets the size.
        if (m.Msg == 0x02E0) {
            dpi = (int)(m.WParam.ToInt64() & 0xFFFF);
            var suggested = (NativeRect)Marshal.PtrToStructure(m.LParam, typeof(NativeRect));
            LayoutDpi();
            Location = new Point(suggested.Left, suggested.Top);
            m.Result = IntPtr.Zero; return;
        }
        base.WndProc(ref m);
    }
    /// <summary>
    /// The flag must be set before Close, or the FormClosing handler cancels it.
    /// </summary>
    internal void Complete() { complete = true; animation.Stop(); Close(); }
    protected override void OnFormClosed(FormClosedEventArgs e) { animation.Stop(); base.OnFormClosed(e); }
    /// <summary>
    /// The timer stops first so no tick reaches a disposing form; fonts are freed after
    /// base.Dispose has disposed the labels using them.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) animation.Stop();
        base.Dispose(disposing);
        if (disposing) {
            animation.Dispose(); logo.Dispose();
            foreach (var font in fonts) font.Dispose(); fonts.Clear();
            // Each stored GDI handle is deleted once, and titleFont is cleared so no freed handle
            // stays in the field.
            foreach (var handle in nativeFonts) if (handle != IntPtr.Zero) DeleteObject(handle); nativeFonts.Clear();
            titleFont = IntPtr.Zero;
        }
    }
}
