/*
 * Shows a borderless, fixed-size splash window while an install delegate runs on a worker thread,
 * then closes itself when that work ends. The constructor wires the Shown event to start the work,
 * and FormClosing refuses to close until it finishes. Any exception is kept in Failure instead of
 * being rethrown, so the caller reads it after the window closes. Layout and fonts are scaled from
 * a DPI value that is set from the screen, then the window handle, then DPI-change messages, with
 * LayoutDpi recomputing everything each time. A 33 ms timer repaints only the progress strip,
 * where a segment slides across on a 1400 ms cycle.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
internal sealed class SetupUpdateForm : Form
{
 static readonly System.Drawing.Color Pine=System.Drawing.ColorTranslator.FromHtml("#123A2E"),Center=System.Drawing.ColorTranslator.FromHtml("#1A4A3C"),Ivory=System.Drawing.ColorTranslator.FromHtml("#F6F3E9"),Sage=System.Drawing.ColorTranslator.FromHtml("#DCE6DB"),Ochre=System.Drawing.ColorTranslator.FromHtml("#D5AC67");
 readonly Label first=new Label{Text="소개노트 v0.2.20 업데이트를 설치하고 있습니다.",AutoSize=false,BackColor=System.Drawing.Color.Transparent,ForeColor=Ivory,TextAlign=System.Drawing.ContentAlignment.MiddleCenter,UseMnemonic=false},second=new Label{Text="잠시만 기다려 주세요. 설치가 끝나면 소개노트가 다시 열립니다.",AutoSize=false,BackColor=System.Drawing.Color.Transparent,ForeColor=Sage,TextAlign=System.Drawing.ContentAlignment.MiddleCenter,UseMnemonic=false};
 /// <summary>
 /// dpi starts at 96 and fontDpi at 0, so the first LayoutDpi call always builds fonts.
 /// </summary>
 readonly System.Drawing.Drawing2D.GraphicsPath logo=SetupStackedLogo.Create(); readonly Timer animation=new Timer{Interval=33};readonly System.Diagnostics.Stopwatch clock=new System.Diagnostics.Stopwatch(); bool complete,firstShown;int dpi=96,fontDpi; IntPtr titleFont; Font subtitleFont; Rectangle progressLine; Parts parts;
 /// <summary>
 /// Rectangles are in client pixels. Logo stays fractional so the path transform can scale it
 /// without rounding.
 /// </summary>
 internal sealed class Parts { internal System.Drawing.RectangleF Logo; internal Rectangle Title,Subtitle,Progress;}
 [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)] struct NativeRect{internal int Left,Top,Right,Bottom;}
 [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr context);
 [System.Runtime.InteropServices.DllImport("shcore.dll")] static extern int SetProcessDpiAwareness(int awareness);
 [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetProcessDPIAware();
 [System.Runtime.InteropServices.DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr window);
 [System.Runtime.InteropServices.DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int size);
 [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint="CreateFontW", CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern IntPtr CreateFontW(int height,int width,int escapement,int orientation,int weight,uint italic,uint underline,uint strikeout,uint charset,uint output,uint clip,uint quality,uint pitch,string face);
 [System.Runtime.InteropServices.DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr value);
 /// <summary>
 /// Tries the newest process-wide DPI awareness API first, then two older ones, and stops at the
 /// first that reports success. A missing entry point only moves on to the next attempt.
 /// </summary>
 internal static void EnableWindowDpi(){try{if(SetProcessDpiAwarenessContext(new IntPtr(-4)))return;}catch{} try{if(SetProcessDpiAwareness(2)==0)return;}catch{} try{SetProcessDPIAware();}catch{}}
 /// <summary>
 /// Null unless the install delegate threw. It is set before the window closes.
 /// </summary>
 internal Exception Failure;
 /// <summary>
 /// The Shown handler runs after OnShown has started the clock and timer. complete is set in
 /// finally, so Close succeeds on both success and failure; before that, FormClosing cancels every
 /// close request.
 /// </summary>
 internal SetupUpdateForm(Func<Task<SetupInstallResult>> install){Text="소개노트 업데이트";AutoScaleMode=AutoScaleMode.None;FormBorderStyle=FormBorderStyle.None;ControlBox=MinimizeBox=MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;ShowInTaskbar=true;TopMost=false;SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);DoubleBuffered=true;BackColor=Pine;try{Icon=System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{} using(var g=System.Drawing.Graphics.FromHwnd(IntPtr.Zero))dpi=(int)Math.Round(g.DpiX);Controls.AddRange(new Control[]{first,second});LayoutDpi();animation.Tick+=(s,e)=>Invalidate(progressLine);Activated+=(s,e)=>SetupFirstWindow.StopFlashing(this);FormClosing+=(s,e)=>{if(!complete)e.Cancel=true;};Shown+=async(s,e)=>{try{await System.Threading.Tasks.Task.Run(install);}catch(Exception ex){Failure=ex;}finally{complete=true;animation.Stop();Close();}};}
 /// <summary>
 /// Converts 96-DPI units to pixels. For example, at 144 DPI, Pixels(460) gives 690.
 /// </summary>
 int Pixels(int logical){return (int)Math.Round(logical*dpi/96.0);}
 /// <summary>
 /// Resets the client size, recomputes every rectangle and repositions both labels, then rebuilds
 /// fonts if the DPI has changed since they were last made.
 /// </summary>
 void LayoutDpi(){ClientSize=new Size(Pixels(460),Pixels(280));parts=Arrange(ClientSize,logo.GetBounds(),dpi);progressLine=parts.Progress;first.Bounds=parts.Title;second.Bounds=parts.Subtitle;
  if(fontDpi!=dpi){
   titleFont=CreateFontW(-(int)Math.Round(11.0*dpi/72.0),0,0,0,600,0,0,0,1,0,0,5,0,"Malgun Gothic");
   nativeFonts.Add(titleFont);
   // The GDI font only resolves the family and style. The managed font is then built in pixels, 11
   // points at the current DPI, and tracked for disposal.
   using(Font native=Font.FromHfont(titleFont))first.Font=Keep(new Font(native.FontFamily,11f*dpi/72f,native.Style,System.Drawing.GraphicsUnit.Pixel));
   subtitleFont=Keep(new Font("Malgun Gothic",9f*dpi/72f,System.Drawing.FontStyle.Regular,System.Drawing.GraphicsUnit.Pixel));
   second.Font=subtitleFont;fontDpi=dpi;
  }
  Invalidate();
 }
 internal static Parts Arrange(Size client,System.Drawing.RectangleF logoBounds,int dpi)
 {
  // The logo is 104 units wide, with its height taken from the path's aspect ratio. The block of
  // logo plus 88 units of text and bar is centred vertically. At 96 DPI with a 460x280 client and
  // a 2:1 logo, height is 52, composition is 140 and top is 70.
  float scale=dpi/96f;float width=104f*scale;float height=width*logoBounds.Height/logoBounds.Width;float composition=height+88f*scale;float top=(client.Height-composition)/2f;
  // Continuing that example, the title spans y 140 to 164 and the subtitle y 170 to 190, each
  // inset 24 units from both sides.
  var logoBox=new System.Drawing.RectangleF((client.Width-width)/2f,top,width,height);var titleBox=new System.Drawing.RectangleF(24f*scale,logoBox.Bottom+18f*scale,client.Width-48f*scale,24f*scale);var subtitleBox=new System.Drawing.RectangleF(24f*scale,titleBox.Bottom+6f*scale,client.Width-48f*scale,20f*scale);
  // The bar is 164 by 2 units, centred horizontally, 18 units below the subtitle: at 96 DPI it
  // sits at x 148, y 208.
  return new Parts{Logo=logoBox,Title=Rectangle.Round(titleBox),Subtitle=Rectangle.Round(subtitleBox),Progress=Rectangle.Round(new System.Drawing.RectangleF((client.Width-164f*scale)/2f,subtitleBox.Bottom+18f*scale,164f*scale,2f*scale))};
 }
 internal static System.Drawing.RectangleF HighlightBounds(Size client)
 {
  // The ellipse is 1.5 times the client width and 1.9 times its height, centred at 42% of the
  // height, so it overflows every edge.
  float centerX=client.Width/2f,centerY=client.Height*0.42f,half=client.Width*0.75f,drop=client.Height*0.95f;
  return new System.Drawing.RectangleF(centerX-half,centerY-drop,half*2f,drop*2f);
 }
 internal static System.Drawing.RectangleF ProgressSegment(Rectangle line,double milliseconds)
 {
  // The segment is 40% of the line, and phase repeats from 0 to 1 every 1400 ms.
  float width=line.Width*0.4f;float phase=(float)(milliseconds%1400d/1400d);
  // At phase 0 the segment ends at the line's left edge, and at phase 1 it starts at the right
  // edge. For a 164-pixel line at 700 ms, it starts 49.2 pixels in.
  return new System.Drawing.RectangleF(line.Left-width+(line.Width+width)*phase,line.Top,width,line.Height);
 }
 protected override void OnPaint(PaintEventArgs e)
 {
  base.OnPaint(e);var g=e.Graphics;g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
  using(var background=new System.Drawing.SolidBrush(Pine))g.FillRectangle(background,ClientRectangle);
  // The gradient centre matches HighlightBounds' centre, so the lighter tone fades outward to the
  // background colour.
  using(var path=new System.Drawing.Drawing2D.GraphicsPath()){path.AddEllipse(HighlightBounds(ClientSize));using(var paint=new System.Drawing.Drawing2D.PathGradientBrush(path){CenterColor=Center,SurroundColors=new[]{Pine},CenterPoint=new System.Drawing.PointF(ClientSize.Width/2f,ClientSize.Height*0.42f)})g.FillPath(paint,path);}
  // Skipped when only the progress strip is invalidated. Otherwise the path is scaled uniformly by
  // width and shifted so its bounds' top-left lands on the logo box.
  if(e.ClipRectangle.IntersectsWith(Rectangle.Ceiling(parts.Logo))){var source=logo.GetBounds();float scale=parts.Logo.Width/source.Width;var state=g.Save();using(var transform=new System.Drawing.Drawing2D.Matrix(scale,0,0,scale,parts.Logo.Left-source.Left*scale,parts.Logo.Top-source.Top*scale)){g.MultiplyTransform(transform);using(var ivory=new System.Drawing.SolidBrush(Ivory))g.FillPath(ivory,logo);}g.Restore(state);}
  using(var track=new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0x29,Ivory)))g.FillRectangle(track,progressLine);
  // Clipping to the line hides the parts of the segment that extend past either end, so it slides
  // in and out.
  var clip=g.Save();g.SetClip(progressLine,System.Drawing.Drawing2D.CombineMode.Intersect);
  using(var segment=new System.Drawing.SolidBrush(Ochre))g.FillRectangle(segment,ProgressSegment(progressLine,clock.Elapsed.TotalMilliseconds));
  g.Restore(clip);
 }
 readonly System.Collections.Generic.List<Font> fonts=new System.Collections.Generic.List<Font>();
 readonly System.Collections.Generic.List<IntPtr> nativeFonts=new System.Collections.Generic.List<IntPtr>();
 Font Keep(Font font){fonts.Add(font);return font;}
 /// <summary>
 /// Replaces the screen DPI with the window's own DPI once a handle exists, then asks DWM for
 /// rounded corners. Failures of either call are ignored.
 /// </summary>
 protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);try{dpi=(int)GetDpiForWindow(Handle);}catch{}int roundCorners=2;try{DwmSetWindowAttribute(Handle,33,ref roundCorners,4);}catch{}}
 /// <summary>
 /// Re-lays out with the DPI taken when the handle was created, before Load handlers run.
 /// </summary>
 protected override void OnLoad(EventArgs e){LayoutDpi();base.OnLoad(e);}
 protected override void OnShown(EventArgs e){if(!firstShown){firstShown=true;clock.Restart();animation.Start();SetupFirstWindow.ShowOnce(this);}base.OnShown(e);}
 protected override void WndProc(ref System.Windows.Forms.Message m)
 {
  // The low word of WParam carries the new DPI. Only the suggested rectangle's top-left is
  // applied, because LayoutDpi sets the size itself.
  const int DpiChanged=0x02E0;if(m.Msg==DpiChanged){dpi=(int)(m.WParam.ToInt64()&0xFFFF);var rect=(NativeRect)System.Runtime.InteropServices.Marshal.PtrToStructure(m.LParam,typeof(NativeRect));LayoutDpi();Location=new Point(rect.Left,rect.Top);m.Result=IntPtr.Zero;return;}base.WndProc(ref m);
 }
 protected override void OnFormClosed(FormClosedEventArgs e){animation.Stop();base.OnFormClosed(e);}
 protected override void Dispose(bool disposing)
 {
  if(disposing){animation.Stop();}
  base.Dispose(disposing);
  // Native font handles are freed only after the managed fonts and controls built from them have
  // been disposed.
  if(disposing){animation.Dispose();logo.Dispose();foreach(var font in fonts)font.Dispose();fonts.Clear();foreach(var font in nativeFonts)if(font!=IntPtr.Zero)DeleteObject(font);nativeFonts.Clear();titleFont=IntPtr.Zero;}
 }
}
