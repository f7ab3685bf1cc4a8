/*
 * Holds the UI helpers, the loader and crop workers nested in MainForm, plus two static classes
 * for the patch board. Preset click handlers parse a "W×H" label into form fields. NcLoader.Read
 * builds a LoadResult with analysis and previews, and CropJob runs an NcEngine crop whose finished
 * Task<CropResult> Finish reports back on the form. PatchDraw.Draw and PatchDraw.HitTest use the
 * same layout math, so a click maps back onto board coordinates. PatchNc.Build turns Options into
 * G-code: a tool-radius-offset rectangle, rotated to its start point and cut in 10° ramped depth
 * passes between a head and a tail block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using TextureLib;

namespace CropArchive
{
    /// <summary>
    /// 肌理裁剪 + 上传传送 一体化。
    /// </summary>
    public partial class MainForm : Form
    {
            /// <summary>
            /// Each handler uses the form and picture fields, so both must be assigned before the
            /// handlers are attached. Escape, the close button and a click on the image all close
            /// the window.
            /// </summary>
            private sealed class ImageViewer {
                public Form form;
                public PictureBox picture;
                public void CloseOnEscape(Object s, KeyEventArgs e) {
                    if (e.KeyCode == Keys.Escape) form.Close();
                }

                public void CloseButtonClick(Object s, EventArgs e) {
                    form.Close();
                }

                /// <summary>
                /// Runs after the window has closed and disposes the displayed image so it is not
                /// held afterwards. Any exception from the dispose is swallowed, so closing never
                /// fails here.
                /// </summary>
                public void DisposeImageOnClose(Object s, FormClosedEventArgs e) {
                    try {
                        if (picture.Image != null) picture.Image.Dispose();
                    } catch { }
                }

                public void PictureClick(Object s, EventArgs e) {
                    form.Close();
                }
            }

            /// <summary>
            /// Passes each client-size change of the layout area to the static FitCardWidths for
            /// its scroll panel. The form field is not read by this handler.
            /// </summary>
            private sealed class LayoutScrollFit {
                public Panel scroll;
                public MainForm form;
                public void OnClientSizeChanged(Object s, EventArgs e) {
                    MainForm.FitCardWidths(scroll);
                }
            }

            /// <summary>
            /// Draws a one-pixel rounded border with corner radius d = 8, so each arc spans a 16 px
            /// square.
            /// </summary>
            private sealed class RoundBorderPainter {
                public Panel panel;
                public void OnPaint(Object s, PaintEventArgs e) {
                    using (Pen pen = new Pen(Ui.Stroke)) {
                        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                        // The rectangle is one pixel smaller than the panel so the right and
                        // bottom strokes stay inside the client area. For a 200×100 panel, r is
                        // 0,0,199,99 and the top-right arc starts at x = 199 − 16 = 183.
                        Rectangle r = new Rectangle(0, 0, panel.Width - 1, panel.Height - 1);
                        using (GraphicsPath gp = new GraphicsPath()) {
                            int d = 8;
                            int dd = d * 2;
                            // The arcs go clockwise from the top-left corner at 180°, 270°, 0° and
                            // 90°, and CloseFigure joins the last arc back to the first.
                            gp.AddArc(r.X, r.Y, dd, dd, 180, 90);
                            gp.AddArc(r.Right - dd, r.Y, dd, dd, 270, 90);
                            gp.AddArc(r.Right - dd, r.Bottom - dd, dd, dd, 0, 90);
                            gp.AddArc(r.X, r.Bottom - dd, dd, dd, 90, 90);
                            gp.CloseFigure();
                            e.Graphics.DrawPath(pen, gp);
                        }
                    }
                }
            }

            /// <summary>
            /// Gives the patch scroll panel the same resize handling as the layout panel: every
            /// client-size change calls FitCardWidths.
            /// </summary>
            private sealed class PatchScrollFit {
                public Panel scroll;
                public MainForm form;
                public void OnClientSizeChanged(Object s, EventArgs e) {
                    MainForm.FitCardWidths(scroll);
                }
            }

            private sealed class BottomBarHandlers {
                public Panel wrap;
                public MainForm form;
                /// <summary>
                /// Draws a separator along the top edge of the bottom bar.
                /// </summary>
                public void OnPaint(Object s, PaintEventArgs e) {
                    using (Pen pp = new Pen(Ui.Line)) {
                        e.Graphics.DrawLine(pp, 0, 0, wrap.Width, 0);
                    }
                }

                public void OnResize(Object s, EventArgs e) {
                    // Keeps the info label 126 px from the left with a 12 px right margin, and
                    // never narrower than 80 px. A 500 px bar gives width 362, and a 150 px bar
                    // gives 80.
                    form._lblInfo.Bounds = new Rectangle(126, 7, Math.Max(80, wrap.Width - 138), 30);
                }
            }

            /// <summary>
            /// Sets the layout board size from a preset label such as "1220×2440". The
            /// multiplication sign is turned into 'x' before splitting. If there are not exactly
            /// two parts, or either part fails to parse, nothing changes.
            /// </summary>
            private sealed class LayBoardPresetClick {
                public MainForm form;
                public string text;
                public void OnClick(Object s, EventArgs e) {
                    string[] wh = text.Replace("×", "x").Split('x');
                    double bw, bh;
                    if (wh.Length == 2 && double.TryParse(wh[0], out bw) && double.TryParse(wh[1], out bh)) {
                        form._layBoardW = bw;
                        form._layBoardH = bh;
                        // The button states, the info text and the canvas are all refreshed after
                        // the new size is stored. The canvas is only invalidated when it already
                        // exists.
                        form.UpdateLayBoardButtons();
                        form.UpdateLayoutInfo();
                        if (form._layoutPic != null) form._layoutPic.Invalidate();
                    }
                }
            }

            /// <summary>
            /// Fills the crop width and height boxes from a preset label, using the same parsing as
            /// the board presets. NumericUpDown throws if a value lies outside its Minimum..Maximum
            /// range, and width is assigned before height.
            /// </summary>
            private sealed class CropPresetClick {
                public MainForm form;
                public string text;
                public void OnClick(Object s, EventArgs e) {
                    string cleanTile = text.Replace("×", "x");
                    string[] wh = cleanTile.Split('x');
                    double w, h;
                    if (wh.Length == 2 && double.TryParse(wh[0], out w) && double.TryParse(wh[1], out h)) {
                        form._numW.Value = (decimal)w;
                        form._numH.Value = (decimal)h;
                    }
                }
            }

            private sealed class NcLoader {
                public string path;
                public MainForm form;
                /// <summary>
                /// Read works in three stages: a size check, the analysis, and then the previews.
                /// Each stage turns its exceptions into a result instead of throwing.
                /// </summary>
                public LoadResult Read() {
                    LoadResult lr = new LoadResult();
                    lr.Path = path;
                    // 超大文件失速保护：>300MB 不再尝试完整解析/预览（会卡死几十秒），给出提示
                    try {
                        FileInfo fi = new FileInfo(path);
                        // The limit is 300 × 1024 × 1024 = 314,572,800 bytes. The message shows
                        // whole megabytes by integer division, so a 350.7 MB file is reported as
                        // 350. If FileInfo itself throws, the check is skipped and analysis still
                        // runs.
                        if (fi.Length > 300L * 1024 * 1024) {
                            lr.Info = new NcInfo();
                            lr.Info.Ok = false;
                            lr.Info.Error = "文件太大（" + (fi.Length / 1024 / 1024) + " MB），不支持超过 300MB 的 NC";
                            return lr;
                        }
                    } catch { }
                    // An exception from Analyze becomes a failed NcInfo carrying the exception
                    // message, and Read returns without previews.
                    try { lr.Info = NcEngine.Analyze(path); }
                    catch (Exception ex) { lr.Info = new NcInfo(); lr.Info.Ok = false; lr.Info.Error = "解析失败：" + ex.Message; return lr; }
                    // 只有分析成功时才预览：失败/误判会让预览超时卡几十秒
                    if (lr.Info != null && lr.Info.Ok) {
                        // Two previews are prepared, one unrotated and one rotated, both with the
                        // same 30000 argument. Each is guarded on its own, so either can be null
                        // while the other is present.
                        try { lr.Data = NcPreview.Prepare(path, false, 30000); } catch { lr.Data = null; }
                        try { lr.DataRot = NcPreview.Prepare(path, true, 30000); } catch { lr.DataRot = null; }
                    }
                    return lr;
                }
            }

            /// <summary>
            /// Bundles one crop request. Run does the work and returns a CropResult. Finish reads a
            /// completed task and writes to form controls, so it has to run on the UI thread.
            /// </summary>
            private sealed class CropJob {
                public bool rotate;
                public string dst;
                public CropOptions o;
                public string src;
                public MainForm form;
                public void Finish(Task<CropResult> task) {
                    // The button is restored first so that it comes back on every outcome,
                    // including the early returns below.
                    form._btnCrop.Enabled = true; form._btnCrop.Text = "✂  裁剪并生成 NC";
                    if (task.IsFaulted) {
                        // A faulted task wraps the failure in an AggregateException, so the inner
                        // exception supplies the message. If no exception is present, the message
                        // body is left empty.
                        Exception ex = task.Exception == null ? null : task.Exception.InnerException;
                        MessageBox.Show("裁剪出错：\r\n" + (ex == null ? "" : ex.Message), "肌理裁剪");
                        return;
                    }
                    CropResult r = task.Result;
                    if (!r.Ok) { MessageBox.Show("裁剪失败：\r\n" + r.Error, "肌理裁剪", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    // _updatingName is true only while the name box is filled from code. The flag
                    // is cleared right after the assignment.
                    form._updatingName = true;
                    form._txtName.Text = Path.GetFileName(dst);
                    form._updatingName = false;
                    // The tool-section count is shown only when there is more than one section.
                    // Seconds are formatted to one decimal place.
                    form._lblInfo.Text = "已生成 " + Path.GetFileName(dst) + "　行数 " + r.LinesIn + " → " + r.LinesOut + " · 刀路块 " + r.Paths + (r.ToolSections > 1 ? " · 刀段 " + r.ToolSections : "") + " · " + r.SecondsUsed.ToString("0.0") + " 秒 · " + r.VerifyMessage;
                    // The finished crop is added to the upload list before the list view is
                    // refreshed.
                    form._up.AddFromCrop(src, r, o);
                    form.RefreshUploads();
                    string msg = "已生成：\r\n" + dst
                        + "\r\n\r\n包络 X " + Math.Round(r.MinX, 1) + "~" + Math.Round(r.MaxX, 1)
                        + "  Y " + Math.Round(r.MinY, 1) + "~" + Math.Round(r.MaxY, 1)
                        + "  Z " + Math.Round(r.MinZ, 2) + "~" + Math.Round(r.MaxZ, 2)
                        + "\r\n" + (rotate ? "板材方向：横放（结果已旋转 90°）\r\n" : "板材方向：竖放（未旋转）\r\n")
                        + "行数 " + r.LinesIn + " → " + r.LinesOut + "，刀路块 " + r.Paths + (r.ToolSections > 1 ? "，刀段 " + r.ToolSections + "（已保留换刀）" : "") + "\r\n"
                        + r.VerifyMessage;
                    MessageBox.Show(msg, "裁剪完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The output folder is opened only when the AutoOpenOutput setting is on.
                    if (form._cfg.AutoOpenOutput) form.OpenOutputDir();
                }
                public CropResult Run() {
                    // When rotate is true, NcEngine.Crop is called, and the completion message
                    // describes that result as rotated 90°. Otherwise NcEngine.CropOnly is used.
                    return rotate
                        ? NcEngine.Crop(src, dst, o)
                        : NcEngine.CropOnly(src, dst, o);
                }
            }
        }
    /// <summary>修补区·板材示意图绘制</summary>
    internal static class PatchDraw
    {
        /// <summary>
        /// Written by Draw on every paint with the scale and board origin it used. These are the
        /// initial values until the first draw.
        /// </summary>
        public static float LastOx = 0, LastOy = 0;
        public static double LastScale = 0.1;
        /// <returns>是否在扩展贴合区内命中板材（mx,my 为板材局部坐标 0~w/0~h，可越界到边外）</returns>
        public static bool HitTest(int pw, int ph, double w, double h, double dia, Point pt,
            out double mx, out double my)
        {
            // Repeats Draw's layout: 140 px and 150 px are reserved around a fit of the board plus
            // one tool diameter, and the origin is clamped to at least (76, 28). The screen point
            // is converted to board millimetres with Y flipped, because the board's bottom edge is
            // at oy + h·scale. Unlike Draw, a non-positive scale returns false instead of falling
            // back to 0.1.
            mx = my = 0;
            double r = dia / 2.0, outerW = w + dia, outerH = h + dia;
            double scale = Math.Min((pw - 140) / Math.Max(1, outerW), (ph - 150) / Math.Max(1, outerH));
            if (scale <= 0) return false;
            float ox = (float)((pw - outerW * scale) / 2.0 + r * scale);
            float oy = (float)((ph - outerH * scale) / 2.0 + r * scale);
            if (ox < 76) ox = 76; if (oy < 28) oy = 28;
            float y = (float)(oy + h * scale);
            mx = (pt.X - ox) / scale;
            my = (y - pt.Y) / scale;
            // 超出扩展贴合区一点以外判为出界
            if (mx < -r - 1 || mx > w + r + 1 || my < -r - 1 || my > h + r + 1) return false;
            if (mx < 0) mx = 0; if (mx > w) mx = w;
            if (my < 0) my = 0; if (my > h) my = h;
            return true;
        }

        /// <summary>
        /// Paints the board, its tool-offset zone, the start marker, the dimensions and the NC
        /// origin. All positions come from one scale and origin, which are also published for later
        /// use.
        /// </summary>
        public static void Draw(Graphics g, int pw, int ph, double w, double h, double dia, string corner, double startX, double startY)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.FromArgb(251, 252, 254));
            // The background is cleared before this check, so a degenerate size or a tiny panel
            // leaves an empty canvas.
            if (w <= 0 || h <= 0 || pw < 40 || ph < 40) return;

            // 按板材加刀径外扩后的尺寸计算缩放
            double r = dia / 2.0;
            double outerW = w + dia, outerH = h + dia;
            // Worked example with a 640×550 panel, a 300×400 board and a 6 mm tool: outer size is
            // 306×406 and scale = min(500/306, 400/406) ≈ 0.985. That gives ox ≈ (640 − 301.5)/2 +
            // 2.96 ≈ 172.2 and oy ≈ 75 + 2.96 ≈ 78.0.
            double scale = Math.Min((pw - 140) / Math.Max(1, outerW), (ph - 150) / Math.Max(1, outerH));
            // On panels too small for the reserved margins, a fixed 0.1 scale keeps the drawing
            // going instead of returning.
            if (scale <= 0) scale = 0.1;
            float ox = (float)((pw - outerW * scale) / 2.0 + r * scale);
            float oy = (float)((ph - outerH * scale) / 2.0 + r * scale);
            if (ox < 76) ox = 76; if (oy < 28) oy = 28;
            LastScale = scale; LastOx = ox; LastOy = oy;

            // 板材边界
            float x = ox, y = oy;
            float right = (float)(ox + w * scale), bottom = (float)(oy + h * scale);
            float rad = (float)(r * scale);
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(240, 245, 252)))
                g.FillRectangle(fill, x, y, right - x, bottom - y);
            using (Pen p = new Pen(Color.FromArgb(150, 170, 200), 1.4f))
                g.DrawRectangle(p, x, y, right - x, bottom - y);
            // 扩展贴合区
            using (Pen dp = new Pen(Ui.Accent, 1.6f))
            {
                dp.DashStyle = DashStyle.Dash;
                // The dashed rectangle lies one tool radius outside the board on every side. Its
                // bottom-left corner is the NC origin that PatchNc uses.
                g.DrawRectangle(dp, x - rad, y - rad, right - x + 2 * rad, bottom - y + 2 * rad);
            }

            // 下刀点：右上 TR / 右下 BR 在右侧，左上 TL / 左下 BL 在左侧
            bool toRight = corner == "br" || corner == "tr";
            // Without coordinates, the marker sits one radius diagonally outside the chosen
            // corner. An unrecognised corner code falls to the bottom-left.
            bool toUp = corner == "tl" || corner == "tr";
            float cx = toRight ? (right + rad) : (x - rad);   // 示意位置
            float cy = toUp ? (y - rad) : (bottom + rad);
            // Given start coordinates are board-local millimetres. Screen Y is measured up from
            // the board's bottom edge because NC Y grows upward.
            if (!double.IsNaN(startX) && !double.IsNaN(startY))
            {
                // 从下刀点坐标反推屏幕坐标（NC Y 向上，屏幕 Y 向下）
                cx = (float)(x + startX * scale);
                cy = (float)(bottom - startY * scale);
            }
            using (SolidBrush sb = new SolidBrush(Color.FromArgb(226, 96, 22)))
            using (Pen p = new Pen(Color.FromArgb(226, 96, 22), 1.5f))
            {
                g.FillEllipse(sb, cx - 5, cy - 5, 10, 10);
                g.DrawEllipse(p, cx - 9, cy - 9, 18, 18);
            }
            using (Font f = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold))
            using (Brush labelBr = new SolidBrush(Color.FromArgb(226, 96, 22)))
            {
                // The label goes on the side away from the board. It flips horizontally if it
                // would pass the right edge or start before x = 4, and vertically if it would
                // leave the top or bottom of the panel.
                SizeF tsz = g.MeasureString("下刀点", f);
                float tx = toRight ? cx + 12 : cx - 12 - tsz.Width;
                if (tx + tsz.Width > pw - 4) tx = cx - 12 - tsz.Width;
                if (tx < 4) tx = cx + 12;
                float ty = toUp ? cy - 8 - tsz.Height : cy + 8;
                if (ty < 2) ty = cy + 8;
                if (ty + tsz.Height > ph - 2) ty = cy - 8 - tsz.Height;
                g.DrawString("下刀点", f, labelBr, tx, ty);
            }

            // 尺寸标注
            using (Font f = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold))
            using (Brush b = new SolidBrush(Ui.Ink))
            using (Pen pl = new Pen(Color.FromArgb(120, 130, 145), 1f))
            {
                // Sizes are rounded to 0.1 mm and shown without a trailing zero, so 300.04 becomes
                // "300" and 450.26 becomes "450.3".
                string lw = Math.Round(w, 1).ToString("0.#") + " mm";
                string lh = Math.Round(h, 1).ToString("0.#") + " mm";
                SizeF sw = g.MeasureString(lw, f), sh = g.MeasureString(lh, f);
                // The width label sits 26 px below the board and the height label sits 12 px to
                // its left. The guide lines run 8 px outside the board edges.
                g.DrawString(lw, f, b, (x + right) / 2 - sw.Width / 2, bottom + 26);
                g.DrawString(lh, f, b, x - 12 - sh.Width, (y + bottom) / 2 - sh.Height / 2);
                g.DrawLine(pl, x, bottom + 8, right, bottom + 8);
                g.DrawLine(pl, x - 8, y, x - 8, bottom);
            }

            // 原点：刀路角（扩展贴合区左下角）
            float hx, hy;
            // The origin cross, with arms of 9 px, is drawn at the bottom-left of the dashed zone.
            // There Build's NC coordinates are (0, 0), and the board itself starts at (r, r).
            hx = x - rad; hy = bottom + rad;
            using (Pen cp = new Pen(Color.FromArgb(226, 96, 22), 1.6f))
            {
                const float arm = 9;
                g.DrawLine(cp, hx - arm, hy, hx + arm, hy);
                g.DrawLine(cp, hx, hy - arm, hx, hy + arm);
            }
            using (Font f = new Font("Microsoft YaHei UI", 8f))
            using (Brush b = new SolidBrush(Color.FromArgb(226, 96, 22)))
            {
                SizeF tsz = g.MeasureString("原点 0,0（刀路角）", f);
                float lx = hx + 8, ly = hy - 6 - tsz.Height;
                // The origin label sits up and to the right of the cross. It moves to the left
                // side when it would run past the panel's right edge.
                if (lx + tsz.Width > pw - 4) lx = hx - 8 - tsz.Width;
                g.DrawString("原点 0,0（刀路角）", f, b, lx, ly);
            }

        }
    }

    /// <summary>修补区·生成修补 NC</summary>
    internal static class PatchNc
    {
        // 固定 InvariantCulture，避免区域设置影响小数点
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>坐标保留 3 位小数</summary>
        static string N(double v) { return Math.Round(v, 3).ToString("0.000", Inv); }
        /// <summary>保留至多 2 位小数</summary>
        static string C(double v) { return Math.Round(v, 2).ToString("0.##", Inv); }
        /// <summary>进给转整数（比如 4000.0 → "4000"，不要 "4000.00"）</summary>
        static string F(double v) { return ((long)Math.Round(v)).ToString(Inv); }

        /// <summary>
        /// Settings for one patch cut. StartX and StartY are board-local millimetres, and Build
        /// shifts them by the tool radius into NC coordinates. Empty templates select the built-in
        /// head and tail.
        /// </summary>
        public class Options
        {
            public double W = 300, H = 400, Thick = 18;
            public double StepDown = 6, ToolDia = 6;
            public double OverCut = 0.1;
            public bool Climb = false;
            public string StartCorner = "tr";
            public double StartX = double.NaN, StartY = double.NaN;   // 下刀点坐标，NaN 时不旋转轮廓
            public string ToolNo = "1", Spindle = "18000";
            /// <summary>
            /// SafeZ is used by the default tail and by the template fields {SAFEZ} and
            /// {LOCALSAFEZ}. LocalSafeZ is used only by the default head and by the first approach
            /// move.
            /// </summary>
            public double SafeZ = 30, LocalSafeZ = 10;
            public double PlungeF = 4000, CutF = 10000;
            public string HeadTemplate = "", TailTemplate = "";
            public string CutterComment = "";
        }

        /// <summary>生成修补区完整 NC 文本（CRLF 换行）</summary>
        public static string Build(Options o)
        {
            // Null options and non-positive size, tool diameter, step-down or thickness are
            // rejected with an exception before any text is built.
            if (o == null) throw new ArgumentNullException("o");
            if (o.W <= 0 || o.H <= 0) throw new ArgumentException("补板宽高必须大于 0");
            if (o.ToolDia <= 0) throw new ArgumentException("刀具直径必须大于 0");
            if (o.StepDown <= 0) throw new ArgumentException("每刀深度必须大于 0");
            if (o.Thick <= 0) throw new ArgumentException("板厚必须大于 0");

            double r = o.ToolDia / 2.0;        // NC 坐标原点 = 刀路外轮廓左下角
            // The tool centre runs around the board offset by one radius. A 300×400 board with a 6
            // mm tool gives a 306×406 loop from (0,0) to (306,406).
            double minX = 0, maxX = o.W + r * 2;
            double minY = 0, maxY = o.H + r * 2;

            var bl = new Pt(minX, minY); var br = new Pt(maxX, minY);
            var tr = new Pt(maxX, maxY); var tl = new Pt(minX, maxY);
            // ccw goes bl→br→tr→tl and cw goes bl→tl→tr→br. Climb selects cw.
            var ccw = new List<Pt> { bl, br, tr, tl };
            var cw = new List<Pt> { bl, tl, tr, br };
            List<Pt> path = o.Climb ? cw : ccw;
            // IndexOf works here because Pt is a struct, so equality compares X and Y. For "tr"
            // with Climb, CornerIndex gives 2, ccw[2] is tr, and tr sits at index 2 in cw, so the
            // loop becomes tr, br, bl, tl, tr.
            int start = path.IndexOf(ccw[CornerIndex(o.StartCorner)]);   // CornerIndex 按逆时针表的顺序，到所走方向的表里找这个角
            var closed = new List<Pt>();
            // The loop keeps its first point repeated at the end. PointAt, WalkPath, LoopLength
            // and RotateToNearest all rely on that closing point.
            for (int i = 0; i < 4; i++) closed.Add(path[(start + i) % 4]);
            closed.Add(closed[0]);
            // 有下刀点坐标时，轮廓旋转到最贴近下刀点的位置开始
            if (!double.IsNaN(o.StartX) && !double.IsNaN(o.StartY))
            {
                // Adding r turns board-local coordinates into NC coordinates. A start of (0,0)
                // with r = 3 targets (3,3), which ties between the bottom and left edges, and the
                // edge that comes first in loop order wins.
                Pt sp = new Pt(o.StartX + r, o.StartY + r);
                closed = RotateToNearest(closed, sp);
            }

            // 分层深度：板厚+过切，末层余量过小时并入最后一刀
            double totalZ = o.Thick + o.OverCut;
            var depths = new List<double>();
            double cur = 0;
            int guard = 0;
            // Only depths more than 0.001 below totalZ are added. When StepDown is at least
            // totalZ, the list stays empty and a single pass is cut at full depth.
            while (cur + o.StepDown < totalZ - 0.001 && guard++ < 500) { cur += o.StepDown; depths.Add(cur); }
            // Worked example with Thick 18, OverCut 0.1 and StepDown 6: totalZ is 18.1 and the
            // loop yields 6, 12, 18. Only 0.1 would remain after 18, which is under 0.6, so 18 is
            // dropped and the passes become 6, 12, 18.1. The guard counter caps the loop at 500
            // passes.
            if (depths.Count > 0 && totalZ - cur < 0.6) depths.RemoveAt(depths.Count - 1);
            // The last pass is always exactly thickness plus over-cut.
            depths.Add(totalZ);

            var sb = new StringBuilder();
            // 刀具切换头段：有用户模板则用模板（含刀注释 {刀注释}/{CUTTER}），否则默认
            string head = ReplaceTpl(o.HeadTemplate, o);
            // An empty or missing head template produces the built-in header. It selects the tool,
            // starts the spindle with M03, applies length offset G43 and rapids to LocalSafeZ.
            if (!string.IsNullOrEmpty(head))
            {
                sb.AppendLine(head);
            }
            else
            {
                sb.AppendLine("T" + o.ToolNo);
                sb.AppendLine("M03 S" + o.Spindle);
                sb.AppendLine("G43 H" + o.ToolNo);
                sb.AppendLine("G0Z" + N(o.LocalSafeZ));
            }

            // prevCutZ and rampStart carry over between passes. Each pass ramps from the previous
            // depth, starting at the arc-length point where the last pass stopped.
            double prevCutZ = 0;
            double totalLen = LoopLength(closed);
            double rampStart = 0;
            bool first = true;
            foreach (var zRaw in depths)
            {
                double cutZ = -zRaw;
                double step = prevCutZ - cutZ;
                // The ramp length gives a 10° descent. A 6 mm step needs 6 / tan 10° ≈ 34.03 mm.
                // The length is kept between 0.01 mm and 90% of the loop, so a descent too steep
                // to fit is capped.
                double rampLen = step / Math.Tan(10 * Math.PI / 180);
                if (rampLen < 0.01) rampLen = 0.01;
                if (totalLen > 1 && rampLen > totalLen * 0.9) rampLen = totalLen * 0.9;

                // The approach happens only once. It is a rapid over the first ramp point, a rapid
                // to LocalSafeZ, then a feed down to Z0 at the plunge rate. Later passes begin
                // where the previous pass ended.
                if (first)
                {
                    Pt p0 = PointAt(closed, rampStart);
                    sb.AppendLine("G0X" + N(p0.X) + "Y" + N(p0.Y));
                    sb.AppendLine("G0Z" + N(o.LocalSafeZ));
                    sb.AppendLine("G1Z0.000F" + F(o.PlungeF));
                    first = false;
                }

                // 下坡
                var down = WalkPath(closed, rampStart, rampLen);
                // Z is interpolated by the length walked so far, so a corner inside the ramp keeps
                // the same slope. With a 34.03 mm ramp from 0 to −6, a corner 10 mm in is at Z ≈
                // −1.76. The feed word is written once, on the first ramp move.
                bool feedSet = false;
                for (int i = 1; i < down.Count; i++)
                {
                    string line = "G1X" + N(down[i].X) + "Y" + N(down[i].Y);
                    // 每点的 Z 按走过的长度下降，拐角的坡也保持 10°
                    line += "Z" + N(prevCutZ + (cutZ - prevCutZ) * LoopLength(down.GetRange(0, i + 1)) / rampLen);
                    if (!feedSet) { line += "F" + F(o.CutF); feedSet = true; }
                    sb.AppendLine(line);
                }
                // 一圈
                var circle = WalkPath(closed, rampStart + rampLen, totalLen - rampLen);
                // The rest of the loop is cut at the new depth. The lines carry no Z word and stay
                // at the depth the ramp reached.
                for (int i = 1; i < circle.Count; i++)
                    sb.AppendLine("G1X" + N(circle[i].X) + "Y" + N(circle[i].Y));
                // 上坡：起点接刚下去的点，本身是外轮廓，不会切进材料
                var up = WalkPath(closed, rampStart, rampLen + 5);
                // These moves also carry no Z. They go back over the ramped stretch plus 5 mm at
                // the current depth, so the pass ends 5 mm past the ramp's entry point.
                for (int i = 1; i < up.Count; i++)
                    sb.AppendLine("G1X" + N(up[i].X) + "Y" + N(up[i].Y));

                // The next pass starts where this one ended, so no rapid is needed between passes.
                // The ramp entry also moves by rampLen + 5 each time. The modulo keeps the value
                // within one loop length.
                rampStart = (rampStart + rampLen + 5) % totalLen;
                prevCutZ = cutZ;
            }

            // An empty tail template falls back to a rapid to SafeZ and M30.
            var tailTpl = ReplaceTpl(o.TailTemplate, o);
            if (!string.IsNullOrEmpty(tailTpl))
                sb.AppendLine(tailTpl);
            else
            {
                sb.AppendLine("G00 Z" + N(o.SafeZ));
                sb.AppendLine("M30");
            }
            // Builder lines and template lines may differ in line endings. Folding every CRLF to
            // LF and then every LF to CRLF makes the whole output uniformly CRLF.
            return sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        /// <summary>
        /// Pt is a value type, so lists hold copies and equality compares coordinates.
        /// </summary>
        struct Pt { public double X, Y; public Pt(double x, double y) { X = x; Y = y; } }

        /// <summary>沿闭合折线按弧长取点（从 0 起）</summary>
        static Pt PointAt(List<Pt> loop, double dist)
        {
            // The distance is wrapped into [0, total), negatives included, so −10 on a 1424 mm
            // loop becomes 1414. The point is then interpolated on the segment that contains it. A
            // zero-length loop returns its first point.
            double total = LoopLength(loop);
            if (total <= 1e-9) return loop[0];
            dist = ((dist % total) + total) % total;
            double acc = 0;
            for (int i = 1; i < loop.Count; i++)
            {
                var a = loop[i - 1]; var b = loop[i];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double seg = Math.Sqrt(dx * dx + dy * dy);
                if (acc + seg >= dist - 1e-9)
                {
                    double f = seg < 1e-9 ? 0 : (dist - acc) / seg;
                    return new Pt(a.X + dx * f, a.Y + dy * f);
                }
                acc += seg;
            }
            return loop[0];
        }

        /// <summary>从 startDist 开始沿闭合折线取 dist 长度点序列</summary>
        static List<Pt> WalkPath(List<Pt> loop, double startDist, double dist)
        {
            // Returns the interpolated start point, every vertex passed, and the interpolated end
            // point. A zero-length loop, or a walk of at most 1e-6, gives a single point.
            var pts = new List<Pt>();
            double total = LoopLength(loop);
            if (total <= 1e-9) { pts.Add(loop[0]); return pts; }
            if (dist <= 1e-6) { pts.Add(PointAt(loop, startDist)); return pts; }

            // Four copies of the vertices, without the closing duplicate, let a walk run past the
            // loop's closing point. The start is wrapped below one lap, and Build's walks are at
            // most one lap plus 5 mm.
            var closed = new List<Pt>();
            for (int k = 0; k < 4; k++)
                for (int i = 0; i < loop.Count - 1; i++) closed.Add(loop[i]);

            double start = ((startDist % total) + total) % total;
            double end = start + dist;
            double acc = 0; bool started = false;
            for (int i = 1; i < closed.Count; i++)
            {
                var a = closed[i - 1]; var b = closed[i];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double seg = Math.Sqrt(dx * dx + dy * dy);
                double segStart = acc, segEnd = acc + seg;
                acc = segEnd;
                // Example on a 306×406 loop starting at bl and running counter-clockwise, with
                // start 300 and length 20. The first edge adds (300,0) and its end vertex br
                // (306,0). The next edge then ends the walk at (306,14).
                if (segEnd <= start + 1e-9) continue;
                if (!started) { double f0 = seg < 1e-9 ? 0 : (start - segStart) / seg; pts.Add(new Pt(a.X + dx * f0, a.Y + dy * f0)); started = true; }
                if (segEnd >= end - 1e-9) { double f1 = seg < 1e-9 ? 0 : (end - segStart) / seg; pts.Add(new Pt(a.X + dx * f1, a.Y + dy * f1)); break; }
                else pts.Add(b);
            }
            return pts;
        }

        /// <summary>
        /// Returns the point dist along the loop from its first vertex without wrapping. A distance
        /// beyond the loop returns the first vertex.
        /// </summary>
        static Pt WalkPastStart(List<Pt> loop, double dist)
        {
            Pt start = loop[0];
            double acc = 0;
            for (int i = 1; i < loop.Count; i++)
            {
                var a = loop[i - 1]; var b = loop[i];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double seg = Math.Sqrt(dx * dx + dy * dy);
                if (acc + seg >= dist)
                {
                    double f = seg < 1e-9 ? 0 : (dist - acc) / seg;
                    return new Pt(a.X + dx * f, a.Y + dy * f);
                }
                acc += seg;
            }
            return start;
        }

        /// <summary>
        /// Sums the segment lengths, so the closing edge counts only when the first point is
        /// repeated at the end. Empty and one-point lists give 0.
        /// </summary>
        static double LoopLength(List<Pt> loop)
        {
            double total = 0;
            for (int i = 1; i < loop.Count; i++)
            {
                double dx = loop[i].X - loop[i - 1].X, dy = loop[i].Y - loop[i - 1].Y;
                total += Math.Sqrt(dx * dx + dy * dy);
            }
            return total;
        }

        /// <summary>
        /// Splits the walk at dist. endPt is the interpolated point and rest lists every vertex
        /// after it. A distance beyond the end gives the last vertex and an empty rest.
        /// </summary>
        static void WalkAlong(List<Pt> loop, double dist, out Pt endPt, out List<Pt> rest)
        {
            endPt = loop[0];
            rest = new List<Pt>();
            double acc = 0;
            for (int i = 1; i < loop.Count; i++)
            {
                var a = loop[i - 1]; var b = loop[i];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double seg = Math.Sqrt(dx * dx + dy * dy);
                if (acc + seg >= dist)
                {
                    double f = seg < 1e-9 ? 0 : (dist - acc) / seg;
                    endPt = new Pt(a.X + dx * f, a.Y + dy * f);
                    rest.Add(b);
                    for (int k = i + 1; k < loop.Count; k++) rest.Add(loop[k]);
                    return;
                }
                acc += seg;
            }
            endPt = loop[loop.Count - 1];
        }

        /// <summary>把闭合折线旋转到最贴近 target 的一点开始（保持闭合，起点在边上投影）</summary>
        static List<Pt> RotateToNearest(List<Pt> closed, Pt target)
        {
            // closed: 顶点序列 + 首尾重复。取各边投影点中离 target 最近的
            int n = closed.Count - 1; // 顶点数
            // Each edge projects the target with t clamped to 0..1 and keeps the smallest squared
            // distance. The strict comparison keeps the earlier edge on ties.
            double best = double.MaxValue;
            int bestEdge = 0;
            Pt bestP = closed[0];
            for (int i = 0; i < n; i++)
            {
                var a = closed[i]; var b = closed[i + 1];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len2 = dx * dx + dy * dy;
                double t = len2 < 1e-12 ? 0 : ((target.X - a.X) * dx + (target.Y - a.Y) * dy) / len2;
                if (t < 0) t = 0; if (t > 1) t = 1;
                var p = new Pt(a.X + dx * t, a.Y + dy * t);
                double d = (p.X - target.X) * (p.X - target.X) + (p.Y - target.Y) * (p.Y - target.Y);
                if (d < best) { best = d; bestEdge = i; bestP = p; }
            }
            // 新闭合周线：bestP → closed[bestEdge+1..end → 首点] → bestP
            var res = new List<Pt>();
            res.Add(bestP);
            // For tr, br, bl, tl, tr with the best point p on edge 1, indices 2 to 5 modulo 4 give
            // p, bl, tl, tr, br, p. If p equals a vertex, zero-length segments appear, and the
            // 1e-9 checks in the walkers absorb them.
            for (int i = bestEdge + 1; i <= bestEdge + n; i++) res.Add(closed[i % n]);
            res.Add(bestP);
            return res;
        }
        static void EmitRapidTo(StringBuilder sb, Options o, Pt p, string zline)
        {
            // Reads the last non-blank line of everything built so far. The Z line is written only
            // if it differs from that line, and the XY rapid is always written.
            string cur = sb.ToString().TrimEnd();
            int lastNl = cur.LastIndexOf('\n');
            string lastLine = lastNl >= 0 ? cur.Substring(lastNl + 1).Trim() : cur.Trim();
            if (!string.Equals(lastLine, zline, StringComparison.Ordinal)) sb.AppendLine(zline);
            sb.AppendLine("G0X" + N(p.X) + "Y" + N(p.Y));
        }
        static int CornerIndex(string c)
        {
            // Codes compare case-insensitively. Null or unknown codes give index 0, the
            // bottom-left entry of the counter-clockwise list.
            if (string.Equals(c, "br", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(c, "tr", StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(c, "tl", StringComparison.OrdinalIgnoreCase)) return 3;
            return 0;
        }
        static string CornerName(string c)
        {
            // Uses the same case-insensitive matching, with "BL" as the fallback for null or
            // unknown codes.
            if (string.Equals(c, "br", StringComparison.OrdinalIgnoreCase)) return "BR";
            if (string.Equals(c, "tr", StringComparison.OrdinalIgnoreCase)) return "TR";
            if (string.Equals(c, "tl", StringComparison.OrdinalIgnoreCase)) return "TL";
            return "BL";
        }


        /// <summary>替换刀路模板变量：{T} {S} {SAFEZ} {LOCALSAFEZ} {PLUNGEF} {CUTF} {刀注释} {CUTTER}</summary>
        static string ReplaceTpl(string tpl, Options o)
        {
            // An empty template returns "", which Build reads as "use the default block".
            if (string.IsNullOrEmpty(tpl)) return "";
            // Line endings are folded to LF before placeholders are replaced, so the final
            // conversion to CRLF cannot double any line break. Placeholder matching is exact and
            // case-sensitive.
            string s = tpl.Replace("\r\n", "\n").Replace("\r", "\n");
            s = s.Replace("{T}", o.ToolNo)
                .Replace("{S}", o.Spindle)
                .Replace("{SAFEZ}", N(o.SafeZ))
                .Replace("{LOCALSAFEZ}", N(o.SafeZ))   // 缺省=safe，避免沿用 10mm（撞夹具）
                .Replace("{PLUNGEF}", F(o.PlungeF))
                .Replace("{CUTF}", F(o.CutF))
                .Replace("{刀注释}", o.CutterComment ?? "")
                .Replace("{CUTTER}", o.CutterComment ?? "");
            // Trailing whitespace is trimmed so the caller's AppendLine adds exactly one line
            // break after the block.
            return s.Replace("\n", "\r\n").TrimEnd();
        }
    }
}
