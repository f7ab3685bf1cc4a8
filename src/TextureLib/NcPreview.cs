using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;

namespace TextureLib
{
    /// <summary>
    /// 刀路矢量预览：读一遍 NC，记下切削/快移折线，按窗口大小现场绘制。
    /// 包络与 NcEngine.Analyze 同一规则；横放坐标系与界面一致：u = y − MinY，v = MaxX − x。
    /// </summary>
    public static class NcPreview
    {
        const int Margin = 24;   // 预览四周留白（像素），给裁剪框把手和原点标记

        public class NcDrawData
        {
            // 折线点相对画面原点（竖放为 MinX,MinY；横放为 0,0）
            public List<PointF[]> Segs = new List<PointF[]>();     // 切削 G1/G2/G3
            public List<PointF[]> Rapids = new List<PointF[]>();   // 快移 G0
            public double MinX, MinY, MaxX, MaxY;                  // 源坐标包络（同 Analyze）
            public bool Rotated;
        }

        /// <summary>
        /// maxSegs：预览最多保留的点数（大约的线段数）。超出时每条折线按等距抽点，首尾保留，
        /// 这样几十万行的肌理刀路拖框、缩放时也不卡。
        /// </summary>
        public static NcDrawData Prepare(string path, bool rotated, int maxSegs)
        {
            NcDrawData d = new NcDrawData();
            d.Rotated = rotated;
            List<List<PointF>> runs = new List<List<PointF>>();
            List<bool> runRapid = new List<bool>();
            List<PointF> cur = null;
            bool curRapid = false;
            int modalG = -1, modalDrill = 0;
            double x = 0, y = 0;
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            long total = 0;
            using (StreamReader sr = new StreamReader(path, Encoding.GetEncoding(936), false, 1 << 20))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    NcEngine.Mot m;
                    if (!NcEngine.ParseLine(line, ref modalG, ref modalDrill, out m)) continue;
                    double nx = m.HasX ? m.X : x, ny = m.HasY ? m.Y : y;
                    bool moved = nx != x || ny != y;
                    if (m.Drill > 0 || (m.G >= 1 && m.G <= 3))
                    {
                        // 包络：切削/钻孔终点，圆弧另按 Analyze 的 36 等分采样
                        if (nx < minX) minX = nx; if (nx > maxX) maxX = nx;
                        if (ny < minY) minY = ny; if (ny > maxY) maxY = ny;
                    }
                    if (m.Drill > 0) cur = null;
                    else if (m.G >= 1 && m.G <= 3)
                    {
                        double cx = 0, cy = 0, r = 0, a0 = 0, sweep = 0;
                        if (m.G >= 2) NcEngine.ArcGeom(x, y, nx, ny, m.G, m.HasR ? m.R : double.NaN, m.HasI, m.I, m.HasJ, m.J, out cx, out cy, out r, out a0, out sweep);
                        bool arc = r >= 1e-9;
                        if (moved || arc)
                        {
                            if (cur == null || curRapid) { cur = new List<PointF>(); cur.Add(new PointF((float)x, (float)y)); runs.Add(cur); runRapid.Add(false); curRapid = false; total++; }
                            if (arc)
                            {
                                for (int k = 1; k < 36; k++)
                                {
                                    double a = a0 + sweep * ((double)k / 36), ax = cx + r * Math.Cos(a), ay = cy + r * Math.Sin(a);
                                    if (ax < minX) minX = ax; if (ax > maxX) maxX = ax;
                                    if (ay < minY) minY = ay; if (ay > maxY) maxY = ay;
                                    cur.Add(new PointF((float)ax, (float)ay)); total++;
                                }
                            }
                            cur.Add(new PointF((float)nx, (float)ny)); total++;
                        }
                    }
                    else if (m.G == 0 && moved)
                    {
                        if (cur == null || !curRapid) { cur = new List<PointF>(); cur.Add(new PointF((float)x, (float)y)); runs.Add(cur); runRapid.Add(true); curRapid = true; total++; }
                        cur.Add(new PointF((float)nx, (float)ny)); total++;
                    }
                    x = nx; y = ny;
                }
            }
            if (minX == double.MaxValue) { minX = maxX = minY = maxY = 0; }
            d.MinX = minX; d.MaxX = maxX; d.MinY = minY; d.MaxY = maxY;
            // 抽点步长：总点数超过 maxSegs 时每 step 个点留一个
            long step = (maxSegs > 0 && total > maxSegs) ? (total + maxSegs - 1) / maxSegs : 1;
            for (int i = 0; i < runs.Count; i++)
            {
                List<PointF> run = runs[i];
                List<PointF> keep = new List<PointF>();
                for (int j = 0; j < run.Count; j++)
                {
                    if (j % step != 0 && j != run.Count - 1) continue;
                    PointF p = run[j];
                    // 换到画面坐标：竖放 (x−MinX, y−MinY)，横放 (y−MinY, MaxX−x)
                    keep.Add(rotated ? new PointF((float)(p.Y - minY), (float)(maxX - p.X)) : new PointF((float)(p.X - minX), (float)(p.Y - minY)));
                }
                (runRapid[i] ? d.Rapids : d.Segs).Add(keep.ToArray());
            }
            return d;
        }

        public static void DrawPaths(Graphics g, NcDrawData d, int w, int h)
        {
            double sw = d.MaxX - d.MinX, sh = d.MaxY - d.MinY;
            double scale, bx, by;
            if (d.Rotated) GetTransform(0, 0, sh, sw, w, h, out scale, out bx, out by);
            else GetTransform(d.MinX, d.MinY, d.MaxX, d.MaxY, w, h, out scale, out bx, out by);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float pw = 1f / ZoomOf(g);
            using (Pen rapid = new Pen(Color.FromArgb(205, 212, 224), pw))
            using (Pen cut = new Pen(Color.FromArgb(46, 92, 160), pw))
            {
                DrawRuns(g, rapid, d.Rapids, scale, bx, by);
                DrawRuns(g, cut, d.Segs, scale, bx, by);
            }
        }

        static void DrawRuns(Graphics g, Pen pen, List<PointF[]> runs, double scale, double bx, double by)
        {
            foreach (PointF[] run in runs)
            {
                if (run.Length < 2) continue;
                PointF[] pts = new PointF[run.Length];
                for (int i = 0; i < run.Length; i++) pts[i] = new PointF((float)(bx + run[i].X * scale), (float)(by - run[i].Y * scale));
                g.DrawLines(pen, pts);
            }
        }

        // 外层已按缩放倍数变换时，线宽除以倍数，屏幕上保持一样粗
        static float ZoomOf(Graphics g)
        {
            using (Matrix mx = g.Transform) return Math.Max(0.000001f, mx.Elements[0]);
        }

        public static void DrawCropBox(Graphics g, double minX, double minY, double maxX, double maxY, double x0, double y0, double w, double h, int pw, int ph, bool rotated)
        {
            double scale, bx, by;
            // 画面坐标下的框：竖放即源坐标；横放 u = y − MinY，v = MaxX − x
            double l, b, r, t;
            if (rotated)
            {
                GetTransform(0, 0, maxY - minY, maxX - minX, pw, ph, out scale, out bx, out by);
                l = y0 - minY; r = y0 + h - minY; b = maxX - x0 - w; t = maxX - x0;
            }
            else
            {
                GetTransform(minX, minY, maxX, maxY, pw, ph, out scale, out bx, out by);
                l = x0 - minX; r = x0 + w - minX; b = y0 - minY; t = y0 + h - minY;
            }
            RectangleF rc = RectangleF.FromLTRB((float)(bx + l * scale), (float)(by - t * scale), (float)(bx + r * scale), (float)(by - b * scale));
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(24, 230, 40, 40)))
            using (Pen pen = new Pen(Color.FromArgb(230, 40, 40), 2f / ZoomOf(g)))
            {
                g.FillRectangle(fill, rc);
                g.DrawRectangle(pen, rc.X, rc.Y, rc.Width, rc.Height);
            }
        }

        /// <summary>
        /// 把范围 minX..maxX × minY..maxY 等比放进 w×h 的画面，四周留白、居中。
        /// 屏幕坐标：px = baseX + (x − minX)·scale，py = baseY − (y − minY)·scale（屏幕 Y 向下）。
        /// </summary>
        public static void GetTransform(double minX, double minY, double maxX, double maxY, int w, int h, out double scale, out double baseX, out double baseY)
        {
            double ex = Math.Max(0.001, maxX - minX), ey = Math.Max(0.001, maxY - minY);
            scale = Math.Min(Math.Max(1, w - 2 * Margin) / ex, Math.Max(1, h - 2 * Margin) / ey);
            baseX = (w - ex * scale) / 2;
            baseY = (h + ey * scale) / 2;
        }
    }
}
