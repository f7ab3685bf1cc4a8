/*
 * Loads an NC toolpath file on a background task and, back on the UI thread, sets up a crop
 * rectangle over its XY extent. The rectangle lives in source coordinates (_rectX0, _rectY0,
 * _rectW, _rectH). SyncCropNumbers mirrors it into four numeric boxes in display coordinates,
 * which depend on the chosen origin corner and on whether the view is rotated, and ApplyCropEdit
 * reads the boxes back; _syncBusy stops the two from feeding each other. The preview is painted
 * under a zoom transform, and the mouse handlers work in unzoomed "fit" space to hit-test, move
 * and resize the box. StartCrop hands the source-space rectangle to a CropJob that runs in the
 * background and finishes on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Forms;
using TextureLib;

namespace CropArchive {
    public partial class MainForm : Form {
        /// <summary>
        /// Validates the extension first, then that the file exists, then the _busy flag, and shows
        /// a warning for either of the first two failures. While the read runs, _busy blocks a
        /// second load and the crop button stays disabled.
        /// </summary>
        private void LoadNc(string path) {
            string reason;
            if (!ExtAllowed(path, NcExts, "只能导入 NC 刀路文件（.nc / .txt / .tap / .prg）。\r\n.eng 是精雕的工程文件，请先在精雕里输出成 .nc 刀路再导入。", out reason)) {
                MessageBox.Show(reason, "不支持的格式", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) {
                MessageBox.Show("文件不存在：\r\n" + path, "肌理裁剪", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A load already in progress makes a second request return silently, with no message.
            if (_busy) return;
            _busy = true;
            _btnCrop.Enabled = false;
            _lblFile.Text = "正在读取：" + Path.GetFileName(path);
            // 后台读取：NcLoader.Read 做分析和两种方向的矢量预览
            var loader = new NcLoader();
            // The loader gets the path and the form, and NcLoader.Read returns a LoadResult
            // holding the parsed info and the vector data for both orientations.
            loader.path = path; loader.form = this;
            Task.Factory.StartNew<LoadResult>(loader.Read).ContinueWith(delegate(Task<LoadResult> task) {
                // Runs on the UI thread through the captured synchronization context. It clears
                // _busy before any return, and a failed load leaves the button as the file still
                // loaded allows.
                _busy = false;
                _btnCrop.Enabled = _info != null && _info.Ok;
                // NcLoader.Read reports its own failures through Info, so a fault here is unexpected.
                if (task.IsFaulted) {
                    // AggregateException wraps the real error, so the message shown is the inner
                    // exception's. If that is missing, the label falls back to a generic text.
                    var ex = task.Exception == null ? null : task.Exception.InnerException;
                    _lblFile.Text = "读取失败：" + (ex == null ? "未知错误" : ex.Message);
                    MessageBox.Show("读取 NC 失败：\r\n" + (ex == null ? "" : ex.Message), "肌理裁剪");
                    return;
                }
                LoadResult res = task.Result;
                NcInfo info = res.Info;
                if (info == null || !info.Ok) {
                    string why = info == null ? "无法解析" : info.Error;
                    _lblFile.Text = "读取失败：";
                    MessageBox.Show("这个 NC 读不了：\r\n" + why, "肌理裁剪", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Old preview bitmaps are released and nulled before switching files. After this,
                // PicPaint can only draw the new vector data, or nothing.
                if (_preview != null) { try { _preview.Dispose(); } catch { } _preview = null; }
                if (_previewRot != null) { try { _previewRot.Dispose(); } catch { } _previewRot = null; }
                // Zoom resets to 1 and the zoom centre moves to the middle of the picture box, so
                // the new file opens fully fitted.
                _drawData = res.Data; _drawDataRot = res.DataRot; _zoom = 1; _zoomCenterX = _pic.Width / 2.0; _zoomCenterY = _pic.Height / 2.0;
                _info = info; _ncPath = res.Path;
                if (_patchMode) SetPatchMode(false);
                // Remembers the file and clears the StartupFail counter in config only after a
                // successful parse.
                _cfg.LastOpenFile = _ncPath; _cfg.StartupFail = 0; _cfg.Save();
                RestoreFileLabel();
                if (_tip != null) _tip.SetToolTip(_lblFile, _ncPath);
                // Extents are clamped at 0 so an inverted or empty bounding box gives no negative
                // size.
                double w = Math.Max(0, info.MaxX - info.MinX), h = Math.Max(0, info.MaxY - info.MinY);
                string cmt = string.IsNullOrEmpty(info.CutterComment) ? "" : " · " + info.CutterComment;
                string toolDesc = "刀号 T" + info.Tool;
                // With more than one tool number, the label lists them joined by "+", e.g. Tools
                // {1, 3} gives "T1+T3"; otherwise only info.Tool is shown.
                if (info.Tools != null && info.Tools.Count > 1) {
                    var toolParts = new List<string>();
                    foreach (int tn in info.Tools) toolParts.Add("T" + tn);
                    toolDesc = "换刀文件 " + string.Join("+", toolParts.ToArray()) + "（裁剪时自动保留换刀）";
                }
                _lblInfo.Text = "源尺寸 " + Math.Round(w, 1) + " × " + Math.Round(h, 1) + " mm　" + toolDesc +
                                " · 深度 " + Math.Round(info.MinZ, 2) + " ~ " + Math.Round(info.MaxZ, 2) + " mm · 行数 " + info.Lines + cmt;
                // The starting crop size is the last size saved by StartCrop. Values that do not
                // parse or are not positive fall back to 900 × 2000, and the result is cut down to
                // the floor of the source size. Example: source 650.4 × 3000 with no saved size
                // gives 650 × 2000.
                double defW=900, defH=2000;
                if (!double.TryParse(_cfg.LastCropW, out defW) || defW <= 0) defW = 900;
                if (!double.TryParse(_cfg.LastCropH, out defH) || defH <= 0) defH = 2000;
                if (defW > w) defW = Math.Floor(w);
                if (defH > h) defH = Math.Floor(h);
                // _syncBusy makes ApplyCropEdit return early while the rectangle fields are
                // written directly.
                _syncBusy = true;
                // The floor of 1 covers sources narrower than 1 mm, where Math.Floor would give 0.
                _rectW = Math.Max(1, Math.Round(defW, 1));
                _rectH = Math.Max(1, Math.Round(defH, 1));
                // The box starts at the source's minimum corner; ClampSourceRect then keeps it
                // inside the bounds.
                _rectX0 = info.MinX;
                _rectY0 = info.MinY;
                ClampSourceRect(ref _rectX0, ref _rectY0, _rectW, _rectH);
                _syncBusy = false;
                // Runs after _syncBusy is cleared, because SyncCropNumbers sets and clears the
                // flag itself.
                SyncCropNumbers();
                // A new file turns auto-naming back on, even if the user typed a name for the
                // previous file.
                _autoName = true;
                UpdateAutoName();
                _btnCrop.Enabled = true;
                _pic.Invalidate();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Gives the extent of the current view. Unrotated, it is the source box. Rotated, it
        /// starts at 0,0 with axes swapped. Example: source X 10..110, Y 20..70 gives a rotated
        /// view of 0..50 by 0..100.
        /// </summary>
        private void GetViewBounds(out double vx0, out double vy0, out double vx1, out double vy1) {
            vx0 = _info.MinX; vy0 = _info.MinY; vx1 = _info.MaxX; vy1 = _info.MaxY;
            if (RotateView) { double sw = _info.MaxX - _info.MinX, sh = _info.MaxY - _info.MinY; vx0 = 0; vy0 = 0; vx1 = sh; vy1 = sw; }
        }
        // 显示坐标原点：取视图范围中与所选原点对应的角；"keep" 时为 0,0
        private void GetViewOrigin(out double ox, out double oy) {
            double vx0, vy0, vx1, vy1;
            GetViewBounds(out vx0, out vy0, out vx1, out vy1);
            string anchor = OriginValue(_cmbOrigin.SelectedIndex);
            if (anchor == "keep") { ox = 0; oy = 0; return; }
            // "br" and "tr" take the right edge and "tl" and "tr" the top edge. Any other anchor
            // value gives the lower-left corner (vx0, vy0).
            ox = (anchor == "br" || anchor == "tr") ? vx1 : vx0;
            oy = (anchor == "tl" || anchor == "tr") ? vy1 : vy0;
        }
        // 显示坐标 → 源坐标
        private void DisplayToSource(double dx, double dy, double w, double h, out double x0, out double y0) {
            double ox, oy;
            GetViewOrigin(out ox, out oy);
            // The display numbers are relative to the chosen origin, so adding it back gives
            // absolute view coordinates. Example: unrotated, lower-left origin at MinX 10, dx 15
            // gives x0 = 25.
            double vx = dx + ox, vy = dy + oy;
            if (RotateView) {
                y0 = vx + _info.MinY;
                x0 = _info.MaxX - w - vy;
            } else {
                x0 = vx;
                y0 = vy;
            }
        }
        // 源坐标 → 显示坐标
        private void SourceToDisplay(double x0, double y0, double w, double h, out double dx, out double dy) {
            double ox, oy;
            GetViewOrigin(out ox, out oy);
            double vx, vy;
            if (RotateView) {
                vx = y0 - _info.MinY;
                vy = _info.MaxX - x0 - w;
            } else {
                vx = x0;
                vy = y0;
            }
            dx = vx - ox;
            dy = vy - oy;
        }
        /// <summary>
        /// Moves the box, never resizes it, so it stays inside the source bounds. Example: X
        /// 0..100, w 30 allows x0 in 0..70, so 90 becomes 70. If w is larger than the source, the
        /// upper limit falls to MinX and x0 is pinned there.
        /// </summary>
        private void ClampSourceRect(ref double x0, ref double y0, double w, double h) {
            if (_info == null || !_info.Ok) return;
            double minX = _info.MinX;
            double maxX = Math.Max(minX, _info.MaxX - w);
            double minY = _info.MinY;
            double maxY = Math.Max(minY, _info.MaxY - h);
            if (x0 < minX) x0 = minX;
            if (x0 > maxX) x0 = maxX;
            if (y0 < minY) y0 = minY;
            if (y0 > maxY) y0 = maxY;
        }

        /// <summary>
        /// Pushes the model into the four NumericUpDowns. It clamps the box, converts it to display
        /// coordinates, rounds to 0.1 and clamps to each control's range. Only values that changed
        /// are assigned, and the whole write runs with _syncBusy set, so ApplyCropEdit ignores it.
        /// </summary>
        private void SyncCropNumbers() {
            if (_info == null || !_info.Ok || _numW == null || _numH == null || _numX0 == null || _numY0 == null) return;
            _syncBusy = true;
            try {
                ClampSourceRect(ref _rectX0, ref _rectY0, _rectW, _rectH);
                double dw = Math.Round(_rectW, 1), dh = Math.Round(_rectH, 1);
                double dx, dy;
                SourceToDisplay(_rectX0, _rectY0, _rectW, _rectH, out dx, out dy);
                decimal vw = Clamp((decimal)dw, _numW), vh = Clamp((decimal)dh, _numH);
                decimal vx = Clamp((decimal)Math.Round(dx, 1), _numX0), vy = Clamp((decimal)Math.Round(dy, 1), _numY0);
                if (_numW.Value != vw) _numW.Value = vw;
                if (_numH.Value != vh) _numH.Value = vh;
                if (_numX0.Value != vx) _numX0.Value = vx;
                if (_numY0.Value != vy) _numY0.Value = vy;
            } finally {
                _syncBusy = false;
            }
        }

        /// <summary>
        /// Reads the four boxes back into the model. The size is limited to the source extent with
        /// a minimum of 1, or the whole extent if that is smaller. The position is converted from
        /// display to source, overridden when centring is on, then clamped. SyncCropNumbers runs
        /// after the finally block so the boxes show the corrected values.
        /// </summary>
        private void ApplyCropEdit() {
            if (_syncBusy || _info == null || !_info.Ok || _numW == null) return;
            _syncBusy = true;
            try {
                double vw = Math.Max(0, _info.MaxX - _info.MinX), vh = Math.Max(0, _info.MaxY - _info.MinY);
                double w = (double)_numW.Value, h = (double)_numH.Value;
                if (w > vw) w = vw;
                if (h > vh) h = vh;
                // Example: a source only 0.5 wide gives w = 0.5, not 1.
                if (w < 1) w = Math.Min(1, vw);
                if (h < 1) h = Math.Min(1, vh);
                double x0, y0;
                DisplayToSource((double)_numX0.Value, (double)_numY0.Value, w, h, out x0, out y0);
                // Centring ignores the typed X/Y. Example: width 100 and w 30 gives x0 = MinX +
                // 35.
                if (_chkCenter.Checked) {
                    x0 = _info.MinX + Math.Max(0, (vw - w) / 2);
                    y0 = _info.MinY + Math.Max(0, (vh - h) / 2);
                }
                ClampSourceRect(ref x0, ref y0, w, h);
                _rectX0 = x0;
                _rectY0 = y0;
                _rectW = w;
                _rectH = h;
            } finally {
                _syncBusy = false;
            }
            SyncCropNumbers();
        }

        /// <summary>
        /// Entry point for mouse drags. It keeps width and height at least 1, clamps the position,
        /// updates the numeric boxes and repaints.
        /// </summary>
        private void SetCropRect(double x0, double y0, double w, double h) {
            if (_info == null || !_info.Ok) return;
            if (w < 1) w = 1;
            if (h < 1) h = 1;
            ClampSourceRect(ref x0, ref y0, w, h);
            _rectX0 = x0;
            _rectY0 = y0;
            _rectW = w;
            _rectH = h;
            SyncCropNumbers();
            _pic.Invalidate();
        }

        /// <summary>
        /// Keeps a value inside the control's Minimum..Maximum, since NumericUpDown.Value throws
        /// ArgumentOutOfRangeException for values outside that range.
        /// </summary>
        private static decimal Clamp(decimal v, NumericUpDown n) {
            if (v < n.Minimum) return n.Minimum;
            if (v > n.Maximum) return n.Maximum;
            return v;
        }

        private void ReRenderPreview() {
            // Needs a parsed file and a non-empty path; the drawing itself happens in PicPaint.
            if (_info == null || !_info.Ok || _ncPath.Length == 0) return;
            _pic.Invalidate();
        }

        // ---------- 预览图上直接拖裁剪框 ----------
        private void PicPaint(object sender, PaintEventArgs e) {
            e.Graphics.Clear(Color.FromArgb(247, 249, 252));
            using (var pen = new Pen(Color.FromArgb(230, 234, 241))) e.Graphics.DrawRectangle(pen, 0, 0, Math.Max(0, _pic.Width - 1), Math.Max(0, _pic.Height - 1));
            if (_info == null || !_info.Ok) { DrawEmptyState(e.Graphics); return; }
            if (Math.Abs(_zoom - 1.0) > 0.0001) {
                // Translate, scale, translate back, so screen = (fit − centre) × zoom + centre and
                // the zoom centre stays in place. ScreenToFit applies the inverse.
                e.Graphics.TranslateTransform((float)_zoomCenterX, (float)_zoomCenterY);
                e.Graphics.ScaleTransform((float)_zoom, (float)_zoom);
                e.Graphics.TranslateTransform((float)(-_zoomCenterX), (float)(-_zoomCenterY));
            }
            bool rot=RotateView;
            // Uses the vector data prepared for the current orientation, so switching direction
            // needs no new read.
            NcPreview.NcDrawData dd = rot ? _drawDataRot : _drawData;
            if (dd != null && dd.Segs.Count > 0) {
                try { NcPreview.DrawPaths(e.Graphics, dd, Math.Max(1, _pic.Width), Math.Max(1, _pic.Height)); }
                catch { }
            } else {
                // 兼容：没拿到矢量数据时，退回位图
                Bitmap bmp = (rot && _previewRot != null) ? _previewRot : _preview;
                if (bmp != null) { try { e.Graphics.DrawImage(bmp, 0, 0); } catch { } }
            }
            if (_info == null || !_info.Ok) return;
            double x0, y0, cw, ch;
            if (!TryGetCropRect(out x0, out y0, out cw, out ch)) return;
            // The overlays are drawn in fit space under the same transform as the paths, so they
            // line up at any zoom.
            try { NcPreview.DrawCropBox(e.Graphics, _info.MinX, _info.MinY, _info.MaxX, _info.MaxY, x0, y0, cw, ch, _pic.Width, _pic.Height, rot); DrawCropHandles(e.Graphics); DrawOriginMarks(e.Graphics); } catch { }
        }

        private void DrawEmptyState(Graphics g) {
            try {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                string big = "把 NC 文件拖到这里";
                string small = "也可以点左上角「打开 NC 文件」，支持 .nc .txt .tap .prg";
                using (var fm = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold))
                using (var fs = new Font("Microsoft YaHei UI", 9f))
                using (var bm = new SolidBrush(Color.FromArgb(155, 161, 173)))
                using (var bs = new SolidBrush(Color.FromArgb(180, 186, 196))) {
                    SizeF m = g.MeasureString(big, fm), s = g.MeasureString(small, fs);
                    float cx = _pic.Width / 2f, cy = _pic.Height / 2f;
                    g.DrawString(big, fm, bm, cx - m.Width / 2f, cy - m.Height - 8);
                    g.DrawString(small, fs, bs, cx - s.Width / 2f, cy + 8);
                }
            } catch { }
        }

        /// <summary>
        /// Draws eight square handles, at the corners and edge midpoints of the box's screen
        /// bounds. Sizes are divided by zoom so they keep the same on-screen size after
        /// ScaleTransform. Example: zoom 2 gives s = 1.75 fit units, which is still 3.5 px on
        /// screen.
        /// </summary>
        private void DrawCropHandles(Graphics g) {
            float l, t, r, b;
            if (!TryGetCropScreenRect(out l, out t, out r, out b)) return;
            if (r <= l || b <= t) return;
            float z = (float)Math.Max(0.000001, _zoom);
            float s = 3.5f / z;
            using (var fill = new SolidBrush(Color.White))
            using (var pen = new Pen(Color.Red, 1.5f / z)) {
                PointF[] pts = new PointF[] { new PointF(l, t), new PointF(r, t), new PointF(l, b), new PointF(r, b), new PointF((l + r) / 2, t), new PointF((l + r) / 2, b), new PointF(l, (t + b) / 2), new PointF(r, (t + b) / 2) };
                for (int i = 0; i < pts.Length; i++) { RectangleF rc = new RectangleF(pts[i].X - s, pts[i].Y - s, s * 2, s * 2); g.FillRectangle(fill, rc); g.DrawRectangle(pen, rc.X, rc.Y, rc.Width, rc.Height); }
            }
        }

        /// <summary>
        /// Finds the corner of the crop box, in source coordinates, that matches the chosen new
        /// origin. In the rotated view, view-left is low source Y and view-bottom is high source X,
        /// so lower-left is (ox+ow, oy). There, "keep" falls to that default, while unrotated
        /// "keep" marks source 0,0.
        /// </summary>
        private void DrawOriginMarks(Graphics g) {
            if (_info == null || !_info.Ok) return;
            double ox, oy, ow, oh;
            if (!TryGetCropRect(out ox, out oy, out ow, out oh)) return;
            string v = OriginValue(_cmbOrigin.SelectedIndex);
            double sx, sy;
            if (RotateView) {
                switch (v) {
                    case "br": sx = ox + ow; sy = oy + oh; break;
                    case "tl": sx = ox; sy = oy; break;
                    case "tr": sx = ox; sy = oy + oh; break;
                    default: sx = ox + ow; sy = oy; break;
                }
            } else {
                switch (v) {
                    case "br": sx = ox + ow; sy = oy; break;
                    case "tl": sx = ox; sy = oy + oh; break;
                    case "tr": sx = ox + ow; sy = oy + oh; break;
                    case "keep": sx = 0; sy = 0; break;
                    default: sx = ox; sy = oy; break;
                }
            }
            double px, py;
            SourceToScreen(sx, sy, out px, out py);
            DrawOriginMark(g, (float)px, (float)py, "新0,0", Color.FromArgb(226, 96, 22));
        }

        private void DrawOriginMark(Graphics g, float x, float y, string label, Color c) {
            // Marks more than 60 px outside the fit area are skipped.
            if (x < -60 || y < -60 || x > _pic.Width + 60 || y > _pic.Height + 60) return;
            float z = (float)Math.Max(0.000001, _zoom);
            float r = 9f / z, arm = 14f / z, dot = 3f / z;
            using (var pen = new Pen(c, 2f / z))
            using (var fill = new SolidBrush(Color.FromArgb(235, 255, 255, 255)))
            using (var br = new SolidBrush(c))
            using (var labelBg = new SolidBrush(Color.FromArgb(225, 255, 255, 255)))
            using (var font = new Font("Microsoft YaHei UI", Math.Max(5f, 8.5f / z), FontStyle.Bold)) {
                g.FillEllipse(fill, x - r, y - r, r * 2, r * 2);
                g.DrawEllipse(pen, x - r, y - r, r * 2, r * 2);
                g.DrawLine(pen, x - arm, y, x + arm, y);
                g.DrawLine(pen, x, y - arm, x, y + arm);
                g.FillEllipse(br, x - dot, y - dot, dot * 2, dot * 2);
                SizeF sz = g.MeasureString(label, font);
                // The label goes up and to the right of the mark. It flips to the left if it would
                // pass the right edge, and below if it would be within 2 px of the top.
                float lx = x + 12f / z, ly = y - 24f / z;
                if (lx + sz.Width > _pic.Width - 2) lx = x - 12f / z - sz.Width;
                if (ly < 2) ly = y + 12f / z;
                g.FillRectangle(labelBg, lx - 2, ly - 1, sz.Width + 4, sz.Height);
                g.DrawString(label, font, br, lx, ly);
            }
        }

        /// <summary>
        /// The rotated ("horizontal") view is the second entry of _cmbDir; with no combo box the
        /// view is unrotated.
        /// </summary>
        private bool RotateView { get { return _cmbDir != null && _cmbDir.SelectedIndex==1; } }
        /// <summary>
        /// Gets the fit-to-box scale and base point from NcPreview.GetTransform. In the rotated
        /// view it uses the swapped extent 0..sh × 0..sw, as GetViewBounds does. It returns false
        /// without a parsed file or with a non-positive scale.
        /// </summary>
        private bool GetViewTransform(out double scale, out double baseX, out double baseY) {
            scale = 0; baseX = 0; baseY = 0;
            if (_info == null || !_info.Ok) return false;
            int vw = Math.Max(1, _pic.Width), vh = Math.Max(1, _pic.Height);
            if (RotateView) {
                double sw = _info.MaxX - _info.MinX, sh = _info.MaxY - _info.MinY;
                NcPreview.GetTransform(0, 0, sh, sw, vw, vh, out scale, out baseX, out baseY);
            } else {
                NcPreview.GetTransform(_info.MinX, _info.MinY, _info.MaxX, _info.MaxY, vw, vh, out scale, out baseX, out baseY);
            }
            return scale > 0;
        }
        // 源坐标 → 屏幕坐标
        private void SourceToScreen(double x, double y, out double px, out double py) {
            px = 0; py = 0;
            double scale, baseX, baseY;
            if (!GetViewTransform(out scale, out baseX, out baseY)) return;
            if (RotateView) { double u = y - _info.MinY, v = _info.MaxX - x; px = baseX + u * scale; py = baseY - v * scale; }
            else { px = baseX + (x - _info.MinX) * scale; py = baseY - (y - _info.MinY) * scale; }
        }
        // 屏幕坐标 → 源坐标
        private void ScreenToSource(Point p, out double sx, out double sy) {
            sx = 0; sy = 0;
            double scale, baseX, baseY;
            if (!GetViewTransform(out scale, out baseX, out baseY)) return;
            // Exact inverse of SourceToScreen. Without a valid transform it returns 0,0, not an
            // error.
            if (RotateView) { double u = (p.X - baseX) / scale, v = (baseY - p.Y) / scale; sx = _info.MaxX - v; sy = _info.MinY + u; }
            else { sx = _info.MinX + (p.X - baseX) / scale; sy = _info.MinY + (baseY - p.Y) / scale; }
        }

        // 裁剪框当前在屏幕上的包围盒（四角投影后的轴对齐包围盒，兼容旋转）
        private bool TryGetCropScreenRect(out float left, out float top, out float right, out float bottom) {
            left = top = right = bottom = 0;
            if (_info == null || !_info.Ok) return false;
            double cx, cy, cw, ch;
            if (!TryGetCropRect(out cx, out cy, out cw, out ch)) return false;
            double p1x, p1y, p2x, p2y, p3x, p3y, p4x, p4y;
            SourceToScreen(cx, cy, out p1x, out p1y);
            SourceToScreen(cx + cw, cy, out p2x, out p2y);
            SourceToScreen(cx, cy + ch, out p3x, out p3y);
            SourceToScreen(cx + cw, cy + ch, out p4x, out p4y);
            double l = Math.Min(Math.Min(p1x, p2x), Math.Min(p3x, p4x));
            double r = Math.Max(Math.Max(p1x, p2x), Math.Max(p3x, p4x));
            double t = Math.Min(Math.Min(p1y, p2y), Math.Min(p3y, p4y));
            double b = Math.Max(Math.Max(p1y, p2y), Math.Max(p3y, p4y));
            left = (float)l; right = (float)r; top = (float)t; bottom = (float)b;
            return true;
        }
        private static float DistanceToRect(float x, float y, RectangleF r) {
            // Zero inside the rectangle, otherwise the straight-line distance to its nearest
            // point. Example: 5 left of Left with y inside gives 5.
            float dx = Math.Max(Math.Max(r.Left - x, 0), x - r.Right);
            float dy = Math.Max(Math.Max(r.Top - y, 0), y - r.Bottom);
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        // 命中测试：角 6/7/8/9，边 2/3/4/5，框内 1，其余 0
        private int HitTestCrop(Point p) {
            float l, t, r, b;
            if (!TryGetCropScreenRect(out l, out t, out r, out b)) return 0;
            // EdgePx tolerance in fit space. Corners are tested before edges so they win where
            // both match.
            bool nearL = Math.Abs(p.X - l) <= EdgePx, nearR = Math.Abs(p.X - r) <= EdgePx;
            bool nearT = Math.Abs(p.Y - t) <= EdgePx, nearB = Math.Abs(p.Y - b) <= EdgePx;
            // The within tests reach EdgePx past the box, so the corner and edge zones extend
            // slightly outside it.
            bool withinX = p.X >= l - EdgePx && p.X <= r + EdgePx, withinY = p.Y >= t - EdgePx && p.Y <= b + EdgePx;
            if (nearL && nearT && withinX && withinY) return 6;
            if (nearR && nearT && withinX && withinY) return 7;
            if (nearL && nearB && withinX && withinY) return 8;
            if (nearR && nearB && withinX && withinY) return 9;
            if (nearL && withinY) return 2;
            if (nearR && withinY) return 3;
            if (nearT && withinX) return 4;
            if (nearB && withinX) return 5;
            // Interior hits are strict, so a point exactly on an edge beyond EdgePx counts as
            // outside.
            if (p.X > l && p.X < r && p.Y > t && p.Y < b) return 1;
            return 0;
        }

        private static Cursor CursorForHit(int mode) {
            switch (mode) {
                case 2: case 3: return Cursors.SizeWE;
                case 4: case 5: return Cursors.SizeNS;
                // 6 (top-left) and 9 (bottom-right) share a diagonal cursor, as do 7 and 8.
                case 6: case 9: return Cursors.SizeNWSE;
                case 7: case 8: return Cursors.SizeNESW;
                case 1: return Cursors.SizeAll;
                default: return Cursors.Default;
            }
        }

        /// <summary>
        /// Maps a screen-side hit code to the source edge it moves. In the rotated view, screen
        /// left is source low Y (5), screen top is source low X (2), and screen top-left is source
        /// bottom-left (8), and so on.
        /// </summary>
        private int ToSourceMode(int screenMode) {
            if (!RotateView) return screenMode;
            switch (screenMode) {
                case 2: return 5; case 3: return 4; case 4: return 2; case 5: return 3;
                case 6: return 8; case 7: return 6; case 8: return 9; case 9: return 7;
                default: return screenMode;
            }
        }

        private Point ScreenToFit(Point p) {
            if (Math.Abs(_zoom - 1.0) < 0.0001) return p;
            // Undoes the paint zoom: fit = (screen − centre) / zoom + centre. Example: zoom 2,
            // centre 100, screen 140 gives 120.
            double x = (p.X - _zoomCenterX) / _zoom + _zoomCenterX;
            double y = (p.Y - _zoomCenterY) / _zoom + _zoomCenterY;
            return new Point((int)Math.Round(x), (int)Math.Round(y));
        }

        private void PicMouseWheel(object sender, MouseEventArgs e) {
            if (_info == null || !_info.Ok) return;
            Point mp = ScreenToFit(e.Location);
            // Each wheel notch scales zoom by 1.15 up or down, limited to 1..8. At a limit, the
            // early return keeps the centre where it is.
            double factor = e.Delta > 0 ? 1.15 : 1.0 / 1.15;
            double nz = _zoom * factor;
            if (nz < 1.0) nz = 1.0;
            if (nz > 8.0) nz = 8.0;
            if (Math.Abs(nz - _zoom) < 0.0001) return;
            _zoom = nz;
            // The new zoom centre is the fit-space point under the cursor.
            _zoomCenterX = mp.X;
            _zoomCenterY = mp.Y;
            _pic.Invalidate();
        }

        private void PicMouseDown(object sender, MouseEventArgs e) {
            if (_info == null || !_info.Ok) return;
            // The middle button starts panning. Capture keeps move and up events coming when the
            // cursor leaves the box.
            if (e.Button == MouseButtons.Middle) {
                _panning = true;
                _panLast = ScreenToFit(e.Location);
                _pic.Cursor = Cursors.Hand;
                _pic.Capture = true;
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            Point p = ScreenToFit(e.Location);
            int hit = HitTestCrop(p);
            if (hit == 0) return;
            // The hit is converted to a source-space mode once, here, so PicMouseMove only edits
            // source edges.
            int mode = ToSourceMode(hit);
            // Clears centring, which ApplyCropEdit would otherwise apply by replacing any position
            // with the centred one.
            if (_chkCenter.Checked) _chkCenter.Checked=false;
            double x0, y0, w, h;
            if (!TryGetCropRect(out x0, out y0, out w, out h)) return;
            _dragCrop = true;
            _dragMode = mode;
            _dragStart = p;
            // The start point and box are saved so each move is computed from the drag start, and
            // rounding doesn't build up.
            ScreenToSource(p, out _dragStartSrcX, out _dragStartSrcY);
            _dragX0 = x0; _dragY0 = y0; _dragW = w; _dragH = h;
            _pic.Cursor = CursorForHit(hit);
            _pic.Capture = true;
        }

        private void PicMouseMove(object sender, MouseEventArgs e) {
            if (_info == null || !_info.Ok) return;
            Point p = ScreenToFit(e.Location);
            if (_panning) {
                double dx = p.X - _panLast.X, dy = p.Y - _panLast.Y;
                // Screen = zoom·p − (zoom−1)·centre, so shifting the centre by −d/(zoom−1) moves
                // the view by d. Example: zoom 2 moves the centre by −d. At zoom 1 there is
                // nothing to pan.
                if (Math.Abs(_zoom - 1.0) > 0.0001) { double k = 1.0 / (_zoom - 1.0); _zoomCenterX -= dx * k; _zoomCenterY -= dy * k; }
                _panLast = p;
                _pic.Invalidate();
                return;
            }
            // With no drag in progress, moving only updates the cursor for whatever part of the
            // box is under it.
            if (!_dragCrop) { _pic.Cursor = CursorForHit(HitTestCrop(p)); return; }
            double sx, sy;
            ScreenToSource(p, out sx, out sy);
            double dx2 = sx - _dragStartSrcX;
            double dy2 = sy - _dragStartSrcY;
            double nx0, ny0, nx1, ny1;
            if (_dragMode == 1) {
                // A move keeps the saved size and clamps the corner so the whole box stays in
                // bounds.
                double ax = _dragX0 + dx2, ay = _dragY0 + dy2;
                double maxX0 = Math.Max(_info.MinX, _info.MaxX - _dragW), maxY0 = Math.Max(_info.MinY, _info.MaxY - _dragH);
                if (ax < _info.MinX) ax = _info.MinX; if (ax > maxX0) ax = maxX0;
                if (ay < _info.MinY) ay = _info.MinY; if (ay > maxY0) ay = maxY0;
                nx0 = ax; ny0 = ay; nx1 = ax + _dragW; ny1 = ay + _dragH;
            } else {
                // Resizing starts from the saved edges and moves only the ones the mode names: 2/3
                // left/right, 4/5 top/bottom, 6–9 the corners.
                nx0 = _dragX0; ny0 = _dragY0; nx1 = _dragX0 + _dragW; ny1 = _dragY0 + _dragH;
                switch (_dragMode) {
                    case 2: nx0 += dx2; break;
                    case 3: nx1 += dx2; break;
                    case 4: ny1 += dy2; break;
                    case 5: ny0 += dy2; break;
                    case 6: nx0 += dx2; ny1 += dy2; break;
                    case 7: nx1 += dx2; ny1 += dy2; break;
                    case 8: nx0 += dx2; ny0 += dy2; break;
                    case 9: nx1 += dx2; ny0 += dy2; break;
                }
                if (nx0 < _info.MinX) nx0 = _info.MinX;
                if (ny0 < _info.MinY) ny0 = _info.MinY;
                if (nx1 > _info.MaxX) nx1 = _info.MaxX;
                if (ny1 > _info.MaxY) ny1 = _info.MaxY;
                double vw = _info.MaxX - _info.MinX, vh = _info.MaxY - _info.MinY;
                // The minimum size is MinCropW/MinCropH, capped at the source extent so a small
                // file can still fit.
                double mw = Math.Min(MinCropW, vw), mh = Math.Min(MinCropH, vh);
                // The edge being dragged gives way. Example: right edge 100 while dragging the
                // left edge (mode 2) past 100 − mw sets the left edge to 100 − mw. The second
                // bounds pass then keeps it inside the source.
                if (nx1 - nx0 < mw) { if (_dragMode == 2 || _dragMode == 6 || _dragMode == 8) nx0 = nx1 - mw; else nx1 = nx0 + mw; }
                if (ny1 - ny0 < mh) { if (_dragMode == 5 || _dragMode == 8 || _dragMode == 9) ny0 = ny1 - mh; else ny1 = ny0 + mh; }
                if (nx0 < _info.MinX) nx0 = _info.MinX;
                if (ny0 < _info.MinY) ny0 = _info.MinY;
                if (nx1 > _info.MaxX) nx1 = _info.MaxX;
                if (ny1 > _info.MaxY) ny1 = _info.MaxY;
            }
            SetCropRect(nx0, ny0, nx1 - nx0, ny1 - ny0);
        }

        private void PicMouseUp(object sender, MouseEventArgs e) {
            // Ending a pan returns before the drag reset; the two never run together because
            // PicMouseDown's pan branch returns early.
            if (_panning) { _panning = false; _pic.Capture = false; _pic.Cursor = Cursors.Default; return; }
            if (!_dragCrop) return;
            _dragCrop = false;
            _dragMode = 0;
            _pic.Capture = false;
            _pic.Cursor = Cursors.Default;
        }

        private bool TryGetCropRect(out double x0, out double y0, out double w, out double h) {
            // The fields are copied out even on failure, but the result is false without a parsed
            // file or with a zero or negative size.
            x0 = _rectX0; y0 = _rectY0; w = _rectW; h = _rectH;
            if (_info == null || !_info.Ok) return false;
            if (w <= 0 || h <= 0) return false;
            return true;
        }

        // 裁剪并生成 NC：按红框裁，竖放走 CropOnly，横放走 Crop 并转 90°；后台做，完了回到界面线程
        private void StartCrop() {
            if (_busy || _info == null || !_info.Ok || _ncPath.Length == 0) return;
            string name = SafeName(_txtName.Text);
            // Adds ".nc" only when the name doesn't already end with it, ignoring case.
            if (!name.EndsWith(".nc", StringComparison.OrdinalIgnoreCase)) name += ".nc";
            string dir = _cfg.ResolvedOutputDir;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Z 高度和进给按源文件来，不用设备默认值
            DeviceCfg dev = _cfg.Device.Clone();
            // The cloned device settings keep everything else and take only these three values
            // from the source file.
            dev.LocalSafeZ = _info.LocalSafeZ; dev.PlungeF = _info.PlungeF; dev.CutF = _info.CutF;
            var job = new CropJob();
            job.form = this;
            job.rotate = RotateView;
            job.src = _ncPath;
            job.dst = UniquePath(Path.Combine(dir, name));
            job.o = new CropOptions();
            // The box is always passed in source coordinates. OriginCorner and Rotate90 tell the
            // job how to rebase and turn the output.
            job.o.X0 = _rectX0; job.o.Y0 = _rectY0; job.o.W = _rectW; job.o.H = _rectH;
            job.o.OriginCorner = OriginValue(_cmbOrigin.SelectedIndex);
            job.o.Rotate90 = job.rotate;
            job.o.Device = dev;
            // The size saved here is what LoadNc offers as the default for the next file.
            _cfg.LastCropW = Math.Round(_rectW, 1).ToString(); _cfg.LastCropH = Math.Round(_rectH, 1).ToString();
            _cfg.Save();
            _btnCrop.Enabled = false; _btnCrop.Text = "正在裁剪…";
            Task.Factory.StartNew<CropResult>(delegate {
                // 横放：程序头尾取源文件自己的（整文件读一遍，放后台）
                if (job.rotate) {
                    List<string> head, tail;
                    // Only the rotated path needs the source's own header and trailer lines. The
                    // whole-file read runs inside the background task.
                    NcEngine.SplitHeadTail(job.src, out head, out tail);
                    job.o.HeadLines = head; job.o.TailLines = tail;
                }
                // The job runs off the UI thread; job.Finish runs on the UI thread through the
                // captured context.
                return job.Run();
            }).ContinueWith(job.Finish, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // 自动文件名：源文件名_宽x高（横放再加 _横放）；手动改过文件名就不再动
        private void UpdateAutoName() {
            if (!_autoName || _ncPath.Length == 0) return;
            // Set while the text is written, so code reading _updatingName can tell this change
            // apart from typing. Example: "part.nc", 650.4 × 2000, rotated gives
            // "part_650.4x2000_横放.nc".
            _updatingName = true;
            _txtName.Text = Path.GetFileNameWithoutExtension(_ncPath) + "_" + _rectW.ToString("0.#") + "x" + _rectH.ToString("0.#") + (RotateView ? "_横放" : "") + ".nc";
            _updatingName = false;
        }
    }

    // 后台读取 NC 的结果
    public class LoadResult {
        /// <summary>
        /// Copied into _ncPath only when parsing succeeded.
        /// </summary>
        public string Path;
        public NcInfo Info;
        /// <summary>
        /// Data is the vector preview for the normal view and DataRot for the rotated view;
        /// PicPaint chooses between them with RotateView.
        /// </summary>
        public NcPreview.NcDrawData Data, DataRot;
    }
}
