using System;
using System.Collections.Generic;
using System.Drawing;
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
        static readonly Encoding Gbk = Encoding.GetEncoding(936);
        // 源文件：10..390 × 10..340（上边那段 G2 弧鼓到 Y340）；框 60..260 × 60..210
        const double X0 = 60, Y0 = 60, W = 200, H = 150;
        static readonly string[] Head = { "%", "(T1 D6 平底刀)", "T1", "M03 S18000", "G17", "G43 H1", "G0 Z50" };
        static readonly string[] Tail = { "G0 Z50", "M05", "M30", "%" };
        static readonly string[] Body = {
            "G0 X10 Y10", "G0 Z5", "G1 Z-1 F3000", "G1 X390 Y10 F9000", "G1 X390 Y290", "G1 X10 Y290", "G1 X10 Y10",
            "G0 Z5", "G0 X100 Y150", "G1 Z-2 F3000", "G2 X200 Y150 I50 J0 F9000", "G3 X300 Y150 R50", "G1 X300 Y250",
            "G0 Z5", "G0 X150 Y290", "G1 Z-1 F3000", "G2 X250 Y290 R50 F9000",
            "G0 Z5", "G0 X20 Y40", "G1 Z-1.5 F3000", "G1 X380 F9000", "G1 Y60", "G1 X20", "G1 Y80", "G1 X380",
            "G0 Z50", "M05", "T2", "M03 S16000", "G43 H2", "G0 Z50", "G0 X50 Y50", "G0 Z5", "G1 Z-0.5 F2000", "G1 X350 Y250 F8000" };

        readonly string _dir = Path.Combine(Path.GetTempPath(), "croptests_" + Guid.NewGuid().ToString("N"));
        readonly string _src;

        public CropTests()
        {
            Directory.CreateDirectory(_dir);
            _src = Path.Combine(_dir, "纹样.nc");
            File.WriteAllLines(_src, Head.Concat(Body).Concat(Tail).ToArray(), Gbk);
        }

        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        [Fact]
        public void Open_AnalyzeAndPrepare_DrawTheToolpathsWhereTheViewMapsThem()
        {
            NcInfo info = NcEngine.Analyze(_src);
            Assert.True(info.Ok);
            Assert.Equal(new[] { 1, 2 }, info.Tools.ToArray());
            Assert.Equal(340, info.MaxY, 6);
            NcPreview.NcDrawData d = NcPreview.Prepare(_src, false, 30000);
            NcPreview.NcDrawData r = NcPreview.Prepare(_src, true, 30000);
            // 包络与 Analyze 一致（含圆弧采样），两种方向都有切削和快移折线
            foreach (var dd in new[] { d, r })
            {
                Assert.Equal(new[] { info.MinX, info.MinY, info.MaxX, info.MaxY }, new[] { dd.MinX, dd.MinY, dd.MaxX, dd.MaxY });
                Assert.NotEmpty(dd.Segs);
                Assert.NotEmpty(dd.Rapids);
            }

            // 在 800×600 画面里适配并居中，留边
            double s, bx, by;
            NcPreview.GetTransform(info.MinX, info.MinY, info.MaxX, info.MaxY, 800, 600, out s, out bx, out by);
            Assert.Equal(400, bx + (info.MaxX - info.MinX) * s / 2, 3);
            Assert.Equal(300, by - (info.MaxY - info.MinY) * s / 2, 3);
            Assert.True(by - (info.MaxY - info.MinY) * s >= 10 && by <= 590);

            // 竖放：圆弧顶 (150,200) 画在 SourceToScreen 算出的位置；横放：u = y − MinY，v = MaxX − x
            Assert.True(Inked(Render(d, false), bx + (150 - info.MinX) * s, by - (200 - info.MinY) * s));
            NcPreview.GetTransform(0, 0, info.MaxY - info.MinY, info.MaxX - info.MinX, 800, 600, out s, out bx, out by);
            double u = 200 - info.MinY, v = info.MaxX - 150;
            Assert.True(Inked(Render(r, false), bx + u * s, by - v * s));
            // 横放的红框：源矩形左边 x = X0 落在屏幕上边 v = MaxX − X0
            Bitmap box = Render(r, true);
            Color c = box.GetPixel((int)Math.Round(bx + (Y0 + H / 2 - info.MinY) * s), (int)Math.Round(by - (info.MaxX - X0) * s));
            Assert.True(c.R > 200 && c.G < 120, c.ToString());
        }

        [Fact]
        public void Crop_Upright_CropOnlyKeepsSourceHeadTailAndStartsAtTheCorner()
        {
            string dst = Path.Combine(_dir, "竖放.nc");
            CropResult res = NcEngine.CropOnly(_src, dst, Options("bl", false));
            Assert.True(res.Ok, res.Error);
            string[] lines = File.ReadAllLines(dst, Gbk);
            Assert.Equal(Head, lines.Take(Head.Length).ToArray());
            Assert.Equal(Tail, lines.Skip(lines.Length - Tail.Length).ToArray());
            AssertInside(dst, 0, W, 0, H);
            Assert.Contains("G0 X40.000 Y90.000", lines);   // 圆弧起点 (100,150) 平移到新原点
        }

        [Fact]
        public void Crop_Rotated_CropTurnsTheBoxWithSourceHeadTail()
        {
            string dst = Path.Combine(_dir, "横放.nc");
            CropOptions o = Options("bl", true);
            List<string> head, tail;
            NcEngine.SplitHeadTail(_src, out head, out tail);
            o.HeadLines = head; o.TailLines = tail;
            CropResult res = NcEngine.Crop(_src, dst, o);
            Assert.True(res.Ok, res.Error);
            Assert.True(res.VerifyOk, res.VerifyMessage);
            Assert.Equal(2, res.ToolSections);
            string[] lines = File.ReadAllLines(dst, Gbk);
            Assert.Equal(Head, lines.Take(Head.Length).ToArray());
            Assert.Equal(Tail, lines.Skip(lines.Length - Tail.Length).ToArray());
            // 转 90°：新 X = 框内 y，新 Y = W − 框内 x；(100,150) → (90,160)
            AssertInside(dst, 0, H, 0, W);
            Assert.Contains("G0X90.000Y160.000", lines);
        }

        [Fact]
        public void Crop_EachOriginCorner_PutsTheCutsInThatQuadrant()
        {
            foreach (bool rot in new[] { false, true })
            {
                double w = rot ? H : W, h = rot ? W : H;
                int moves = -1;
                foreach (string corner in new[] { "bl", "br", "tl", "tr" })
                {
                    string dst = Path.Combine(_dir, corner + rot + ".nc");
                    CropResult res = rot ? NcEngine.Crop(_src, dst, Options(corner, true)) : NcEngine.CropOnly(_src, dst, Options(corner, false));
                    Assert.True(res.Ok, res.Error);
                    double x0 = corner.EndsWith("r") ? -w : 0, y0 = corner.StartsWith("t") ? -h : 0;
                    AssertInside(dst, x0, x0 + w, y0, y0 + h);
                    // 原点只平移，快移和切削一条都不少
                    int n = File.ReadAllLines(dst, Gbk).Count(l => Regex.IsMatch(l, "^G[0-3].*[XY]"));
                    if (moves < 0) moves = n;
                    Assert.True(moves == n, corner + (rot ? " 横放" : " 竖放") + ": " + n + " ≠ " + moves);
                }
            }
            // 保持原坐标：写源坐标
            string keep = Path.Combine(_dir, "keep.nc");
            Assert.True(NcEngine.Crop(_src, keep, Options("keep", false)).Ok);
            AssertInside(keep, X0, X0 + W, Y0, Y0 + H);
        }

        [Fact]
        public void Crop_ClipsAtTheBoxEdge_KeepsToolChangeAndInsideArc()
        {
            string only = Path.Combine(_dir, "only.nc"), full = Path.Combine(_dir, "full.nc");
            Assert.True(NcEngine.CropOnly(_src, only, Options("bl", false)).Ok);
            Assert.True(NcEngine.Crop(_src, full, Options("bl", false)).Ok);
            string[] a = File.ReadAllLines(only, Gbk), b = File.ReadAllLines(full, Gbk);

            // 横线 y=80 从 x=20 切到 380：进出框都停在框边 x=0 / x=200
            Assert.Contains("G0X0.000Y20.000", a);
            Assert.Contains("G1X200.000Y20.000", a);
            Assert.Contains("G0X0.000Y20.000", b);
            Assert.Contains(b, l => l.StartsWith("G1X200.000Y20.000"));
            // 斜线 (50,50)→(350,250) 从框底 y=60 进：(65,60) → (5,0)
            Assert.Contains("G0X5.000Y0.000", a);
            Assert.Contains("G0X5.000Y0.000", b);

            // 换刀：第二把刀的刀号段在第一把刀的切削之后保留
            foreach (string[] f in new[] { a, b })
            {
                int t2 = Array.IndexOf(f, "T2");
                Assert.True(t2 > Head.Length, "T2 丢了");
                Assert.Equal("G43 H2", f[t2 + 2]);
                Assert.Contains(f.Take(t2), l => l.StartsWith("G1X"));
            }

            // 整段在框内的 G2 保留为圆弧，下刀深度先到 -2；跨框的 G3 不保留为圆弧
            int ia = Array.FindIndex(a, l => l.StartsWith("G2"));
            Assert.Equal("G2 X140.000 Y90.000 I50 J0 F9000", a[ia]);
            Assert.Contains("Z-2", a[ia - 1]);
            Assert.Contains(b, l => l == "G2X140.000Y90.000Z-2.000I50.000J0.000F9000");
            Assert.DoesNotContain(a, l => l.StartsWith("G3"));
            Assert.DoesNotContain(b, l => l.StartsWith("G3"));
        }

        // StartCrop 的做法：框、新原点、方向；设备带源文件自己的局部抬刀、下刀和走刀进给
        CropOptions Options(string corner, bool rotate)
        {
            NcInfo info = NcEngine.Analyze(_src);
            DeviceCfg dev = new DeviceCfg();
            dev.LocalSafeZ = info.LocalSafeZ; dev.PlungeF = info.PlungeF; dev.CutF = info.CutF;
            return new CropOptions { X0 = X0, Y0 = Y0, W = W, H = H, OriginCorner = corner, Rotate90 = rotate, Device = dev };
        }

        // 切削和快移行的 X/Y 都在范围内（容差 0.001），至少有一行切削
        static void AssertInside(string path, double x0, double x1, double y0, double y1)
        {
            int cuts = 0;
            foreach (string l in File.ReadAllLines(path, Gbk))
            {
                if (!Regex.IsMatch(l, "^G[0-3]")) continue;
                if (Regex.IsMatch(l, "^G[1-3].*[XY]")) cuts++;
                foreach (Match m in Regex.Matches(l, "([XY])(-?[0-9.]+)"))
                {
                    double v = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    bool x = m.Groups[1].Value == "X";
                    Assert.True(v >= (x ? x0 : y0) - 0.001 && v <= (x ? x1 : y1) + 0.001, Path.GetFileName(path) + ": " + l);
                }
            }
            Assert.True(cuts > 0);
        }

        static Bitmap Render(NcPreview.NcDrawData d, bool box)
        {
            Bitmap bmp = new Bitmap(800, 600);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                if (box) NcPreview.DrawCropBox(g, d.MinX, d.MinY, d.MaxX, d.MaxY, X0, Y0, W, H, 800, 600, d.Rotated);
                else NcPreview.DrawPaths(g, d, 800, 600);
            }
            return bmp;
        }

        // 该点 3×3 邻域内有画上的深色像素
        static bool Inked(Bitmap bmp, double x, double y)
        {
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                    if (bmp.GetPixel((int)Math.Round(x) + i, (int)Math.Round(y) + j).GetBrightness() < 0.8f) return true;
            return false;
        }
    }
}
