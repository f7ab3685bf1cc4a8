/*
 * Main WinForms window, declared as a partial class; this part holds its fields, builds the shell
 * (top bar with mode tabs, body, bottom upload strip), sizes it to the screen and DPI, and keeps a
 * few small helpers. The constructor builds the controls first, because InitValues then writes
 * into them. After that it subscribes to the uploader and defers start-up work to Load: fit the
 * window to the screen, start uploads and timers, reopen the last NC file behind a crash marker,
 * then check for updates. The shared Config object carries window size, last file and the crash
 * marker across runs. FormClosing saves it and stops the uploader.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Reflection;
using TextureLib;

namespace CropArchive
{
    public partial class MainForm : Form
    {
        const int EdgePx = 9;  // 移动/拉伸判定阈值（像素）
        const double MinCropW = 20;  // 最小裁剪尺寸（毫米）
        const double MinCropH = 20;

        /// <summary>
        /// Shared settings: read for the initial window size and the last file, and rewritten on
        /// start-up and on close.
        /// </summary>
        readonly Config _cfg;
        /// <summary>
        /// Built from the same config. Its Changed event is routed through SafeRefreshUploads, so
        /// it may be raised from another thread.
        /// </summary>
        readonly Uploader _up;

        /// <summary>
        /// An empty string means no file is loaded. RestoreFileLabel and the resize timer both test
        /// for this.
        /// </summary>
        string _ncPath = "";
        NcInfo _info;
        Bitmap _preview;
        Bitmap _previewRot;          // 反向优化后的预览（无则退用_preview）
        NcPreview.NcDrawData _drawData;
        NcPreview.NcDrawData _drawDataRot;
        bool _busy;

        // 控件
        Button _btnOpen, _btnCrop;
        Label _lblFile, _lblInfo, _lblUpStats, _lblUpHint;
        PictureBox _pic;
        // 裁剪框状态（预览图片像素）
        bool _dragCrop;
        int _dragMode;                    // 0新框,8角拉伸,9移动
        Point _dragStart;
        double _dragX0, _dragY0, _dragW, _dragH;
        NumericUpDown _numW, _numH, _numX0, _numY0, _numSafeZ, _numLiftZ, _numPlunge, _numCut;
        TextBox _txtTool, _txtSpindle, _txtName, _txtHead, _txtTail;
        bool _autoName = true, _updatingName;
        bool _tailEdited, _headEdited;    // 用户一旦改过开头/结尾，双轴互算不再覆盖
        bool _settingHead, _settingTail;
        CheckBox _chkCenter;
        ComboBox _cmbOrigin, _cmbDir;
        Label _lblOutDir;
        ListView _lvUpload;
        Button _btnOpenOut;
        bool _clampBusy;
        double _rectX0, _rectY0, _rectW, _rectH;  // 预览像素坐标系下的框（拖拽中的真实值）
        double _dragStartSrcX, _dragStartSrcY;    // 拖动开始时鼠标对应的源图坐标
        double _zoom = 1.0;               // 放大倍数（≥1）
        double _zoomCenterX = 0, _zoomCenterY = 0;  // 放大中心（源图像素坐标）
        bool _panning;
        Point _panLast;
        bool _syncBusy;

        // 裁剪/补板 双模式
        TableLayoutPanel _bodyLayout;
        TableLayoutPanel _cropBody, _patchBody;
        bool _patchMode;
        Button _tabCrop, _tabPatch;

        // ---------- 排版模式 ----------
        bool _layoutMode;
        TableLayoutPanel _layoutBody;
        Button _tabLayout;
        NumericUpDown _numLayGap, _numLayCount;
        readonly List<Button> _layBoardBtns = new List<Button>();
        double _layBoardW = 1220, _layBoardH = 2440;
        Label _lblLayoutInfo;
        PictureBox _layoutPic;

        // 工艺参数并入代码段的备用区，补板/排版共用这一份
        TextBox _dvTool, _dvSpindle, _dvHead, _dvTail;
        string _dvHeadBase = "", _dvTailBase = "";   // 原始备用区，给“恢复”用
        double _pwStartX = double.NaN, _pwStartY = double.NaN;   // 补板当前的 X/Y 起点
        bool _pwStartAuto = true, _dvToolSyncing;
        Label _lblLaySrc;
        CardPanel _devCard, _headCard;
        TextBox _dvStep;              // NC步数
        Label _devTip;                // 「使用装置」提示（条数 / 无）
        Panel _layScroll, _patchScroll;   // 排版/补板右栏：整体可滚动
        readonly List<PartItem> _layParts = new List<PartItem>();
        NumericUpDown _dvSafeZ, _dvLocalZ, _dvPlunge, _dvCut, _dvDia;

        // 模式按钮图标（选中/未选中两种颜色）
        Image _icCropA, _icCropN, _icPatchA, _icPatchN, _icLayoutA, _icLayoutN;
        PictureBox _patchPic;
        NumericUpDown _pwW, _pwH, _pwThick;
        ComboBox _pwDir, _pwStart, _pwOrigin, _pwRotate;
        TextBox _pwName;
        Label _pwDirLbl, _pwWarn;
        bool _pwAutoName = true, _pwSettingName;
        string _cropInfo;
        Timer _uiTimer, _resizeTimer;
        ToolTip _tip;
        /// <summary>
        /// Static cache for the decoded logo, shared by every instance and filled on first use by
        /// BrandLogo.
        /// </summary>
        static Image _brandLogo;

        public MainForm(Config cfg)
        {
            _cfg = cfg;
            _up = new Uploader(cfg);
            // The icon file checked in BuildUi, which runs next, replaces this one if that file
            // exists.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { } // 用 exe 自带图标
            BuildUi();
            // Must follow BuildUi: it assigns _numW/_numH and other controls that BuildUi creates.
            InitValues();
            // Changed may be raised outside the UI thread, so it goes through the BeginInvoke
            // wrapper, not RefreshUploads directly.
            _up.Changed += delegate { SafeRefreshUploads(); };
            Load += delegate
            {
                // 先按屏幕尺寸收一次窗口；再启动上传、恢复上次文件
                AdaptToScreen();
                _up.Start();
                _up.SendHeartbeat();        // 开机先报一次在线
                _uiTimer.Start();
                // 上次打开文件时留下的标记还在（可能打开时崩溃）：清掉不再重开，免得启动就卡死；
                // 否则核对扩展名、文件确实存在后再打开。
                if (_cfg.StartupFail >= 1)
                {
                    // The marker is still set, so the last attempt to reopen never reset it. Clear
                    // both marker and path so the same file is not retried on every launch.
                    _cfg.StartupFail = 0;
                    _cfg.LastOpenFile = "";
                    try { _cfg.Save(); } catch { }
                }
                else if (!string.IsNullOrEmpty(_cfg.LastOpenFile) && File.Exists(_cfg.LastOpenFile))
                {
                    string extMsg;
                    // The check is against NcExts (.nc, .txt, .tap, .prg). The message it returns
                    // is not used here.
                    if (ExtAllowed(_cfg.LastOpenFile, NcExts, "", out extMsg))
                    {
                        // Saved to disk before LoadNc, so the marker survives even if the process
                        // dies inside the load.
                        _cfg.StartupFail = 1;  // 先记下标记：若这次打开时崩溃，下次就不再重开它
                        try { _cfg.Save(); } catch { }
                        // Any exception from the load is swallowed here, and this code leaves the
                        // marker at 1.
                        try { LoadNc(_cfg.LastOpenFile); } catch { }
                    }
                    else
                    {
                        _cfg.LastOpenFile = "";   // 扩展名不符，清掉，免得每次启动都去试
                        try { _cfg.Save(); } catch { }
                    }
                }
                // Fills the upload list once right away, instead of waiting up to 1.5 s for the
                // first timer tick.
                RefreshUploads();
                // 后台查更新（不影响当前正在裁剪的 NC）
                StartUpdateCheck();
            };
            FormClosing += delegate
            {
                // Divides by the DPI factor so the size is stored in 96-DPI units. For example, at
                // 150% a 1770×1260 window is saved as 1180×840, the same numbers BuildUi uses as
                // defaults.
                float dpiScale = DpiScale();
                _cfg.WindowW = (int)Math.Round(Width / dpiScale);
                _cfg.WindowH = (int)Math.Round(Height / dpiScale);
                // Saves first, then stops the uploader.
                _cfg.Save(); _up.Stop();
            };
        }

        /// <summary>
        /// 延迟 4 秒后在后台查更新，首屏先稳定显示；失败静默，不影响 NC 处理。
        /// </summary>
        void StartUpdateCheck()
        {
            try
            {
                // One-shot timer: the Tick handler stops and disposes it before checking, so the
                // check runs once, about 4000 ms after Load, on the UI thread.
                var t = new Timer();
                t.Interval = 4000;
                t.Tick += delegate(object s, EventArgs ev)
                {
                    t.Stop();
                    t.Dispose();
                    try { ClientUpdater.CheckBackground(); }
                    catch { /* 静默失败 */ }
                };
                t.Start();
            }
            catch { /* 静默失败 */ }
        }

        // ---------- UI ----------
        void BuildUi()
        {
            AutoScaleMode = AutoScaleMode.Dpi;                 // 随系统缩放（150%/200%）自动变大
            AutoScaleDimensions = new SizeF(96, 96);
            Text = "肌理NC裁剪 V" + ClientUpdater.DisplayVersion + " （公测版）有问题联系客服";   // 版本单一事实源：ClientUpdater.DisplayVersion
            Font = Ui.F9;
            BackColor = Ui.Bg;
            StartPosition = FormStartPosition.CenterScreen;
            // Uses the primary screen's work area. AdaptToScreen later re-checks against the
            // screen the form is actually on.
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // A saved size of 0 means none was stored, so the defaults are 1180×840. Each side is
            // then raised to at least min(default, work area − 16). On a 1366×728 work area the
            // height is max(840, min(840, 712)) = 840, later capped to 712.
            int iw0 = _cfg.WindowW > 0 ? _cfg.WindowW : 1180;
            int ih0 = _cfg.WindowH > 0 ? _cfg.WindowH : 840;
            iw0 = Math.Max(iw0, Math.Min(1180, wa.Width - 16));
            ih0 = Math.Max(ih0, Math.Min(840, wa.Height - 16));
            // Large screens (at least 2400 wide or 1500 tall) grow to 62% × 78% of the work area,
            // capped at 1800×1150. On 2560×1400 this gives width max(1180, min(1800, 1587)) = 1587
            // and height max(840, min(1150, 1092)) = 1092.
            if (wa.Width >= 2400 || wa.Height >= 1500)
            {
                iw0 = Math.Max(iw0, Math.Min(1800, (int)(wa.Width * 0.62)));
                ih0 = Math.Max(ih0, Math.Min(1150, (int)(wa.Height * 0.78)));
            }
            // Final cap is the work area minus a 16 px margin. The floor of 1000×700 on the next
            // line can still exceed a small screen; AdaptToScreen maximizes such screens on Load.
            iw0 = Math.Min(iw0, wa.Width - 16);
            ih0 = Math.Min(ih0, wa.Height - 16);
            Size = new Size(Math.Max(1000, iw0), Math.Max(700, ih0));
            // The minimum is capped to the work area so it never demands more than the screen.
            // AdaptToScreen replaces it on Load.
            MinimumSize = new Size(Math.Min(1000, wa.Width - 16), Math.Min(700, wa.Height - 16));
            AllowDrop = true;
            KeyPreview = true;
            // A loose .ico file in the base folder takes precedence over the icon taken from the
            // exe in the constructor.
            try { string ip = Path.Combine(Config.BaseDir, "图标.ico"); if (File.Exists(ip)) Icon = new Icon(ip); } catch { }
            DragEnter += delegate(object s, DragEventArgs e)
            {
                if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop))
                    e.Effect = DragDropEffects.Copy;
            };
            // Only the first dropped path is opened; any other dropped files are ignored.
            DragDrop += delegate(object s, DragEventArgs e)
            {
                string[] fs = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (fs != null && fs.Length > 0) LoadNc(fs[0]);
            };
            _tip = new ToolTip();
            _tip.AutoPopDelay = 12000; _tip.InitialDelay = 400; _tip.ReshowDelay = 100;
            _uiTimer = new Timer();
            _uiTimer.Interval = 1500;   // 定时刷新上传面板
            _uiTimer.Tick += delegate { RefreshUploads(); };
            // Every resize pins the right-hand body column back to 446 px.
            Resize += delegate
            {
                if (_bodyLayout != null && _bodyLayout.ColumnStyles.Count > 1) _bodyLayout.ColumnStyles[1].Width = 446;
                if (!_patchMode) RestoreFileLabel();   // 窗口改宽/改窄时同步切换「完整名称 / 截断」
            };
            _resizeTimer = new Timer();
            _resizeTimer.Interval = 500;
            // The handler stops the timer first, so each Start produces exactly one re-render 500
            // ms later. Without a loaded file nothing is drawn.
            _resizeTimer.Tick += delegate { _resizeTimer.Stop(); if (_ncPath.Length > 0) ReRenderPreview(); };

            // Three rows: a fixed 66 px top bar, the body taking the rest, and a fixed 44 px
            // bottom strip.
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 3;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));   // 顶栏改大，让品牌、链接、设置有呼吸感
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));   // 上传面板，紧凑一行
            Controls.Add(root);
            root.Controls.Add(BuildTopBar(), 0, 0);
            root.Controls.Add(BuildBody(), 0, 1);
            root.Controls.Add(BuildBottomBar(), 0, 2);
        }

        /// <summary>当前窗口的 DPI 缩放系数：100% 为 1.0、150% 为 1.5、200% 为 2.0。</summary>
        float DpiScale()
        {
            // DpiX over 96: 96 dpi gives 1.0, 144 dpi gives 1.5. If no Graphics can be created, it
            // falls back to 1.
            try { using (Graphics g = CreateGraphics()) return g.DpiX / 96f; } catch { return 1f; }
        }

        void AdaptToScreen()
        {
            try
            {
                Rectangle wa = Screen.FromControl(this).WorkingArea;   // 不含任务栏的可用区
                // 小屏时最小尺寸放宽到 620×460
                int miW = Math.Min(860, Math.Max(620, wa.Width));
                int miH = Math.Min(620, Math.Max(460, wa.Height));
                MinimumSize = new Size(miW, miH);
                // Below 1100×780 the window is simply maximized and the method returns, skipping
                // the size and position clamps below.
                if (wa.Width < 1100 || wa.Height < 780)
                {
                    WindowState = FormWindowState.Maximized;
                    if (_bodyLayout != null && wa.Width < 1000)
                        _bodyLayout.ColumnStyles[1].Width = 446;
                    return;
                }
                // Otherwise it shrinks to the work area minus 16 px, then shifts back inside. If
                // the right edge overflows, Left becomes wa.Right − Width, but never less than
                // wa.Left.
                if (Width > wa.Width - 16)  Width = wa.Width - 16;   // 不超出屏幕
                if (Height > wa.Height - 16) Height = wa.Height - 16;
                if (Left < wa.Left) Left = wa.Left;
                if (Top < wa.Top) Top = wa.Top;
                if (Right > wa.Right) Left = Math.Max(wa.Left, wa.Right - Width);
                if (Bottom > wa.Bottom) Top = Math.Max(wa.Top, wa.Bottom - Height);
                if (_bodyLayout != null) _bodyLayout.ColumnStyles[1].Width = 446;
            }
            catch { }
        }

        /// <summary>
        /// Four columns: 364 px mode tabs, 158 px open button, a stretching file-name cell, and 376
        /// px of right-hand buttons.
        /// </summary>
        Control BuildTopBar()
        {
            TableLayoutPanel t = new TableLayoutPanel();
            t.Dock = DockStyle.Fill;
            t.ColumnCount = 4;
            t.RowCount = 1;
            t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            t.BackColor = Ui.Card;
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 364));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 158));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 376));
            t.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Ui.Line))
                    e.Graphics.DrawLine(p, 0, t.Height - 2, t.Width, t.Height - 2);
            };

            // 模式切换区（胶囊底）
            CardPanel capsule = new CardPanel();
            capsule.FillColor = Color.FromArgb(233, 238, 246);
            capsule.BorderThickness = 0;
            capsule.Radius = 10;
            capsule.Dock = DockStyle.None;
            // Not docked, so the capsule keeps this fixed 348×36 box inside its filling panel.
            capsule.Bounds = new Rectangle(16, 15, 348, 36);
            capsule.Margin = new Padding(0);
            _icCropA = Ui.IconCrop(Ui.Accent); _icCropN = Ui.IconCrop(Ui.Sub);
            _icPatchA = Ui.IconPatch(Ui.Accent); _icPatchN = Ui.IconPatch(Ui.Sub);
            _icLayoutA = Ui.IconLayout(Ui.Accent); _icLayoutN = Ui.IconLayout(Ui.Sub);
            // The three 108 px tabs sit at x = 4, 120 and 236 inside the capsule.
            _tabCrop = TabBtn("裁剪 NC");
            _tabCrop.Location = new Point(4, 4);
            // The crop tab leaves whichever other mode is on. The patch and layout tabs each leave
            // the other mode first, then enter their own.
            _tabCrop.Click += delegate { if (_patchMode) SetPatchMode(false); if (_layoutMode) SetLayoutMode(false); };
            capsule.Controls.Add(_tabCrop);
            _tabPatch = TabBtn("补板");
            _tabPatch.Location = new Point(120, 4);
            _tabPatch.Click += delegate { if (_layoutMode) SetLayoutMode(false); if (!_patchMode) SetPatchMode(true); };
            capsule.Controls.Add(_tabPatch);
            _tabLayout = TabBtn("排版");
            _tabLayout.Location = new Point(236, 4);
            _tabLayout.Click += delegate { if (_patchMode) SetPatchMode(false); if (!_layoutMode) SetLayoutMode(true); };
            capsule.Controls.Add(_tabLayout);
            Panel capP = new Panel(); capP.Dock = DockStyle.Fill; capP.BackColor = Ui.Card; capP.Controls.Add(capsule);
            t.Controls.Add(capP, 0, 0);

            // 打开按钮（模式之后，独立一列）
            Panel openP = new Panel();
            openP.Dock = DockStyle.Fill;
            openP.BackColor = Ui.Card;
            openP.Padding = new Padding(0, 11, 10, 11);
            _btnOpen = Ui.PrimaryBtn("打开 NC 文件", 142, 36);
            _btnOpen.FlatAppearance.BorderSize = 1;
            _btnOpen.FlatAppearance.BorderColor = Ui.Accent;
            _btnOpen.Dock = DockStyle.Fill;
            _btnOpen.Margin = new Padding(0);
            _btnOpen.Click += delegate { OpenFileDialogPick(); };
            openP.Controls.Add(_btnOpen);
            t.Controls.Add(openP, 1, 0);

            Panel fileCell = new Panel();
            fileCell.Dock = DockStyle.Fill;
            fileCell.BackColor = Ui.Card;
            fileCell.Padding = new Padding(4, 6, 10, 6);
            _lblFile = Ui.CardLbl("拖入 NC，或点「打开 NC 文件」", Ui.FSmall, Ui.Sub);
            _lblFile.Dock = DockStyle.Fill;
            _lblFile.Padding = new Padding(8, 0, 6, 0);   // 与卡片左右内边距一致，文字不贴边
            _lblFile.AutoEllipsis = false;        // 改用代码截断（保留首尾），不靠系统的「尾部省略」
            _lblFile.TextAlign = ContentAlignment.MiddleLeft;   // 单行：垂直居中（与打开按钮齐平）
            fileCell.Controls.Add(_lblFile);
            t.Controls.Add(fileCell, 2, 0);

            // 右侧：图库、客服、打赏、设置
            Panel brandCell = new Panel();
            brandCell.Dock = DockStyle.Fill;
            brandCell.BackColor = Ui.Card;
            brandCell.Margin = new Padding(0);
            // 左侧竖分隔线
            Panel brandSep = new Panel(); brandSep.BackColor = Ui.Line; brandSep.Bounds = new Rectangle(0, 21, 1, 24);
            brandCell.Controls.Add(brandSep);
            Button btnGallery = Ui.BrandBtn("肌理图库", 118, 36);
            btnGallery.Image = Ui.IconGallery(Color.FromArgb(176, 105, 10));
            btnGallery.Location = new Point(16, 15);
            btnGallery.Click += delegate { OpenGallery(); };
            brandCell.Controls.Add(btnGallery);
            Button btnQq = Ui.SubtleBtn("联系客服", 80, 32);
            btnQq.Location = new Point(142, 17);
            btnQq.Click += delegate { ShowQr("联系客服", "qr_friend.png", "加作者微信.png", "微信扫一扫，联系客服"); };
            brandCell.Controls.Add(btnQq);
            Button btnTip = Ui.SubtleBtn("打赏作者", 76, 32);
            btnTip.Location = new Point(222, 17);
            btnTip.Click += delegate { ShowQr("打赏作者", "qr_tip.png", "打赏作者.png", "微信扫一扫，请作者喝杯茶"); };
            brandCell.Controls.Add(btnTip);
            Button btnSet = Ui.SubtleBtn("设置", 52, 32);
            btnSet.Location = new Point(298, 17);
            btnSet.Click += delegate { OpenSettings(); };
            brandCell.Controls.Add(btnSet);
            t.Controls.Add(brandCell, 3, 0);

            // Called once all three tab buttons exist. UpdateTabs returns early while the crop or
            // patch tab is still null.
            UpdateTabs();
            return t;
        }

        /// <summary>
        /// Shared inactive look for the mode tabs. StyleTab later swaps colours, font and icon by
        /// state.
        /// </summary>
        Button TabBtn(string text)
        {
            Button b = new Button();
            b.Text = text;
            b.Font = Ui.F95;
            b.Size = new Size(108, 28);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(232, 238, 247);
            b.FlatAppearance.MouseDownBackColor = Color.FromArgb(224, 232, 244);
            b.BackColor = Color.FromArgb(233, 238, 246);
            b.ForeColor = Ui.Sub;
            b.Cursor = Cursors.Hand;
            b.UseVisualStyleBackColor = false;
            b.Margin = new Padding(0);
            b.ImageAlign = ContentAlignment.MiddleCenter;
            b.TextAlign = ContentAlignment.MiddleCenter;
            b.TextImageRelation = TextImageRelation.ImageBeforeText;
            b.Padding = new Padding(0);
            return b;
        }

        /// <summary>
        /// The crop tab counts as active only when neither patch nor layout mode is on. In those
        /// two modes the open button is restyled as a lighter secondary button.
        /// </summary>
        void UpdateTabs()
        {
            if (_tabCrop == null || _tabPatch == null) return;
            StyleTab(_tabCrop, !_patchMode && !_layoutMode);
            StyleTab(_tabPatch, _patchMode);
            if (_tabLayout != null) StyleTab(_tabLayout, _layoutMode);
            if (_btnOpen != null)
            {
                if (_patchMode || _layoutMode)
                {
                    // 补板/排版下左上是次级按钮，调淡
                    _btnOpen.BackColor = Ui.Card;
                    _btnOpen.ForeColor = Ui.Accent;
                    _btnOpen.FlatAppearance.BorderColor = Color.FromArgb(198, 216, 244);
                    _btnOpen.FlatAppearance.MouseOverBackColor = Ui.AccentSoft;
                }
                else
                {
                    _btnOpen.BackColor = Ui.Accent;
                    _btnOpen.ForeColor = Color.White;
                    _btnOpen.FlatAppearance.BorderColor = Ui.Accent;   // 边框仍要和填充同色，不然会露白边
                    _btnOpen.FlatAppearance.MouseOverBackColor = Ui.AccentHover;
                }
            }
        }

        void StyleTab(Button b, bool active)
        {
            // Icons are chosen by reference: the crop tab, then the patch tab, and any other
            // button gets the layout icons.
            bool crop = (b == _tabCrop);
            if (active)
            {
                b.BackColor = Color.White; b.ForeColor = Ui.Accent; b.Font = Ui.FBold;
                b.Image = crop ? _icCropA : (b == _tabPatch ? _icPatchA : _icLayoutA);
            }
            else
            {
                b.BackColor = Color.FromArgb(233, 238, 246); b.ForeColor = Ui.Sub; b.Font = Ui.F95;
                b.Image = crop ? _icCropN : (b == _tabPatch ? _icPatchN : _icLayoutN);
            }
        }

        /// <summary>
        /// Opens the gallery page through the shell's default browser. On failure the address is
        /// shown so it can be copied.
        /// </summary>
        void OpenGallery()
        {
            try
            {
                Process.Start("https://gallery.example/gallery");
            }
            catch (Exception e)
            {
                MessageBox.Show("打不开浏览器：" + e.Message + "\r\n\r\n地址：" + "https://gallery.example/gallery", "肌理图库",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // 内嵌的 logo 原图，用作品牌 logo
        static Image BrandLogo()
        {
            // Decoded lazily and cached. If decoding fails the field stays null, so every later
            // call tries to decode again.
            if (_brandLogo != null) return _brandLogo;
            try
            {
                byte[] bytes = Convert.FromBase64String(LOGO_B64);
                using (MemoryStream ms = new MemoryStream(bytes)) _brandLogo = Image.FromStream(ms);
            }
            catch { }   // 解码失败则保持 null（不显示 logo）
            return _brandLogo;
        }

        /// <summary>
        /// Builds a panel with a 30×30 logo, a title, and a version line taken from
        /// ClientUpdater.DisplayVersion.
        /// </summary>
        Control BuildBrandBox()
        {
            Panel box = new Panel();
            box.Dock = DockStyle.Fill;
            box.Margin = new Padding(0, 0, 6, 0);
            box.BackColor = Ui.Card;

            // logo 原图
            PictureBox pb = new PictureBox();
            pb.Size = new Size(30, 30);
            pb.Location = new Point(14, 15);
            pb.SizeMode = PictureBoxSizeMode.Zoom;
            pb.BackColor = Ui.Card;
            pb.Image = BrandLogo();
            // Hidden rather than left empty, so the missing picture takes no visible place.
            if (pb.Image == null) pb.Visible = false;   // logo 没解出来时不占位
            box.Controls.Add(pb);

            Label t = Ui.CardLbl("肌理NC裁剪", Ui.FBrand, Ui.Ink);
            t.Location = new Point(52, 7);
            t.Size = new Size(150, 28);
            box.Controls.Add(t);

            Label s = Ui.CardLbl("V" + ClientUpdater.DisplayVersion + " · 本地裁剪 · 自动存档", Ui.FTiny, Ui.Sub);   // 版本单一事实源
            s.Location = new Point(53, 34);
            s.Size = new Size(160, 18);
            box.Controls.Add(s);
            return box;
        }

        // ---------- 二维码弹窗（嵌二维码 + 引导文字） ----------
        /// <summary>
        /// 二维码加载：优先用 exe 里【内嵌的位图资源】(EmbeddedResource)，
        /// 这样文件挪位置/单文件分发也永远读得到；内嵌没带时再退回 resources\ 目录（开发场景）。
        /// </summary>
        static Image LoadQrImage(string resName, string fileName)
        {
            // Tries the embedded manifest resource first, then a file in ResourcesDir, and returns
            // null when neither works. The caller owns whatever image comes back and must dispose
            // it.
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream(resName))
                {
                    if (s != null)
                    {
                        // Copying into a new Bitmap lets both the resource stream and the decoded
                        // image be disposed at once.
                        using (Image im = Image.FromStream(s))
                            return new Bitmap(im);   // 复制一份，释放流/原图
                    }
                }
            }
            catch { }
            try
            {
                string p = Path.Combine(Config.ResourcesDir, fileName);
                // Image.FromFile keeps the file open until the image is disposed; ShowQr disposes
                // it when its dialog closes.
                if (File.Exists(p)) return Image.FromFile(p);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Fixed-size modal dialog, 420×500, with the code image or an error label, a hint and a
        /// close button. Escape closes it.
        /// </summary>
        void ShowQr(string title, string resName, string fileName, string tipText)
        {
            Form f = new Form();
            f.Text = title;
            f.Font = Ui.F9;
            f.BackColor = Ui.Card;
            try { f.Icon = this.Icon; } catch { }
            f.StartPosition = FormStartPosition.CenterParent;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false; f.MinimizeBox = false;
            f.ShowInTaskbar = false;
            f.ClientSize = new Size(420, 500);
            f.KeyPreview = true;
            f.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) ((Form)s).Close(); };

            PictureBox pb = null;
            Image im = LoadQrImage(resName, fileName);
            if (im != null)
            {
                pb = new PictureBox();
                pb.Bounds = new Rectangle(20, 16, 380, 380);
                pb.SizeMode = PictureBoxSizeMode.Zoom;
                pb.Cursor = Cursors.Hand;
                pb.Image = im;
                pb.Click += delegate
                {
                    // 二维码放大查看；关窗时释放副本
                    if (pb.Image == null) return;
                    // The enlarged view gets its own copy, so it stays independent of pb.Image,
                    // which is disposed when the small dialog closes.
                    Bitmap big = new Bitmap(pb.Image);
                    Form bigForm = new Form();
                    bigForm.Text = f.Text; bigForm.StartPosition = FormStartPosition.CenterScreen;
                    bigForm.KeyPreview = true;
                    // The client area is the image size, capped at 800×800. Zoom mode scales
                    // larger images down to fit.
                    bigForm.ClientSize = new Size(Math.Min(big.Width, 800), Math.Min(big.Height, 800));
                    PictureBox dpic = new PictureBox();
                    dpic.Dock = DockStyle.Fill;
                    dpic.SizeMode = PictureBoxSizeMode.Zoom;
                    dpic.Image = big;
                    bigForm.Controls.Add(dpic);
                    bigForm.KeyDown += delegate(object s2, KeyEventArgs ev) { if (ev.KeyCode == Keys.Escape) ((Form)s2).Close(); };
                    bigForm.FormClosed += delegate { dpic.Image = null; try { big.Dispose(); } catch { } };
                    // Shown non-modally, owned by the dialog, so it stays above that dialog.
                    bigForm.Show(f);
                };
                f.Controls.Add(pb);
                // The image is detached before disposal so the control never paints a disposed
                // image.
                f.FormClosed += delegate { pb.Image = null; try { im.Dispose(); } catch { } };
            }
            else
            {
                Label err = Ui.Lbl("二维码未内嵌，也找不到图片：\r\n" + Path.Combine(Config.ResourcesDir, fileName), Ui.F9, Ui.Warn);
                err.Bounds = new Rectangle(20, 60, 380, 80);
                f.Controls.Add(err);
            }

            Label tip = Ui.Lbl(tipText, Ui.F9, Ui.Sub);
            tip.Bounds = new Rectangle(20, 402, 380, 26);
            tip.TextAlign = ContentAlignment.MiddleCenter;
            f.Controls.Add(tip);

            Button ok = Ui.PrimaryBtn("关闭", 100, 36);
            ok.Location = new Point(160, 442);
            ok.Click += delegate { f.Close(); };
            f.Controls.Add(ok);

            // ShowDialog blocks until closed. A form shown modally is not disposed on close, hence
            // the explicit Dispose.
            f.ShowDialog(this);
            f.Dispose();
        }
        // ---------- 小工具 ----------
        static readonly string[] NcExts = new string[] { ".nc", ".txt", ".tap", ".prg" };

        // 内嵌 logo（空白占位图）
        const string LOGO_B64 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR42mNgAAIAAAUAAen63NgAAAAASUVORK5CYII=";

        // 新原点下拉框的序号 → bl/br/tl/tr/keep
        static string OriginValue(int index)
        {
            // Index 0 and any unknown index fall through to "bl". For example, 3 → "tr" and 4 →
            // "keep".
            switch (index)
            {
                case 1: return "br";
                case 2: return "tl";
                case 3: return "tr";
                case 4: return "keep";
                default: return "bl";
            }
        }

        // 文本框里的正数，读不出来用默认值
        static double NumOf(TextBox t, double dflt)
        {
            double v;
            // Parses with the invariant culture, so "." is the decimal point on every locale.
            // "12.5" gives 12.5, while "0", negatives, empty text or a null box give dflt.
            if (t != null && double.TryParse(t.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0) return v;
            return dflt;
        }

        // 文件名里不能用的字符换成下划线
        static string SafeName(string name)
        {
            // Null becomes an empty string. After trimming, each control character below 32 and
            // each of \ / : * ? " < > | is replaced by '_', so "a/b:c" → "a_b_c".
            if (name == null) return "";
            char[] cs = name.Trim().ToCharArray();
            for (int i = 0; i < cs.Length; i++)
                if (cs[i] < 32 || "\\/:*?\"<>|".IndexOf(cs[i]) >= 0) cs[i] = '_';
            return new string(cs);
        }

        // 重名时加 -2、-3 …，不盖掉旧文件
        static string UniquePath(string path)
        {
            // If out.nc exists, it tries out-2.nc, out-3.nc and so on, returning the first name
            // not found on disk.
            if (!File.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path), stem = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            for (int i = 2; ; i++)
            {
                string p = Path.Combine(dir, stem + "-" + i + ext);
                if (!File.Exists(p)) return p;
            }
        }

        // 顶栏文件名：放得下显示全名，放不下截掉中间（保留首尾）；没文件时显示提示
        void RestoreFileLabel()
        {
            if (_lblFile == null) return;
            if (string.IsNullOrEmpty(_ncPath))
            {
                _lblFile.Font = Ui.FSmall; _lblFile.ForeColor = Ui.Sub;
                _lblFile.Text = "拖入 NC，或点「打开 NC 文件」";
                return;
            }
            _lblFile.Font = Ui.F95; _lblFile.ForeColor = Ui.Ink;
            string name = Path.GetFileName(_ncPath), shown = name;
            // Available width is the client width minus the label's horizontal padding (8 + 6 px).
            int room = _lblFile.ClientSize.Width - _lblFile.Padding.Horizontal;
            // Each pass keeps (k+1)/2 leading and k/2 trailing characters around an ellipsis, with
            // k shrinking until the text fits or k reaches 2. For "abcdefgh.nc", k = 10 gives
            // "abcde…gh.nc" and k = 9 gives "abcde…h.nc". If the label has no width yet, the full
            // name stays.
            for (int k = name.Length - 1; k > 2 && room > 0 && TextRenderer.MeasureText(shown, _lblFile.Font).Width > room; k--)
                shown = name.Substring(0, (k + 1) / 2) + "…" + name.Substring(name.Length - k / 2);
            _lblFile.Text = shown;
        }

        void ShowOutDir()
        {
            if (_lblOutDir != null) _lblOutDir.Text = _cfg.ResolvedOutputDir;
        }

        void OpenOutputDir()
        {
            // The folder is created if missing, then opened through the shell.
            string dir = _cfg.ResolvedOutputDir;
            try
            {
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                Process.Start(dir);
            }
            catch (Exception e)
            {
                MessageBox.Show("打不开输出目录：" + e.Message + "\r\n\r\n" + dir, "打开输出目录", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        void OpenSettings()
        {
            using (SettingsForm f = new SettingsForm(_cfg, _up))
            {
                // Only after OK are both output-folder labels refreshed, since the settings dialog
                // may have changed them.
                if (f.ShowDialog(this) == DialogResult.OK) { ShowOutDir(); ShowPatchDir(); }
            }
        }

        // 上传面板（建好时是隐藏的）：统计、提示、队列
        void RefreshUploads()
        {
            // Rebuilds the whole list on every call. BeginUpdate and EndUpdate stop the list from
            // redrawing after each added row.
            List<Uploader.Item> items = _up.Items();
            int done = 0;
            _lvUpload.BeginUpdate();
            _lvUpload.Items.Clear();
            foreach (Uploader.Item it in items)
            {
                if (it.Done) done++;
                // Size is rounded up to whole KB: 1 byte → 1 KB, 1024 → 1 KB, 1025 → 2 KB, 0 → 0
                // KB.
                _lvUpload.Items.Add(new ListViewItem(new string[] { Path.GetFileName(it.Path), (it.Size + 1023) / 1024 + " KB", it.Status }));
            }
            _lvUpload.EndUpdate();
            _lblUpStats.Text = "存档 " + done + "/" + items.Count;
            // The hint is shown only while the uploader reports Paused; otherwise it is cleared.
            _lblUpHint.Text = _up.Paused ? "服务器暂停上传，恢复后自动继续" : "";
        }

        // 上传线程里触发：切回界面线程再刷新
        void SafeRefreshUploads()
        {
            // BeginInvoke queues the refresh on the UI thread without waiting. Before the window
            // handle exists the event is dropped, and the Load handler refreshes once anyway.
            if (IsHandleCreated) BeginInvoke((MethodInvoker)delegate { RefreshUploads(); });
        }

        // ---------- 初值 ----------
        void InitValues()
        {
            LoadDeviceFields();   // 系统/装置 种子（只补空，不覆盖用户已有值）
            // The saved crop size is parsed with the current culture. Unreadable or non-positive
            // values become 900 × 2000, and each is passed through Clamp with its control before
            // being assigned.
            double vw; if (!double.TryParse(_cfg.LastCropW, out vw) || vw <= 0) vw = 900;
            double vh; if (!double.TryParse(_cfg.LastCropH, out vh) || vh <= 0) vh = 2000;
            _numW.Value = Clamp((decimal)vw, _numW);
            _numH.Value = Clamp((decimal)vh, _numH);
            ShowOutDir();
            ShowPatchDir();
            // Fills the patch defaults in this order (name, start point, step), with the warning
            // updated last.
            PatchAutoName();
            PatchStartFromSize();
            PatchStepFromThick();
            UpdatePatchWarn();
        }
    }
}
