/*
 * Builds the WinForms panels for the crop page (preview, right-hand options, bottom status bar)
 * and for the patch-board page, and turns the patch page's inputs into an NC file. BuildPatchBody
 * wires each patch control so that a size, thickness or tool-diameter change keeps the automatic
 * file name, the start point, the warning line and the sketch in step. GeneratePatch reads those
 * controls plus the device settings into PatchNc.Options and writes the result in code page 936.
 * It then rewrites the file through TransformPatchNc when another origin or rotation is chosen,
 * and re-reads it to report counts. SetPatchMode swaps page visibility, hangs the shared device
 * cards on the patch scroll panel, and saves and restores the crop page's info text in _cropInfo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TextureLib;

namespace CropArchive
{
    public partial class MainForm : Form
    {
        // ==================== 核心处理逻辑 ====================

        void GeneratePatch()
        {
            // Every step below, including file writes, NC building and the rewrite, ends in the
            // single catch at the bottom, which shows the exception message instead of letting it
            // escape the click handler.
            try
            {
                // Both sizes are the finished board size. The dimensions reported in the message
                // below are these inputs rounded to one decimal, not values read back from the
                // file.
                double W = (double)_pwW.Value, H = (double)_pwH.Value;
                double toolDia = DeviceToolDia();
                // The same test UpdatePatchWarn uses for its on-page warning. For example, with a
                // 6 mm tool, a 300 × 400 board passes, but a 5 × 400 board is refused before
                // anything is written.
                if (toolDia >= W || toolDia >= H)
                {
                    MessageBox.Show("刀具直径太大，比补板还宽。\r\n换小一点的刀，或者把补板尺寸加大。",
                        "补板", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                // Runs before _cfg.Device is read, so every option taken from d below reflects
                // whatever the config holds after SaveDeviceCard has run.
                SaveDeviceCard();
                // With no device section in the config, a fresh DeviceCfg supplies every device
                // value.
                var d = _cfg.Device ?? new DeviceCfg();
                var opt = new PatchNc.Options();
                opt.W = W;
                opt.H = H;
                opt.Thick = (double)_pwThick.Value;
                // 9.1 is what the thickness rule "板厚/2 + 0.1" gives for the default 18 mm board.
                opt.StepDown = NumOf(_dvStep, 9.1);
                opt.ToolDia = toolDia;
                opt.Climb = _pwDir.SelectedIndex == 0;
                opt.StartCorner = PatchStartCorner();

                // A clicked point is used only when "指定点" (index 4) is selected and a point
                // exists. Otherwise StartX and StartY keep whatever PatchNc.Options starts with,
                // and StartCorner alone decides where cutting begins.
                if (_pwStart != null && _pwStart.SelectedIndex == 4 && !double.IsNaN(_pwStartX))
                {
                    opt.StartX = _pwStartX;
                    opt.StartY = _pwStartY;
                }

                // Blank tool number or spindle speed falls back to "1" and "18000". A local lift
                // height of zero or less falls back to 10.
                opt.ToolNo = string.IsNullOrEmpty(d.ToolNo) ? "1" : d.ToolNo.Trim();
                opt.Spindle = string.IsNullOrEmpty(d.Spindle) ? "18000" : d.Spindle.Trim();
                opt.SafeZ = d.SafeZ;
                opt.LocalSafeZ = d.LocalSafeZ > 0 ? d.LocalSafeZ : 10.0;
                opt.PlungeF = d.PlungeF;
                opt.CutF = d.CutF;
                opt.HeadTemplate = d.HeadTemplate;
                opt.TailTemplate = d.TailTemplate;
                // PatchNc.Build returns the whole program as one string; nothing touches the disk
                // until the write below.
                string nc = PatchNc.Build(opt);

                string dir = _cfg.ResolvedOutputDir;
                // The output folder is created on first use, so a configured but missing directory
                // does not make the write fail.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string name = SafeName(_pwName.Text);
                // The default name truncates fractional sizes: 300.7 × 400 gives "补板_300x400.nc",
                // the same pattern PatchAutoName puts in the name box.
                if (string.IsNullOrEmpty(name)) name = "补板_" + (long)W + "x" + (long)H + ".nc";
                if (!name.EndsWith(".nc", StringComparison.OrdinalIgnoreCase)) name += ".nc";
                // The path returned by UniquePath is the one written, rewritten, read back and
                // shown to the user.
                string outPath = UniquePath(Path.Combine(dir, name));
                File.WriteAllText(outPath, nc, Encoding.GetEncoding(936));

                // The default setup (lower-left origin, upright) leaves the file exactly as
                // PatchNc.Build wrote it. Any other origin, or the rotated option, rewrites the
                // file in place.
                int originIdx = _pwOrigin == null ? 0 : _pwOrigin.SelectedIndex;
                bool rotated = _pwRotate != null && _pwRotate.SelectedIndex == 1;
                if (originIdx != 0 || rotated)
                    TransformPatchNc(outPath, originIdx, rotated);

                // 统计
                nc = File.ReadAllText(outPath, Encoding.GetEncoding(936));
                // These counts come from the file as re-read after any origin or rotation rewrite,
                // so they describe what is on disk. Splitting on '\n' leaves a trailing '\r', so a
                // line holding only "\r" still counts as non-empty. 每刀只有下坡第一行带切削进给 F，
                // 数这种 G1X 行就是刀数。
                int nonEmpty = 0, plunges = 0;
                foreach (var l in nc.Split('\n'))
                {
                    if (l.Length > 0) nonEmpty++;
                    if (l.StartsWith("G1X", StringComparison.Ordinal) && l.Contains("F")) plunges++;
                }

                // The reported final depth is thickness + 0.1; for an 18 mm board that is
                // "Z-18.100". The start-point label maps the combo index in the same order as
                // _pwStart's items, with index 4 and above shown as "指定点".
                string msg = "已生成：" + Path.GetFileName(outPath) +
                    "\r\n补板尺寸 " + Math.Round(W, 1) + " × " + Math.Round(H, 1) +
                    " mm（成品就是这个尺寸，刀走外侧）" +
                    "\r\n板厚 " + opt.Thick + " mm · 每刀 " + opt.StepDown + " mm · 共 " + plunges + " 刀 · 切到 Z-" + (opt.Thick + 0.1).ToString("0.000") +
                    "\r\n（Z 是负数：刀要对板材表面，或 Z 轴偏置 +" + opt.Thick.ToString("0.##") + "）" +
                    "\r\n刀号 T" + opt.ToolNo + " · " + (opt.Climb ? "顺铣" : "逆铣") +
                    " · 下刀点 " + (_pwStart.SelectedIndex == 0 ? "左下" : _pwStart.SelectedIndex == 1 ? "右下" : _pwStart.SelectedIndex == 2 ? "左上" : _pwStart.SelectedIndex == 3 ? "右上" : "指定点") +
                    " · 行数 " + nonEmpty +
                    "\r\n\r\n文件位置：" + outPath +
                    "\r\n\r\n是否打开所在文件夹？";
                // The answer is captured before RefreshActiveBody, so the folder is opened only
                // after the page has been refreshed.
                bool open = MessageBox.Show(msg, "补板 NC 已生成", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes;
                RefreshActiveBody();

                if (open)
                {
                    try
                    {
                        // The folder path is quoted so spaces survive as one argument. A failure
                        // to launch Explorer is ignored because the file has already been written
                        // and reported.
                        Process.Start("explorer.exe", "\"" + dir + "\"");
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Reached for any failure above, including the encoding lookup, the file write and
                // a malformed coordinate in TransformPatchNc. The message shows only ex.Message.
                MessageBox.Show("生成失败：" + ex.Message, "补板", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ==================== UI 构建部分 ====================

        private Control BuildPreview()
        {
            // A card with a 30-pixel title row above the toolpath picture, which takes all
            // remaining height.
            var left = new CardPanel();
            left.Dock = DockStyle.Fill;
            left.Margin = new Padding(0, 0, 10, 0);
            left.Padding = new Padding(12, 6, 12, 12);

            var holder = new TableLayoutPanel();
            holder.Dock = DockStyle.Fill;
            holder.ColumnCount = 1;
            holder.RowCount = 2;
            holder.BackColor = Ui.Card;
            holder.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            holder.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var head = new TableLayoutPanel();
            head.Dock = DockStyle.Fill;
            head.ColumnCount = 2;
            head.RowCount = 1;
            head.BackColor = Ui.Card;
            // The title column is fixed at 92 pixels. The hint takes the rest and is
            // right-aligned, so a narrow window clips the hint rather than the title.
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92f));
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            var leftTitle = Ui.CardLbl("刀路预览", Ui.FCard, Ui.Ink);
            leftTitle.Dock = DockStyle.Fill;
            leftTitle.TextAlign = ContentAlignment.MiddleLeft;
            head.Controls.Add(leftTitle, 0, 0);
            var hint = Ui.CardLbl("滚轮缩放，中键拖动，双击复位，拖红框改裁剪范围", Ui.FTiny, Ui.Sub);
            hint.Dock = DockStyle.Fill;
            hint.TextAlign = ContentAlignment.MiddleRight;
            head.Controls.Add(hint, 1, 0);
            holder.Controls.Add(head, 0, 0);

            _pic = new PictureBox();
            _pic.Dock = DockStyle.Fill;
            _pic.BackColor = Color.FromArgb(251, 252, 254);
            _pic.Paint += new PaintEventHandler(PicPaint);
            _pic.MouseDown += new MouseEventHandler(PicMouseDown);
            _pic.MouseMove += new MouseEventHandler(PicMouseMove);
            _pic.MouseUp += new MouseEventHandler(PicMouseUp);
            // While a crop-frame drag is in progress, leaving the picture keeps the drag cursor.
            _pic.MouseLeave += delegate { if (!_dragCrop) _pic.Cursor = Cursors.Default; };
            _pic.Resize += delegate
            {
                // The zoom centre is seeded from the picture size only while it has no positive
                // value yet, so a centre the user has moved survives later resizes.
                if (_zoomCenterX <= 0 || _zoomCenterY <= 0)
                {
                    _zoomCenterX = _pic.Width / 2.0;
                    _zoomCenterY = _pic.Height / 2.0;
                }
                // Each resize restarts _resizeTimer rather than doing work per event.
                _resizeTimer.Start();
            };
            _pic.MouseWheel += new MouseEventHandler(PicMouseWheel);
            _pic.DoubleClick += delegate
            {
                // Double-click resets to 1× zoom centred on the picture, matching the "双击复位" hint.
                _zoom = 1.0;
                _zoomCenterX = _pic.Width / 2.0;
                _zoomCenterY = _pic.Height / 2.0;
                _pic.Invalidate();
            };
            holder.Controls.Add(_pic, 0, 1);

            left.Controls.Add(holder);
            return left;
        }

        // ==================== 构建右侧面板 ====================
        private Control BuildRightControls()
        {
            var holder = new Panel();
            holder.Dock = DockStyle.Fill;
            holder.BackColor = Ui.Bg;

            var body = new Panel();
            body.Dock = DockStyle.Fill;
            body.AutoScroll = true;
            body.BackColor = Ui.Bg;

            // 裁剪大小
            var size = Ui.CardBox("目标尺寸", 2, 0, 416, 210);
            body.Controls.Add(size);
            size.Controls.Add(Ui.CardLblAt("宽", 14, 42, 62));
            // The Maximum and Minimum set on the next lines override the range, so width accepts 1
            // to 100000. The same pattern applies to height below.
            _numW = Ui.Num(900, 8000, 1, 112);
            _numW.Location = new Point(78, 42);
            _numW.Maximum = 100000;
            _numW.Minimum = 1;
            // Each size or origin change re-applies the crop, repaints the preview and refreshes
            // the automatic file name, in that order.
            _numW.ValueChanged += delegate
            {
                ApplyCropEdit();
                _pic.Invalidate();
                UpdateAutoName();
            };
            size.Controls.Add(_numW);
            size.Controls.Add(Ui.CardLblAt("高", 206, 42, 62));
            _numH = Ui.Num(2000, 8000, 1, 112);
            _numH.Location = new Point(270, 42);
            _numH.Maximum = 100000;
            _numH.Minimum = 1;
            _numH.ValueChanged += delegate
            {
                ApplyCropEdit();
                _pic.Invalidate();
                UpdateAutoName();
            };
            size.Controls.Add(_numH);

            AddPreset(size, "1220×2440", 14, 78, 90);
            AddPreset(size, "1220×3050", 110, 78, 90);
            AddPreset(size, "900×2850", 206, 78, 90);
            AddPreset(size, "300×400", 302, 78, 90);

            // 原点 X Y
            size.Controls.Add(Ui.CardLblAt("原点 X", 14, 112, 62));
            _numX0 = Ui.Num(0, 8000, 1, 112);
            _numX0.Location = new Point(78, 112);
            // Origin coordinates may be negative, down to -100000, unlike width and height.
            _numX0.Minimum = -100000;
            _numX0.Maximum = 100000;
            _numX0.ValueChanged += delegate
            {
                ApplyCropEdit();
                _pic.Invalidate();
                UpdateAutoName();
            };
            size.Controls.Add(_numX0);
            size.Controls.Add(Ui.CardLblAt("原点 Y", 206, 112, 62));
            _numY0 = Ui.Num(0, 8000, 1, 112);
            _numY0.Location = new Point(270, 112);
            _numY0.Minimum = -100000;
            _numY0.Maximum = 100000;
            _numY0.ValueChanged += delegate
            {
                ApplyCropEdit();
                _pic.Invalidate();
                UpdateAutoName();
            };
            size.Controls.Add(_numY0);

            _chkCenter = new CheckBox();
            _chkCenter.Text = "居中裁剪";
            _chkCenter.Font = Ui.F9;
            _chkCenter.ForeColor = Ui.Ink;
            _chkCenter.AutoSize = false;
            _chkCenter.Bounds = new Rectangle(14, 178, 150, 26);
            // Centred cropping disables manual origin entry; the crop is then re-applied without
            // the origin boxes.
            _chkCenter.CheckedChanged += delegate
            {
                _numX0.Enabled = !_chkCenter.Checked;
                _numY0.Enabled = !_chkCenter.Checked;
                ApplyCropEdit();
                _pic.Invalidate();
            };
            size.Controls.Add(_chkCenter);

            // 新原点和方向
            size.Controls.Add(Ui.CardLblAt("新原点", 14, 144, 62));
            _cmbOrigin = Ui.Cmb(112);
            _cmbOrigin.Location = new Point(78, 144);
            // Indices 0 to 3 are the four corners in the order TransformPatchNc's originIdx uses.
            // Index 4 keeps the original coordinates and exists only on this crop page.
            _cmbOrigin.Items.AddRange(new object[] { "左下角", "右下角", "左上角", "右上角", "保持原坐标" });
            _cmbOrigin.SelectedIndexChanged += delegate
            {
                SyncCropNumbers();
                _pic.Invalidate();
            };
            size.Controls.Add(_cmbOrigin);
            size.Controls.Add(Ui.CardLblAt("方向", 206, 144, 62));
            _cmbDir = Ui.Cmb(112);
            _cmbDir.Location = new Point(270, 144);
            _cmbDir.Items.AddRange(new object[] { "竖放", "横放" });
            // The direction box starts at "竖放" (upright). Its handler is attached afterwards, so
            // building the form does not trigger a resync.
            _cmbDir.SelectedIndex = 0;
            _cmbDir.SelectedIndexChanged += delegate
            {
                SyncCropNumbers();
                _pic.Invalidate();
                UpdateAutoName();
            };
            size.Controls.Add(_cmbDir);

            // 设备参数
            var device = Ui.CardBox("设备参数（写进新 NC）", 2, 190, 416, 146);
            device.Controls.Add(Ui.CardLblAt("刀号", 14, 42, 62));
            _txtTool = Ui.Txt("1", 112);
            _txtTool.Location = new Point(78, 42);
            _txtTool.TextChanged += delegate
            {
                UpdateAutoName();
                RefreshHeadTailDisplay();
            };
            device.Controls.Add(_txtTool);

            device.Controls.Add(Ui.CardLblAt("转速", 206, 42, 62));
            _txtSpindle = Ui.Txt("18000", 112);
            _txtSpindle.Location = new Point(270, 42);
            _txtSpindle.TextChanged += delegate
            {
                RefreshHeadTailDisplay();
            };
            device.Controls.Add(_txtSpindle);

            device.Controls.Add(Ui.CardLblAt("安全高度", 14, 76, 62));
            _numSafeZ = Ui.Num(30, 500, 1, 112);
            _numSafeZ.Location = new Point(78, 76);
            _numSafeZ.ValueChanged += delegate
            {
                RefreshHeadTailDisplay();
            };
            device.Controls.Add(_numSafeZ);

            device.Controls.Add(Ui.CardLblAt("局部抬刀", 206, 76, 62));
            _numLiftZ = Ui.Num(20, 500, 1, 112);
            _numLiftZ.Location = new Point(270, 76);
            _numLiftZ.ValueChanged += delegate
            {
                RefreshHeadTailDisplay();
            };
            device.Controls.Add(_numLiftZ);

            device.Controls.Add(Ui.CardLblAt("下刀进给", 14, 110, 62));
            _numPlunge = Ui.Num(4000, 30000, 0, 112);
            _numPlunge.Location = new Point(78, 110);
            _numPlunge.ValueChanged += delegate
            {
                RefreshHeadTailDisplay();
            };
            device.Controls.Add(_numPlunge);

            device.Controls.Add(Ui.CardLblAt("走刀进给", 206, 110, 62));
            _numCut = Ui.Num(10000, 30000, 0, 112);
            _numCut.Location = new Point(270, 110);
            _numCut.ValueChanged += delegate
            {
                RefreshHeadTailDisplay();
            };
            device.Controls.Add(_numCut);

            // 程序头尾
            var hf = Ui.CardBox("程序头 / 程序尾（写进新 NC）", 2, 346, 416, 166);
            hf.Controls.Add(Ui.CardLblAt("程序头", 14, 36, 60));
            _txtHead = new TextBox();
            _txtHead.Multiline = true;
            _txtHead.WordWrap = false;
            _txtHead.ScrollBars = ScrollBars.Vertical;
            _txtHead.Font = new Font("Consolas", 9f);
            _txtHead.BorderStyle = BorderStyle.FixedSingle;
            _txtHead.Bounds = new Rectangle(14, 58, 182, 96);
            // Only changes made while _settingHead is false mark the head as edited, so code that
            // fills the box with the flag set is not counted as a user edit. The tail box uses
            // _settingTail the same way.
            _txtHead.TextChanged += delegate { if (!_settingHead) _headEdited = true; };
            hf.Controls.Add(_txtHead);

            hf.Controls.Add(Ui.CardLblAt("程序尾", 208, 36, 60));
            _txtTail = new TextBox();
            _txtTail.Multiline = true;
            _txtTail.WordWrap = false;
            _txtTail.ScrollBars = ScrollBars.Vertical;
            _txtTail.Font = new Font("Consolas", 9f);
            _txtTail.BorderStyle = BorderStyle.FixedSingle;
            _txtTail.Bounds = new Rectangle(208, 58, 182, 96);
            _txtTail.TextChanged += delegate { if (!_settingTail) _tailEdited = true; };
            hf.Controls.Add(_txtTail);

            // 输出
            var outBox = Ui.CardBox("输出", 2, 220, 416, 104);
            outBox.Controls.Add(Ui.CardLblAt("文件名", 14, 40, 62));
            _txtName = Ui.Txt("", 276);
            _txtName.Location = new Point(78, 40);
            // Typing a name turns automatic naming off. Writes done with _updatingName set leave
            // it on.
            _txtName.TextChanged += delegate { if (!_updatingName) _autoName = false; };
            outBox.Controls.Add(_txtName);

            var browse = Ui.Btn("…", 42, 26);
            browse.Location = new Point(360, 38);
            browse.Margin = new Padding(0);
            // A new folder is saved to the config at once and shown on both the crop label and the
            // patch label. ShowPatchDir does nothing outside patch mode.
            browse.Click += delegate
            {
                using (var f = new FolderBrowserDialog())
                {
                    f.Description = "选择裁剪输出目录";
                    f.SelectedPath = _cfg.ResolvedOutputDir;
                    if (f.ShowDialog(this) == DialogResult.OK)
                    {
                        _cfg.OutputDir = f.SelectedPath;
                        _cfg.Save();
                        ShowOutDir();
                        ShowPatchDir();
                    }
                }
            };
            outBox.Controls.Add(browse);

            outBox.Controls.Add(Ui.CardLblAt("目录", 14, 74, 62));
            _lblOutDir = Ui.CardLbl("", Ui.FSmall, Ui.Sub);
            _lblOutDir.Bounds = new Rectangle(78, 74, 320, 24);
            _lblOutDir.AutoEllipsis = true;
            outBox.Controls.Add(_lblOutDir);

            // 说明
            var note = Ui.CardBox("说明", 2, 222, 416, 290);
            body.Controls.Add(note);
            string[] notes = new string[] {
                "只按「宽 × 高」裁掉框外的 XY 刀路",
                "程序头、程序尾、Z 高度、F 进给都原样保留",
                "刀号、转速、注释一个字都不改",
                "新原点可放四角，选「保持原坐标」就不平移",
                "横放（转 90°）会重新算一遍坐标",
                "文件名重复自动加 -2、-3，不会盖掉旧文件"
            };
            // Each note line sits 36 pixels below the previous one, starting at 46, so the sixth
            // line lands at 226 inside the 290-pixel card.
            for (int i = 0; i < notes.Length; i++)
            {
                var l = Ui.CardLblAt(notes[i], 14, 46 + i * 36, 388);
                l.Font = Ui.F9;
                l.ForeColor = Ui.Sub;
                note.Controls.Add(l);
            }

            // 底部操作区
            var bar = new Panel();
            bar.Dock = DockStyle.Bottom;
            bar.Height = 54;
            bar.BackColor = Ui.Bg;
            bar.Padding = new Padding(2, 4, 0, 4);

            _btnCrop = Ui.PrimaryBtn("✂  裁剪并生成 NC", 400, 44);
            _btnCrop.Dock = DockStyle.Fill;
            // The crop button starts disabled.
            _btnCrop.Enabled = false;
            _btnCrop.Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
            // StartCrop is called directly from the click.
            _btnCrop.Click += delegate { StartCrop(); };
            bar.Controls.Add(_btnCrop);

            // The body scrolls once it is shorter than 520 pixels.
            body.AutoScrollMinSize = new Size(0, 520);
            // The fill panel is added before the bottom-docked bar. The bar therefore takes its
            // 54-pixel strip first, and the body fills what is left.
            holder.Controls.Add(body);
            holder.Controls.Add(bar);

            // Every numeric box and single-line text box built above goes through Ui.AutoSelect.
            // The multi-line head and tail boxes do not.
            Ui.AutoSelect(_numW);
            Ui.AutoSelect(_numH);
            Ui.AutoSelect(_numX0);
            Ui.AutoSelect(_numY0);
            Ui.AutoSelect(_numSafeZ);
            Ui.AutoSelect(_numLiftZ);
            Ui.AutoSelect(_numPlunge);
            Ui.AutoSelect(_numCut);
            Ui.AutoSelect(_txtTool);
            Ui.AutoSelect(_txtSpindle);
            Ui.AutoSelect(_txtName);
            return holder;
        }

        // ==================== 构建底部状态栏 ====================
        private Control BuildBottomBar()
        {
            var wrap = new Panel();
            wrap.Dock = DockStyle.Fill;
            wrap.BackColor = Ui.Card;
            wrap.Paint += delegate(object s, PaintEventArgs e)
            {
                // Draws a one-pixel line along the top edge to separate the bar from the page
                // above.
                using (Pen pen = new Pen(Ui.Stroke)) e.Graphics.DrawLine(pen, 0, 0, wrap.Width, 0);
            };

            _lblUpStats = Ui.Lbl("", Ui.F9, Ui.Ink);
            // The upload stats, hint and list are created hidden. They are kept as fields so they
            // exist for code that reads or fills them.
            _lblUpStats.Visible = false;
            _lblUpHint = Ui.Lbl("", Ui.FSmall, Ui.Sub);
            _lblUpHint.Visible = false;
            _lvUpload = new ListView();
            _lvUpload.Visible = false;
            _lvUpload.View = View.Details;
            _lvUpload.Columns.Add("源文件", 300);
            _lvUpload.Columns.Add("大小", 80);
            _lvUpload.Columns.Add("状态", 340);

            wrap.Controls.Add(_lblUpStats);
            wrap.Controls.Add(_lblUpHint);
            wrap.Controls.Add(_lvUpload);

            _btnOpenOut = Ui.SubtleBtn("打开输出目录", 108, 30);
            _btnOpenOut.Location = new Point(10, 7);
            _btnOpenOut.Click += delegate { OpenOutputDir(); };
            wrap.Controls.Add(_btnOpenOut);

            _lblInfo = Ui.CardLbl("", Ui.FSmall, Ui.Sub);
            _lblInfo.Bounds = new Rectangle(126, 7, 600, 30);
            _lblInfo.AutoEllipsis = true;
            _lblInfo.TextAlign = ContentAlignment.MiddleRight;
            wrap.Controls.Add(_lblInfo);

            // The info label starts at x = 126 and keeps a 10-pixel right margin. For example, a
            // 900-pixel-wide bar gives it a width of 764.
            wrap.Resize += delegate { _lblInfo.Width = wrap.ClientSize.Width - 136; };
            return wrap;
        }

        // ==================== 排版板材、裁剪尺寸预设方法 ====================
        private void AddLayBoardPreset(Control g, string text, int x, int y, int w)
        {
            var b = Ui.Chip(text, w, 34);
            b.Location = new Point(x, y);
            // Tag keeps the preset text so UpdateLayBoardButtons can parse the board size back out
            // of each button.
            b.Tag = text;
            // LayBoardPresetClick.OnClick 换板材尺寸，同时刷新按钮颜色、排版结果和预览
            LayBoardPresetClick h = new LayBoardPresetClick(); h.form = this; h.text = text;
            b.Click += h.OnClick;
            g.Controls.Add(b);
            _layBoardBtns.Add(b);
            // Recolouring after each add means a preset matching the current board already looks
            // selected when it appears.
            UpdateLayBoardButtons();
        }

        private void UpdateLayBoardButtons()
        {
            foreach (var b in _layBoardBtns)
            {
                // A preset such as "1220×2440" becomes "1220x2440" and then the two parts "1220"
                // and "2440".
                var parts = ((string)b.Tag).Replace("×", "x").Split('x');
                double w, h;
                // A button is highlighted only when both parts parse and each is within 0.01 of
                // the current board size. Malformed text simply leaves it unhighlighted.
                bool sel = parts.Length == 2 && double.TryParse(parts[0], out w) && double.TryParse(parts[1], out h)
                    && Math.Abs(w - _layBoardW) < 0.01 && Math.Abs(h - _layBoardH) < 0.01;
                b.BackColor = sel ? Ui.Accent : Color.FromArgb(247, 249, 252);
                b.ForeColor = sel ? Color.White : Color.FromArgb(70, 78, 90);
                b.FlatAppearance.BorderColor = sel ? Ui.Accent : Color.FromArgb(226, 231, 238);
            }
        }

        // ==================== 辅助方法 ====================
        private void AddPreset(Control g, string text, int x, int y, int w)
        {
            var b = Ui.Chip(text, w, 26);
            b.Location = new Point(x, y);
            b.Margin = new Padding(0);
            b.Click += delegate
            {
                // Same "W×H" parsing as the board presets. Width is set before height, so the
                // width change's handler runs once with the old height.
                var parts = text.Replace("×", "x").Split('x');
                double v;
                // All four presets lie within the 1 to 100000 range set on the size boxes.
                // Assigning Value raises their ValueChanged handlers, which re-apply the crop when
                // the value actually changes.
                if (parts.Length == 2 && double.TryParse(parts[0], out v)) _numW.Value = (decimal)v;
                if (parts.Length == 2 && double.TryParse(parts[1], out v)) _numH.Value = (decimal)v;
                _pic.Invalidate();
                UpdateAutoName();
            };
            g.Controls.Add(b);
        }

        private void OpenFileDialogPick()
        {
            using (var f = new OpenFileDialog())
            {
                f.Title = "选择要裁剪的 NC 刀路文件";
                f.Filter = "NC 刀路 (*.nc;*.txt;*.tap;*.prg)|*.nc;*.txt;*.tap;*.prg";
                try
                {
                    // Starting in the desktop folder is optional. Any failure reading
                    // Config.DesktopDir is ignored, and the dialog opens in its default folder.
                    string desk = Config.DesktopDir;
                    if (!string.IsNullOrEmpty(desk) && Directory.Exists(desk)) f.InitialDirectory = desk;
                }
                catch { }
                // Cancelling returns without loading anything; LoadNc runs only for a chosen file.
                if (f.ShowDialog(this) != DialogResult.OK) return;
                LoadNc(f.FileName);
            }
        }

        /// <summary>
        /// Returns true when the lower-cased extension equals one entry in exts, so "A.NC" matches
        /// ".nc" as long as the list holds lower-case dotted extensions. On failure, msg names the
        /// extension, or "这个" when there is none (including a null path), followed by the caller's
        /// hint in what.
        /// </summary>
        private static bool ExtAllowed(string path, string[] exts, string what, out string msg)
        {
            msg = "";
            string ext = Path.GetExtension(path == null ? "" : path).ToLowerInvariant();
            foreach (string e in exts) if (ext == e) return true;
            msg = "不支持 " + (ext.Length == 0 ? "这个" : ext) + " 格式。\r\n" + what;
            return false;
        }

        // ==================== 补板页 ====================
        Control BuildPatchBody()
        {
            TableLayoutPanel main = new TableLayoutPanel();
            main.Dock = DockStyle.Fill;
            main.ColumnCount = 2;
            main.RowCount = 1;
            // The sketch column takes all width not used by the fixed 432-pixel options column.
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));   // 左：补板示意
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 432f)); // 右：选项
            main.Padding = new Padding(8, 4, 8, 4);
            main.BackColor = Ui.Bg;

            _patchPic = new PictureBox();
            _patchPic.Dock = DockStyle.Fill;
            _patchPic.BackColor = Color.FromArgb(251, 252, 254);
            _patchPic.Paint += delegate(object s, PaintEventArgs e)
            {
                // 只有选了「指定点」才画坐标点，否则画所选的角
                bool custom = _pwStart.SelectedIndex == 4;
                // Sizes, tool diameter and corner are read fresh on every paint, so invalidating
                // the picture is enough to show any change.
                PatchDraw.Draw(e.Graphics, _patchPic.Width, _patchPic.Height, (double)_pwW.Value, (double)_pwH.Value,
                    DeviceToolDia(), PatchStartCorner(), custom ? _pwStartX : double.NaN, custom ? _pwStartY : double.NaN);
            };
            _patchPic.Resize += delegate { _patchPic.Invalidate(); };
            _patchPic.MouseClick += delegate(object s, MouseEventArgs e)
            {
                double mx, my;
                // Clicks that HitTest does not map onto the board are ignored. A hit returns board
                // coordinates in mx and my.
                if (!PatchDraw.HitTest(_patchPic.Width, _patchPic.Height, (double)_pwW.Value, (double)_pwH.Value, DeviceToolDia(), e.Location, out mx, out my)) return;
                // 点过就不再跟着尺寸走
                _pwStartX = mx;
                _pwStartY = my;
                // Clearing _pwStartAuto stops PatchStartFromSize from moving the point back to the
                // right-edge midpoint.
                _pwStartAuto = false;
                // Selecting "指定点" raises _pwStart's SelectedIndexChanged, which also repaints.
                _pwStart.SelectedIndex = 4;
                _patchPic.Invalidate();
            };
            main.Controls.Add(PreviewCard("补板示意", "虚线是刀路（刀走板外侧），点板边可指定下刀点", _patchPic), 0, 0);

            Panel right = new Panel();
            right.Dock = DockStyle.Fill;
            right.BackColor = Ui.Bg;

            Panel scroll = new Panel();
            scroll.Dock = DockStyle.Fill;
            scroll.AutoScroll = true;
            scroll.BackColor = Ui.Bg;
            _patchScroll = scroll;
            // PatchScrollFit holds the scroll panel and the form, and handles the panel's
            // client-size changes.
            PatchScrollFit fit = new PatchScrollFit();
            fit.scroll = scroll; fit.form = this;
            scroll.ClientSizeChanged += fit.OnClientSizeChanged;

            // 补板尺寸
            CardPanel sizeCard = Ui.CardBox("补板尺寸（成品）", 2, 0, 416, 130);
            scroll.Controls.Add(sizeCard);
            sizeCard.Controls.Add(Ui.CardLblAt("宽", 14, 38, 62));
            _pwW = Ui.Num(300, 5000, 1, 112);
            _pwW.Location = new Point(78, 38);
            sizeCard.Controls.Add(_pwW);
            sizeCard.Controls.Add(Ui.CardLblAt("高", 206, 38, 62));
            _pwH = Ui.Num(400, 5000, 1, 112);
            _pwH.Location = new Point(270, 38);
            sizeCard.Controls.Add(_pwH);
            // Order matters: the name and start point are updated before the warning is refreshed
            // and the sketch repainted, so the repaint sees the new start point.
            EventHandler sizeChanged = delegate
            {
                PatchAutoName();
                PatchStartFromSize();
                UpdatePatchWarn();
                _patchPic.Invalidate();
            };
            _pwW.ValueChanged += sizeChanged;
            _pwH.ValueChanged += sizeChanged;
            sizeCard.Controls.Add(Ui.CardLblAt("板厚", 14, 70, 62));
            _pwThick = Ui.Num(18, 200, 1, 112);
            _pwThick.Location = new Point(78, 70);
            // Thickness drives the step depth only through this handler; the initial 18 is set
            // before it is attached.
            _pwThick.ValueChanged += delegate { PatchStepFromThick(); };
            sizeCard.Controls.Add(_pwThick);
            Label thickTip = Ui.CardLbl("每刀深 = 板厚/2 + 0.1", Ui.FSmall, Ui.Sub);
            thickTip.Bounds = new Rectangle(206, 73, 196, 22);
            sizeCard.Controls.Add(thickTip);
            // GeneratePatch 会拒绝的尺寸，在尺寸下面直接提示
            _pwWarn = Ui.CardLbl("", Ui.FSmall, Ui.Warn);
            _pwWarn.Bounds = new Rectangle(14, 102, 388, 22);
            sizeCard.Controls.Add(_pwWarn);

            // 走刀
            CardPanel pathCard = Ui.CardBox("走刀", 2, 138, 416, 142);
            scroll.Controls.Add(pathCard);
            pathCard.Controls.Add(Ui.CardLblAt("铣削", 14, 40, 62));
            _pwDirLbl = Ui.CardLbl("", Ui.FSmall, Ui.Sub);
            _pwDirLbl.Bounds = new Rectangle(206, 43, 196, 22);
            pathCard.Controls.Add(_pwDirLbl);
            _pwDir = Ui.Cmb(112);
            _pwDir.Location = new Point(78, 40);
            _pwDir.Items.AddRange(new object[] { "顺铣", "逆铣" });
            // 顺铣：刀路从左下往上走，绕板顺时针一圈
            _pwDir.SelectedIndexChanged += delegate
            {
                // Index 0 ("顺铣") is the value GeneratePatch passes as opt.Climb = true.
                _pwDirLbl.Text = _pwDir.SelectedIndex == 0 ? "沿刀路顺时针走一圈" : "沿刀路逆时针走一圈";
            };
            // The handler is attached first, so this assignment also fills the direction label
            // when the page is built.
            _pwDir.SelectedIndex = 0;
            pathCard.Controls.Add(_pwDir);

            pathCard.Controls.Add(Ui.CardLblAt("下刀点", 14, 74, 62));
            _pwStart = Ui.Cmb(112);
            _pwStart.Location = new Point(78, 74);
            // 前四项的顺序就是 GeneratePatch 提示里读的顺序；第 5 项用点图得到的坐标
            _pwStart.Items.AddRange(new object[] { "左下", "右下", "左上", "右上", "指定点" });
            // The default start is the upper-right corner. Its repaint handler is attached
            // afterwards, so this initial choice does not trigger a paint.
            _pwStart.SelectedIndex = 3;
            _pwStart.SelectedIndexChanged += delegate { _patchPic.Invalidate(); };
            pathCard.Controls.Add(_pwStart);

            pathCard.Controls.Add(Ui.CardLblAt("新原点", 206, 74, 62));
            _pwOrigin = Ui.Cmb(112);
            _pwOrigin.Location = new Point(270, 74);
            _pwOrigin.Items.AddRange(new object[] { "左下角", "右下角", "左上角", "右上角" });
            // Index 0 (lower-left) with "竖放" is the one combination that makes GeneratePatch skip
            // TransformPatchNc.
            _pwOrigin.SelectedIndex = 0;
            pathCard.Controls.Add(_pwOrigin);

            pathCard.Controls.Add(Ui.CardLblAt("方向", 14, 108, 62));
            _pwRotate = Ui.Cmb(112);
            _pwRotate.Location = new Point(78, 108);
            _pwRotate.Items.AddRange(new object[] { "竖放", "横放" });
            // GeneratePatch treats only index 1 ("横放") as rotated.
            _pwRotate.SelectedIndex = 0;
            pathCard.Controls.Add(_pwRotate);
            Label pathTip = Ui.CardLbl("横放：整个刀路转 90°", Ui.FSmall, Ui.Sub);
            pathTip.Bounds = new Rectangle(206, 111, 196, 22);
            pathCard.Controls.Add(pathTip);

            // 288 到 874 留给共用的设备参数卡和程序头尾卡（SetPatchMode 里挂上来）
            // 输出
            CardPanel outCard = Ui.CardBox("输出", 2, 892, 416, 80);
            scroll.Controls.Add(outCard);
            outCard.Controls.Add(Ui.CardLblAt("文件名", 14, 40, 62));
            _pwName = Ui.Txt("", 324);
            _pwName.Location = new Point(78, 40);
            // 手动改过文件名就不再自动起名；_pwSettingName 挡住程序自己写名字
            _pwName.TextChanged += delegate { if (!_pwSettingName) _pwAutoName = false; };
            outCard.Controls.Add(_pwName);
            // The scroll panel is added before the bottom-docked button panel, so the button strip
            // is placed first and the scroll area fills the rest.
            scroll.AutoScrollMinSize = new Size(0, 992);
            right.Controls.Add(scroll);

            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = 54;
            bottom.BackColor = Ui.Bg;
            bottom.Padding = new Padding(2, 4, 0, 4);
            Button btnGen = Ui.PrimaryBtn("▣  生成补板 NC", 400, 44);
            btnGen.Dock = DockStyle.Fill;
            btnGen.Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
            btnGen.Click += delegate { GeneratePatch(); };
            bottom.Controls.Add(btnGen);
            right.Controls.Add(bottom);
            main.Controls.Add(right, 1, 0);

            Ui.AutoSelect(_pwW);
            Ui.AutoSelect(_pwH);
            Ui.AutoSelect(_pwThick);
            Ui.AutoSelect(_pwName);
            return main;
        }

        // 补板模式（和排版模式互斥）
        void SetPatchMode(bool on)
        {
            // The flag is set first, because ShowPatchDir, called further down, returns early
            // unless _patchMode is true.
            _patchMode = on;
            if (on)
            {
                // The shared device and head/tail cards are moved onto the patch scroll panel when
                // the page is entered.
                AttachSharedCards(_patchScroll, 288, 636);
                // Scrolls back to the top on entry. An exception while setting the position is
                // ignored.
                try { _patchScroll.AutoScrollPosition = Point.Empty; } catch { }
                // 刀径改了示意图和提示跟着变；先摘再挂，来回切页也只挂一份
                if (_dvDia != null) { _dvDia.ValueChanged -= PatchDiaChanged; _dvDia.ValueChanged += PatchDiaChanged; }
                // Entering patch mode always clears layout mode; leaving it does not set layout
                // mode back.
                _layoutMode = false;
            }
            if (_cropBody != null) _cropBody.Visible = !on;
            // The layout body is hidden in both directions, so this call never shows it.
            if (_layoutBody != null) _layoutBody.Visible = false;
            if (_patchBody != null) _patchBody.Visible = on;

            UpdateTabs();
            if (on)
            {
                // The crop page's info text is saved before being replaced, and restored when
                // leaving. If patch mode was never entered, _cropInfo is null and the label is
                // cleared instead.
                if (_lblInfo != null) { _cropInfo = _lblInfo.Text; _lblInfo.Text = "补板：按成品尺寸走外轮廓，原点在刀路左下角"; }
                ShowPatchDir();
                UpdatePatchWarn();
                if (_patchPic != null) _patchPic.Invalidate();
            }
            else
            {
                RestoreFileLabel();
                if (_lblInfo != null) _lblInfo.Text = _cropInfo == null ? "" : _cropInfo;
            }
        }

        /// <summary>
        /// Hooked to the shared tool-diameter box only while patch mode has been entered, so a
        /// diameter change updates the warning and sketch immediately.
        /// </summary>
        void PatchDiaChanged(object s, EventArgs e)
        {
            UpdatePatchWarn();
            if (_patchPic != null) _patchPic.Invalidate();
        }

        // 自动起名：补板_宽x高.nc（和 GeneratePatch 的默认名一样）
        void PatchAutoName()
        {
            // Does nothing once the user has typed a name. The flag set around the write keeps
            // _pwName's TextChanged handler from switching automatic naming off.
            if (!_pwAutoName || _pwName == null) return;
            _pwSettingName = true;
            // Fractions are truncated by the long cast, so 300.5 × 400 gives "补板_300x400.nc".
            _pwName.Text = "补板_" + (long)_pwW.Value + "x" + (long)_pwH.Value + ".nc";
            _pwSettingName = false;
        }

        // 没点过图：下刀点跟着尺寸放在右边中点（和排版每块的下刀点一样）；点过的点收进新尺寸里
        void PatchStartFromSize()
        {
            if (_pwW == null || _pwH == null) return;
            double w = (double)_pwW.Value, h = (double)_pwH.Value;
            // Unclicked, or when no point exists yet (NaN), the start moves to the right-edge
            // midpoint: 300 × 400 puts it at (300, 200).
            if (_pwStartAuto || double.IsNaN(_pwStartX)) { _pwStartX = w; _pwStartY = h / 2; }
            else { _pwStartX = Math.Min(_pwStartX, w); _pwStartY = Math.Min(_pwStartY, h); }
        }

        // 每刀深跟板厚：规则同 LayStepFromParts（板厚/2+0.1，保留一位，限 0.5~60）
        void PatchStepFromThick()
        {
            if (_dvStep == null || _pwThick == null) return;
            // A thickness of zero falls back to 18, which by the stated rule gives a 9.1 step.
            StepFromThick(_pwThick.Value > 0 ? (double)_pwThick.Value : 18);
        }

        // GeneratePatch 会拒绝的情况先在页面上提示
        void UpdatePatchWarn()
        {
            if (_pwWarn == null || _pwW == null || _pwH == null) return;
            double dia = DeviceToolDia();
            // Rejected when the diameter equals or exceeds either side. With a 6 mm tool, a 6 ×
            // 400 board shows the warning and GeneratePatch refuses it.
            _pwWarn.Text = dia >= (double)_pwW.Value || dia >= (double)_pwH.Value
                ? "刀具直径 " + dia.ToString("0.#") + " mm 不小于补板宽或高，生成不了。换小刀或加大尺寸"
                : "";
        }

        // 补板页顶栏显示输出目录
        void ShowPatchDir()
        {
            // Only the patch page shows this on the file label; the crop page uses
            // RestoreFileLabel instead.
            if (!_patchMode || _lblFile == null) return;
            _lblFile.Font = Ui.FSmall; _lblFile.ForeColor = Ui.Sub;
            _lblFile.Text = "补板 NC 输出到：" + _cfg.ResolvedOutputDir;
        }

        // 设备卡上的刀具直径；没有设备卡时用配置里的，再没有就 6
        double DeviceToolDia()
        {
            // The live device card wins over the saved config. A saved diameter of zero or less
            // counts as missing, and 6 is used.
            if (_dvDia != null) return (double)_dvDia.Value;
            return _cfg.Device != null && _cfg.Device.ToolDia > 0 ? _cfg.Device.ToolDia : 6;
        }

        // 下刀点序号 → bl/br/tl/tr；「指定点」按右上角排，真正起点由坐标定
        string PatchStartCorner()
        {
            // With no combo yet, the upper-right corner (index 3) is used, the same as the combo's
            // default.
            int i = _pwStart == null ? 3 : _pwStart.SelectedIndex;
            // "指定点" (index 4) is mapped to index 3, so the corner passed on matches the
            // upper-right ordering.
            return OriginValue(i > 3 ? 3 : i);
        }

        /// <summary>
        /// 就地改写补板 NC（936 编码）：横放先顺时针转 90°（新 X = 旧 Y，新 Y = 宽 − 旧 X），
        /// 再把刀路矩形（0..W+刀径 × 0..H+刀径，横放时已转过）所选的角移到 0,0。
        /// originIdx 同裁剪页「新原点」：0 左下、1 右下、2 左上、3 右上。
        /// </summary>
        static void TransformPatchNc(string path, int originIdx, bool rotated)
        {
            // MaxX and MaxY of the generated program are taken as the toolpath rectangle's width
            // and height, treating its lower-left corner as 0,0.
            NcInfo info = NcEngine.Analyze(path);
            double w = info.MaxX, h = info.MaxY;
            // After a rotation the rectangle's sides swap, so the corner shift is computed on the
            // rotated size.
            double rw = rotated ? h : w, rh = rotated ? w : h;
            string corner = OriginValue(originIdx);
            // Shift example: a 306 × 406 path, rotated, with the upper-right origin, gives rw =
            // 406 and rh = 306. Point (0, 0) rotates to (0, 306), then shifts to (-406, 0).
            double sx = (corner == "br" || corner == "tr") ? rw : 0;
            double sy = (corner == "tl" || corner == "tr") ? rh : 0;
            Encoding gbk = Encoding.GetEncoding(936);
            // 按 '\n' 拆、原样拼回，行尾的 '\r' 不动
            string[] lines = File.ReadAllText(path, gbk).Split('\n');
            // Only X immediately followed by Y is matched, and only the first such pair on a line
            // is rewritten. Lines with a lone X, a lone Y, or a space between them pass through
            // unchanged.
            Regex xy = new Regex(@"X(-?[0-9.]+)Y(-?[0-9.]+)");
            for (int i = 0; i < lines.Length; i++)
            {
                Match m = xy.Match(lines[i]);
                if (!m.Success) continue;
                // Coordinates are parsed with the invariant culture, so a decimal point is read
                // the same way on any system locale.
                double x = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                double y = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                if (rotated) { double t = x; x = y; y = w - t; }
                // Text before and after the pair, such as a G code or an F feed, is kept verbatim;
                // only the pair is replaced with NcEngine.Num values.
                lines[i] = lines[i].Substring(0, m.Index) + "X" + NcEngine.Num(x - sx) + "Y" + NcEngine.Num(y - sy)
                    + lines[i].Substring(m.Index + m.Length);
            }
            // Joining with '\n' restores the original separators, because each piece still ends
            // with its own '\r'.
            File.WriteAllText(path, string.Join("\n", lines), gbk);
        }
    }
}
