/*
 * Builds the program head/tail editor card and runs the layout (排版) workflow: importing parts,
 * previewing the sheets and writing NC programs. The tool number, spindle and safe Z are kept in
 * step across four places: the device fields, the head/tail text boxes, _cfg.Device and the other
 * panels. _dvToolSyncing stops a write into one place from echoing back into another. Parts from
 * an xlsx table or a DXF go into _layParts, which drives the step depth, the summary label, the
 * preview and the per-part NC path. With _layParts empty, generation tiles the open NC file
 * instead. SaveDeviceCard runs before each build, so _cfg.Device holds the values now on screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using TextureLib;

namespace CropArchive
{
    public partial class MainForm
    {
        // ================= 程序头尾 =================
        private CardPanel BuildHeadTailCard(int y)
        {
            // The card is 416×238 at the given y, and the head and tail boxes sit side by side
            // below their labels, each 190 px wide at x 14 and x 212.
            CardPanel c = Ui.CardBox("程序头 / 程序尾", 2, y, 416, 238);
            c.Controls.Add(Ui.CardLblAt("程序头", 14, 30, 80));
            c.Controls.Add(Ui.CardLblAt("程序尾", 212, 30, 80));

            _dvHead = new TextBox();
            _dvHead.Multiline = true;
            _dvHead.Bounds = new Rectangle(14, 54, 190, 150);
            _dvHead.Font = Ui.F95;
            _dvHead.BackColor = Ui.Card;
            _dvHead.BorderStyle = BorderStyle.FixedSingle;
            _dvHead.ScrollBars = ScrollBars.Vertical;
            // Every edit of the head re-reads the tool number from it; RefreshHeadTailBoxes raises
            // _dvToolSyncing so its own rewrites do not come back through this handler.
            _dvHead.TextChanged += (s, e) => SyncToolFromProgram(_dvHead.Text);
            c.Controls.Add(_dvHead);

            _dvTail = new TextBox();
            _dvTail.Multiline = true;
            _dvTail.Bounds = new Rectangle(212, 54, 190, 150);
            _dvTail.Font = Ui.F95;
            _dvTail.BackColor = Ui.Card;
            _dvTail.BorderStyle = BorderStyle.FixedSingle;
            _dvTail.ScrollBars = ScrollBars.Vertical;
            _dvTail.TextChanged += (s, e) => SyncToolFromProgram(_dvTail.Text);
            c.Controls.Add(_dvTail);

            Label hint = Ui.CardLbl("这里填的内容原样写进 NC 的开头和结尾", Ui.FSmall, Ui.Sub);
            hint.Bounds = new Rectangle(14, 208, 382, 22);
            c.Controls.Add(hint);
            return c;
        }

        // ================= 排版 =================
        // 排版间距默认跟刀径联动（刀径 + 1mm）；改刀径时自动更新排版的默认间距
        private void SyncGapFromDia()
        {
            // Does nothing until the diameter box exists; a 6 mm tool gives a default gap of 7
            // before Clamp fits it to _numLayGap.
            if (_dvDia == null) return;
            double dia = (double)_dvDia.Value;
            if (_numLayGap != null) _numLayGap.Value = Clamp((decimal)(dia + 1), _numLayGap);
            // The spacing changes the placements, so the preview is repainted.
            if (_layoutPic != null) _layoutPic.Invalidate();
        }

        // 程序头/尾里写的刀号就是实际加工刀号 → 读出来同步到上面「刀」框
        private void SyncToolFromProgram(string text)
        {
            // Returns early when the tool box is not built yet, when a programmatic write is in
            // progress, or when the text is empty.
            if (_dvTool == null || _dvToolSyncing || string.IsNullOrEmpty(text)) return;
            // First looks for a line holding only T<digits>, case-insensitive and multiline, and
            // otherwise for the first G43 H<n> anywhere; for example, "G90\r\nT3\r\nM03 S18000"
            // yields "3".
            Match m = Regex.Match(text, @"(?im)^\s*T(\d+)\s*$");
            if (!m.Success) m = Regex.Match(text, @"G43\s*H(\d+)", RegexOptions.IgnoreCase);
            if (!m.Success) return;
            string tool = m.Groups[1].Value;
            if (_dvTool.Text.Trim() == tool) return; // 没变不写，避免光标跳
            // While the flag is up, any nested call of this method returns at once; finally lowers
            // it even if the write throws.
            _dvToolSyncing = true;
            try { _dvTool.Text = tool; }
            finally { _dvToolSyncing = false; }
            // Only the in-memory device config is updated here; it reaches config.json when
            // SaveDeviceCard runs.
            if (_cfg.Device != null) _cfg.Device.ToolNo = tool;
        }

        // 刀号 / 主轴 / 安全高度变了 → 把程序头尾里对应的数字改过来（行顺序不用跟模板一样）
        private void RefreshHeadTailBoxes()
        {
            if (_dvHead == null || _dvTail == null) return;
            // An empty tool or spindle box falls back to "1" or "18000", so the head always gets a
            // number.
            string tool = _dvTool != null && _dvTool.Text.Trim().Length > 0 ? _dvTool.Text.Trim() : "1";
            string sp = _dvSpindle != null && _dvSpindle.Text.Trim().Length > 0 ? _dvSpindle.Text.Trim() : "18000";
            // 写头尾时举起 _dvToolSyncing：刀号框清空时头里写的是 T1，这个 1 不能再同步回刀号框
            _dvToolSyncing = true;
            // Safe Z is formatted with three decimals, so 20 becomes "20.000" in the G0 Z line.
            _dvHead.Text = RewriteProgramNumbers(_dvHead.Text, tool, sp, _dvSafeZ.Value.ToString("F3"));
            _dvTail.Text = RewriteProgramNumbers(_dvTail.Text, tool, sp, _dvSafeZ.Value.ToString("F3"));
            _dvToolSyncing = false;
            // The rewritten texts become the new baselines, as in LoadDeviceCard.
            _dvHeadBase = _dvHead.Text;
            _dvTailBase = _dvTail.Text;
        }

        /// <summary>
        /// Rewrites only numbers anchored at a line start: T&lt;n&gt;, M3/M03 S&lt;n&gt;, G43
        /// H&lt;n&gt; and a whole "G0/G00 Z&lt;n&gt;" line (安全高度). Matches are case-sensitive
        /// and mid-line occurrences are untouched. For example, "  M03 S12000" with spindle
        /// "18000" becomes "  M03 S18000". Output lines are always joined with CRLF, even if the
        /// input used bare LF.
        /// </summary>
        private static string RewriteProgramNumbers(string text, string tool, string spindle, string safeZ)
        {
            // Null or empty text is returned as is, with no CRLF normalisation.
            if (string.IsNullOrEmpty(text)) return text;
            // CRLF is folded to LF before splitting, so mixed line endings give the same lines.
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string t = lines[i];
                // Only the digits right after the leading T change and the rest of the line stays,
                // so "T2 M6" with tool 5 becomes "T5 M6"; "${1}" rather than "$1" keeps the tool
                // digits from merging into the group number.
                t = Regex.Replace(t, @"^(\s*T)\d+", "${1}" + tool);
                t = Regex.Replace(t, @"^(\s*M0?3\s*S)\d+", "${1}" + spindle);
                t = Regex.Replace(t, @"^(\s*G43\s*H)\d+", "${1}" + tool);
                // Only a line that ends right after the number matches, with exactly one space
                // before Z; "G00 Z25.4" becomes "G00 Z" plus safeZ, while "G0 Z-5" or "G0 Z5 F100"
                // are left alone.
                t = Regex.Replace(t, @"^(\s*G00? Z)[\d.]+\s*$", "${1}" + safeZ);
                lines[i] = t;
            }
            return string.Join("\r\n", lines);
        }

        private void LoadDeviceCard()
        {
            // Without a stored device, a fresh DeviceCfg supplies the values; a LocalSafeZ or
            // ToolDia of zero or less is shown as 10 or 6.
            DeviceCfg dv = _cfg.Device ?? new DeviceCfg();
            if (_dvTool != null) _dvTool.Text = dv.ToolNo;
            if (_dvSpindle != null) _dvSpindle.Text = dv.Spindle;
            if (_dvSafeZ != null) _dvSafeZ.Value = Clamp((decimal)dv.SafeZ, _dvSafeZ);
            if (_dvLocalZ != null) _dvLocalZ.Value = Clamp((decimal)(dv.LocalSafeZ > 0 ? dv.LocalSafeZ : 10), _dvLocalZ);
            if (_dvPlunge != null) _dvPlunge.Value = Clamp((decimal)dv.PlungeF, _dvPlunge);
            if (_dvCut != null) _dvCut.Value = Clamp((decimal)dv.CutF, _dvCut);
            if (_dvDia != null) _dvDia.Value = Clamp((decimal)(dv.ToolDia > 0 ? dv.ToolDia : 6), _dvDia);
            // Runs after the diameter is set, so the default gap follows the loaded tool diameter.
            SyncGapFromDia();

            if (_dvHead != null)
            {
                // Setting the head text fires its TextChanged, so a T or G43 H line in the
                // resolved template can overwrite the tool box just filled from dv.ToolNo.
                _dvHead.Text = ResolveTemplate(dv.HeadTemplate, dv);
                _dvHeadBase = _dvHead.Text;
            }
            if (_dvTail != null)
            {
                _dvTail.Text = ResolveTemplate(dv.TailTemplate, dv);
                _dvTailBase = _dvTail.Text;
            }
        }

        /// <summary>
        /// Creates the device config if it is missing; blank tool, spindle, head or tail boxes keep
        /// the previous stored values, while numeric boxes always overwrite them.
        /// </summary>
        private void SaveDeviceCard()
        {
            DeviceCfg dv = _cfg.Device;
            if (dv == null) { dv = new DeviceCfg(); _cfg.Device = dv; }
            if (_dvTool != null && _dvTool.Text.Trim().Length > 0) dv.ToolNo = _dvTool.Text.Trim();
            if (_dvSpindle != null && _dvSpindle.Text.Trim().Length > 0) dv.Spindle = _dvSpindle.Text.Trim();
            if (_dvSafeZ != null) dv.SafeZ = (double)_dvSafeZ.Value;
            if (_dvLocalZ != null) dv.LocalSafeZ = (double)_dvLocalZ.Value;
            if (_dvPlunge != null) dv.PlungeF = (double)_dvPlunge.Value;
            if (_dvCut != null) dv.CutF = (double)_dvCut.Value;
            if (_dvDia != null) dv.ToolDia = (double)_dvDia.Value;
            if (_dvHead != null && _dvHead.Text.Trim().Length > 0) dv.HeadTemplate = TemplateBack(_dvHead.Text.Trim(), dv);
            if (_dvTail != null && _dvTail.Text.Trim().Length > 0) dv.TailTemplate = TemplateBack(_dvTail.Text.Trim(), dv);
            // A failed save only warns; the in-memory values stay, and the other panels below are
            // still updated.
            try { _cfg.Save(); }
            catch (Exception ex) { MessageBox.Show("设备参数没能存进 config.json，重启后会丢：\r\n" + ex.Message, "肌理裁剪", MessageBoxButtons.OK, MessageBoxIcon.Warning); }

            // 同步到另两个面板
            if (_txtTool != null) _txtTool.Text = dv.ToolNo;
            // The same device values are copied into the other panels' controls, passing the
            // numeric ones through Clamp.
            if (_txtSpindle != null) _txtSpindle.Text = dv.Spindle;
            if (_numSafeZ != null) _numSafeZ.Value = Clamp((decimal)dv.SafeZ, _numSafeZ);
            if (_numPlunge != null) _numPlunge.Value = Clamp((decimal)dv.PlungeF, _numPlunge);
            if (_numCut != null) _numCut.Value = Clamp((decimal)dv.CutF, _numCut);
        }

        private void LaySaveTemplate()
        {
            // Falls back to Config.BaseDir when the desktop path is empty or does not exist.
            string dir = Config.DesktopDir;
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) dir = Config.BaseDir;
            string path;
            try { path = UniquePath(Path.Combine(dir, "排版尺寸表.xlsx")); }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "下载表格模板", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // 编号 1~50 已经排好，只要填「宽 / 高 / 数量」
            List<string[]> rows = new List<string[]>();
            // Each row follows the column order LayLoadTable reads: 0 name, 1 width, 2 height, 3
            // thickness (preset "18"), 4 quantity.
            for (int n = 1; n <= 50; n++) rows.Add(new string[] { n.ToString(), "", "", "18", "" });
            string[] header = new string[] { "编号", "宽(mm)", "高(mm)", "板厚(mm)", "数量" };
            // Column widths for the sheet, one per header column.
            double[] widths = { 16, 14, 14, 14, 12 };
            string err;
            if (XlsxLite.Write(path, "排版", header, rows, widths, out err))
                MessageBox.Show("模板已保存到桌面：\r\n" + path + "\r\n\r\n编号已经排好 1~50，只要填「宽 / 高 / 数量」，板厚默认 18 可以改。存好回软件点「导入表格」。",
                    "下载表格模板", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show("保存失败：" + err, "下载表格模板", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // 导入表格里的零件尺寸（编号 / 宽 / 高 / 板厚 / 数量）
        private void LayLoadTable()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Excel 表格 (*.xlsx)|*.xlsx";
                ofd.Title = "导入排版表格";
                // Cancelling the dialog leaves _layParts untouched.
                if (ofd.ShowDialog(this) != DialogResult.OK) return;

                string extMsg; if (!ExtAllowed(ofd.FileName, new string[] { ".xlsx" }, "只能导入 .xlsx 表格（用「下载表格模板」另存的文件）。", out extMsg)) { MessageBox.Show(extMsg, "不支持的格式", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                List<string[]> rows; string err;
                if (!XlsxLite.Read(ofd.FileName, out rows, out err))
                { MessageBox.Show("读取失败：" + err, "导入表格", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                // Earlier parts are cleared only after the file has been read; a file with no
                // valid rows leaves the list empty.
                _layParts.Clear();
                double defThick = 18;
                int loaded = 0;
                foreach (string[] r in rows)
                {
                    // Rows with fewer than three cells are skipped; a header row drops out at the
                    // parse below, since CleanNum("宽(mm)") is "".
                    if (r == null || r.Length < 3) continue;
                    double w, h;
                    if (!double.TryParse(CleanNum(r[1]), NumberStyles.Float, CultureInfo.InvariantCulture, out w)) continue;
                    if (!double.TryParse(CleanNum(r[2]), NumberStyles.Float, CultureInfo.InvariantCulture, out h)) continue;
                    // Parts outside 5–5000 mm on either side are skipped, not clamped.
                    if (w < 5 || h < 5 || w > 5000 || h > 5000) continue;
                    double th = defThick;
                    int qty = 1;
                    // Thickness and quantity are optional; a missing, non-numeric or non-positive
                    // value keeps 18 and 1, and a quantity like "2.5" fails the integer parse and
                    // stays 1.
                    if (r.Length > 3) { double t; if (double.TryParse(CleanNum(r[3]), NumberStyles.Float, CultureInfo.InvariantCulture, out t) && t > 0) th = t; }
                    if (r.Length > 4) { int q; if (int.TryParse(CleanNum(r[4]), NumberStyles.Integer, CultureInfo.InvariantCulture, out q) && q > 0) qty = q; }
                    PartItem pi = new PartItem();
                    // A blank name becomes "编号" plus the running count of valid rows, so the third
                    // valid row gets "编号3".
                    string nm = (r[0] ?? "").Trim(); pi.Name = nm.Length > 0 ? nm : ("编号" + (loaded + 1));
                    pi.W = w; pi.H = h; pi.Thick = th; pi.Qty = qty;
                    _layParts.Add(pi);
                    loaded++;
                }

                // Step depth, summary and preview are refreshed before any warning, so an empty
                // import also clears them.
                LayStepFromParts();
                UpdateLaySrc();
                if (_layoutPic != null) _layoutPic.Invalidate();
                if (loaded == 0) MessageBox.Show("没读到有效行（要有「宽」「高」两列数字，表头行会自动跳过）。",
                    "导入表格", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // 导入 DXF（异形线）
        private void LayLoadDxf()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "DXF 图形 (*.dxf)|*.dxf";
                ofd.Title = "导入 DXF 轮廓";
                if (ofd.ShowDialog(this) != DialogResult.OK) return;

                string extMsg; if (!ExtAllowed(ofd.FileName, new string[] { ".dxf" }, "只能导入 .dxf 图形（AutoCAD 另存为 DXF）。", out extMsg)) { MessageBox.Show(extMsg, "不支持的格式", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                List<PartItem> items; string err;
                if (!DxfReader.TryRead(ofd.FileName, out items, out err))
                { MessageBox.Show("导入失败：" + err, "导入 DXF", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                // Every contour gets thickness 18 and quantity 1, whatever DxfReader set.
                double th = 18;
                _layParts.Clear();
                foreach (PartItem p in items) { p.Thick = th; p.Qty = 1; _layParts.Add(p); }
                LayStepFromParts();
                UpdateLaySrc();
                if (_layoutPic != null) _layoutPic.Invalidate();
                MessageBox.Show("导入 " + items.Count + " 个轮廓。", "导入 DXF", MessageBoxButtons.OK, MessageBoxIcon.Information);
                RefreshActiveBody();
            }
        }

        // 按第一件的板厚算步长（板厚/2+0.1，保留一位小数，限 0.5~60）
        private void LayStepFromParts()
        {
            // Only the first part's thickness is used, and a non-positive one counts as 18.
            if (_dvStep == null || _layParts.Count == 0) return;
            StepFromThick(_layParts[0].Thick > 0 ? _layParts[0].Thick : 18);
        }

        // 每刀深 = 板厚/2+0.1（补板页按它自己的板厚也用这条）
        private void StepFromThick(double th)
        {
            // For example, 18 mm gives 18/2+0.1 = 9.1, while 0.5 mm gives 0.35, which rounds to
            // 0.4 and is raised to the 0.5 floor.
            decimal s = Math.Round((decimal)(th / 2 + 0.1), 1);
            if (s < 0.5M) s = 0.5M;
            if (s > 60) s = 60;
            // The "0.#" format writes 9.1 as "9.1" and 60 as "60"; the box is only written when
            // the text differs.
            string sv = s.ToString("0.#", CultureInfo.InvariantCulture);
            if (_dvStep.Text != sv) _dvStep.Text = sv;
        }

        private void UpdateLaySrc()
        {
            // 零件变了（导入、清空），排版结果卡跟着重算
            UpdateLayoutInfo();
            if (_lblLaySrc == null) return;
            if (_layParts.Count == 0) { _lblLaySrc.Text = "没导入零件时，就把当前打开的这个单块刀路复制排满整板"; return; }
            int n = 0;
            // A quantity below 1 counts as one piece; for example, 600×400 ×3 plus 300×300 ×1
            // gives 4 pieces and 0.720 + 0.090 = 0.810 m² (area is in mm², divided by 1e6).
            foreach (PartItem p in _layParts) n += (p.Qty < 1 ? 1 : p.Qty);
            double area = 0d;
            foreach (PartItem p in _layParts) area += p.W * p.H * (p.Qty < 1 ? 1 : p.Qty);
            _lblLaySrc.Text = "已导入 " + _layParts.Count + " 种零件，共 " + n + " 件\r\n"
                            + "零件总面积 " + (area / 1e6).ToString("0.000") + " m²";
        }

        // 排版预览：多张板并排 / 异形零件按轮廓画
        private void DrawLayParts(Graphics g, int w, int h)
        {
            // The layout is recomputed on every paint; the number of boards is the highest Board
            // index plus one, and at least one board is drawn.
            CutOptions opt = BuildLayCutOptions();
            double bw = opt.BoardW, bh = opt.BoardH;
            List<Placement> pl = CutNc.Layout(CutNc.Expand(_layParts), opt);
            int boards = 1;
            foreach (Placement p in pl) if (p.Board + 1 > boards) boards = p.Board + 1;
            if (boards < 1) boards = 1;

            const int margin = 24;
            // Each board takes 106% of its width, leaving a 6% gap, and the scale is the smaller
            // fit of width and height less the margins and 18 px for captions; two 2440 mm boards
            // in 800 px give (800−48)/5172.8 ≈ 0.145 px/mm.
            double usableW = bw * boards * 1.06;
            double boardPx = Math.Min((w - margin * 2) / usableW, (h - margin * 2 - 18) / bh);
            double stride = bw * boardPx * 1.06;
            // Total drawn width is the strides between boards plus one board, centred; top is
            // shifted 8 px down to leave room for the caption above each board.
            float fw = (float)(stride * (boards - 1) + bw * boardPx);
            float left = (w - fw) / 2f;
            float top = (h - (float)(bh * boardPx)) / 2f + 8;

            using (Font cap = new Font("Microsoft YaHei UI", 8.5f))
            using (Brush capBr = new SolidBrush(Ui.Sub))
            using (Brush fill = new SolidBrush(Color.FromArgb(232, 240, 253)))
            using (Pen pen = new Pen(Ui.Accent))
            using (Font nameFont = new Font("Microsoft YaHei UI", 7f, FontStyle.Bold))
            using (Font dimFont = new Font("Microsoft YaHei UI", 7f))
            using (Brush dimBr = new SolidBrush(Color.FromArgb(90, 120, 170)))
            using (Brush numBr = new SolidBrush(Ui.Accent))
            {
                int seq = 0;
                for (int b = 0; b < boards; b++)
                {
                    float bx = left + (float)(stride * b), by = top;
                    float cw = (float)(bw * boardPx), ch = (float)(bh * boardPx);
                    using (Brush sheet = new SolidBrush(Color.White)) g.FillRectangle(sheet, bx, by, cw, ch);
                    using (Pen edge = new Pen(Ui.Line)) g.DrawRectangle(edge, bx, by, cw, ch);
                    g.DrawString("板 " + (b + 1), cap, capBr, bx, by - 20);

                    foreach (Placement p in pl)
                    {
                        if (p.Board != b) continue;
                        float px = bx + (float)(p.X * boardPx);
                        // Placement Y counts up from the board's bottom edge, so it is flipped
                        // against screen Y, which runs downward.
                        float py = by + ch - (float)((p.Y + p.H) * boardPx);
                        float pw = (float)(p.W * boardPx), ph = (float)(p.H * boardPx);
                        // Outlines with more than four points are drawn as polygons, with points
                        // relative to the part's lower-left and flipped the same way; the rest are
                        // drawn as rectangles.
                        if (p.Part.Poly != null && p.Part.Poly.Count > 4)
                        {
                            PointF[] poly = new PointF[p.Part.Poly.Count];
                            for (int i = 0; i < poly.Length; i++)
                                poly[i] = new PointF(px + (float)(p.Part.Poly[i].X * boardPx), py + ph - (float)(p.Part.Poly[i].Y * boardPx));
                            g.FillPolygon(fill, poly); g.DrawPolygon(pen, poly);
                        }
                        else { g.FillRectangle(fill, px, py, pw, ph); g.DrawRectangle(pen, px, py, pw, ph); }
                        // The sequence number carries on across boards, so numbers stay unique in
                        // the whole preview.
                        seq++;
                        // 装得下就标编号 + 尺寸，装不下只标编号（小板空间不够）
                        if (pw > 60 && ph > 40)
                        {
                            g.DrawString(p.Part.Name + "  #" + seq, nameFont, numBr, px + 3, py + 2);
                            g.DrawString(p.W.ToString("0.#") + "×" + p.H.ToString("0.#"), dimFont, dimBr, px + 3, py + 16);
                        }
                        else if (pw > 26 && ph > 18)
                            g.DrawString(seq.ToString(), nameFont, numBr, px + 2, py + 1);
                    }
                }
                // The summary is right-aligned at the bottom using its measured width.
                string summary = "共 " + pl.Count + " 件 · 需要 " + boards + " 张板";
                SizeF summarySize = g.MeasureString(summary, cap);
                g.DrawString(summary, cap, capBr, w - summarySize.Width - 20, h - 22);
            }
        }

        // 生成排版后的 NC
        private void GenerateLayoutNc()
        {
            // Imported parts take the per-part path; otherwise the open NC file's single piece is
            // tiled over the board.
            if (_layParts.Count > 0) { GenerateLayCutNc(); return; }

            if (string.IsNullOrEmpty(_ncPath) || _info == null || !_info.Ok)
            {
                MessageBox.Show("先打开一个 NC 文件，再生成排版。", "排版", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            double boardW, boardH;
            LayoutBoardSize(out boardW, out boardH);
            double pw = (double)_numW.Value, ph = (double)_numH.Value;
            double gap = (double)_numLayGap.Value;
            // The gap is never smaller than the tool diameter, whatever the gap box says.
            if (_dvDia != null && gap < (double)_dvDia.Value) gap = (double)_dvDia.Value;
            int cap = (int)_numLayCount.Value;

            int cols, rows, total; double usedRate;
            // Only total is used from LayoutCounts here, in the file name; the result dialog
            // reports the figures from LayoutNc.Build.
            LayoutCounts(out cols, out rows, out total, out usedRate);

            string outDir = _cfg.ResolvedOutputDir;
            try { if (!Directory.Exists(outDir)) Directory.CreateDirectory(outDir); }
            catch (Exception ex) { MessageBox.Show("创建输出目录失败：" + ex.Message, "排版"); return; }

            // For a 2440×1220 board, a 600×400.5 piece and 8 pieces the name is
            // "排版_2440x1220_600x400.5_8块", passed through SafeName.
            string baseName = SafeName("排版_" + boardW.ToString("0") + "x" + boardH.ToString("0") + "_" + pw.ToString("0.#") + "x" + ph.ToString("0.#") + "_" + total + "块");
            string outPath = UniquePath(Path.Combine(outDir, baseName + ".nc"));

            // Saving first makes _cfg.Device match the fields; the head and tail are still passed
            // as the raw box text.
            SaveDeviceCard();
            DeviceCfg dev = _cfg.Device ?? new DeviceCfg();
            string tool = string.IsNullOrEmpty(dev.ToolNo) ? "1" : dev.ToolNo.Trim();
            string spindle = string.IsNullOrEmpty(dev.Spindle) ? "18000" : dev.Spindle.Trim();

            LayoutResult r = LayoutNc.Build(_ncPath, outPath, pw, ph, boardW, boardH, gap, cap, tool, spindle, dev.SafeZ, _dvHead == null ? "" : _dvHead.Text, _dvTail == null ? "" : _dvTail.Text);
            if (!r.Ok)
            {
                MessageBox.Show("排版失败：\r\n" + r.Error, "排版", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            MessageBox.Show("已生成：\r\n" + outPath
                + "\r\n\r\n板材 " + boardW.ToString("0") + " × " + boardH.ToString("0") + " mm"
                + "\r\n单块 " + pw.ToString("0.#") + " × " + ph.ToString("0.#") + " mm，间距 " + gap.ToString("0.#") + " mm"
                + "\r\n排布 " + r.Cols + " 列 × " + r.Rows + " 行，共 " + r.Count + " 块"
                + "\r\n利用率 " + (r.UsedRate * 100).ToString("0.0") + "%",
                "排版完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // 软件内直接排任意零件（导入的表格）：整张板一个程序；板太小排不下则「每张板一个 NC」
        private void GenerateLayCutNc()
        {
            SaveDeviceCard(); // 刀径/进给先落盘

            CutOptions opt = BuildLayCutOptions();
            string outDir = _cfg.ResolvedOutputDir;
            try { if (!Directory.Exists(outDir)) Directory.CreateDirectory(outDir); }
            catch (Exception ex) { MessageBox.Show("创建输出目录失败：" + ex.Message, "排版"); return; }

            // The full layout here only counts boards; each NC is then built again by CutNc.Build,
            // with a board index when there are several.
            List<Placement> allPl = CutNc.Layout(CutNc.Expand(_layParts), opt);
            int boardsNeeded = 1;
            foreach (Placement p in allPl) if (p.Board + 1 > boardsNeeded) boardsNeeded = p.Board + 1;
            string root = SafeName("排版_" + opt.BoardW.ToString("0") + "x" + opt.BoardH.ToString("0") + "_" + _layParts.Count + "种");

            // The cursor goes back to normal in finally, also on the early returns after a failed
            // build.
            Cursor = Cursors.WaitCursor;
            try
            {
                if (boardsNeeded <= 1)
                {
                    string path = UniquePath(Path.Combine(outDir, root + ".nc"));
                    CutResult res = CutNc.Build(_layParts, opt, path);
                    if (!res.Ok)
                    { MessageBox.Show("生成失败：\r\n" + res.Error, "排版", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    MessageBox.Show("已生成：\r\n" + path
                        + "\r\n\r\n板材 " + opt.BoardW.ToString("0") + " × " + opt.BoardH.ToString("0") + " mm，刀径 " + opt.ToolDia.ToString("0.#") + " mm"
                        + "\r\n排下 " + res.Placed + " 件（1 张板）"
                        + "\r\n下刀 " + res.Passes + " 次，行数 " + res.Lines
                        + "\r\n利用率 " + (res.UsedRate * 100).ToString("0.0") + "%",
                        "排版完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    RefreshActiveBody();
                }
                else
                {
                    // A failure on one board stops the loop, and files already written for earlier
                    // boards stay.
                    List<string> files = new List<string>();
                    int totalPasses = 0;
                    for (int b = 0; b < boardsNeeded; b++)
                    {
                        string path = UniquePath(Path.Combine(outDir, root + "_板" + (b + 1) + ".nc"));
                        CutResult res = CutNc.Build(_layParts, opt, path, b);
                        if (!res.Ok)
                        { MessageBox.Show("第 " + (b + 1) + " 张板生成失败：\r\n" + res.Error, "排版", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                        files.Add(Path.GetFileName(path));
                        totalPasses += res.Passes;
                    }
                    MessageBox.Show("已生成 " + boardsNeeded + " 个 NC（每张板一个）：\r\n" + outDir
                        + "\r\n\r\n" + string.Join("\r\n", files.ToArray())
                        + "\r\n\r\n板材 " + opt.BoardW.ToString("0") + " × " + opt.BoardH.ToString("0") + " mm，刀径 " + opt.ToolDia.ToString("0.#") + " mm"
                        + "\r\n共 " + allPl.Count + " 件，下刀 " + totalPasses + " 次",
                        "排版完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    RefreshActiveBody();
                }
            }
            finally { Cursor = Cursors.Default; }
        }

        // 只留数字、小数点和正负号
        private static string CleanNum(string s)
        {
            // Null gives ""; "1,200.5mm" becomes "1200.5", while "12-3" keeps its minus and fails
            // to parse later.
            if (s == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                if (char.IsDigit(c) || c == '.' || c == '-' || c == '+') sb.Append(c);
            }
            return sb.ToString();
        }

        // ================= 排版模式（整张号料给软件排版）=================
        private void SetLayoutMode(bool on)
        {
            // Layout mode attaches the shared cards to the layout scroll panel and scrolls it to
            // the top, ignoring any error from the scroll reset.
            _layoutMode = on;
            if (on)
            {
                AttachSharedCards(_layScroll, 288, 636);
                try { _layScroll.AutoScrollPosition = Point.Empty; } catch { }
            }
            // Turning layout on also turns patch mode off; the patch body is hidden either way,
            // and the crop body shows only when layout is off.
            if (on) _patchMode = false;
            if (_cropBody != null) _cropBody.Visible = !on;
            if (_patchBody != null) _patchBody.Visible = false;
            if (_layoutBody != null) _layoutBody.Visible = on;

            UpdateTabs();
            if (on)
            {
                // The crop info text is saved in _cropInfo before it is replaced, so leaving
                // layout mode can restore it, or "" if none was saved.
                if (_lblInfo != null) { _cropInfo = _lblInfo.Text; _lblInfo.Text = "排版：把零件按板尺寸排满，每个板件从右边中点下刀"; }
                _lblFile.Font = Ui.FSmall; _lblFile.ForeColor = Ui.Sub;
                SyncLayoutPiece();
                UpdateLaySrc();
                UpdateLayoutInfo();
                if (_layoutPic != null) _layoutPic.Invalidate();
            }
            else
            {
                RestoreFileLabel();
                if (_lblInfo != null) _lblInfo.Text = _cropInfo == null ? "" : _cropInfo;
            }
        }
    }
}
