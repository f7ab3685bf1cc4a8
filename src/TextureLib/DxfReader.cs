/*
 * Turns the outlines in a DXF drawing into PartItem shapes for nesting. TryRead pairs each
 * group-code line with the value line after it and converts LWPOLYLINE, POLYLINE/VERTEX, LINE,
 * CIRCLE and ARC entities into point chains. MergeChains joins chains whose ends meet into closed
 * loops, and Simplify cleans each loop. FilterFramesAndHoles then uses Inside and PointInPoly to
 * drop two kinds of shape: a board frame that encloses all other shapes (when there are at least
 * three), and any shape lying inside another kept one. The survivors are rebased to local
 * coordinates, with positions measured from the frame's corner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
namespace TextureLib
{
    // 读 DXF 外形文件，把轮廓变成可排的零件
    public static class DxfReader
    {
        /// <summary>
        /// On failure error holds the reason: an unreadable file, fewer than four lines, no
        /// supported entity, or no loop of usable size. parts is assigned on every path.
        /// </summary>
        public static bool TryRead(string path, out List<PartItem> parts, out string error)
        {
            parts = new List<PartItem>();
            error = "";
            string[] lines;
            try { lines = File.ReadAllLines(path, Encoding.Default); }
            catch (Exception ex) { error = "读不了文件：" + ex.Message; return false; }
            if (lines.Length < 4) { error = "不是 DXF 文件"; return false; }

            // 成对解析
            var pairs = new List<KeyValuePair<int, string>>();
            // Code and value sit on consecutive lines, so the loop steps by two. A pair whose code
            // line isn't an integer is skipped without breaking the pairing.
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                string c = lines[i].Trim(), v = lines[i + 1];
                int code;
                if (!int.TryParse(c, NumberStyles.Integer, CultureInfo.InvariantCulture, out code)) continue;
                pairs.Add(new KeyValuePair<int, string>(code, v.Trim()));
            }

            var chains = new List<List<PtD>>();
            List<PtD> cur = null;
            int idx = 0;
            // Each entity starts at a code-0 pair naming its type. start..end spans its data pairs
            // up to the next code 0.
            while (idx < pairs.Count)
            {
                if (pairs[idx].Key != 0) { idx++; continue; }
                string type = pairs[idx].Value.ToUpperInvariant();
                int start = ++idx;
                int end = start;
                while (end < pairs.Count && pairs[end].Key != 0) end++;

                if (type == "LWPOLYLINE")
                {
                    cur = new List<PtD>();
                    // Each code 20 adds a vertex, using the latest code 10 as X, or 0 if none came
                    // before. The closed flag isn't read, because MergeChains closes loops later.
                    double lx = 0, ly = 0; bool hasY = false;
                    for (int k = start; k < end; k++)
                    {
                        int code = pairs[k].Key; string v = pairs[k].Value;
                        if (code == 10) { lx = D(v); hasY = false; }
                        else if (code == 20) { ly = D(v); hasY = true; }
                        if (hasY && code == 20)
                        {
                            cur.Add(new PtD(lx, ly));
                            hasY = false;
                        }
                    }
                    if (cur.Count >= 2) chains.Add(cur);
                    cur = null;
                }
                else if (type == "POLYLINE")
                {
                    cur = new List<PtD>();
                    // VERTEX entities follow the POLYLINE up to SEQEND. Scanning therefore starts
                    // at end, and idx is set past SEQEND (or to the first other entity) rather
                    // than to end.
                    int j = end;
                    while (j < pairs.Count)
                    {
                        if (pairs[j].Key != 0) { j++; continue; }
                        string ent = pairs[j].Value.ToUpperInvariant();
                        if (ent == "VERTEX")
                        {
                            int vs = j + 1, ve = vs;
                            while (ve < pairs.Count && pairs[ve].Key != 0) ve++;
                            double lx = 0, ly = 0; bool hx = false, hy = false;
                            for (int k = vs; k < ve; k++)
                            {
                                int code = pairs[k].Key;
                                if (code == 10) { lx = D(pairs[k].Value); hx = true; }
                                else if (code == 20) { ly = D(pairs[k].Value); hy = true; }
                            }
                            if (hx && hy) cur.Add(new PtD(lx, ly));
                            j = ve;
                        }
                        else if (ent == "SEQEND")
                        {
                            int after = j + 1; while (after < pairs.Count && pairs[after].Key != 0) after++;
                            j = after; break;
                        }
                        else break;
                    }
                    if (cur.Count >= 2) chains.Add(cur);
                    cur = null;
                    idx = j; continue;
                }
                else if (type == "LINE")
                {
                    double sx = 0, sy = 0, ex = 0, ey = 0;
                    for (int k = start; k < end; k++)
                    {
                        int code = pairs[k].Key;
                        if (code == 10) sx = D(pairs[k].Value);
                        else if (code == 20) sy = D(pairs[k].Value);
                        else if (code == 11) ex = D(pairs[k].Value);
                        else if (code == 21) ey = D(pairs[k].Value);
                    }
                    chains.Add(new List<PtD> { new PtD(sx, sy), new PtD(ex, ey) });
                }
                else if (type == "CIRCLE" || type == "ARC")
                {
                    double cx = 0, cy = 0, r = 0, a1 = 0, a2 = 360;
                    for (int k = start; k < end; k++)
                    {
                        int code = pairs[k].Key;
                        if (code == 10) cx = D(pairs[k].Value);
                        else if (code == 20) cy = D(pairs[k].Value);
                        else if (code == 40) r = D(pairs[k].Value);
                        else if (code == 50) a1 = D(pairs[k].Value);
                        else if (code == 51) a2 = D(pairs[k].Value);
                    }
                    if (r <= 0) { idx = end; continue; }
                    if (type == "CIRCLE") { a1 = 0; a2 = 360; }
                    // Arcs run counter-clockwise from code 50 to code 51 in degrees. An end at or
                    // below the start wraps, so 350 to 10 becomes 350 to 370.
                    if (a2 <= a1) a2 += 360;
                    double arcLen = Math.Abs((a2 - a1) * Math.PI / 180.0) * r;
                    // Segments target 2% of the radius but are at least 0.5 long, and the count is
                    // clamped to 24..240. Example: a full circle of radius 10 is 62.83 long, and a
                    // step of 0.5 gives 126 segments. Radius 100 gives 315, clamped to 240.
                    int seg = (int)Math.Ceiling(arcLen / Math.Max(0.5, r * 0.02));
                    if (seg < 24) seg = 24; if (seg > 240) seg = 240;
                    var pts = new List<PtD>();
                    for (int k = 0; k <= seg; k++)
                    {
                        double a = (a1 + (a2 - a1) * k / seg) * Math.PI / 180.0;
                        pts.Add(new PtD(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
                    }
                    chains.Add(pts);
                }
                idx = end;
            }

            if (chains.Count == 0) { error = "DXF 里没有找到轮廓线（支持多段线/直线/圆/弧）"; return false; }

            // 自动接边：把首尾连在一起的线拼成封闭环
            var merged = MergeChains(chains);
            int n = 0;
            foreach (var ch in merged)
            {
                var pts = Simplify(ch);
                if (pts.Count < 3) continue;
                double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
                foreach (var p in pts) { if (p.X < minx) minx = p.X; if (p.Y < miny) miny = p.Y; if (p.X > maxx) maxx = p.X; if (p.Y > maxy) maxy = p.Y; }
                double w = maxx - minx, h = maxy - miny;
                // Outlines under 1 unit wide or high are skipped, including collinear loops of
                // zero height.
                if (w < 1 || h < 1) continue;
                var it = new PartItem();
                it.Name = "DXF-" + (++n);
                it.W = w; it.H = h; it.Qty = 1;
                // Poly stays in drawing coordinates here. Both it and the name are rewritten after
                // filtering.
                it.Poly = pts; it.PosX = minx; it.PosY = miny; it.HasPos = true; // 让切图时按实际位置裁
                parts.Add(it);
            }
            if (parts.Count == 0) { error = "轮廓都太小或没闭合"; return false; }

            // 过滤整板外框和嵌套在外框里的孔，只保留要排的零件
            double frameMinX, frameMinY;
            parts = FilterFramesAndHoles(parts, out frameMinX, out frameMinY);
            if (parts.Count == 0) { error = "只找到板材外框和内孔，没有可排的零件"; return false; }
            double selMinX = frameMinX, selMinY = frameMinY;
            // Renumbers the kept parts from 1 and shifts each outline so its box starts at (0,0).
            // PosX/PosY become the box's offset from the frame corner, or from the parts' combined
            // minimum when there is no frame. Example: corner (100,50) and part minimum (130,80)
            // give 30, 30.
            for (int i = 0; i < parts.Count; i++)
            {
                var it = parts[i]; it.Name = "DXF-" + (i + 1);
                double minx = double.MaxValue, miny = double.MaxValue;
                foreach (var p in it.Poly) { if (p.X < minx) minx = p.X; if (p.Y < miny) miny = p.Y; }
                var shifted = new List<PtD>(it.Poly.Count);
                foreach (var p in it.Poly) shifted.Add(new PtD(p.X - minx, p.Y - miny));
                it.Poly = shifted;
                it.PosX = minx - selMinX; it.PosY = miny - selMinY; it.HasPos = true;
            }
            return true;
        }

        // 判断有没有整板外框和嵌套的孔
        static double _frameArea = 0;
        /// <summary>
        /// inside[i,j] means part j lies within part i. With at least three parts, a part
        /// containing every other one is a board frame: it is removed, and the largest such frame
        /// supplies the origin. Kept parts lying inside another kept part are then removed as
        /// holes. If nothing survives, the input comes back with a NaN origin.
        /// </summary>
        static List<PartItem> FilterFramesAndHoles(List<PartItem> src, out double frameMinX, out double frameMinY)
        {
            frameMinX = double.NaN; frameMinY = double.NaN;
            int n = src.Count;
            if (n == 0) return src;
            var inside = new bool[n, n];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    if (i == j) continue;
                    // A part smaller than j in either direction can't contain it, so the polygon
                    // test is skipped for that pair.
                    if (src[i].W < src[j].W || src[i].H < src[j].H) continue;
                    inside[i, j] = Inside(src[i], src[j]);
                }
            }
            var remove = new bool[n];
            for (int i = 0; i < n; i++)
            {
                int contained = 0;
                for (int j = 0; j < n; j++) if (j != i && inside[i, j]) contained++;
                // With only two nested shapes, the outer is kept as a part and the inner is
                // dropped as its hole. Example: a frame around two parts gives n = 3, and the
                // frame contains both, which is n − 1.
                if (contained >= n - 1 && n >= 3)
                {
                    remove[i] = true;
                    double minx = double.MaxValue, miny = double.MaxValue;
                    foreach (var p in src[i].Poly) { if (p.X < minx) minx = p.X; if (p.Y < miny) miny = p.Y; }
                    if (double.IsNaN(frameMinX) || src[i].W * src[i].H > _frameArea)
                    {
                        frameMinX = minx; frameMinY = miny; _frameArea = src[i].W * src[i].H;
                    }
                }
            }
            for (int j = 0; j < n; j++)
            {
                if (remove[j]) continue;
                for (int i = 0; i < n; i++)
                {
                    if (i == j || remove[i]) continue;
                    if (inside[i, j]) { remove[j] = true; break; }
                }
            }
            var kept = new List<PartItem>();
            for (int i = 0; i < n; i++) if (!remove[i]) kept.Add(src[i]);
            if (kept.Count == 0) { frameMinX = double.NaN; frameMinY = double.NaN; return src; }
            if (double.IsNaN(frameMinX))
            {
                double minx = double.MaxValue, miny = double.MaxValue;
                foreach (var it in kept) foreach (var p in it.Poly) { if (p.X < minx) minx = p.X; if (p.Y < miny) miny = p.Y; }
                frameMinX = minx; frameMinY = miny;
            }
            return kept;
        }

        /// <summary>
        /// Samples about a dozen vertices of small, stepping by Count/12 (at least 1). Each sampled
        /// vertex must be inside big or within tol of its edge. tol is 0.2% of big's shorter side,
        /// at least 0.2; for example, big 500 by 300 gives tol 0.6.
        /// </summary>
        static bool Inside(PartItem big, PartItem small)
        {
            if (big.Poly == null || small.Poly == null) return false;
            double tol = Math.Max(0.2, Math.Min(big.W, big.H) * 0.002);
            for (int i = 0; i < small.Poly.Count; i += Math.Max(1, small.Poly.Count / 12))
            {
                if (!PointInPoly(big.Poly, small.Poly[i].X, small.Poly[i].Y, tol)) return false;
            }
            return true;
        }

        static bool PointInPoly(List<PtD> poly, double x, double y, double tol)
        {
            // Even-odd crossing test: each edge that straddles the horizontal line through y and
            // crosses it to the right of x toggles inside.
            bool inside = false;
            int cnt = poly.Count;
            for (int i = 0, j = cnt - 1; i < cnt; j = i++)
            {
                double xi = poly[i].X, yi = poly[i].Y, xj = poly[j].X, yj = poly[j].Y;
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi + 1e-12) + xi) inside = !inside;
            }
            if (inside) return true;
            // Points on or just outside big's outline, within tol of an edge, still count as
            // inside.
            for (int i = 0, j = cnt - 1; i < cnt; j = i++)
            {
                if (DistToSeg(x, y, poly[j].X, poly[j].Y, poly[i].X, poly[i].Y) <= tol) return true;
            }
            return false;
        }

        static double DistToSeg(double px, double py, double x1, double y1, double x2, double y2)
        {
            double dx = x2 - x1, dy = y2 - y1;
            double len2 = dx * dx + dy * dy;
            // Projection parameter, clamped to the segment. Example: point (5,3) and segment
            // (0,0)-(10,0) give t 0.5, nearest point (5,0) and distance 3.
            double t = len2 < 1e-12 ? 0 : ((px - x1) * dx + (py - y1) * dy) / len2;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            double nx = x1 + dx * t, ny = y1 + dy * t;
            return Math.Sqrt((px - nx) * (px - nx) + (py - ny) * (py - ny));
        }

        // 把首尾相连的线段拼起来
        static List<List<PtD>> MergeChains(List<List<PtD>> src)
        {
            // Takes the first pooled chain and keeps attaching any pooled chain whose head or tail
            // lies within 0.5 of its own head or tail. This stops when the chain closes or nothing
            // fits. The input chains are extended in place.
            var pool = new List<List<PtD>>(src);
            var result = new List<List<PtD>>();
            while (pool.Count > 0)
            {
                List<PtD> cur = pool[0]; pool.RemoveAt(0);
                bool grow = true;
                while (grow && pool.Count > 0)
                {
                    grow = false;
                    PtD head = cur[0], tail = cur[cur.Count - 1];
                    bool closed = Near(head, tail, 0.5);
                    if (closed) break;
                    for (int i = 0; i < pool.Count; i++)
                    {
                        var other = pool[i];
                        PtD oh = other[0], ot = other[other.Count - 1];
                        // Each case appends or prepends the other chain, reversed when its
                        // matching end faces away, and skips the shared point. Example: tail
                        // (10,0) with chain (10,0)→(10,5) appends (10,5).
                        if (Near(tail, oh, 0.5)) { for (int k = 1; k < other.Count; k++) cur.Add(other[k]); pool.RemoveAt(i); grow = true; break; }
                        if (Near(tail, ot, 0.5)) { for (int k = other.Count - 2; k >= 0; k--) cur.Add(other[k]); pool.RemoveAt(i); grow = true; break; }
                        if (Near(head, ot, 0.5)) { for (int k = other.Count - 2; k >= 0; k--) cur.Insert(0, other[k]); pool.RemoveAt(i); grow = true; break; }
                        if (Near(head, oh, 0.5)) { for (int k = 1; k < other.Count; k++) cur.Insert(0, other[k]); pool.RemoveAt(i); grow = true; break; }
                    }
                }
                // An open chain of three or more points is closed by repeating its first point. A
                // lone two-point LINE is dropped.
                if (cur.Count >= 3 && Near(cur[0], cur[cur.Count - 1], 0.5)) result.Add(cur);
                else if (cur.Count >= 3) { cur.Add(cur[0]); result.Add(cur); }
            }
            return result;
        }

        /// <summary>
        /// Per-axis test, not Euclidean distance: points 0.5 apart on both axes (about 0.71 apart)
        /// count as near.
        /// </summary>
        static bool Near(PtD a, PtD b, double tol)
        {
            return Math.Abs(a.X - b.X) <= tol && Math.Abs(a.Y - b.Y) <= tol;
        }

        // 把点列整理干净：去掉重复点，闭合轮廓只留一个终点
        static List<PtD> Simplify(List<PtD> src)
        {
            var pts = new List<PtD>();
            foreach (var p in src)
            {
                if (pts.Count > 0)
                {
                    var last = pts[pts.Count - 1];
                    if (Math.Abs(last.X - p.X) < 1e-6 && Math.Abs(last.Y - p.Y) < 1e-6) continue;
                }
                pts.Add(p);
            }
            if (pts.Count > 1)
            {
                var first = pts[0]; var last = pts[pts.Count - 1];
                // The closing point is removed only when it matches the first within 1e-9. Loops
                // closed by MergeChains within 0.5 therefore keep both points.
                if (Math.Abs(first.X - last.X) < 1e-9 && Math.Abs(first.Y - last.Y) < 1e-9)
                    pts.RemoveAt(pts.Count - 1);
            }
            return pts;
        }

        /// <summary>
        /// Returns 0 for unparseable text. Parsing uses the invariant culture, so '.' is the
        /// decimal mark.
        /// </summary>
        static double D(string s) { double v; double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v); return v; }
        static int I(string s) { int v; int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v); return v; }
    }
}
