/*
 * Builds and drives the main window's crop and layout pages, and holds the program entry point.
 * Device settings are copied from the loaded config into the input boxes. Head and tail G-code
 * templates are shown with their {TOKEN} placeholders filled in from the live values, and
 * TemplateBack turns plain lines back into tokens. The layout page picks a board size, takes
 * imported parts or a single piece, and counts placements for the result text and preview. One
 * device card and one head/tail card are built once, and AttachSharedCards moves them into
 * whichever scroll panel needs them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using TextureLib;

namespace CropArchive
{
    public partial class MainForm : Form
    {
        // 设备
        void LoadDeviceFields()
        {
            // When the config has no Device, a default one is created and stored back, so later
            // reads of _cfg.Device get this same object.
            DeviceCfg d = _cfg.Device;
            if (d == null) { d = new DeviceCfg(); _cfg.Device = d; }
            _txtTool.Text = d.ToolNo;
            _txtSpindle.Text = d.Spindle;
            // Setting NumericUpDown.Value outside its Minimum..Maximum throws, so each stored
            // number goes through Clamp together with the box it is meant for.
            _numSafeZ.Value = Clamp((decimal)d.SafeZ, _numSafeZ);
            _numLiftZ.Value = Clamp((decimal)d.LocalSafeZ, _numLiftZ);
            _numPlunge.Value = Clamp((decimal)d.PlungeF, _numPlunge);
            _numCut.Value = Clamp((decimal)d.CutF, _numCut);
            // OriginIndex maps the stored corner code to a combo index; anything it does not
            // recognise lands on index 0.
            _cmbOrigin.SelectedIndex = OriginIndex(d.OriginCorner);
			if (_cmbDir != null) _cmbDir.SelectedIndex = d.Rotate90 ? 1 : 0;
            if (_txtHead != null)
            {
                // _settingHead is true only while the text is assigned. A head the user has
                // already edited shows the raw template; otherwise the template is shown resolved.
                _settingHead = true;
                _txtHead.Text = _headEdited ? d.HeadTemplate : ResolveTemplate(d.HeadTemplate, d);
                _settingHead = false;
            }
            if (_txtTail != null)
            {
                _settingTail = true;
                _txtTail.Text = _tailEdited ? d.TailTemplate : ResolveTemplate(d.TailTemplate, d);
                _settingTail = false;
            }
        }

        // 工头模板里的 {T}{S}{SAFEZ}... 换成实时参数，给预览格子看
        static string ResolveTemplate(string tpl, DeviceCfg d)
        {
            // A null or empty template gives "" rather than null.
            if (string.IsNullOrEmpty(tpl)) return "";
            // Every line ending becomes \n first, so the final \n to \r\n conversion cannot turn
            // an existing "\r\n" into "\r\r\n".
            string t = tpl.Replace("\r\n", "\n").Replace("\r", "\n");
            // Heights are written with three decimals and feeds are rounded to whole numbers. For
            // example, SafeZ 60 becomes "60.000" and PlungeF 3999.6 becomes "4000". The {刀注释} and
            // {CUTTER} tokens are removed.
            t = t.Replace("{T}", d.ToolNo).Replace("{S}", d.Spindle)
                .Replace("{SAFEZ}", d.SafeZ.ToString("F3")).Replace("{LOCALSAFEZ}", d.LocalSafeZ.ToString("F3"))
                .Replace("{PLUNGEF}", ((long)Math.Round(d.PlungeF)).ToString()).Replace("{CUTF}", ((long)Math.Round(d.CutF)).ToString())
                .Replace("{刀注释}", "").Replace("{CUTTER}", "");
            // TrimEnd drops trailing blank lines and spaces left after token removal.
            return t.Replace("\n", "\r\n").TrimEnd();
        }

        // 刀、转速、安全/下刀高度改了，就把头尾模板现场重算
        void RefreshHeadTailDisplay()
        {
            DeviceCfg d = _cfg.Device;
            if (d == null) return;
            // The work is done on a clone, so on-screen edits are previewed without touching the
            // stored device settings.
            DeviceCfg d2 = d.Clone();
            // A blank tool box falls back to "1" and a blank spindle box to "18000", the same
            // defaults BuildLayCutOptions uses.
            d2.ToolNo = _txtTool == null || _txtTool.Text.Trim().Length == 0 ? "1" : _txtTool.Text.Trim();
            d2.Spindle = _txtSpindle == null || _txtSpindle.Text.Trim().Length == 0 ? "18000" : _txtSpindle.Text.Trim();
            if (_numSafeZ != null) d2.SafeZ = (double)_numSafeZ.Value;
            if (_numLiftZ != null) d2.LocalSafeZ = (double)_numLiftZ.Value;
            if (_numPlunge != null) d2.PlungeF = (double)_numPlunge.Value;
            if (_numCut != null) d2.CutF = (double)_numCut.Value;
            // Boxes the user has hand-edited are left alone, so only untouched head/tail text
            // follows parameter changes.
            if (_txtHead != null && !_headEdited)
            {
                _settingHead = true;
                _txtHead.Text = ResolveTemplate(d2.HeadTemplate, d2);
                _settingHead = false;
            }
            if (_txtTail != null && !_tailEdited)
            {
                _settingTail = true;
                _txtTail.Text = ResolveTemplate(d2.TailTemplate, d2);
                _settingTail = false;
            }
        }

        // 模板里换成 {TOKEN} 写进配置
        static string TemplateBack(string text, DeviceCfg d)
        {
            // Null or empty text is returned as it is, so null stays null.
            if (string.IsNullOrEmpty(text)) return text;
            // SafeZ uses the same "F3" format as ResolveTemplate; only a line carrying exactly
            // that text, such as "G00 Z60.000", is turned back into Z{SAFEZ}.
            string sz = d.SafeZ.ToString("F3");
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // Matching uses the trimmed line, but the replacement is made in the original
                // line, so indentation survives. Only whole lines of four shapes match. With tool
                // 1 and spindle 18000, "T1" becomes "T{T}", "M03 S18000" becomes "M03 S{S}" and
                // "G43 H1" becomes "G43 H{T}". The first match in the chain wins.
                string l = lines[i].Trim();
                if (l.Length == 0) continue;
                if (l == "T" + d.ToolNo) lines[i] = lines[i].Replace("T" + d.ToolNo, "T{T}");
                else if (l == "M03 S" + d.Spindle) lines[i] = lines[i].Replace("S" + d.Spindle, "S{S}");
                else if (l == "G43 H" + d.ToolNo) lines[i] = lines[i].Replace("H" + d.ToolNo, "H{T}");
                else if (l == "G00 Z" + sz || l == "G0 Z" + sz) lines[i] = lines[i].Replace("Z" + sz, "Z{SAFEZ}");
            }
            // Lines are always rejoined with CRLF, whatever the input used.
            return string.Join("\r\n", lines);
        }

        static int OriginIndex(string corner)
        {
            // Comparison ignores case. Null, empty and unknown codes all give index 0.
            if (string.Equals(corner, "br", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(corner, "tl", StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(corner, "tr", StringComparison.OrdinalIgnoreCase)) return 3;
            if (string.Equals(corner, "keep", StringComparison.OrdinalIgnoreCase)) return 4;
            return 0;
        }

        // ---------- UI ----------
        Control BuildBody()
        {
            // The outer panel hosts the crop, patch and layout bodies, all filling it; the Visible
            // flags decide which one shows.
            Panel outer = new Panel();
            outer.Dock = DockStyle.Fill;
            outer.BackColor = Ui.Bg;

            TableLayoutPanel main = new TableLayoutPanel();
            main.Dock = DockStyle.Fill;
            main.ColumnCount = 2;
            main.RowCount = 1;
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));   // 左：预览
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 446f)); // 右：选项
            main.Padding = new Padding(8, 4, 8, 4);
            main.BackColor = Ui.Bg;

            main.Controls.Add(BuildPreview(), 0, 0);
            main.Controls.Add(BuildRightControls(), 1, 0);
            _bodyLayout = main;
            _cropBody = main;

            // The casts hold because the body builders return TableLayoutPanel instances, as
            // BuildLayoutBody does below; the patch and layout bodies start hidden.
            _patchBody = (TableLayoutPanel)BuildPatchBody();
            _patchBody.Visible = false;
            _layoutBody = (TableLayoutPanel)BuildLayoutBody();
            _layoutBody.Visible = false;
            // The device and head/tail cards are built once at y 0 and filled by LoadDeviceCard.
            // AttachSharedCards later repositions them inside a page's scroll panel.
            _devCard = BuildDeviceCard(0);
            _headCard = BuildHeadTailCard(0);
            LoadDeviceCard();

            outer.Controls.Add(_layoutBody);
            outer.Controls.Add(_patchBody);
            outer.Controls.Add(main);
            // Form activation and outer resizing both repaint the active body and the shared cards
            // through RefreshActiveBody.
            Activated += delegate { RefreshActiveBody(); };
            outer.Resize += delegate { RefreshActiveBody(); };
            return outer;
        }

        // 左侧预览卡：标题行（标题 + 右对齐提示）+ 预览控件；排版页和补板页共用
        CardPanel PreviewCard(string titleText, string hintText, Control pic)
        {
            // The card has a fixed 30 px header row: the title sits in a 92 px column and the hint
            // is right-aligned in the rest. The given preview control fills the second row.
            CardPanel previewCard = new CardPanel();
            previewCard.Dock = DockStyle.Fill;
            previewCard.Margin = new Padding(0, 0, 10, 0);
            previewCard.Padding = new Padding(12, 6, 12, 12);

            TableLayoutPanel previewGrid = new TableLayoutPanel();
            previewGrid.Dock = DockStyle.Fill;
            previewGrid.ColumnCount = 1;
            previewGrid.RowCount = 2;
            previewGrid.BackColor = Ui.Card;
            previewGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            previewGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            TableLayoutPanel header = new TableLayoutPanel();
            header.Dock = DockStyle.Fill;
            header.ColumnCount = 2;
            header.RowCount = 1;
            header.BackColor = Ui.Card;
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Label title = Ui.CardLbl(titleText, Ui.FCard, Ui.Ink);
            title.Dock = DockStyle.Fill;
            title.TextAlign = ContentAlignment.MiddleLeft;
            header.Controls.Add(title, 0, 0);
            Label hint = Ui.CardLbl(hintText, Ui.FTiny, Ui.Sub);
            hint.Dock = DockStyle.Fill;
            hint.TextAlign = ContentAlignment.MiddleRight;
            header.Controls.Add(hint, 1, 0);
            previewGrid.Controls.Add(header, 0, 0);

            previewGrid.Controls.Add(pic, 0, 1);
            previewCard.Controls.Add(previewGrid);
            return previewCard;
        }

        // ---------- 只排版页 ----------
        Control BuildLayoutBody()
        {
            TableLayoutPanel main = new TableLayoutPanel();
            main.Dock = DockStyle.Fill;
            main.ColumnCount = 2;
            main.RowCount = 1;
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));   // 左：排版预览
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 432f)); // 右：选项
            main.Padding = new Padding(8, 4, 8, 4);
            main.BackColor = Ui.Bg;

            _layoutPic = new PictureBox();
            _layoutPic.Dock = DockStyle.Fill;
            _layoutPic.BackColor = Color.FromArgb(247, 249, 252);
            // Painting is delegated to DrawLayoutPreview, and a resize invalidates the box so the
            // drawing is rescaled to the new size.
            _layoutPic.Paint += delegate(object s, PaintEventArgs e) { DrawLayoutPreview(e.Graphics); };
            _layoutPic.Resize += delegate { if (_layoutPic != null) _layoutPic.Invalidate(); };
            main.Controls.Add(PreviewCard("排版预览", "白底是板材，蓝框是每块的位置，原点在左下角", _layoutPic), 0, 0);

            Panel right = new Panel();
            right.Dock = DockStyle.Fill;
            right.BackColor = Ui.Bg;

            Panel scroll = new Panel();
            scroll.Dock = DockStyle.Fill;
            scroll.AutoScroll = true;
            scroll.BackColor = Ui.Bg;

            // 板材
            CardPanel boardCard = Ui.CardBox("板材", 2, 0, 416, 104);
            scroll.Controls.Add(boardCard);
            // The preset button list is emptied before the four board presets are added, so the
            // list holds only this page's buttons.
            _layBoardBtns.Clear();
            AddLayBoardPreset(boardCard, "1220×2440", 14, 38, 92);
            AddLayBoardPreset(boardCard, "1220×2750", 112, 38, 92);
            AddLayBoardPreset(boardCard, "1220×2800", 210, 38, 92);
            AddLayBoardPreset(boardCard, "1220×3050", 308, 38, 92);
            Label boardTip = Ui.CardLbl("点一下选用哪种板材，排料按这个尺寸算", Ui.FSmall, Ui.Sub);
            boardTip.Bounds = new Rectangle(14, 74, 388, 22);
            boardCard.Controls.Add(boardTip);

            // 板件来源
            CardPanel srcCard = Ui.CardBox("板件来源", 2, 112, 416, 168);
            scroll.Controls.Add(srcCard);
            Button btnTpl = Ui.Btn("下载表格模板", 118, 30);
            btnTpl.Location = new Point(14, 38);
            btnTpl.Click += delegate { LaySaveTemplate(); };
            srcCard.Controls.Add(btnTpl);
            Button btnTable = Ui.Btn("导入表格", 104, 30);
            btnTable.Location = new Point(140, 38);
            btnTable.Click += delegate { LayLoadTable(); };
            srcCard.Controls.Add(btnTable);
            Button btnDxf = Ui.Btn("导入 DXF", 104, 30);
            btnDxf.Location = new Point(252, 38);
            btnDxf.Click += delegate { LayLoadDxf(); };
            srcCard.Controls.Add(btnDxf);
            Button btnClear = Ui.Btn("清空", 60, 26);
            btnClear.Location = new Point(296, 76);
            btnClear.Click += delegate
            {
                // With the imported parts gone, LayoutCounts and DrawLayoutPreview fall back to
                // the single-piece grid, so the label and preview are refreshed at once.
                _layParts.Clear();
                UpdateLaySrc();
                if (_layoutPic != null) _layoutPic.Invalidate();
            };
            srcCard.Controls.Add(btnClear);
            _lblLaySrc = Ui.CardLbl("没导入零件时，就把当前打开的这个单块刀路复制排满整板", Ui.FSmall, Ui.Sub);
            _lblLaySrc.Bounds = new Rectangle(14, 78, 272, 74);
            srcCard.Controls.Add(_lblLaySrc);

            // 排版间距（刀具直径 + 1，SyncGapFromDia 跟着刀径改）和块数（0 = 排满整板）：只参与计算，不单独显示
            _numLayGap = Ui.Num(7, 100, 1, 80);
            // A gap change rewrites the result text, because the gap feeds both the grid count and
            // the CutOptions gap.
            _numLayGap.ValueChanged += delegate { UpdateLayoutInfo(); };
            _numLayCount = Ui.Num(0, 9999, 0, 80);

            _layScroll = scroll;
            // Whenever the scroll area's client width changes, every card in it is stretched to
            // fit.
            scroll.ClientSizeChanged += delegate { FitCardWidths(scroll); };

            // 排版结果
            CardPanel resultCard = Ui.CardBox("排版结果", 2, 892, 416, 130);
            scroll.Controls.Add(resultCard);
            _lblLayoutInfo = Ui.CardLbl("", Ui.F9, Ui.Ink);
            _lblLayoutInfo.Bounds = new Rectangle(14, 42, 388, 78);
            _lblLayoutInfo.TextAlign = ContentAlignment.TopLeft;
            resultCard.Controls.Add(_lblLayoutInfo);
            scroll.AutoScrollMinSize = new Size(0, 1042);
            right.Controls.Add(scroll);

            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = 54;
            bottom.BackColor = Ui.Bg;
            bottom.Padding = new Padding(2, 4, 0, 4);
            // The generate button lives in a bottom-docked panel outside the scroll area, so it
            // stays visible while the cards scroll.
            Button btnGen = Ui.PrimaryBtn("▦  生成排版 NC", 400, 44);
            btnGen.Dock = DockStyle.Fill;
            btnGen.Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
            btnGen.Click += delegate { GenerateLayoutNc(); };
            bottom.Controls.Add(btnGen);
            right.Controls.Add(bottom);
            main.Controls.Add(right, 1, 0);
            return main;
        }

        // ---------- 只排版 ----------
        void SyncLayoutPiece()
        {
            // The gap is the tool diameter + 1, as the device card says, limited to the gap box's
            // range. A count of 0 means fill the board.
            if (_dvDia != null && _numLayGap != null) _numLayGap.Value = Clamp(_dvDia.Value + 1, _numLayGap);
            // Resetting the count to 0 makes LayoutCounts fill the whole board again.
            if (_numLayCount != null) _numLayCount.Value = 0;
        }

        void LayoutBoardSize(out double bw, out double bh)
        {
            // A zero or negative board width or height falls back to 1220 × 2440, the first
            // preset.
            bw = _layBoardW > 0 ? _layBoardW : 1220;
            bh = _layBoardH > 0 ? _layBoardH : 2440;
        }

        CutOptions BuildLayCutOptions()
        {
            CutOptions o = new CutOptions();
            double bw, bh;
            LayoutBoardSize(out bw, out bh);
            o.BoardW = bw; o.BoardH = bh;
            // A missing diameter box means 6 mm. The step-down is read from the _dvStep text
            // through NumOf, with 9.1 as the fallback argument.
            double dia = _dvDia == null ? 6 : (double)_dvDia.Value;
            o.ToolDia = dia;
            o.StepDown = NumOf(_dvStep, 9.1);
            o.Gap = _numLayGap == null ? dia + 1 : (double)_numLayGap.Value;
            // The gap is never below diameter + 1. For example, a 6 mm tool with the gap box at 5
            // gives a gap of 7.
            if (o.Gap < dia + 1) o.Gap = dia + 1;
            DeviceCfg d = _cfg.Device ?? new DeviceCfg();
            // A zero or negative LocalSafeZ becomes 10.
            o.SafeZ = d.SafeZ; o.LocalSafeZ = d.LocalSafeZ > 0 ? d.LocalSafeZ : 10;
            o.PlungeF = d.PlungeF; o.CutF = d.CutF;
            o.ToolNo = string.IsNullOrEmpty(d.ToolNo) ? "1" : d.ToolNo.Trim();
            o.Spindle = string.IsNullOrEmpty(d.Spindle) ? "18000" : d.Spindle.Trim();
            // A head or tail template is only set when its box has non-blank text; otherwise
            // CutOptions keeps its own value.
            if (_dvHead != null && _dvHead.Text.Trim().Length > 0) o.HeadTemplate = _dvHead.Text.Trim();
            if (_dvTail != null && _dvTail.Text.Trim().Length > 0) o.TailTemplate = _dvTail.Text.Trim();
            return o;
        }

        // 用文字输入的板尺寸、刀径和距离摆板；导入零件则按真实排料算
        void LayoutCounts(out int cols, out int rows, out int n, out double used)
        {
            double bw, bh;
            LayoutBoardSize(out bw, out bh);
            // For imported parts, cols and rows have no meaning and are returned as 0; n is the
            // number of placements CutNc.Layout produced.
            if (_layParts.Count > 0)
            {
                CutOptions o = BuildLayCutOptions();
                List<PartItem> items = CutNc.Expand(_layParts);
                List<Placement> pl = CutNc.Layout(items, o);
                cols = 0; rows = 0;
                n = pl.Count;
                double a = 0;
                int boards = 1;
                // The board count is the highest Board index plus one, and is at least 1 even with
                // no placements. For example, 1,000,000 mm² of parts on two 1220 × 2440 boards
                // (5,953,600 mm²) gives a used ratio of about 0.168.
                foreach (var p in pl) { a += p.W * p.H; if (p.Board + 1 > boards) boards = p.Board + 1; }
                // 和 CutNc.Build 一样除以零件要用的几张板的面积
                used = a / (bw * bh * boards);
                return;
            }
            double pw = _numW == null ? 300 : (double)_numW.Value;
            double ph = _numH == null ? 400 : (double)_numH.Value;
            double g = _numLayGap == null ? 0 : (double)_numLayGap.Value;
            // Adding one gap to the board cancels the gap after the last piece. For example, board
            // 1220, piece 300, gap 7 gives floor(1227 / 307) = 3 columns. Board 2440, piece 400
            // gives floor(2447 / 407) = 6 rows, so 18 pieces.
            cols = (int)Math.Floor((bw + g) / (pw + g));
            rows = (int)Math.Floor((bh + g) / (ph + g));
            // At least one column and one row are kept even when the piece is larger than the
            // board, so n is at least 1 and used can exceed 1.
            if (cols < 1) cols = 1;
            if (rows < 1) rows = 1;
            int maxN = cols * rows;
            int want = _numLayCount == null ? 0 : (int)_numLayCount.Value;
            // A positive count is capped at the grid maximum; 0 takes the whole grid.
            n = (want > 0) ? Math.Min(want, maxN) : maxN;
            if (n < 1) n = 1;
            // Continuing the example, 300 × 400 × 18 / (1220 × 2440) is about 0.726, shown as
            // 72.6%.
            used = (pw * ph * n) / (bw * bh);
        }

        void UpdateLayoutInfo()
        {
            if (_lblLayoutInfo == null) return;
            double bw, bh;
            LayoutBoardSize(out bw, out bh);
            double pw = _numW == null ? 0 : (double)_numW.Value;
            double ph = _numH == null ? 0 : (double)_numH.Value;
            int cols, rows, n;
            double used;
            LayoutCounts(out cols, out rows, out n, out used);
            if (_layParts.Count > 0)
            {
                // The board count for the label is derived the same way LayoutCounts does it, from
                // the highest Board index in a fresh CutNc.Layout run.
                CutOptions o = BuildLayCutOptions();
                List<PartItem> its = CutNc.Expand(_layParts);
                List<Placement> pl = CutNc.Layout(its, o);
                int boards = 1;
                foreach (var p in pl) if (p.Board + 1 > boards) boards = p.Board + 1;
                _lblLayoutInfo.Text = "零件：" + _layParts.Count + " 种，排下 " + n +
                    " 件\r\n需要 " + boards + " 张板（板尺寸 " + o.BoardW.ToString("0") + "×" + o.BoardH.ToString("0") + "）" +
                    "\r\n刀径 " + o.ToolDia.ToString("0.#") + " mm，每刀深 " + o.StepDown.ToString("0.#") + " mm" +
                    "\r\n板材利用率：" + (used * 100).ToString("0.0") + "%";
                return;
            }
            // The single-piece text shows the grid, the pieces actually generated, and the grid
            // maximum cols × rows.
            _lblLayoutInfo.Text = "板材：" + pw.ToString("0.#") + " × " + ph.ToString("0.#") + " 块，排 " +
                cols + " 列 × " + rows + " 行" +
                "\r\n本板实际生成：" + n + " 块（最多 " + (cols * rows) + " 块）" +
                "\r\n板材利用率：" + (used * 100).ToString("0.0") + "%";
        }

        void DrawLayoutPreview(Graphics g)
        {
            if (_layoutPic == null) return;
            int w = _layoutPic.Width, h = _layoutPic.Height;
            g.Clear(Color.FromArgb(247, 249, 252));
            // Below 40 px in either direction only the background is drawn.
            if (w < 40 || h < 40) return;
            double bw, bh;
            LayoutBoardSize(out bw, out bh);
            double pw = _numW == null ? 300 : (double)_numW.Value;
            double ph = _numH == null ? 400 : (double)_numH.Value;
            double gap = _numLayGap == null ? 0 : (double)_numLayGap.Value;
            // Imported parts are drawn by DrawLayParts; otherwise this path draws the board
            // outline and its two dimensions.
            if (_layParts.Count > 0) { DrawLayParts(g, w, h); return; }
            // The margins leave room for the vertical dimension on the left and the horizontal one
            // below. For example, a 600 × 800 box with a 1220 × 2440 board gives s = min(486 /
            // 1220, 692 / 2440) ≈ 0.284, so the board is drawn about 346 × 692 px and centred.
            int l = 78, r = 36, t = 34, b = 74;
            double s = Math.Min((w - l - r) / bw, (h - t - b) / bh);
            float bw2 = (float)(bw * s), bh2 = (float)(bh * s);
            float bx = l + (w - l - r - bw2) / 2;
            float by = t + (h - t - b - bh2) / 2;
            using (Brush plate = new SolidBrush(Color.White))
                g.FillRectangle(plate, bx, by, bw2, bh2);
            using (Pen line = new Pen(Ui.Line))
                g.DrawRectangle(line, bx, by, bw2, bh2);
            // The dimension lines sit 34 px below and 34 px to the left of the drawn board and are
            // labelled in board millimetres.
            DrawDimH(g, bx, bx + bw2, by + bh2 + 34, bw.ToString("0"));
            DrawDimV(g, by, by + bh2, bx - 34, bh.ToString("0"));
        }

        /// <summary>
        /// Draws a horizontal dimension. Both ends get arrowheads 10 px long and ±4 px wide, with
        /// extension lines from 30 px above to 5 px below. The label is centred under the line.
        /// </summary>
        void DrawDimH(Graphics g, float x1, float x2, float y, string text)
        {
            using (Pen p = new Pen(Color.FromArgb(120, 132, 150), 1))
            using (Brush b = new SolidBrush(Color.FromArgb(90, 102, 120)))
            using (Font f = new Font("Microsoft YaHei UI", 9f))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.DrawLine(p, x1, y, x2, y);
                g.DrawLine(p, x1, y, x1 + 10, y - 4); g.DrawLine(p, x1, y, x1 + 10, y + 4);
                g.DrawLine(p, x2, y, x2 - 10, y - 4); g.DrawLine(p, x2, y, x2 - 10, y + 4);
                g.DrawLine(p, x1, y - 30, x1, y + 5); g.DrawLine(p, x2, y - 30, x2, y + 5);
                SizeF sz = g.MeasureString(text, f);
                g.DrawString(text, f, b, (x1 + x2) / 2 - sz.Width / 2, y + 5);
            }
        }

        /// <summary>
        /// The vertical label is drawn in a rotated frame centred on the line. The graphics state
        /// is saved first and restored afterwards, so the rotation does not affect later drawing.
        /// </summary>
        void DrawDimV(Graphics g, float y1, float y2, float x, string text)
        {
            using (Pen p = new Pen(Color.FromArgb(120, 132, 150), 1))
            using (Brush b = new SolidBrush(Color.FromArgb(90, 102, 120)))
            using (Font f = new Font("Microsoft YaHei UI", 9f))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.DrawLine(p, x, y1, x, y2);
                g.DrawLine(p, x, y1, x - 4, y1 + 10); g.DrawLine(p, x, y1, x + 4, y1 + 10);
                g.DrawLine(p, x, y2, x - 4, y2 - 10); g.DrawLine(p, x, y2, x + 4, y2 - 10);
                g.DrawLine(p, x - 5, y1, x + 30, y1); g.DrawLine(p, x - 5, y2, x + 30, y2);
                GraphicsState st = g.Save();
                g.TranslateTransform(x - 4, (y1 + y2) / 2);
                g.RotateTransform(-90);
                SizeF sz = g.MeasureString(text, f);
                g.DrawString(text, f, b, -sz.Width / 2, 2);
                g.Restore(st);
            }
        }

        // ---------- 子页共享一份设备/头尾面板 ----------
        void RefreshActiveBody()
        {
            // Exceptions thrown while invalidating are caught and dropped, so activation or resize
            // never raise from here.
            try
            {
                // Only one body is repainted, chosen in priority order: layout, then patch, then
                // crop. The shared cards are repainted every time.
                if (_layoutMode && _layoutBody != null) _layoutBody.Invalidate(true);
                else if (_patchMode && _patchBody != null) _patchBody.Invalidate(true);
                else if (_cropBody != null) _cropBody.Invalidate(true);
                if (_devCard != null) _devCard.Invalidate(true);
                if (_headCard != null) _headCard.Invalidate(true);
            }
            catch { }
        }

        static void FitCardWidths(Panel scroll)
        {
            if (scroll == null) return;
            // Cards get the client width minus 6, never less than 380; only CardPanel children are
            // resized.
            int w = scroll.ClientSize.Width - 6;
            if (w < 380) w = 380;
            foreach (Control c in scroll.Controls) if (c is CardPanel) c.Width = w;
        }

        void AttachSharedCards(Panel scroll, int devY, int headY)
        {
            if (scroll == null || _devCard == null || _headCard == null) return;
            // The height is reset to 336 on every attach.
            _devCard.Height = 336;  // 设备参数卡：刀具组加高给每刀深一行
            // Each card is removed from its current parent before being added here, so the single
            // instance moves between pages.
            if (_devCard.Parent != null) _devCard.Parent.Controls.Remove(_devCard);
            if (_headCard.Parent != null) _headCard.Parent.Controls.Remove(_headCard);
            _devCard.Location = new Point(2, devY);
            _headCard.Location = new Point(2, headY);
            scroll.Controls.Add(_devCard);
            scroll.Controls.Add(_headCard);
            // BringToFront puts both shared cards above the page's other controls in z-order
            // before the widths are fitted.
            _devCard.BringToFront(); _headCard.BringToFront();
            FitCardWidths(scroll);
        }

        // ---------- 设备卡：三组 ----------
        Panel DevGroup(string title, int x, int y, int w, int h)
        {
            Panel p = new Panel();
            p.Bounds = new Rectangle(x, y, w, h);
            p.BackColor = Color.FromArgb(250, 251, 253);
            // The group paints a 1 px border and a 3 px accent bar at x = 2; any drawing exception
            // is ignored.
            p.Paint += delegate(object s, PaintEventArgs e)
            {
                try
                {
                    using (Pen pen = new Pen(Ui.Line))
                    using (Pen acc = new Pen(Ui.Accent2, 3f))
                    {
                        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                        e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
                        e.Graphics.DrawLine(acc, 2, 3, 2, p.Height - 3);   // 左侧细线，分组标识
                    }
                }
                catch { }
            };
            Label t = Ui.CardLbl(title, Ui.FSmall, Ui.Sub);
            t.Bounds = new Rectangle(10, 4, w - 20, 20);
            p.Controls.Add(t);
            return p;
        }

        CardPanel BuildDeviceCard(int y)
        {
            CardPanel card = Ui.CardBox("设备参数", 2, y, 416, 336);


            // 刀具
            Panel gTool = DevGroup("刀具", 14, 34, 388, 104);
            card.Controls.Add(gTool);
            gTool.Controls.Add(Ui.CardLblAt("刀号", 6, 30, 56));
            _dvTool = Ui.Txt("1", 112);
            _dvTool.Location = new Point(64, 26);
            // While _dvToolSyncing is set, tool text changes do not refresh the head/tail boxes;
            // spindle and safe-height changes always do.
            _dvTool.TextChanged += delegate { if (!_dvToolSyncing) RefreshHeadTailBoxes(); };
            gTool.Controls.Add(_dvTool);
            gTool.Controls.Add(Ui.CardLblAt("每刀深", 6, 62, 56));
            _dvStep = Ui.Txt("9.1", 112);
            _dvStep.Location = new Point(64, 58);
            // The step-down feeds CutOptions.StepDown, so the result text and the preview are both
            // refreshed.
            _dvStep.TextChanged += delegate { UpdateLayoutInfo(); if (_layoutPic != null) _layoutPic.Invalidate(); };
            gTool.Controls.Add(_dvStep);
            gTool.Controls.Add(Ui.CardLblAt("刀具直径", 186, 30, 56));
            _dvDia = Ui.Num(6, 100, 1, 112);
            _dvDia.Location = new Point(244, 26);
            // Minimum and Maximum are set after construction, so the diameter stays between 0.5
            // and 60 mm.
            _dvDia.Minimum = 0.5M;
            _dvDia.Maximum = 60;
            _dvDia.ValueChanged += delegate { SyncGapFromDia(); };
            gTool.Controls.Add(_dvDia);
            gTool.Controls.Add(Ui.CardLblAt("转速", 186, 62, 56));
            _dvSpindle = Ui.Txt("18000", 112);
            _dvSpindle.Location = new Point(244, 58);
            _dvSpindle.TextChanged += delegate { RefreshHeadTailBoxes(); };
            gTool.Controls.Add(_dvSpindle);


            // 高度
            Panel gH = DevGroup("高度", 14, 146, 388, 68);
            card.Controls.Add(gH);
            gH.Controls.Add(Ui.CardLblAt("安全高度", 6, 34, 56));
            _dvSafeZ = Ui.Num(60, 500, 1, 112);
            _dvSafeZ.Location = new Point(64, 30);
            _dvSafeZ.Minimum = 0; _dvSafeZ.Maximum = 400;
            _dvSafeZ.ValueChanged += delegate { RefreshHeadTailBoxes(); };
            gH.Controls.Add(_dvSafeZ);
            gH.Controls.Add(Ui.CardLblAt("下刀高度", 186, 34, 56));
            _dvLocalZ = Ui.Num(10, 400, 1, 112);
            _dvLocalZ.Location = new Point(244, 30);
            _dvLocalZ.Minimum = 0; _dvLocalZ.Maximum = 400;
            gH.Controls.Add(_dvLocalZ);

            // 速度
            Panel gV = DevGroup("速度", 14, 222, 388, 68);
            card.Controls.Add(gV);
            gV.Controls.Add(Ui.CardLblAt("下刀速度", 6, 34, 56));
            _dvPlunge = Ui.Num(4000, 30000, 0, 112);
            _dvPlunge.Location = new Point(64, 30);
            _dvPlunge.Minimum = 100; _dvPlunge.Maximum = 30000;
            gV.Controls.Add(_dvPlunge);
            gV.Controls.Add(Ui.CardLblAt("切削速度", 186, 34, 56));
            _dvCut = Ui.Num(10000, 30000, 0, 112);
            _dvCut.Location = new Point(244, 30);
            _dvCut.Minimum = 100; _dvCut.Maximum = 30000;
            gV.Controls.Add(_dvCut);

            _devTip = Ui.CardLbl("刀号、转速、安全高度会写进 NC；排版板件间距 = 刀具直径 + 1", Ui.FSmall, Ui.Sub);
            _devTip.Bounds = new Rectangle(14, 300, 382, 24);
            card.Controls.Add(_devTip);
            return card;
        }
    }

    static class Program
    {
        /// <summary>
        /// WinForms needs a single-threaded apartment for its UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The config is loaded before the form is created and passed into its constructor.
            Config cfg = Config.Load();
            Application.Run(new MainForm(cfg));
        }
    }
}
