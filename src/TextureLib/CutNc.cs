/*
 * Turns a list of rectangular or polygon parts into one G-code file that cuts their outlines from
 * boards. Build expands quantities with Expand and places the copies with Layout, which packs
 * shelf rows per board or keeps the parts' own positions. For each placement it offsets the
 * outline by the tool radius, splits the depth into passes and walks the loop with ramped entries.
 * Perimeter, Walk, PointAt and NearestOffset all measure position as distance travelled along a
 * closed point list whose last point repeats the first. Header and tail text come from templates
 * in CutOptions, and the file is written in code page 936.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TextureLib
{
    /// <summary>
    /// Plain 2D point; being a value type, lists of it hold copies rather than shared references.
    /// </summary>
    public struct PtD { public double X, Y; public PtD(double x, double y) { X = x; Y = y; } }

    public class PartItem
    {
        public string Name = "";
        /// <summary>
        /// Build cuts 0.1 below Thick. W and H give the rectangle size and, for polygon parts too,
        /// the anchor Build uses to pick the entry point.
        /// </summary>
        public double W, H, Thick = 18;
        public int Qty = 1;
        /// <summary>
        /// Outline in part-local coordinates; Build uses it instead of the W×H rectangle only when
        /// it has at least three points, per IsPoly.
        /// </summary>
        public List<PtD> Poly;
        /// <summary>
        /// When every expanded part has HasPos set, Layout keeps PosX/PosY as given instead of
        /// packing.
        /// </summary>
        public bool HasPos; public double PosX, PosY;
        public bool IsPoly { get { return Poly != null && Poly.Count >= 3; } }
    }

    public class CutOptions
    {
        /// <summary>
        /// Gap separates neighbouring parts and rows; Margin is kept clear on every board edge
        /// during packing.
        /// </summary>
        public double BoardW = 1220, BoardH = 2440, Gap = 8, Margin = 10;
        /// <summary>
        /// StepDown is the depth per pass; SafeZ is the retract height between parts, LocalSafeZ
        /// the height the tool rapids to before feeding down to Z0; both feeds are written rounded
        /// to whole numbers.
        /// </summary>
        public double ToolDia = 6, StepDown = 6, SafeZ = 60, LocalSafeZ = 5, PlungeF = 4000, CutF = 10000;
        public string ToolNo = "1", Spindle = "18000";
        /// <summary>
        /// ExpandTemplate replaces {T}, {S}, {SAFEZ}, {LOCALSAFEZ}, {PLUNGEF} and {CUTF}, and each
        /// template line becomes one output line.
        /// </summary>
        public string HeadTemplate = "T{T}\r\nM03 S{S}\r\nG43 H{T}\r\nG00 Z{SAFEZ}\r\nG17";
        public string TailTemplate = "G00 Z{SAFEZ}\r\nM05\r\nM30";
        public bool Climb = false;
    }

    public class CutResult
    {
        /// <summary>
        /// Placed plus Unplaced equals the expanded part count; Passes counts depth passes written;
        /// Lines counts lines in the written file.
        /// </summary>
        public bool Ok; public int Placed, Unplaced, Passes, Boards; public long Lines;
        public double BoardW, BoardH, UsedRate;
        public string Error = "", Path = "";
    }

    public class Placement
    {
        public PartItem Part;
        /// <summary>
        /// X, Y is where the part origin lands on its board; W and H are the part's own size
        /// without the tool allowance.
        /// </summary>
        public double X, Y, W, H;
        public int Board;
    }

    public static class CutNc
    {
        /// <summary>
        /// Code page 936 encoding for the output file; on .NET Core this needs a code pages
        /// encoding provider registered before this class is first used.
        /// </summary>
        static readonly Encoding Gbk = Encoding.GetEncoding(936);

        /// <summary>
        /// Repeats each part reference Qty times, at least once, so all copies share one PartItem
        /// object; null parts and parts with zero or negative W or H are dropped. Example: Qty 0
        /// gives one copy, Qty 3 gives three.
        /// </summary>
        public static List<PartItem> Expand(List<PartItem> parts)
        {
            List<PartItem> r = new List<PartItem>();
            if (parts == null) return r;
            foreach (PartItem p in parts)
            {
                if (p == null || p.W <= 0 || p.H <= 0) continue;
                int q = p.Qty < 1 ? 1 : p.Qty;
                for (int i = 0; i < q; i++) r.Add(p);
            }
            return r;
        }

        /// <summary>
        /// Shelf packing: parts go tallest first, left to right in rows, each taking its size plus
        /// the tool diameter, and a row is as high as its tallest inflated part. A part that does
        /// not fit starts the next board; when even a fresh board cannot take the next part, it and
        /// every later part stay unplaced. At most 200 boards are filled.
        /// </summary>
        public static List<Placement> Layout(List<PartItem> parts, CutOptions o)
        {
            List<Placement> outP = new List<Placement>();
            if (parts == null || parts.Count == 0) return outP;
            List<PartItem> sorted = new List<PartItem>(parts);
            sorted.Sort(delegate(PartItem a, PartItem b) { return b.H.CompareTo(a.H); });
            double inflate = o.ToolDia / 2.0;

            bool allPos = true;
            foreach (PartItem p in sorted) if (!p.HasPos) { allPos = false; break; }
            // Given positions are used on board 0 with no fit check and no tool allowance.
            if (allPos)
            {
                foreach (PartItem p in sorted)
                {
                    Placement pl = new Placement();
                    pl.Part = p; pl.X = p.PosX; pl.Y = p.PosY; pl.W = p.W; pl.H = p.H; pl.Board = 0;
                    outP.Add(pl);
                }
                return outP;
            }

            int board = 0;
            int i = 0;
            while (i < sorted.Count && board < 200)
            {
                double curX = o.Margin, curY = o.Margin, rowH = 0;
                bool placedAny = false;
                while (i < sorted.Count)
                {
                    PartItem p = sorted[i];
                    double pw = p.W + inflate * 2, ph = p.H + inflate * 2;
                    // Wrap to a new row when the inflated width would pass the right margin.
                    // Example: board 1220, margin 10, tool 6, W 600 gives pw 606; the first part
                    // spans 10 to 616, the next would span 624 to 1230, past 1210, so it wraps.
                    if (curX + pw > o.BoardW - o.Margin + 1e-6)
                    { curX = o.Margin; curY += rowH + o.Gap; rowH = 0; }
                    // A part wider than the board still does not fit after wrapping.
                    if (curY + ph > o.BoardH - o.Margin + 1e-6 || curX + pw > o.BoardW - o.Margin + 1e-6) break;
                    Placement pl = new Placement();
                    pl.Part = p; pl.X = curX; pl.Y = curY; pl.W = p.W; pl.H = p.H; pl.Board = board;
                    outP.Add(pl); placedAny = true;
                    curX += pw + o.Gap;
                    if (ph > rowH) rowH = ph;
                    i++;
                }
                // A fresh board that takes nothing means the next part fits on no board, and i
                // would never advance.
                if (!placedAny) break;
                board++;
            }
            return outP;
        }

        public static CutResult Build(List<PartItem> parts, CutOptions o, string dstPath)
        {
            // A boardOnly of -1 means every board is cut.
            return Build(parts, o, dstPath, -1);
        }

        /// <summary>
        /// Returns Ok false with Error set and writes no file when there are no parts, the tool
        /// diameter is not positive, every part has zero size, nothing fits, or writing fails. With
        /// boardOnly at 0 or above only that board's placements are cut, but counts and UsedRate
        /// still cover every board.
        /// </summary>
        public static CutResult Build(List<PartItem> parts, CutOptions o, string dstPath, int boardOnly)
        {
            CutResult res = new CutResult();
            res.BoardW = o.BoardW; res.BoardH = o.BoardH;
            if (parts == null || parts.Count == 0) { res.Error = "没有零件"; return res; }
            if (o.ToolDia <= 0) { res.Error = "刀径要大于 0"; return res; }
            List<PartItem> all = Expand(parts);
            if (all.Count == 0) { res.Error = "零件尺寸都是 0"; return res; }
            List<Placement> placements = Layout(all, o);
            double rad = o.ToolDia / 2;

            List<PartItem> used = new List<PartItem>();
            for (int i = 0; i < placements.Count; i++) used.Add(placements[i].Part);
            if (placements.Count == 0) { res.Error = "板放不下任何一个零件"; return res; }
            res.Placed = placements.Count;
            res.Unplaced = all.Count - placements.Count;
            int boardCount = 1;
            // Board count is one more than the highest board index among the placements.
            for (int i = 0; i < placements.Count; i++) if (placements[i].Board + 1 > boardCount) boardCount = placements[i].Board + 1;
            res.Boards = boardCount;
            double area = 0;
            for (int i = 0; i < placements.Count; i++) area += placements[i].W * placements[i].H;
            // Net part area, without the tool allowance, over the area of all boards used.
            // Example: two 600×400 parts on one 1220×2440 board give 480000 / 2976800 ≈ 0.161.
            res.UsedRate = area / (o.BoardW * o.BoardH * boardCount);

            StringBuilder sb = new StringBuilder();
            foreach (string h in ExpandTemplate(o.HeadTemplate, o)) { sb.AppendLine(h); }

            int passTotal = 0;
            int lastBoard = -1;
            for (int k = 0; k < placements.Count; k++)
            {
                PartItem p = used[k];
                double x0 = placements[k].X, y0 = placements[k].Y;
                // The offset path is closed and part-local; its closing point is dropped, the rest
                // shifted to the placement, and the loop closed again with its own first point.
                List<PtD> raw = p.IsPoly ? OffsetPoly(p.Poly, rad) : RectPath(p.W, p.H, rad);
                List<PtD> loop = new List<PtD>();
                for (int i = 0; i < raw.Count - 1; i++) loop.Add(new PtD(x0 + raw[i].X, y0 + raw[i].Y));
                loop.Add(loop[0]);

                // Example: Thick 18 and StepDown 6 give a final depth of 18.1; the loop adds 6, 12
                // and 18, then 18.1 is appended, and since 18.1 − 18 is under 30% of a step the 18
                // pass is removed, leaving 6, 12, 18.1.
                double depthT = p.Thick + 0.1;
                List<double> depths = new List<double>();
                for (double z0 = o.StepDown; z0 < depthT - 1e-6; z0 += o.StepDown) depths.Add(z0);
                depths.Add(depthT);
                if (depths.Count >= 2 && depths[depths.Count - 1] - depths[depths.Count - 2] < o.StepDown * 0.3)
                    depths.RemoveAt(depths.Count - 2);
                if (boardOnly >= 0 && placements[k].Board != boardOnly) continue;

                bool firstPart = placements[k].Board != lastBoard;
                // In full output, moving on to another board retracts to SafeZ and writes M00 to
                // pause the program before that board's parts.
                if (firstPart && k > 0 && boardOnly < 0)
                { Emit(sb, "G00 Z" + Num(o.SafeZ)); Emit(sb, "M00"); }
                lastBoard = placements[k].Board;

                double per = Perimeter(loop);
                // Entry is the loop point nearest the middle of the part's right side pushed out
                // by the tool radius, which on a rectangle path lies on the path itself.
                PtD anchor = new PtD(x0 + p.W + rad, y0 + p.H / 2);
                double sOff = NearestOffset(loop, anchor);

                bool first = true;
                double prevCut = 0;
                foreach (double depth in depths)
                {
                    double cutZ = -depth;
                    // Ramp length for a 10° descent: dropping 6 from Z0 takes 6 / tan 10° ≈ 34.03
                    // along the loop. It is kept at least 0.01 and at most 90% of the perimeter,
                    // so one ramp never goes all the way round.
                    double step = (prevCut - cutZ) / Math.Tan(10 * Math.PI / 180);
                    if (step < 0.01) step = 0.01;
                    if (per > 1 && step > per * 0.9) step = per * 0.9;

                    if (first)
                    {
                        // Between parts on the same board the tool retracts before the rapid move;
                        // after a board change that retract was already written.
                        if (k > 0 && !firstPart) Emit(sb, "G00 Z" + Num(o.SafeZ));
                        PtD at = PointAt(loop, sOff);
                        Emit(sb, "G0X" + Num(at.X) + "Y" + Num(at.Y));
                        Emit(sb, "G0Z" + Num(o.LocalSafeZ));
                        // The tool reaches Z0 at the plunge feed, and the first pass ramps down
                        // from there since prevCut starts at 0.
                        Emit(sb, "G1Z0.000F" + Int(o.PlungeF));
                        first = false;
                    }
                    List<PtD> ramp = Walk(loop, sOff, step);
                    bool feedWritten = false;
                    for (int i = 1; i < ramp.Count; i++)
                    {
                        string line = "G1X" + Num(ramp[i].X) + "Y" + Num(ramp[i].Y);
                        // 每点的 Z 按走过的长度下降，拐角的坡也保持 10°
                        line += "Z" + Num(prevCut + (cutZ - prevCut) * Perimeter(ramp.GetRange(0, i + 1)) / step);
                        // CutF is written once per pass, on the first ramp move, and stays modal
                        // for the G1 lines after it.
                        if (!feedWritten) { line += "F" + Int(o.CutF); feedWritten = true; }
                        Emit(sb, line);
                    }
                    // After the ramp, the rest of the loop at full depth brings the tool back to
                    // the ramp start; the overlap then repeats the ramped stretch plus 5 at full
                    // depth, so the wedge left by the slope is cut too.
                    List<PtD> rest = Walk(loop, sOff + step, per - step);
                    for (int i = 1; i < rest.Count; i++) Emit(sb, "G1X" + Num(rest[i].X) + "Y" + Num(rest[i].Y));
                    List<PtD> overlap = Walk(loop, sOff, step + 5);
                    for (int i = 1; i < overlap.Count; i++) Emit(sb, "G1X" + Num(overlap[i].X) + "Y" + Num(overlap[i].Y));
                    // The next pass starts where this overlap ended, so passes follow on without a
                    // retract.
                    sOff = (sOff + step + 5) % per;
                    prevCut = cutZ;
                    passTotal++;
                }
            }

            foreach (string h in ExpandTemplate(o.TailTemplate, o)) { sb.AppendLine(h); }

            try { File.WriteAllText(dstPath, sb.ToString(), Gbk); }
            catch (Exception ex) { res.Error = ex.Message; return res; }
            res.Path = dstPath;
            res.Passes = passTotal;
            // Every line ends with a newline, so the piece after the last one is not a line.
            res.Lines = sb.ToString().Split(new char[] { '\n' }).Length - 1;
            res.Ok = true;
            return res;
        }

        static void Emit(StringBuilder sb, string line)
        {
            sb.AppendLine(line);
        }

        /// <summary>
        /// Projects target onto each segment, clamped to its ends, and returns the distance along
        /// the loop to the nearest projection; on a tie the earlier segment wins.
        /// </summary>
        static double NearestOffset(List<PtD> loop, PtD target)
        {
            double best = double.MaxValue, bestOff = 0, acc = 0;
            for (int i = 1; i < loop.Count; i++)
            {
                PtD a = loop[i - 1], b = loop[i];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                double t = len < 1e-9 ? 0 : ((target.X - a.X) * dx + (target.Y - a.Y) * dy) / (len * len);
                if (t < 0) t = 0; else if (t > 1) t = 1;
                double cx = a.X + dx * t, cy = a.Y + dy * t;
                double d = (cx - target.X) * (cx - target.X) + (cy - target.Y) * (cy - target.Y);
                if (d < best) { best = d; bestOff = acc + len * t; }
                acc += len;
            }
            return bestOff;
        }

        static double Perimeter(List<PtD> loop)
        {
            double t = 0;
            for (int i = 1; i < loop.Count; i++)
            {
                double dx = loop[i].X - loop[i - 1].X, dy = loop[i].Y - loop[i - 1].Y;
                t += Math.Sqrt(dx * dx + dy * dy);
            }
            return t;
        }

        /// <summary>
        /// Returns the points passed from startDist over length dist: the interpolated start, every
        /// vertex crossed and the interpolated end. The vertex list is repeated four times so a
        /// walk crossing the loop's start continues into the next lap. A zero-length loop gives its
        /// first point, and a zero distance gives only the start point.
        /// </summary>
        static List<PtD> Walk(List<PtD> loop, double startDist, double dist)
        {
            List<PtD> pts = new List<PtD>();
            double per = Perimeter(loop);
            if (per <= 1e-9) { pts.Add(loop[0]); return pts; }
            if (dist <= 1e-6) { pts.Add(PointAt(loop, startDist)); return pts; }
            List<PtD> ext = new List<PtD>();
            for (int rep = 0; rep < 4; rep++)
                for (int i = 0; i < loop.Count - 1; i++) ext.Add(loop[i]);

            // The double modulo also wraps negative distances: −5 on a loop of 100 becomes 95.
            double start = ((startDist % per) + per) % per;
            double end = start + dist;
            double acc = 0; bool started = false;
            for (int i = 1; i < ext.Count; i++)
            {
                PtD a = ext[i - 1], b = ext[i];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                double a0 = acc, a1 = acc + len; acc = a1;
                if (a1 <= start + 1e-9) continue;
                if (!started)
                {
                    double t = len < 1e-9 ? 0 : (start - a0) / len;
                    pts.Add(new PtD(a.X + dx * t, a.Y + dy * t));
                    started = true;
                }
                if (a1 >= end - 1e-9)
                {
                    double t = len < 1e-9 ? 0 : (end - a0) / len;
                    pts.Add(new PtD(a.X + dx * t, a.Y + dy * t));
                    break;
                }
                pts.Add(b);
            }
            return pts;
        }

        /// <summary>
        /// Point at the given distance along the loop after wrapping it into [0, per); a
        /// zero-length loop gives its first point.
        /// </summary>
        static PtD PointAt(List<PtD> loop, double dist)
        {
            double per = Perimeter(loop);
            if (per <= 1e-9) return loop[0];
            dist = ((dist % per) + per) % per;
            double acc = 0;
            for (int i = 1; i < loop.Count; i++)
            {
                PtD a = loop[i - 1], b = loop[i];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (acc + len >= dist - 1e-9)
                {
                    double t = len < 1e-9 ? 0 : (dist - acc) / len;
                    return new PtD(a.X + dx * t, a.Y + dy * t);
                }
                acc += len;
            }
            return loop[0];
        }

        /// <summary>
        /// Rectangle w×h grown by r on every side, closed and counterclockwise in a Y-up frame.
        /// </summary>
        static List<PtD> RectPath(double w, double h, double r)
        {
            return new List<PtD> {
                new PtD(-r, -r), new PtD(w + r, -r), new PtD(w + r, h + r), new PtD(-r, h + r), new PtD(-r, -r) };
        }

        /// <summary>
        /// Grows a polygon outward by r. The sign of the signed area picks which side of each edge
        /// is outside, and each vertex moves along the bisector of its two edge normals by r over
        /// the cosine of the half-angle, capped at 4r. A duplicated closing point is removed first,
        /// vertices beside a zero-length edge are skipped, and the result is closed by repeating
        /// its first point.
        /// </summary>
        public static List<PtD> OffsetPoly(List<PtD> poly, double r)
        {
            List<PtD> p = new List<PtD>(poly);
            if (p.Count > 1)
            {
                PtD a = p[0], b = p[p.Count - 1];
                if (Math.Abs(a.X - b.X) < 1e-9 && Math.Abs(a.Y - b.Y) < 1e-9) p.RemoveAt(p.Count - 1);
            }
            int n = p.Count;
            List<PtD> o = new List<PtD>();
            double area = SignedArea(p);
            double s = area > 0 ? 1 : -1;
            for (int i = 0; i < n; i++)
            {
                PtD prev = p[(i - 1 + n) % n], cur = p[i], next = p[(i + 1) % n];
                double dx1 = cur.X - prev.X, dy1 = cur.Y - prev.Y;
                double dx2 = next.X - cur.X, dy2 = next.Y - cur.Y;
                double l1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
                double l2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);
                if (l1 < 1e-9 || l2 < 1e-9) continue;
                // For a counterclockwise polygon (positive area) the right-hand normal (dy, −dx)
                // points outward; s flips it for clockwise input.
                double nx1 = s * dy1 / l1, ny1 = -s * dx1 / l1;
                double nx2 = s * dy2 / l2, ny2 = -s * dx2 / l2;
                double bx = nx1 + nx2, by = ny1 + ny2;
                double bl = Math.Sqrt(bx * bx + by * by);
                // The normals cancel when the outline turns straight back on itself; the first
                // edge's normal is used then.
                if (bl < 1e-9) { o.Add(new PtD(cur.X + nx1 * r, cur.Y + ny1 * r)); continue; }
                bx /= bl; by /= bl;
                double dotv = bx * nx1 + by * ny1;
                // Example: a square corner gives dotv ≈ 0.707 and scale ≈ 1.414, so both edges end
                // up exactly r away; a dotv of 0.25 or less uses 4.
                double scale = dotv > 0.25 ? 1.0 / dotv : 4.0; if (scale > 4) scale = 4;
                o.Add(new PtD(cur.X + bx * r * scale, cur.Y + by * r * scale));
            }
            if (o.Count > 0) o.Add(o[0]);
            return o;
        }

        /// <summary>
        /// Shoelace formula; positive for a counterclockwise polygon in a Y-up frame.
        /// </summary>
        static double SignedArea(List<PtD> p)
        {
            double a = 0;
            for (int i = 0; i < p.Count; i++)
            {
                PtD c = p[i], d = p[(i + 1) % p.Count];
                a += c.X * d.Y - d.X * c.Y;
            }
            return a / 2;
        }

        /// <summary>
        /// Line endings are normalised to \n before splitting, so a trailing newline yields an
        /// empty last entry that is written as an empty line; {刀注释} and {CUTTER} are removed.
        /// </summary>
        static string[] ExpandTemplate(string tpl, CutOptions o)
        {
            if (string.IsNullOrEmpty(tpl)) return new string[0];
            string t = tpl.Replace("\r\n", "\n").Replace("\r", "\n");
            t = t.Replace("{T}", o.ToolNo).Replace("{S}", o.Spindle)
                 .Replace("{SAFEZ}", Num(o.SafeZ)).Replace("{LOCALSAFEZ}", Num(o.LocalSafeZ))
                 .Replace("{PLUNGEF}", Int(o.PlungeF)).Replace("{CUTF}", Int(o.CutF))
                 .Replace("{刀注释}", "").Replace("{CUTTER}", "");
            return t.Split(new char[] { '\n' });
        }

        public static string Num(double v)
        {
            // Values that would print as zero are forced to 0 so the output never shows -0.000;
            // the invariant culture keeps a dot as the decimal separator.
            if (Math.Abs(v) < 5e-7) v = 0;
            return v.ToString("F3", CultureInfo.InvariantCulture);
        }

        public static string Int(double v)
        {
            // Math.Round rounds halves to even by default, so 2.5 becomes 2 and 3.5 becomes 4.
            return ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
        }
    }
}
