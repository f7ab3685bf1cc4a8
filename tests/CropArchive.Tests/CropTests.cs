/*
 * Exercises the NC crop workflow on a generated GBK program with two tools, straight cuts, I/J and
 * R arcs and a raster pass. NcEngine.Analyze and NcPreview are checked directly, down to pixel
 * positions in a rendered bitmap. The crop page is driven through FormRun: CropAt fills the box,
 * orientation and origin corner like a user, starts the crop and reads the written file back.
 * AssertInside then checks coordinate ranges, while the tests check which feeds, tool changes and
 * arcs survive. Each test instance writes its own source in the constructor and removes its folder
 * in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CropArchive;
using TextureLib;
using Xunit;

namespace CropArchive.Tests
{
    public class CropTests : IDisposable
    {
        /// <summary>
        /// Code page 936 is used both to write the source and to read the crop output, so the
        /// Chinese comment line in Head can be compared line for line.
        /// </summary>
        static readonly Encoding Gbk = Encoding.GetEncoding(936);
        // 源文件：10..390 × 10..340（上边那段 G2 弧鼓到 Y340）；框 60..260 × 60..210
        const double X0 = 60, Y0 = 60, W = 200, H = 150;
        /// <summary>
        /// The crop output must repeat these lines verbatim at its start, including the comment in
        /// parentheses.
        /// </summary>
        static readonly string[] Head = { "%", "(T1 D6 平底刀)", "T1", "M03 S18000", "G17", "G43 H1", "G0 Z50" };
        static readonly string[] Tail = { "G0 Z50", "M05", "M30", "%" };
        /// <summary>
        /// Outline rectangle 10..390 × 10..290; a G2 I50 J0 from (100,150) to (200,150) around
        /// centre (150,150) peaks at (150,200); a G3 R50 to (300,150) dips to y=100; the G2 R50
        /// around (200,290) reaches y=340; raster rows at y=40, 60 and 80 run from x=20 to x=380;
        /// tool 2 then cuts the diagonal (50,50)→(350,250).
        /// </summary>
        static readonly string[] Body = {
            "G0 X10 Y10", "G0 Z5", "G1 Z-1 F3000", "G1 X390 Y10 F9000", "G1 X390 Y290", "G1 X10 Y290", "G1 X10 Y10",
            "G0 Z5", "G0 X100 Y150", "G1 Z-2 F3000", "G2 X200 Y150 I50 J0 F9000", "G3 X300 Y150 R50", "G1 X300 Y250",
            "G0 Z5", "G0 X150 Y290", "G1 Z-1 F3000", "G2 X250 Y290 R50 F9000",
            "G0 Z5", "G0 X20 Y40", "G1 Z-1.5 F3000", "G1 X380 F9000", "G1 Y60", "G1 X20", "G1 Y80", "G1 X380",
            "G0 Z50", "M05", "T2", "M03 S16000", "G43 H2", "G0 Z50", "G0 X50 Y50", "G0 Z5", "G1 Z-0.5 F2000", "G1 X350 Y250 F8000" };

        /// <summary>
        /// xunit creates a new instance for every test, so every test gets its own folder under a
        /// fresh GUID.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "croptests_" + Guid.NewGuid().ToString("N"));
        readonly string _src;

        public CropTests()
        {
            Directory.CreateDirectory(_dir);
            _src = Path.Combine(_dir, "纹样.nc");
            File.WriteAllLines(_src, Head.Concat(Body).Concat(Tail).ToArray(), Gbk);
        }

        /// <summary>
        /// Delete errors are swallowed so that leftover files cannot fail a test that already
        /// passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        [Fact]
        public void Open_AnalyzeAndPrepare_DrawTheToolpathsWhereTheViewMapsThem()
        {
            NcInfo info = NcEngine.Analyze(_src);
            Assert.True(info.Ok);
            Assert.Equal(new[] { 1, 2 }, info.Tools.ToArray());
            // 340 is only reached if the arc through (200,340) is sampled; the line endpoints
            // alone stop at 290.
            Assert.Equal(340, info.MaxY, 6);
            NcPreview.NcDrawData d = NcPreview.Prepare(_src, false, 30000);
            NcPreview.NcDrawData r = NcPreview.Prepare(_src, true, 30000);
            // 包络与 Analyze 一致（含圆弧采样），两种方向都有切削和快移折线
            foreach (var dd in new[] { d, r })
            {
                // Both the upright and the rotated data report the envelope in source coordinates,
                // equal to Analyze's.
                Assert.Equal(new[] { info.MinX, info.MinY, info.MaxX, info.MaxY }, new[] { dd.MinX, dd.MinY, dd.MaxX, dd.MaxY });
                Assert.NotEmpty(dd.Segs);
                Assert.NotEmpty(dd.Rapids);
            }

            // 在 800×600 画面里适配并居中，留边
            double s, bx, by;
            // s is the scale and (bx, by) the screen point of (MinX, MinY); by is the bottom
            // because screen y grows downward. 380 × 330 mm in 800 × 600 is limited by height, and
            // the two asserts below check centring plus a margin of at least 10 px.
            NcPreview.GetTransform(info.MinX, info.MinY, info.MaxX, info.MaxY, 800, 600, out s, out bx, out by);
            Assert.Equal(400, bx + (info.MaxX - info.MinX) * s / 2, 3);
            Assert.Equal(300, by - (info.MaxY - info.MinY) * s / 2, 3);
            Assert.True(by - (info.MaxY - info.MinY) * s >= 10 && by <= 590);

            // 竖放：圆弧顶 (150,200) 画在 SourceToScreen 算出的位置；横放：u = y − MinY，v = MaxX − x
            Assert.True(Inked(Render(d, false), bx + (150 - info.MinX) * s, by - (200 - info.MinY) * s));
            // For the rotated view the extents are swapped, giving a 330 wide and 380 high
            // drawing.
            NcPreview.GetTransform(0, 0, info.MaxY - info.MinY, info.MaxX - info.MinX, 800, 600, out s, out bx, out by);
            // For the arc top (150,200): u = 200 − 10 = 190 and v = 390 − 150 = 240.
            double u = 200 - info.MinY, v = info.MaxX - 150;
            Assert.True(Inked(Render(r, false), bx + u * s, by - v * s));
            // 横放的红框：源矩形左边 x = X0 落在屏幕上边 v = MaxX − X0
            Bitmap box = Render(r, true);
            // Probes the box's top edge at its horizontal middle: u = 60 + 75 − 10 = 125, v = 390
            // − 60 = 330.
            Color c = box.GetPixel((int)Math.Round(bx + (Y0 + H / 2 - info.MinY) * s), (int)Math.Round(by - (info.MaxX - X0) * s));
            // The box is drawn in red, so this pixel needs high red and low green.
            Assert.True(c.R > 200 && c.G < 120, c.ToString());
        }

        // 裁剪页：打开 NC，填宽高和原点，竖放裁一次、横放裁一次，读输出目录里的新文件
        [Fact]
        public void CropPage_OpenThenCropUprightAndTurned()
        {
            using (FormRun run = new FormRun())
            {
                run.Open(_src);
                // 380 × 330 comes from the envelope 10..390 × 10..340, and both tools are listed.
                Assert.StartsWith("源尺寸 380 × 330 mm　换刀文件 T1+T2", run.Get<Label>("_lblInfo").Text);
                // Both crops use the same box; only the orientation differs.
                string[] up = CropAt(run, "bl", false), turned = CropAt(run, "bl", true);
                Assert.Equal(new[] { "裁剪完成", "裁剪完成" }, run.Titles.ToArray());
                // A successful crop stores the width and height in Cfg as strings.
                Assert.Equal("200", run.Cfg.LastCropW);
                Assert.Equal("150", run.Cfg.LastCropH);
                // 竖放保留源文件的行，只平移 XY；圆弧起点 (100,150) 平移到新原点
                Assert.Equal(Head, up.Take(Head.Length).ToArray());
                Assert.Equal(Tail, up.Skip(up.Length - Tail.Length).ToArray());
                // Upright keeps the source line's spacing: (100,150) minus the bottom-left origin
                // (60,60) gives (40,90).
                Assert.Contains("G0 X40.000 Y90.000", up);
                // 横放用源文件自己的头尾，转 90°：新 X = 框内 y，新 Y = W − 框内 x；(100,150) → (90,160)
                Assert.Equal(Head, turned.Take(Head.Length).ToArray());
                Assert.Equal(Tail, turned.Skip(turned.Length - Tail.Length).ToArray());
                // Turned output is written compactly: X = 150 − 60 = 90 and Y = 200 − (100 − 60) =
                // 160.
                Assert.Contains("G0X90.000Y160.000", turned);
            }
        }

        [Fact]
        public void CropPage_EachOriginCorner_PutsTheCutsInThatQuadrant()
        {
            using (FormRun run = new FormRun())
            {
                run.Open(_src);
                foreach (bool rot in new[] { false, true })
                {
                    // Turning swaps the box, so the output spans 150 × 200.
                    double w = rot ? H : W, h = rot ? W : H;
                    int moves = -1;
                    foreach (string corner in new[] { "bl", "br", "tl", "tr" })
                    {
                        string[] lines = CropAt(run, corner, rot);
                        // A right corner puts X in [−w,0] and a top corner puts Y in [−h,0];
                        // bottom-left keeps both ranges positive.
                        double x0 = corner.EndsWith("r") ? -w : 0, y0 = corner.StartsWith("t") ? -h : 0;
                        AssertInside(lines, x0, x0 + w, y0, y0 + h);
                        // 原点只平移，快移和切削一条都不少
                        int n = lines.Count(l => Regex.IsMatch(l, "^G[0-3].*[XY]"));
                        // The first corner sets the count that every other corner must match, for
                        // each orientation.
                        if (moves < 0) moves = n;
                        Assert.True(moves == n, corner + (rot ? " 横放" : " 竖放") + ": " + n + " ≠ " + moves);
                    }
                }
                // 保持原坐标：切削写源坐标（竖放的快移不收进框）
                AssertInside(CropAt(run, "keep", false).Where(l => !l.StartsWith("G0")).ToArray(), X0, X0 + W, Y0, Y0 + H);
            }
        }

        [Fact]
        public void CropPage_ClipsAtTheBoxEdge_KeepsFeedToolChangeAndInsideArc()
        {
            string[] a, b;
            using (FormRun run = new FormRun())
            {
                run.Open(_src);
                a = CropAt(run, "bl", false);
                b = CropAt(run, "bl", true);
            }
            // 横线 y=80 从 x=20 切到 380：进出框都停在框边 x=0 / x=200（横放后 Y=200 / Y=0）
            Assert.Contains("G0X0.000Y20.000", a);
            Assert.Contains(a, l => l.StartsWith("G1X200.000Y20.000"));
            Assert.Contains("G0X20.000Y200.000", b);
            Assert.Contains(b, l => l.StartsWith("G1X20.000Y0.000"));
            // 斜线 (50,50)→(350,250) 从框底 y=60 进：(65,60) → (5,0)
            Assert.Contains("G0X5.000Y0.000", a);
            Assert.Contains("G0X0.000Y195.000", b);

            foreach (string[] f in new[] { a, b })
            {
                // 进框后重建的切削回到源文件的进给：没有一条切削按下刀进给 F3000 / F2000 走
                double feed = 0;
                foreach (string l in f)
                {
                    Match m = Regex.Match(l, "F([0-9]+)");
                    if (m.Success) feed = double.Parse(m.Groups[1].Value);
                    if (Regex.IsMatch(l, "^G[1-3].*[XY]")) Assert.True(feed >= 8000, l + " 按 F" + feed + " 走");
                }
                // 换刀：第二把刀的刀号段在第一把刀的切削之后保留
                int t2 = Array.IndexOf(f, "T2");
                Assert.True(t2 > Head.Length, "T2 丢了");
                // T2 is followed by M03 S16000 and then G43 H2, so the tool-change block must keep
                // its order.
                Assert.Equal("G43 H2", f[t2 + 2]);
                Assert.Contains(f.Take(t2), l => l.StartsWith("G1X"));
                // 跨框的 G3 不保留为圆弧
                Assert.DoesNotContain(f, l => l.StartsWith("G3"));
            }

            // 整段在框内的 G2 保留为圆弧，下刀深度先到 -2
            int ia = Array.FindIndex(a, l => l.StartsWith("G2"));
            Assert.Equal("G2 X140.000 Y90.000 I50 J0 F9000", a[ia]);
            Assert.Contains("Z-2", a[ia - 1]);
            // Turned, (140,90) becomes X 90, Y 200 − 140 = 60, and the Z-2 depth is written on the
            // arc line itself.
            Assert.Contains(b, l => l.StartsWith("G2X90.000Y60.000Z-2.000"));
        }

        // 负 R 圆弧取大弧；竖放：抬刀后才到框里的孔，孔带深度/R 面/进给，框外的孔不写，浅下刀行带 XY 照写；
        // 横放：螺旋下刀的整圆先下到起点高度
        [Fact]
        public void CropPage_NegativeRArcHolesShallowEntryAndHelix()
        {
            // Contains a negative-R arc, a move that descends from Z2 while cutting, drilled holes
            // at x=100, 280 and 200, and a full-circle helix around (170,180) entered from Z0.5.
            string src = Path.Combine(_dir, "孔.nc");
            File.WriteAllLines(src, new[] {
                "T1", "M03 S18000", "G17", "G0 Z50", "G0 X10 Y10", "G1 Z-1 F3000", "G1 X300 Y10 F9000", "G1 X300 Y300",
                "G1 X200 Y290", "G2 X220 Y290 R-13", "G0 Z10", "G0 X100 Y100", "G1 X120 Y100 Z2 F9000", "G1 X140 Y100 Z-1",
                "G0 Z10", "G81 X100 Y150 Z-5 R2 F1500", "X280 Y150", "X200 Y150", "G80",
                "G0 Z10", "G0 X150 Y180", "G0 Z0.5", "G2 X150 Y180 Z-1 I20 J0 F9000", "G0 Z50", "M05", "M30" }, Gbk);
            using (FormRun run = new FormRun())
            {
                run.Open(src);
                // 圆心 (210,298.3) 的大弧顶到 Y311.3
                Assert.True(run.Get<NcInfo>("_info").MaxY > 311);
                string[] up = CropAt(run, "bl", false), turned = CropAt(run, "bl", true);
                // The hole at (100,150) shifts to (40,90) and keeps Z, R and F; the hole at x=280
                // lies outside x ≤ 260 and is dropped.
                Assert.Contains("G81X40.000Y90.000Z-5.000R2.000F1500", up);
                Assert.Contains("G81X140.000Y90.000", up);
                Assert.Equal(2, up.Count(l => l.StartsWith("G81")));
                // The line just before the first hole is the source's G0 Z10 retract.
                Assert.Equal("G0 Z10", up[Array.FindIndex(up, l => l.StartsWith("G81")) - 1]);
                // (100,100)→(120,100) is inside the box, so it is written with local coordinates
                // (60,40) and its source spacing and Z kept.
                Assert.Contains("G1 X60.000 Y40.000 Z2 F9000", up);
                int helix = Array.FindIndex(turned, l => l.StartsWith("G2"));
                // The descent to the start height uses the tool's plunge feed of F3000.
                Assert.StartsWith("G1Z0.500F3000", turned[helix - 1]);
            }
        }

        // 打开失败（格式不对、文件不存在、没有切削）各有提示；已打开的文件照样能裁
        [Fact]
        public void CropPage_FailedOpen_KeepsTheLoadedFileCroppable()
        {
            // Contains no cutting moves, so opening it loads nothing that can be cropped.
            string empty = Path.Combine(_dir, "空.nc");
            File.WriteAllLines(empty, new[] { "%", "G0 Z50", "M30", "%" });
            using (FormRun run = new FormRun())
            {
                Button crop = run.Get<Button>("_btnCrop");
                run.Open(empty);
                Assert.False(crop.Enabled);
                run.Open(_src);
                run.Open(Path.Combine(_dir, "纹样.eng"));
                run.Open(Path.Combine(_dir, "没有.nc"));
                run.Open(empty);
                // Order of the boxes: empty file, unsupported extension, missing file, empty file
                // again.
                Assert.Equal(new[] { "肌理裁剪", "不支持的格式", "肌理裁剪", "肌理裁剪" }, run.Titles.ToArray());
                Assert.Contains("没有识别到切削指令", run.Texts[3]);
                // The file loaded in between stays active, and cropping it still fits the 200 ×
                // 150 box.
                Assert.True(crop.Enabled);
                AssertInside(CropAt(run, "bl", false), 0, W, 0, H);
            }
        }

        // 像用户那样填裁剪页：框按竖放、左下角原点填（源文件从 (10,10) 起，显示坐标 = 源坐标 − 10），
        // 再选方向和新原点，点「裁剪并生成 NC」，读回新文件
        static string[] CropAt(FormRun run, string corner, bool rotate)
        {
            // Both combos go back to index 0 first so that the fields are entered in the upright,
            // bottom-left frame; only then are the requested orientation and corner chosen.
            ComboBox dir = run.Get<ComboBox>("_cmbDir"), origin = run.Get<ComboBox>("_cmbOrigin");
            dir.SelectedIndex = 0;
            origin.SelectedIndex = 0;
            run.Get<NumericUpDown>("_numW").Value = (decimal)W;
            run.Get<NumericUpDown>("_numH").Value = (decimal)H;
            run.Get<NumericUpDown>("_numX0").Value = (decimal)(X0 - 10);
            run.Get<NumericUpDown>("_numY0").Value = (decimal)(Y0 - 10);
            dir.SelectedIndex = rotate ? 1 : 0;
            origin.SelectedIndex = Array.IndexOf(new[] { "bl", "br", "tl", "tr", "keep" }, corner);
            // Titles before the crop are skipped, so only the box raised by this crop is checked.
            int before = run.Titles.Count;
            run.Crop();
            Assert.Equal("裁剪完成", run.Titles[before]);
            // The output file name is whatever the form proposed in _txtName, read from the
            // configured output folder.
            return File.ReadAllLines(Path.Combine(run.Cfg.ResolvedOutputDir, run.Get<TextBox>("_txtName").Text), Gbk);
        }

        // 切削和快移行的 X/Y 都在范围内（容差 0.001），至少有一行切削
        static void AssertInside(string[] lines, double x0, double x1, double y0, double y1)
        {
            int cuts = 0;
            foreach (string l in lines)
            {
                if (!Regex.IsMatch(l, "^G[0-3]")) continue;
                if (Regex.IsMatch(l, "^G[1-3].*[XY]")) cuts++;
                // The pattern matches both "X40.000" and "X 40.000" styles; I, J and R values are
                // not checked.
                foreach (Match m in Regex.Matches(l, "([XY])(-?[0-9.]+)"))
                {
                    double v = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    bool x = m.Groups[1].Value == "X";
                    Assert.True(v >= (x ? x0 : y0) - 0.001 && v <= (x ? x1 : y1) + 0.001, l);
                }
            }
            // An output without any cut would otherwise pass every range check.
            Assert.True(cuts > 0);
        }

        static Bitmap Render(NcPreview.NcDrawData d, bool box)
        {
            Bitmap bmp = new Bitmap(800, 600);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                // With box set, only the crop rectangle is drawn, in d's orientation.
                if (box) NcPreview.DrawCropBox(g, d.MinX, d.MinY, d.MaxX, d.MaxY, X0, Y0, W, H, 800, 600, d.Rotated);
                else NcPreview.DrawPaths(g, d, 800, 600);
            }
            return bmp;
        }

        // 该点 3×3 邻域内有画上的深色像素
        static bool Inked(Bitmap bmp, double x, double y)
        {
            // A 3×3 window absorbs rounding of the line position; a brightness under 0.8 counts as
            // ink against the white background.
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                    if (bmp.GetPixel((int)Math.Round(x) + i, (int)Math.Round(y) + j).GetBrightness() < 0.8f) return true;
            return false;
        }
    }
}
