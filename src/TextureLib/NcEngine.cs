/*
 * Scans, crops, rotates and checks NC (G-code) programs, reading and writing them line by line in
 * code page 936. ParseLine is the shared tokenizer: it turns a line into a Mot and carries the
 * modal G and drill codes from line to line, so each pass must feed it lines in file order.
 * Analyze gathers extents, safe heights, most-used feeds and tool numbers. Crop clips cutting
 * moves to a rectangle through ClipSeg, ArcGeom and DiscretizeArc, and buffers them so FlushBlock
 * can regenerate rapids, plunges and feeds from a DeviceProfile; it may then rotate the file, and
 * it runs Verify. CropOnly keeps the source's own lines where it can, holds Z-only lines back
 * until it knows they are needed, and finishes with InsertMidPlunge.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TextureLib
{
    /// <summary>
    /// NC 刀路扫描 / 裁剪 / 头尾合成 / 验证 / 进刀打断。
    /// 流式读写（大文件友好）：裁剪只读写一次，去文件头尾复制几乎瞬间。
    /// </summary>
    public static class NcEngine
    {
        /// <summary>
        /// Tolerance for coordinate comparisons in arc geometry and in Verify.
        /// </summary>
        private const double EPS = 1e-06;

        // ============================================================ 扫描
        public static NcInfo Analyze(string path)
        {
            // Ok ends false, with Error set, for a missing or unreadable file, or when no drill or
            // G1–G3 move was found.
            NcInfo info = new NcInfo();
            if (!File.Exists(path)) { info.Error = "文件不存在"; return info; }
            try
            {
                // Only the first 25 and last 20 lines are kept, so large files are never held
                // whole in memory.
                List<string> head = new List<string>(), tail = new List<string>();
                int modalG = -1, modalDrill = 0;
                double x = 0, y = 0, z = 0;
                long lines = 0, paths = 0;
                double curFeed = double.NaN;
                // safeZraw becomes the highest positive Z of any rapid; localSafeZraw, the highest
                // rapid Z between 0.5 and 29.5. Example: rapids to Z50, Z5 and Z3 give SafeZ 50
                // and LocalSafeZ 5. Without such rapids the results are 30 and 10.
                double safeZraw = double.NaN, localSafeZraw = double.NaN;
                double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
                string cutter = "";
                Dictionary<double, int> plungeHist = new Dictionary<double, int>();
                Dictionary<double, int> cutHist = new Dictionary<double, int>();
                int curTool = 1;
                List<int> toolsFound = new List<int>();

                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                using (StreamReader sr = new StreamReader(fs, Gbk, false, 1 << 20))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        lines++;
                        if (head.Count < 25) head.Add(line);
                        tail.Add(line);
                        if (tail.Count > 20) tail.RemoveAt(0);

                        int tnoLine;
                        // Every T line anywhere in the file adds its number once to Tools, in
                        // order of appearance.
                        if (TryToolNo(line, out tnoLine))
                        {
                            if (!toolsFound.Contains(tnoLine)) toolsFound.Add(tnoLine);
                        }

                        // The first parenthesised text in the file, brackets included, is kept as
                        // the cutter comment.
                        if (cutter == "" && line.IndexOf('(') >= 0)
                        {
                            int p1 = line.IndexOf('(');
                            int p2 = line.IndexOf(')', p1);
                            if (p2 > p1) cutter = line.Substring(p1, p2 - p1 + 1);
                        }

                        Mot m;
                        if (!ParseLine(line, ref modalG, ref modalDrill, out m)) continue;
                        if (m.HasF) curFeed = m.F;
                        if (m.G == 0 && m.HasZ && m.Z > 0) { if (double.IsNaN(safeZraw) || m.Z > safeZraw) safeZraw = m.Z; }
                        if (m.G == 0 && m.HasZ && m.Z > 0.5 && m.Z < 29.5) { if (double.IsNaN(localSafeZraw) || m.Z > localSafeZraw) localSafeZraw = m.Z; }
                        // Axes missing from a line keep their previous values, since G-code words
                        // are modal.
                        double nx = m.HasX ? m.X : x, ny = m.HasY ? m.Y : y, nz = m.HasZ ? m.Z : z;
                        // Only drill and G1–G3 moves count as paths and grow the extents. Rapids
                        // don't, so the box covers cutting only.
                        if (m.Drill > 0)
                        {
                            paths++;
                            if (nx < minX) minX = nx; if (nx > maxX) maxX = nx;
                            if (ny < minY) minY = ny; if (ny > maxY) maxY = ny;
                            if (nz < minZ) minZ = nz; if (nz > maxZ) maxZ = nz;
                        }
                        else if (m.G >= 1 && m.G <= 3)
                        {
                            paths++;
                            if (nx < minX) minX = nx; if (nx > maxX) maxX = nx;
                            if (ny < minY) minY = ny; if (ny > maxY) maxY = ny;
                            if (nz < minZ) minZ = nz; if (nz > maxZ) maxZ = nz;
                            // Arc moves also push the box out to the arc's bulge, not just to its
                            // end point.
                            if (m.G == 2 || m.G == 3)
                                TrackArcBounds(ref minX, ref maxX, ref minY, ref maxY, x, y, nx, ny, m.G, m.HasR ? m.R : double.NaN, m.HasI, m.I, m.HasJ, m.J);
                            // Once a feed has been seen, each cutting move adds to a histogram
                            // keyed by the rounded feed. Z-only moves ending below −0.01 count as
                            // plunges and all others as cuts; BestF later picks the most frequent
                            // value of each.
                            if (!double.IsNaN(curFeed) && m.HasZ && !m.HasX && !m.HasY && nz < -0.01) { double roundedF = Math.Round(curFeed); if (!plungeHist.ContainsKey(roundedF)) plungeHist[roundedF] = 0; plungeHist[roundedF]++; }
                            else if (!double.IsNaN(curFeed)) { double roundedF = Math.Round(curFeed); if (!cutHist.ContainsKey(roundedF)) cutHist[roundedF] = 0; cutHist[roundedF]++; }
                        }
                        x = nx; y = ny; z = nz;
                    }
                }

                // 找刀号
                int tool = curTool;
                // The tool comes from the first head line that is only a T and a number, such as
                // "T3". "T3 M6" doesn't parse here, and with no match the tool stays 1.
                foreach (string hl in head)
                {
                    string t = hl.Trim();
                    if (t.Length >= 2 && (t[0] == 'T' || t[0] == 't'))
                    {
                        string ts = t.Substring(1).Trim();
                        int v;
                        if (int.TryParse(ts, out v)) { tool = v; break; }
                    }
                }
                info.Ok = true;
                info.Lines = lines;
                // An untouched sentinel means nothing was tracked on that axis, and it is reported
                // as 0.
                info.MinX = minX == double.MaxValue ? 0 : minX; info.MaxX = maxX == double.MinValue ? 0 : maxX;
                info.MinY = minY == double.MaxValue ? 0 : minY; info.MaxY = maxY == double.MinValue ? 0 : maxY;
                info.MinZ = minZ == double.MaxValue ? 0 : minZ; info.MaxZ = maxZ == double.MinValue ? 0 : maxZ;
                info.SafeZ = double.IsNaN(safeZraw) ? 30.0 : safeZraw;
                info.LocalSafeZ = double.IsNaN(localSafeZraw) ? 10.0 : localSafeZraw;
                info.PlungeF = BestF(plungeHist, 4000);
                info.CutF = BestF(cutHist, 10000);
                info.Tool = tool;
                if (toolsFound.Count == 0) toolsFound.Add(tool);
                info.Tools = toolsFound;
                info.CutterComment = cutter;
                info.HeadText = string.Join("\r\n", head.ToArray());
                info.TailText = string.Join("\r\n", tail.ToArray());
                if (paths == 0) { info.Ok = false; info.Error = "没有识别到切削指令"; }
            }
            catch (Exception ex) { info.Error = ex.Message; }
            return info;
        }
        private static double BestF(Dictionary<double, int> hist, double dflt)
        {
            // Returns the key with the highest count, keeping the first seen on ties; an empty
            // histogram returns dflt. Example: {8000: 3, 12000: 7} gives 12000.
            double best = dflt; int bestc = -1;
            foreach (KeyValuePair<double, int> kv in hist) if (kv.Value > bestc) { bestc = kv.Value; best = kv.Key; }
            return bestc > 0 ? best : dflt;
        }

        // ============================================================ 裁剪
        public static CropResult Crop(string srcPath, string dstPath, CropOptions o)
        {
            CropResult res = new CropResult();
            Stopwatch sw = Stopwatch.StartNew();
            // Without a device, a default profile is used, so templates and feeds can be read
            // below.
            if (o.Device == null) o.Device = new DeviceProfile();

            if (o.W <= 0 || o.H <= 0) { res.Error = "裁剪尺寸必须大于 0"; return res; }
            if (!File.Exists(srcPath)) { res.Error = "源文件不存在"; return res; }

            try
            {
                string cutter = "";
                using (FileStream fh = new FileStream(srcPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader hr = new StreamReader(fh, Gbk, false, 1 << 16))
                {
                    // Only the first 30 lines are scanned for a parenthesised comment, which fills
                    // {刀注释} and {CUTTER} in the templates.
                    for (int j = 0; j < 30; j++)
                    {
                        string hl = hr.ReadLine();
                        if (hl == null) break;
                        if (cutter == "" && hl.IndexOf('(') >= 0)
                        {
                            int p1 = hl.IndexOf('('), p2 = hl.IndexOf(')', p1);
                            if (p2 > p1) cutter = hl.Substring(p1, p2 - p1 + 1);
                        }
                    }
                }

                // The chosen corner of the rectangle becomes the output origin, and "keep" leaves
                // source coordinates as they are. Example: X0 100, Y0 50, W 300, H 200 with "tr"
                // gives tx 400 and ty 250, so the output spans X −300..0 and Y −200..0.
                string corner = (o.OriginCorner ?? "bl").ToLowerInvariant();
                double X0 = o.X0, Y0 = o.Y0, X1 = o.X0 + o.W, Y1 = o.Y0 + o.H;
                double tx, ty;
                switch (corner)
                {
                    case "br": tx = X1; ty = Y0; break;
                    case "tl": tx = X0; ty = Y1; break;
                    case "tr": tx = X1; ty = Y1; break;
                    case "keep": tx = 0; ty = 0; break;
                    default: tx = X0; ty = Y0; break;
                }

                int modalG = -1, modalDrill = 0;
                double cx = 0, cy = 0, cz = 0;
                List<double[]> block = new List<double[]>();
                long linesIn = 0, linesOut = 0, paths = 0, segIn = 0, segKept = 0;
                double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
                double lastX = double.NaN, lastY = double.NaN, lastZ = double.NaN, curF = double.NaN;
                // toolHeadWritten starts true because the first tool's setup lines come before
                // cutting starts and are dropped. toolSections starts at 1 for that tool and grows
                // each time a later tool's head is written.
                int toolSections = 1;
                bool toolHeadWritten = true;
                List<string> toolHead = new List<string>();

                using (FileStream fi = new FileStream(srcPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                using (StreamReader sr = new StreamReader(fi, Gbk, false, 1 << 20))
                using (StreamWriter ws = new StreamWriter(dstPath, false, Gbk, 1 << 20))
                {
                    // HeadLines takes precedence over the device template. Blank template lines
                    // are skipped.
                    if (o.HeadLines != null)
                    {
                        foreach (string l in o.HeadLines) { ws.WriteLine(l); linesOut++; }
                    }
                    else if (o.ApplyHead)
                    {
                        foreach (string l in ExpandTemplate(o.Device.HeadTemplate, o.Device, cutter))
                        {
                            if (l.Length == 0) continue;
                            ws.WriteLine(l); linesOut++;
                        }
                    }

                    bool consumingNonMotion = false;
                    bool started = false;
                    // With TailLines supplied, reading stops after the last cutting line.
                    // LastCutIndex is 0-based and linesIn is 1-based, hence the + 1.
                    int cutIdx = (o.TailLines != null) ? LastCutIndex(srcPath) : -1;
                    for (; ; )
                    {
                        string line = sr.ReadLine();
                        if (line == null) break;
                        linesIn++;
                        if (cutIdx >= 0 && linesIn > cutIdx + 1) break;

                        // A T line after cutting has begun flushes the pending block. It then
                        // starts a new tool head from that T line and the non-motion lines that
                        // follow. WriteToolHead writes this head only once the tool produces
                        // output, so tools with nothing inside the rectangle disappear.
                        if (started && !consumingNonMotion)
                        {
                            int tnoLine;
                            if (TryToolNo(line, out tnoLine))
                            {
                                FlushBlock(ws, block, o, tx, ty, ref paths, ref linesOut, ref minX, ref maxX, ref minY, ref maxY, ref minZ, ref maxZ, ref lastX, ref lastY, ref lastZ, ref curF, toolHead, ref toolHeadWritten, ref toolSections);
                                toolHead.Clear(); toolHead.Add(line.Trim());
                                consumingNonMotion = true;
                                toolHeadWritten = false;
                                continue;
                            }
                        }
                        if (consumingNonMotion)
                        {
                            if (!IsMotionLine(line)) { toolHead.Add(line.TrimEnd()); continue; }
                            consumingNonMotion = false;
                        }

                        Mot m;
                        if (!ParseLine(line, ref modalG, ref modalDrill, out m)) continue;
                        double nx = m.HasX ? m.X : cx, ny = m.HasY ? m.Y : cy, nz = m.HasZ ? m.Z : cz;

                        // << 未开切表头之前一律丢掉 >>
                        if (!started)
                        {
                            // Before the first XY move or drill, lines only update the position,
                            // so the source's setup moves don't reach the output.
                            bool realMove = ((m.HasX || m.HasY) && (m.G == 0 || m.G == 1 || m.G == 2 || m.G == 3)) || m.Drill > 0;
                            if (!realMove) { cx = nx; cy = ny; cz = nz; continue; }
                            started = true;
                        }

                        // A rapid ends the current path: whatever is buffered is written, and the
                        // next cut starts a new path from safe height.
                        if (m.G == 0)
                        {
                            FlushBlock(ws, block, o, tx, ty, ref paths, ref linesOut, ref minX, ref maxX, ref minY, ref maxY, ref minZ, ref maxZ, ref lastX, ref lastY, ref lastZ, ref curF, toolHead, ref toolHeadWritten, ref toolSections);
                            cx = nx; cy = ny; cz = nz;
                        }
                        else if (m.Drill > 0)
                        {
                            // A hole within 0.05 of the rectangle becomes a single translated
                            // cycle line plus G80, written after a flush so order holds. Clearing
                            // last* makes the next segment start with its own rapid.
                            if (nx >= X0 - 0.05 && nx <= X1 + 0.05 && ny >= Y0 - 0.05 && ny <= Y1 + 0.05)
                            {
                                FlushBlock(ws, block, o, tx, ty, ref paths, ref linesOut, ref minX, ref maxX, ref minY, ref maxY, ref minZ, ref maxZ, ref lastX, ref lastY, ref lastZ, ref curF, toolHead, ref toolHeadWritten, ref toolSections);
                                WriteToolHead(ws, toolHead, ref toolHeadWritten, ref linesOut, ref toolSections);
                                string dline = "G" + m.Drill + "X" + Num(nx - tx) + "Y" + Num(ny - ty);
                                if (m.HasZ) dline += "Z" + Num(nz);
                                if (m.HasR) dline += "R" + Num(m.R);
                                if (m.HasF) dline += "F" + Int(m.F);
                                ws.WriteLine(dline); linesOut++;
                                ws.WriteLine("G80"); linesOut++;
                                Track(ref minX, ref maxX, ref minY, ref maxY, ref minZ, ref maxZ, nx - tx, ny - ty, nz);
                                lastX = lastY = lastZ = double.NaN;
                            }
                            cx = nx; cy = ny; cz = nz;
                        }
                        else
                        {
                            if (m.G == 1)
                            {
                                // Lines are clipped in XY, with Z interpolated at the new ends.
                                segIn++;
                                double ax = cx, ay = cy, az = cz, bx = nx, by = ny, bz = nz;
                                double tt0, tt1;
                                if (ClipSeg(ref ax, ref ay, ref az, ref bx, ref by, ref bz, X0, Y0, X1, Y1, out tt0, out tt1))
                                {
                                    segKept++;
                                    block.Add(new double[] { ax, ay, az, bx, by, bz });
                                }
                            }
                            else if (m.G == 2 || m.G == 3)
                            {
                                double geomCx, geomCy, geomR, geomA0, geomSweep;
                                ArcGeom(cx, cy, nx, ny, m.G, m.HasR ? m.R : double.NaN, m.HasI, m.I, m.HasJ, m.J,
                                        out geomCx, out geomCy, out geomR, out geomA0, out geomSweep);
                                if (geomR < 1e-9)
                                {
                                    // 零半径圆弧：实质是个点，按普通线段处理
                                    segIn++;
                                    double zx0 = cx, zy0 = cy, zz0 = cz, zx1 = nx, zy1 = ny, zz1 = nz;
                                    double t0, t1;
                                    if (ClipSeg(ref zx0, ref zy0, ref zz0, ref zx1, ref zy1, ref zz1, X0, Y0, X1, Y1, out t0, out t1))
                                    {
                                        segKept++;
                                        block.Add(new double[] { zx0, zy0, zz0, zx1, zy1, zz1 });
                                    }
                                }
                                else if (ArcInside(cx, cy, nx, ny, geomCx, geomCy, geomR, X0, Y0, X1, Y1))
                                {
                                    // 圆弧完全在矩形内 → 原样保留圆弧类型
                                    segIn++; segKept++;
                                    if (m.HasI || m.HasJ)
                                        block.Add(new double[] { cx, cy, cz, nx, ny, nz, m.G, geomR, 1, m.HasI ? m.I : 0, m.HasJ ? m.J : 0 });
                                    else
                                        block.Add(new double[] { cx, cy, cz, nx, ny, nz, m.G, m.R });
                                }
                                else
                                {
                                    // Arcs that may leave the rectangle are cut into short clipped
                                    // lines instead.
                                    DiscretizeArc(cx, cy, cz, nx, ny, nz, m.G, geomCx, geomCy, geomR, geomA0, geomSweep,
                                                  X0, Y0, X1, Y1, ref segIn, ref segKept, block, o);
                                }
                            }
                            cx = nx; cy = ny; cz = nz;
                        }
                    }
                    FlushBlock(ws, block, o, tx, ty, ref paths, ref linesOut, ref minX, ref maxX, ref minY, ref maxY, ref minZ, ref maxZ, ref lastX, ref lastY, ref lastZ, ref curF, toolHead, ref toolHeadWritten, ref toolSections);

                    if (o.TailLines != null)
                    {
                        foreach (string l in o.TailLines) { ws.WriteLine(l); linesOut++; }
                    }
                    else if (o.ApplyTail)
                    {
                        foreach (string l in ExpandTemplate(o.Device.TailTemplate, o.Device, cutter))
                        {
                            if (l.Length == 0) continue;
                            ws.WriteLine(l); linesOut++;
                        }
                    }
                }

                res.LinesIn = linesIn; res.LinesOut = linesOut; res.Paths = paths; res.SegKept = segKept; res.ToolSections = toolSections;
                res.MinX = minX == double.MaxValue ? 0 : minX; res.MaxX = maxX == double.MinValue ? 0 : maxX;
                res.MinY = minY == double.MaxValue ? 0 : minY; res.MaxY = maxY == double.MinValue ? 0 : maxY;
                res.MinZ = minZ == double.MaxValue ? 0 : minZ; res.MaxZ = maxZ == double.MinValue ? 0 : maxZ;
                sw.Stop();
                res.SecondsUsed = sw.Elapsed.TotalSeconds;

                // An empty result is deleted and reported as an error rather than left as a
                // header-only file.
                if (paths == 0)
                {
                    res.Ok = false;
                    res.Error = "裁剪范围内没有刀路，请检查位置和尺寸";
                    // 清掉空文件
                    try { if (File.Exists(dstPath)) File.Delete(dstPath); } catch { }
                    return res;
                }

                // 过机床 X 轴原点：把整张输出再顺时针转 90°
                // 同步修改返回给 UI 的 bbox（表格）
                if (o.Rotate90 && paths > 0)
                {
                    // The shifts keep the rotated output in the same quadrant as before. The new
                    // box uses the same mapping as RotateLine: new X = old Y − wShift + rShiftX,
                    // new Y = hShift − old X + rShiftY. Example, "bl" with W 300 and H 200: X
                    // 0..300, Y 0..200 becomes X 0..200, Y 0..300. With "tr", −300..0 by −200..0
                    // becomes −200..0 by −300..0.
                    string ic = (o.OriginCorner ?? "bl").ToLowerInvariant();
                    double wShift = (ic == "tl" || ic == "tr") ? -o.H : 0.0;
                    double hShift = (ic == "br" || ic == "tr") ? 0.0 : o.W;
                    double rShiftX = (ic == "br" || ic == "tr") ? -o.H : 0.0;
                    double rShiftY = (ic == "tl" || ic == "tr") ? -o.W : 0.0;
                    RotateOutputFile(dstPath, ic, o.W, o.H, rShiftX, rShiftY);

                    double minYold = res.MinY, maxYold = res.MaxY;
                    double minXold = res.MinX, maxXold = res.MaxX;
                    double newMinX = minYold - wShift + rShiftX;
                    double newMaxX = maxYold - wShift + rShiftX;
                    double newMinY = hShift - maxXold + rShiftY;
                    double newMaxY = hShift - minXold + rShiftY;
                    res.MinX = newMinX; res.MaxX = newMaxX;
                    res.MinY = newMinY; res.MaxY = newMaxY;
                }

                // 自检
                VerifyResult vr = Verify(dstPath, false, 0, 0, 0, 0);
                res.VerifyOk = vr.Ok;
                if (vr.Errors.Count > 0)
                    res.VerifyMessage = "自检警告：" + string.Join("；", vr.Errors.ToArray());
                else
                    res.VerifyMessage = "自检通过 ✓";
                res.Ok = true;
            }
            catch (Exception ex)
            {
                res.Ok = false; res.Error = ex.Message;
                // A partly written output is deleted on any exception.
                try { if (File.Exists(dstPath)) File.Delete(dstPath); } catch { }
                return res;
            }
            return res;
        }

        private static void FlushBlock(StreamWriter ws, List<double[]> block, CropOptions o, double tx, double ty, ref long paths, ref long linesOut, ref double minX, ref double maxX, ref double minY, ref double maxY, ref double minZ, ref double maxZ, ref double lastX, ref double lastY, ref double lastZ, ref double curF, List<string> toolHead, ref bool toolHeadWritten, ref int toolSectionsOut)
        {
            // Writes the buffered segments translated by (tx, ty). A segment that doesn't start
            // where the previous one ended (within 0.0005 in X, Y and Z) opens a new path: a rapid
            // to LocalSafeZ, a rapid to its start, then a G1 plunge at PlungeF unless it is a
            // Z-only line or already at safe height. Cuts carry F only when the feed changes by
            // more than 0.5. After the block the tool returns to LocalSafeZ and connection and
            // feed state are reset, so the next block begins with a rapid.
            if (block.Count == 0) return;
            WriteToolHead(ws, toolHead, ref toolHeadWritten, ref linesOut, ref toolSectionsOut);
            DeviceProfile dev = o.Device;
            foreach (double[] s in block)
            {
                bool isArcSeg = (s.Length >= 8);
                double x0 = s[0] - tx, y0 = s[1] - ty, z0 = s[2], x1 = s[3] - tx, y1 = s[4] - ty, z1 = s[5];
                // A line segment with unchanged XY is a pure Z move. It is written as a feed move
                // at the plunge feed, whether it goes down or up. A full circle also ends where it
                // starts, but it is an arc and gets its plunge.
                bool isRetract = !isArcSeg && (Math.Abs(s[0] - s[3]) < 0.0005 && Math.Abs(s[1] - s[4]) < 0.0005);
                // lastX and lastY are stored in output coordinates, so tx and ty are added back
                // before comparing with the source-coordinate segment.
                bool conn = (!double.IsNaN(lastX) && Math.Abs(s[0] - (lastX + tx)) < 0.0005 && Math.Abs(s[1] - (lastY + ty)) < 0.0005 && Math.Abs(s[2] - lastZ) < 0.0005);
                if (!conn)
                {
                    ws.WriteLine("G0Z" + Num(dev.LocalSafeZ)); linesOut++;
                    ws.WriteLine("G0X" + Num(x0) + "Y" + Num(y0)); linesOut++;
                    curF = double.NaN; paths++;
                    if (!isRetract && Math.Abs(z0 - dev.LocalSafeZ) > 0.001) { ws.WriteLine("G1Z" + Num(z0) + "F" + Int(dev.PlungeF)); linesOut++; curF = dev.PlungeF; }
                }
                string seg;
                if (isArcSeg)
                {
                    // The flag in s[8] selects I/J output; otherwise R is written.
                    if (s.Length >= 11 && s[8] > 0.5)
                    {
                        seg = "G" + (int)s[6] + "X" + Num(x1) + "Y" + Num(y1) + "Z" + Num(z1) + "I" + Num(s[9]) + "J" + Num(s[10]);
                    }
                    else
                    {
                        seg = "G" + (int)s[6] + "X" + Num(x1) + "Y" + Num(y1) + "Z" + Num(z1) + "R" + Num(s[7]);
                    }
                    if (double.IsNaN(curF) || Math.Abs(dev.CutF - curF) > 0.5) { seg += "F" + Int(dev.CutF); curF = dev.CutF; }
                }
                else if (isRetract)
                {
                    seg = "G1Z" + Num(z1) + "F" + Int(dev.PlungeF); curF = dev.PlungeF;
                }
                else
                {
                    seg = "G1X" + Num(x1) + "Y" + Num(y1);
                    if (Math.Abs(z1 - z0) > 0.0005) seg += "Z" + Num(z1);
                    if (double.IsNaN(curF) || Math.Abs(dev.CutF - curF) > 0.5) { seg += "F" + Int(dev.CutF); curF = dev.CutF; }
                }
                ws.WriteLine(seg); linesOut++;
                // The start point and an arc's bulge also feed the box, since the end point alone
                // would miss them.
                if (x0 < minX) minX = x0; if (x0 > maxX) maxX = x0;
                if (y0 < minY) minY = y0; if (y0 > maxY) maxY = y0;
                Track(ref minX, ref maxX, ref minY, ref maxY, ref minZ, ref maxZ, x1, y1, z1);
                if (isArcSeg)
                {
                    bool hasIJ = (s.Length >= 11 && s[8] > 0.5);
                    TrackArcBounds(ref minX, ref maxX, ref minY, ref maxY,
                                   x0, y0, x1, y1, (int)s[6],
                                   hasIJ ? double.NaN : s[7],
                                   hasIJ, hasIJ ? s[9] : 0.0,
                                   hasIJ, hasIJ ? s[10] : 0.0);
                }
                lastX = s[3] - tx; lastY = s[4] - ty; lastZ = s[5];
            }
            // 段末回安全 Z
            ws.WriteLine("G0Z" + Num(dev.LocalSafeZ)); linesOut++;
            block.Clear();
            lastX = lastY = lastZ = double.NaN;
            curF = double.NaN;
        }

        /// <summary>每把刀有实际裁剪段时才写一次原始启刀段(T/S/G0 换刀区),之后不再重复。</summary>
        private static void WriteToolHead(StreamWriter ws, List<string> toolHead, ref bool written, ref long linesOut, ref int sectionsOut)
        {
            // Blank lines are left out. sectionsOut counts every head actually written.
            if (written || toolHead == null || toolHead.Count == 0) return;
            foreach (string tl in toolHead)
            {
                if (tl == null) continue;
                string tr = tl.TrimEnd();
                if (tr.Length == 0) continue;
                ws.WriteLine(tr);
                linesOut++;
            }
            written = true;
            sectionsOut++;
        }

        /// <summary>解析 NC 行中的刀号：T0001 / T1 / T01。返回刀号，未匹配返回 false。</summary>
        private static bool TryToolNo(string line, out int no)
        {
            // Accepts a trimmed line starting with T, then optional spaces or tabs, then digits.
            // Text after the digits is ignored, so "T2 M6" gives 2. A number too large for int
            // returns false.
            no = 0;
            if (string.IsNullOrEmpty(line)) return false;
            string t = line.Trim();
            if (t.Length < 2) return false;
            if (t[0] != 'T' && t[0] != 't') return false;
            int i = 1;
            while (i < t.Length && (t[i] == ' ' || t[i] == '\t')) i++;
            int start = i;
            while (i < t.Length && t[i] >= '0' && t[i] <= '9') i++;
            if (i == start) return false;
            int v;
            if (!int.TryParse(t.Substring(start, i - start), out v)) return false;
            no = v;
            return true;
        }

        public static void SplitHeadTail(string path, out List<string> head, out List<string> tail)
        {
            head = new List<string>();
            tail = new List<string>();
            string[] all;
            try { all = File.ReadAllLines(path, Gbk); } catch { return; }
            // The head is every line before the first line with X or Y. The tail is every line
            // after the last X/Y line in a cutting mode (G1–G3), and the lines between go to
            // neither list. An unreadable file leaves both lists empty; a file with no X/Y line
            // puts every line in the head.
            int firstXY = -1, lastCut = -1;
            int modalG = -1, modalDrill = 0;
            Mot m;
            for (int i = 0; i < all.Length; i++)
            {
                if (!ParseLine(all[i], ref modalG, ref modalDrill, out m)) continue;
                if (!(m.HasX || m.HasY)) continue;
                if (firstXY < 0) firstXY = i;
                if (m.G >= 1 || (m.G < 0 && modalG >= 1)) lastCut = i;
            }
            if (firstXY < 0) { head.AddRange(all); return; }
            // Without a cutting line, the tail starts right after the first X/Y line.
            if (lastCut < 0) lastCut = firstXY;
            for (int i = 0; i < firstXY; i++) head.Add(all[i]);
            for (int i = lastCut + 1; i < all.Length; i++) tail.Add(all[i]);
        }

        /// <summary>最后一条切削运动行号（0 起始；没有则 -1）。</summary>
        public static int LastCutIndex(string path)
        {
            string[] all;
            try { all = File.ReadAllLines(path, Gbk); } catch { return -1; }
            // Drill-cycle lines don't count, since ParseLine leaves both their G and the modal G
            // at −1. Returns −1 for an unreadable file.
            int last = -1, modalG = -1, modalDrill = 0;
            Mot m;
            for (int i = 0; i < all.Length; i++)
            {
                if (!ParseLine(all[i], ref modalG, ref modalDrill, out m)) continue;
                if ((m.HasX || m.HasY) && (m.G >= 1 || (m.G < 0 && modalG >= 1))) last = i;
            }
            return last;
        }

        // ============================================================ 只裁剪，保留所有原始 NC（头/尾/其他刀补结点）
        //   用于：用户先手动剥离头尾，再裁剪时，要求「裁剪动作本身不能改动内容」。
        //   - 切削行改 X/Y，让刀路走到裁剪矩形里
        //   - 矩形外的整条刀路、快速定位行直接丢弃
        //   - 缺的 Z 进给会被自动补成 G1Z<lift>F<VcPlunge>
        //   - 文件头部（刀号 T/主轴 M03/进给 G01）从原文补到裁剪后，避免丢失启动命令
        public static CropResult CropOnly(string srcPath, string dstPath, CropOptions o)
        {
            CropResult res = new CropResult();
            // Corner handling matches Crop. "keep" also turns off the clamping of rapids below.
            double X0 = o.X0, Y0 = o.Y0, X1 = o.X0 + o.W, Y1 = o.Y0 + o.H;
            string corner = (o.OriginCorner ?? "bl").ToLowerInvariant();
            double tx, ty;
            switch (corner)
            {
                case "br": tx = X1; ty = Y0; break;
                case "tl": tx = X0; ty = Y1; break;
                case "tr": tx = X1; ty = Y1; break;
                case "keep": tx = 0; ty = 0; break;
                default: tx = X0; ty = Y0; break;
            }
            bool keep = string.Equals(o.OriginCorner ?? "bl", "keep", StringComparison.OrdinalIgnoreCase);

            int modalG = -1, modalDrill = 0;
            double x = 0, y = 0, cz = 0;
            long linesIn = 0, linesOut = 0, paths = 0;
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
            bool seenXY = false;
            // 记录最近一次抬到正高度的 Z 值，作为深度内抬刀保护的依据
            double lastGoodPlungeZ = double.NaN;
            // The last F seen in the source, reused on rewritten partial cuts.
            double srcF = double.NaN;
            try
            {
                using (FileStream fi = new FileStream(srcPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                using (StreamReader sr = new StreamReader(fi, Gbk, false, 1 << 20))
                using (StreamWriter ws = new StreamWriter(dstPath, false, Gbk, 1 << 20))
                {
                    string line;
                    // Z-only lines met after the first XY move wait here until the next XY move
                    // shows whether the cut is in range. They are then written with it, written
                    // before a copied non-motion line, or discarded along with out-of-range moves.
                    List<string> pendingZ = new List<string>();
                    // The source is parsed an extra time to find where cutting ends.
                    int cutIdx = LastCutIndex(srcPath);
                    while ((line = sr.ReadLine()) != null)
                    {
                        linesIn++;
                        if (cutIdx >= 0 && linesIn > cutIdx + 1) break; // 末行以后丢弃
                        Mot m;
                        bool motion = ParseLine(line, ref modalG, ref modalDrill, out m);
                        if (m.HasF) srcF = m.F;   // 源文件当前的模态进给
                        // ParseLine rejects lines with no motion word, such as M, S or F-only
                        // lines. These are copied after any held Z lines, so their order is kept.
                        if (!motion)
                        {
                            // 普通行：直接拷贝（可能是 G04 P., G9 暂停 等）
                            FlushPendingZ(ws, pendingZ, o, ref linesOut, ref cz);
                            ws.WriteLine(line); linesOut++;
                            continue;
                        }
                        double nx = m.HasX ? m.X : x, ny = m.HasY ? m.Y : y, nz = m.HasZ ? m.Z : cz;
                        bool movesXY = (m.HasX || m.HasY);
                        if (movesXY) seenXY = true;

                        if (m.Drill > 0)
                        {
                            // 钻孔循环：框内（容差 0.05，同 Crop）带孔位的行按原点平移后输出，带上深度/R 面/进给；
                            // 框外的孔不写；其余原样保留
                            if (movesXY)
                            {
                                // Out-of-range holes are omitted; cycle lines without XY are
                                // copied as they are.
                                if (nx >= X0 - 0.05 && nx <= X1 + 0.05 && ny >= Y0 - 0.05 && ny <= Y1 + 0.05)
                                {
                                    // 缓存的抬刀先写出，否则带刀在切深处快移到孔位
                                    FlushPendingZ(ws, pendingZ, o, ref linesOut, ref cz);
                                    ws.WriteLine("G" + m.Drill + "X" + Num(nx - tx) + "Y" + Num(ny - ty) + (m.HasZ ? "Z" + Num(nz) : "") + (m.HasR ? "R" + Num(m.R) : "") + (m.HasF ? "F" + Int(m.F) : ""));
                                    linesOut++; paths++;
                                }
                            }
                            else
                            {
                                ws.WriteLine(line); linesOut++;
                            }
                            x = nx; y = ny; cz = nz;
                            continue;
                        }
                        if (!movesXY)
                        {
                            // A Z-only line above 0.5 records that a safe height has been seen,
                            // which later allows forced lifts.
                            if (m.HasZ && nz > 0.5) lastGoodPlungeZ = nz;
                            // 只有 Z 行：出现过 XY 之后先缓存起来，等下一条 XY 行确定是否在范围内再决定
                            if (m.HasZ && seenXY)
                            {
                                pendingZ.Add(line);
                            }
                            else { ws.WriteLine(line); linesOut++; }
                            x = nx; y = ny; cz = nz;
                            continue;
                        }
                        if (m.G == 0)
                        {
                            double px = nx - tx, py = ny - ty;
                            bool inRange = true;
                            if (!keep)
                            {
                                // Rapids more than 0.001 outside the rectangle in output
                                // coordinates (X0−tx..X1−tx × Y0−ty..Y1−ty, so negative for the
                                // right/top corners) are dropped. Those within the tolerance are
                                // clamped to the edge.
                                double ox0 = X0 - tx, ox1 = X1 - tx, oy0 = Y0 - ty, oy1 = Y1 - ty;
                                if (px < ox0 - 0.001 || py < oy0 - 0.001 || px > ox1 + 0.001 || py > oy1 + 0.001) inRange = false;
                                if (px < ox0) px = ox0; else if (px > ox1) px = ox1;
                                if (py < oy0) py = oy0; else if (py > oy1) py = oy1;
                            }
                            // A dropped rapid also discards the held Z lines, since they belonged
                            // to the move being dropped.
                            if (!inRange)
                            {
                                pendingZ.Clear();
                            }
                            else
                            {
                                FlushPendingZ(ws, pendingZ, o, ref linesOut, ref cz);
                                // 保护：当前仍在深度内时先抬到安全高度
                                if (cz < -0.01 && !double.IsNaN(lastGoodPlungeZ))
                                {
                                    ws.WriteLine("G0Z" + Num(SafeRapid(o))); linesOut++; cz = SafeRapid(o);
                                }
                                ws.WriteLine(RewriteXY(line, px, py)); linesOut++; // 过机床跳步，视作 G0 跳转不计入段数
                            }
                            x = nx; y = ny; cz = nz;
                        }
                        else if (m.G == 1)
                        {
                            double ax0 = x, ay0 = y, az0 = cz, ax1 = nx, ay1 = ny, az1 = nz;
                            double tt0, tt1;
                            if (ClipSeg(ref ax0, ref ay0, ref az0, ref ax1, ref ay1, ref az1, X0, Y0, X1, Y1, out tt0, out tt1))
                            {
                                // t0 and t1 near 0 and 1 mean the whole segment was inside, so the
                                // source line can be reused.
                                bool fullyInside = (tt0 <= 0.0001 && tt1 >= 0.9999);
                                if (!fullyInside)
                                {
                                    // 部分在范围内：快移到裁剪起点后下刀
                                    double plungeZ = az0;
                                    // The first held Z line whose text after Z parses as a number
                                    // gives the plunge depth and isn't repeated. Otherwise the
                                    // plunge goes to the clipped start's Z.
                                    int currentZIdx = -1;
                                    for (int iz = 0; iz < pendingZ.Count; iz++)
                                    {
                                        int pos = pendingZ[iz].ToUpperInvariant().IndexOf('Z');
                                        double pzv;
                                        if (pos >= 0 && double.TryParse(pendingZ[iz].Substring(pos + 1).Trim('F', 'f', ' ', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out pzv))
                                        { plungeZ = pzv; currentZIdx = iz; break; }
                                    }
                                    if (cz < -0.01 && !double.IsNaN(lastGoodPlungeZ))
                                    {
                                        ws.WriteLine("G0Z" + Num(SafeRapid(o))); linesOut++; cz = SafeRapid(o);
                                    }
                                    // A partial cut becomes a rapid to the clipped start, preceded
                                    // by a lift to safe height if still below −0.01. Then come a
                                    // G1 plunge at the device PlungeF (4000 if unset), the other
                                    // held lines, and a G1 to the clipped end carrying the source
                                    // line's Z and the source feed where present.
                                    ws.WriteLine("G0X" + Num(ax0 - tx) + "Y" + Num(ay0 - ty)); linesOut++;
                                    double plungeF = (o.Device != null && o.Device.PlungeF > 0) ? o.Device.PlungeF : 4000;
                                    ws.WriteLine("G1Z" + Num(plungeZ) + "F" + Int(plungeF)); linesOut++;
                                    for (int iz = 0; iz < pendingZ.Count; iz++)
                                        if (iz != currentZIdx) { ws.WriteLine(pendingZ[iz]); linesOut++; }
                                    pendingZ.Clear();
                                    ws.WriteLine("G1X" + Num(ax1 - tx) + "Y" + Num(ay1 - ty) + (m.HasZ ? "Z" + Num(nz) : "") + (double.IsNaN(srcF) ? "" : "F" + Int(srcF)));
                                    linesOut++;
                                }
                                else
                                {
                                    // The held Z lines go first so the cut starts at depth, then
                                    // the source line with only X and Y replaced.
                                    FlushPendingZ(ws, pendingZ, o, ref linesOut, ref cz);
                                    ws.WriteLine(RewriteXY(line, nx - tx, ny - ty)); // 原行，原 Z
                                    linesOut++;
                                }
                                paths++;
                                // Only the clipped end point feeds the box here.
                                Track(ref minX, ref maxX, ref minY, ref maxY, ref minZ, ref maxZ, ax1 - tx, ay1 - ty, nz);
                            }
                            else
                            {
                                pendingZ.Clear();
                            }
                            x = nx; y = ny; cz = nz;
                        }
                        else if (m.G == 2 || m.G == 3)
                        {
                            // 圆弧起点和终点都在范围内才保留
                            bool arcInRange = (x >= X0 - 0.05 && x <= X1 + 0.05 && y >= Y0 - 0.05 && y <= Y1 + 0.05 &&
                                               nx >= X0 - 0.05 && nx <= X1 + 0.05 && ny >= Y0 - 0.05 && ny <= Y1 + 0.05);
                            // Arcs are never split here. An arc is kept whole when both ends lie
                            // within 0.05 of the rectangle, and its I/J or R words pass through
                            // unchanged.
                            if (arcInRange)
                            {
                                // 缓存的下刀 Z 先写出，否则圆弧在空中走
                                FlushPendingZ(ws, pendingZ, o, ref linesOut, ref cz);
                                ws.WriteLine(RewriteXY(line, nx - tx, ny - ty));
                                linesOut++; paths++;
                                Track(ref minX, ref maxX, ref minY, ref maxY, ref minZ, ref maxZ, nx - tx, ny - ty, nz);
                            }
                            else
                            {
                                pendingZ.Clear();
                            }
                            x = nx; y = ny; cz = nz;
                        }
                        else
                        {
                            // 其他指令直接保留
                            ws.WriteLine(line); linesOut++;
                            x = nx; y = ny; cz = nz;
                        }
                    }
                }
                // Runs on the written file once its streams are closed, so deep plunges gain a
                // stop at Z 5 before the source tail is appended.
                InsertMidPlunge(dstPath, 5.0);
                // 补拷原文件中切削末行之后的剩余行
                int lastCutIdx = LastCutIndex(srcPath);
                if (lastCutIdx >= 0)
                {
                    using (FileStream fi = new FileStream(srcPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                    using (StreamReader sr = new StreamReader(fi, Gbk, false, 1 << 20))
                    using (StreamWriter ws = new StreamWriter(dstPath, true, Gbk, 1 << 20))
                    {
                        long rem = 0; string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            rem++;
                            // rem is 1-based and lastCutIdx is 0-based, so copying starts on the line
                            // after the last cut.
                            if (rem <= lastCutIdx + 1) continue;
                            ws.WriteLine(line); linesOut++;
                        }
                    }
                }
            }
            catch (Exception ex) { res.Ok = false; res.Error = ex.Message; return res; }
            res.Ok = true;
            res.LinesIn = linesIn; res.LinesOut = linesOut;
            // Each kept move counts as one segment in this mode.
            res.Paths = paths; res.SegKept = paths;
            res.MinX = minX == double.MaxValue ? 0 : minX; res.MaxX = maxX == double.MinValue ? 0 : maxX;
            res.MinY = minY == double.MaxValue ? 0 : minY; res.MaxY = maxY == double.MinValue ? 0 : maxY;
            res.MinZ = minZ == double.MaxValue ? 0 : minZ; res.MaxZ = maxZ == double.MinValue ? 0 : maxZ;
            return res;
        }

        /// <summary>
        /// Replaces every X and Y number in the line, case-insensitively, with the given value at
        /// three decimals; a line lacking Y stays without Y. Example: "G1 X5 Y7 Z-1" with (1, 2)
        /// becomes "G1 X1.000 Y2.000 Z-1".
        /// </summary>
        private static string RewriteXY(string line, double x, double y)
        {
            // 直接替换行内的 X 与 Y 数值字段
            string res = Regex.Replace(line, @"X\s*-?\d+(?:\.\d*)?", "X" + Num(x), RegexOptions.IgnoreCase);
            res = Regex.Replace(res, @"Y\s*-?\d+(?:\.\d*)?", "Y" + Num(y), RegexOptions.IgnoreCase);
            return res;
        }

        private static bool IsMotionLine(string line)
        {
            // Parses with fresh modal state, so the result depends only on the line. An X, Y or Z
            // word, a G0–G3 or a drill code makes it a motion line.
            int modalG = -1, modalDrill = 0; Mot m;
            return ParseLine(line, ref modalG, ref modalDrill, out m);
        }

        private static void Track(ref double minX, ref double maxX, ref double minY, ref double maxY, ref double minZ, ref double maxZ, double x, double y, double z)
        { if (x < minX) minX = x; if (x > maxX) maxX = x; if (y < minY) minY = y; if (y > maxY) maxY = y; if (z < minZ) minZ = z; if (z > maxZ) maxZ = z; }

        // 计算圆弧（顺时针 G02 或 逆时针 G03，半径 r 带符号）的几何：
        //   返回圆心 (cx,cy)、半径 R、起始极角 a0、圆心角 sweep（弧度，带方向符号）
        //   - r 为负取大弧；r 小于弦长一半时按弦长一半计
        internal static void ArcGeom(double x0, double y0, double x1, double y1, int g, double r,
                                    bool hasI, double iv, bool hasJ, double jv,
                                    out double cx, out double cy, out double R, out double a0, out double sweep)
        {
            double dx = x1 - x0, dy = y1 - y0;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            cx = 0; cy = 0; R = 0; a0 = 0; sweep = 0;
            // I/J take precedence over R when both appear.
            if (hasI || hasJ)
            {
                // I/J 格式：I/J 是圆心相对起点的偏移
                double ii = hasI ? iv : 0.0;
                double jj = hasJ ? jv : 0.0;
                cx = x0 + ii; cy = y0 + jj;
                R = Math.Sqrt(ii * ii + jj * jj);
                if (R < 1e-9)
                {
                    // 圆心与起点重合：零半径弧，按直线处理
                    R = 0; a0 = 0; sweep = 0;
                    return;
                }
                a0 = Math.Atan2(y0 - cy, x0 - cx);
                double a1 = Math.Atan2(y1 - cy, x1 - cx);
                if (dist < 1e-9)
                {
                    // 起终点重合 + 有有效的 I/J 圆心 -> 整圆
                    sweep = (g == 3) ? 2 * Math.PI : -2 * Math.PI;
                }
                else if (g == 3)
                {
                    // G3 sweeps are positive, in (0, 2π]; G2 sweeps are negative. Example: start
                    // (10,0) with I −10 and end (0,10) gives centre (0,0). G3 then sweeps π/2; G2
                    // sweeps −3π/2, the long way round.
                    sweep = a1 - a0; if (sweep <= 0) sweep += 2 * Math.PI;
                }
                else
                {
                    sweep = a0 - a1; if (sweep <= 0) sweep += 2 * Math.PI; sweep = -sweep;
                }
                return;
            }
            // An R-form arc with no radius, or with coincident ends, yields R 0, which callers
            // handle as a line.
            if (double.IsNaN(r) || Math.Abs(r) < 1e-9 || dist < 1e-9)
            {
                R = 0; return;
            }
            R = Math.Abs(r);
            // A radius shorter than half the chord is widened to it. Example: chord 10 with R 4
            // becomes R 5 and h 0, a semicircle.
            if (R < dist / 2 - EPS) R = dist / 2;
            double h = Math.Sqrt(Math.Max(0, R * R - dist * dist / 4));
            bool negR = (r < 0);
            double mx = (x0 + x1) / 2, my = (y0 + y1) / 2;
            // Unit normal to the left of the chord; sign picks which side the centre lies on.
            double nx = -dy / dist, ny = dx / dist;
            double sign = (g == 3) ? 1 : -1;
            if (negR) sign = -sign;
            // Example: (0,0) to (10,0), G3, R 13. Chord is 10, h = √(169 − 25) = 12, normal (0,1),
            // centre (5,12), sweep about +0.79 rad. With R −13 the centre is (5,−12), and the
            // sweep normalised below is already the long way round, about +5.49 rad.
            cx = mx + sign * h * nx;
            cy = my + sign * h * ny;
            a0 = Math.Atan2(y0 - cy, x0 - cx);
            double a1b = Math.Atan2(y1 - cy, x1 - cx);
            if (g == 3)
            {
                sweep = a1b - a0; if (sweep <= 0) sweep += 2 * Math.PI;
            }
            else
            {
                sweep = a0 - a1b; if (sweep <= 0) sweep += 2 * Math.PI; sweep = -sweep;
            }
            // A zero sweep after normalising is treated as a full turn in the arc's direction.
            if (Math.Abs(sweep) < 1e-9) sweep = (g == 3 ? 1 : -1) * 2 * Math.PI;
        }

        // 在圆弧上采样若干点更新 bbox
        private static void TrackArcBounds(ref double minX, ref double maxX, ref double minY, ref double maxY,
                                           double x0, double y0, double x1, double y1, int g,
                                           double r, bool hasI, double iv, bool hasJ, double jv)
        {
            double cx, cy, R, a0, sweep;
            // Samples 35 interior points at equal angle steps; the endpoints are left to the
            // caller. For a full circle the samples are 10° apart, so the box can fall short by at
            // most R·(1 − cos 5°), about 0.4% of R.
            ArcGeom(x0, y0, x1, y1, g, r, hasI, iv, hasJ, jv, out cx, out cy, out R, out a0, out sweep);
            if (R < 1e-9) return;
            const int NS = 36;
            for (int k = 1; k < NS; k++)
            {
                double a = a0 + sweep * ((double)k / NS);
                double x = cx + R * Math.Cos(a), y = cy + R * Math.Sin(a);
                if (x < minX) minX = x; if (x > maxX) maxX = x;
                if (y < minY) minY = y; if (y > maxY) maxY = y;
            }
        }

        // 整段圆弧是否完全在矩形内（整圆包围盒也要在矩形内）
        private static bool ArcInside(double x0, double y0, double x1, double y1,
                                      double ccx, double ccy, double R,
                                      double rx0, double ry0, double rx1, double ry1)
        {
            // Conservative test: both ends must be inside, and the full circle's bounding box must
            // also fit. An arc whose own span fits but whose circle doesn't is still discretised.
            if (!(x0 >= rx0 - EPS && x0 <= rx1 + EPS && y0 >= ry0 - EPS && y0 <= ry1 + EPS)) return false;
            if (!(x1 >= rx0 - EPS && x1 <= rx1 + EPS && y1 >= ry0 - EPS && y1 <= ry1 + EPS)) return false;
            if (R < 1e-9) return false;
            return (ccx - R >= rx0 - 0.001 && ccx + R <= rx1 + 0.001 &&
                    ccy - R >= ry0 - 0.001 && ccy + R <= ry1 + 0.001);
        }

        // 按约 0.25 的弧长步距把圆弧离散成线段，逐段裁剪
        private static void DiscretizeArc(double x0, double y0, double z0, double x1, double y1, double z1,
                                          int g, double ccx, double ccy, double R, double a0, double sweep,
                                          double rx0, double ry0, double rx1, double ry1,
                                          ref long segIn, ref long segKept, List<double[]> block, CropOptions o)
        {
            if (R < 1e-9 || Math.Abs(sweep) < 1e-12) return;
            // The step angle gives about 0.25 of arc length per piece, with the radius floored at
            // 0.1. There are at least 2 and at most 20000 pieces, and Z varies linearly with
            // angle. Example: R 50 and a quarter turn give a step of 0.005 rad and 315 pieces.
            double step = 0.25 / Math.Max(R, 0.1); // 每段对应的角度
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / step));
            if (n > 20000) n = 20000;
            double px = x0, py = y0, pz = z0;
            for (int i = 1; i <= n; i++)
            {
                double tt = (double)i / n;
                double a = a0 + sweep * tt;
                double ax = ccx + R * Math.Cos(a), ay = ccy + R * Math.Sin(a);
                double bz = z0 + (z1 - z0) * tt;
                if (i == n) { ax = x1; ay = y1; bz = z1; } // 强制精确终点
                double qx = px, qy = py, qz = pz, qax = ax, qay = ay, qaz = bz;
                segIn++;
                double t0, t1;
                if (ClipSeg(ref qx, ref qy, ref qz, ref qax, ref qay, ref qaz, rx0, ry0, rx1, ry1, out t0, out t1))
                {
                    segKept++;
                    block.Add(new double[] { qx, qy, qz, qax, qay, qaz });
                }
                px = ax; py = ay; pz = bz;
            }
        }

        // Liang-Barsky 参数式线段裁剪。
        // 输入两端点 (x0,y0,z0)-(x1,y1,z1) 和矩形 [rx0,rx1]×[ry0,ry1]，
        // 输出裁剪后的端点和参数 t（0..1 区间内）；返回是否与矩形相交。
        private static bool ClipSeg(ref double x0, ref double y0, ref double z0, ref double x1, ref double y1, ref double z1, double rx0, double ry0, double rx1, double ry1, out double t0, out double t1)
        {
            // t0 and t1 bound the visible part as fractions of the input segment; the refs change
            // only when it returns true. Example: (−10,5)→(10,5) against 0..20 by 0..10 gives t0
            // 0.5, t1 1 and start (0,5).
            t0 = 0; t1 = 1;
            double dx = x1 - x0, dy = y1 - y0, dz = z1 - z0;
            if (!ClipTest(-dx, x0 - rx0, ref t0, ref t1)) return false;
            if (!ClipTest(dx, rx1 - x0, ref t0, ref t1)) return false;
            if (!ClipTest(-dy, y0 - ry0, ref t0, ref t1)) return false;
            if (!ClipTest(dy, ry1 - y0, ref t0, ref t1)) return false;
            double x0c = x0 + t0 * dx, y0c = y0 + t0 * dy, z0c = z0 + t0 * dz;
            double x1c = x0 + t1 * dx, y1c = y0 + t1 * dy, z1c = z0 + t1 * dz;
            x0 = x0c; y0 = y0c; z0 = z0c;
            x1 = x1c; y1 = y1c; z1 = z1c;
            return true;
        }

        private static bool ClipTest(double p, double q, ref double t0, ref double t1)
        {
            // p < 0 marks an entering edge and raises t0; p > 0 marks a leaving edge and lowers
            // t1. The test fails once the range would be empty.
            if (Math.Abs(p) < 1e-12) return (q >= 0); // 平行：q >= 0 时在内侧
            double tt = q / p;
            if (p < 0)
            {
                if (tt > t1) return false;
                if (tt > t0) t0 = tt;
            }
            else
            {
                if (tt < t0) return false;
                if (tt < t1) t1 = tt;
            }
            return true;
        }

        // ============================================================ 验证
        public static VerifyResult Verify(string path, bool hasRect, double rx0, double ry0, double rx1, double ry1)
        {
            // Checks a finished program: the first 25 lines must hold a T line, M3 or M03, and
            // G17, and M30 must appear anywhere. Errors are rapids to negative Z and XY rapids
            // while below −0.001, listed up to 10, and Ok means no errors. A missing G17, and
            // (when hasRect) cuts more than 0.05 outside the rectangle, are only warnings.
            VerifyResult vr = new VerifyResult();
            if (!File.Exists(path)) { vr.Errors.Add("文件不存在"); return vr; }
            int modalG = -1, modalDrill = 0, lineNo = 0; double x = 0, y = 0, z = 0;
            bool seenT = false, seenM3 = false, seenM30 = false, seenG17 = false;
            long cuts = 0, paths = 0, travelZ = 0, travelXY = 0;
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
            bool afterRapid = false;
            try
            {
                using (FileStream fi = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                using (StreamReader sr = new StreamReader(fi, Gbk, false, 1 << 20))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        lineNo++;
                        string up = line.Trim().ToUpperInvariant();
                        if (lineNo <= 25)
                        {
                            if (up.StartsWith("T")) seenT = true;
                            if (up.Contains("M03") || up.Contains("M3")) seenM3 = true;
                            if (up.Contains("G17")) seenG17 = true;
                        }
                        if (up.Contains("M30")) seenM30 = true;
                        Mot m;
                        if (!ParseLine(line, ref modalG, ref modalDrill, out m)) continue;
                        double nx = m.HasX ? m.X : x, ny = m.HasY ? m.Y : y, nz = m.HasZ ? m.Z : z;
                        bool horiz = (Math.Abs(nx - x) > EPS || Math.Abs(ny - y) > EPS);
                        if (m.G == 0)
                        {
                            if (m.HasZ && nz < -0.001) { travelZ++; if (vr.Errors.Count < 10) vr.Errors.Add("第" + lineNo + "行 快速下刀 Z" + F(nz)); }
                            else if (horiz && z < -0.001) { travelXY++; if (vr.Errors.Count < 10) vr.Errors.Add("第" + lineNo + "行 Z=" + F(z) + " 深度内快移 XY"); }
                            if (horiz) afterRapid = true;
                        }
                        else if (m.G >= 1)
                        {
                            cuts++;
                            // A path is counted at the first horizontal feed after a horizontal
                            // rapid.
                            if (afterRapid && horiz) { paths++; afterRapid = false; }
                            if (nx < minX) minX = nx; if (nx > maxX) maxX = nx;
                            if (ny < minY) minY = ny; if (ny > maxY) maxY = ny;
                            if (nz < minZ) minZ = nz; if (nz > maxZ) maxZ = nz;
                            if (hasRect && (nx < rx0 - 0.05 || nx > rx1 + 0.05 || ny < ry0 - 0.05 || ny > ry1 + 0.05))
                                if (vr.Warnings.Count < 10) vr.Warnings.Add("第" + lineNo + "行 切削越界 (" + F(nx) + "," + F(ny) + ")");
                        }
                        x = nx; y = ny; z = nz;
                    }
                }
            }
            catch (Exception ex) { vr.Errors.Add("读取失败: " + ex.Message); return vr; }
            vr.Lines = lineNo; vr.Cuts = cuts; vr.Paths = paths;
            vr.MinX = minX == double.MaxValue ? 0 : minX; vr.MaxX = maxX == double.MinValue ? 0 : maxX;
            vr.MinY = minY == double.MaxValue ? 0 : minY; vr.MaxY = maxY == double.MinValue ? 0 : maxY;
            vr.MinZ = minZ == double.MaxValue ? 0 : minZ; vr.MaxZ = maxZ == double.MinValue ? 0 : maxZ;
            if (!seenT) vr.Errors.Add("文件头缺少刀号 T");
            if (!seenM3) vr.Errors.Add("文件头缺少主轴启动 M03");
            if (!seenM30) vr.Errors.Add("文件尾缺少 M30");
            if (!seenG17) vr.Warnings.Add("文件头缺少 G17（XY 平面）");
            vr.Ok = (vr.Errors.Count == 0);
            return vr;
        }

        // ============================================================ 进刀打断
        //   读取裁剪好的文件，在切削下刀到 midZ 以下之前插入一行 G1Z<midZ>，
        //   先走到中间高度再继续下刀。
        private static void InsertMidPlunge(string path, double midZ)
        {
            string[] all;
            try { all = File.ReadAllLines(path, Gbk); }
            catch { return; }
            // Works on plain text rather than ParseLine. The G code comes from the line's start or
            // from the last one seen, and Z from the text after the first Z up to a space or F.
            // Example with midZ 5: after G0Z10, "G1Z-3F4000" is preceded by G1Z5.000. No line is
            // inserted when the previous Z is already at or below midZ + 0.001.
            List<string> outList = new List<string>(all.Length + 128);
            int lastG = -1;
            double prevDepthZ = 0;
            bool genDone = false, noted = false;
            for (int idx = 0; idx < all.Length; idx++)
            {
                string line = all[idx];
                string up = line.ToUpperInvariant();
                int zp = up.IndexOf('Z');
                double curZ = 0;
                bool hasZ = (zp >= 0 && double.TryParse(up.Substring(zp + 1).TrimStart().Split(new char[]{' ','F','f'})[0], NumberStyles.Float, CultureInfo.InvariantCulture, out curZ));
                int pg = -1;
                if (up.StartsWith("G01")) pg = 1;
                else if (up.StartsWith("G1")) pg = 1;
                else if (up.StartsWith("G00")) pg = 0;
                else if (up.StartsWith("G0")) pg = 0;
                else if (up.StartsWith("G2")) pg = 2;
                else if (up.StartsWith("G3")) pg = 3;
                if (pg >= 0) lastG = pg;
                bool isCut = (pg == 1) || (pg < 0 && lastG == 1);
                // 只有单纯的 Z 行（不带 X/Y/F）在中间高度之后、板面以上时才省掉；带走刀或进给的行照写
                bool zOnly = up.IndexOfAny(new char[] { 'X', 'Y', 'F' }) < 0;

                // Right after an insertion, Z-only feed lines at or above 0 are left out but still
                // update the last Z. This continues until a Z line that needs no insertion clears
                // genDone.
                if (genDone && isCut && hasZ && zOnly && curZ > -0.001) { prevDepthZ = curZ; noted = true; continue; }
                if (isCut && hasZ && curZ < midZ - 0.001 && (!noted || prevDepthZ > midZ + 0.001))
                {
                    outList.Add("G1Z" + Num(midZ));
                    genDone = true;
                    if (zOnly && curZ > -0.001) { prevDepthZ = curZ; noted = true; continue; }
                }
                else if (hasZ)
                {
                    genDone = false;
                }
                outList.Add(line);
                if (hasZ) { prevDepthZ = curZ; noted = true; }
            }
            // Write failures are ignored, leaving the file as it was.
            try { File.WriteAllLines(path, outList.ToArray(), Gbk); } catch { }
        }

        private static void FlushPendingZ(StreamWriter ws, List<string> pendingZ, CropOptions o, ref long linesOut, ref double cz)
        {
            // Writes the held Z lines. A non-feed line (not G1 or G01) whose Z lies between 0 and
            // safe height becomes a rapid to safe height, then a G1 down to that Z at PlungeF;
            // other lines are copied. Example with safe height 10: "G0Z3" becomes G0Z10.000 then
            // G1Z3.000F4000. cz follows the last Z written.
            double safe = SafeRapid(o);
            double feedOut = (o != null && o.Device != null && o.Device.PlungeF > 0) ? o.Device.PlungeF : 4000;
            for (int i = 0; i < pendingZ.Count; i++)
            {
                string line = pendingZ[i];
                string up = line.ToUpperInvariant();
                double zv = 0; int p = up.IndexOf('Z');
                bool zOk = p >= 0 && double.TryParse(up.Substring(p + 1).Trim('F', 'f', ' '), NumberStyles.Float, CultureInfo.InvariantCulture, out zv);
                bool notFeed = !up.StartsWith("G1") && !up.StartsWith("G01");
                if (zOk && notFeed && zv > -0.001 && zv < safe - 0.001)
                {
                    ws.WriteLine("G0Z" + Num(safe)); linesOut++;
                    ws.WriteLine("G1Z" + Num(zv) + "F" + Int(feedOut)); linesOut++;
                    cz = zv;
                }
                else
                {
                    ws.WriteLine(line); linesOut++;
                    if (zOk) cz = zv;
                }
            }
            pendingZ.Clear();
        }

        private static double SafeRapid(CropOptions o)
        {
            // LocalSafeZ is used when it is above 0.5; otherwise 10.
            if (o != null && o.Device != null && o.Device.LocalSafeZ > 0.5) return o.Device.LocalSafeZ;
            return 10.0;
        }

        // 把后处理工艺坐标系下输出的 NC 文件再顺时针转 90°（过机床坐标系）
        //   新X = 旧Y - ty + shiftX，新Y = wy - 旧X + shiftY（ty/wy 由原点角决定）
        private static void RotateOutputFile(string path, string corner, double W, double H, double shiftX, double shiftY)
        {
            // Rewrites the whole file in memory. curX and curY carry the unrotated modal position
            // from line to line, so a line with a single axis can be completed.
            string[] all = File.ReadAllLines(path, Gbk);
            // 模态保存上一次的原始 XY
            double curX = double.NaN, curY = double.NaN;
            for (int i = 0; i < all.Length; i++)
                all[i] = RotateLine(all[i], corner, W, H, shiftX, shiftY, ref curX, ref curY);
            File.WriteAllLines(path, all, Gbk);
        }

        private static string RotateLine(string line, string corner, double W, double H, double shiftX, double shiftY,
                                         ref double curX, ref double curY)
        {
            if (string.IsNullOrEmpty(line)) return line;
            // ty and wy reproduce the per-corner shifts that Crop computes as wShift and hShift.
            double ty = (corner == "tl" || corner == "tr") ? -H : 0.0;
            double wy = (corner == "br" || corner == "tr") ? 0.0 : W;

            // 扫描模态 X/Y/I/J（同一行内只保留最后一次出现，正常 NC 每行最多一个就不冲突）
            int xInd = -1, xEnd = -1, yInd = -1, yEnd = -1;
            // xEnd, yEnd, iEnd and jEnd hold the exclusive end index of each word in the line, not
            // its length.
            int iInd = -1, iEnd = -1, jInd = -1, jEnd = -1;
            double xVal = 0, yVal = 0, iVal = 0, jVal = 0;
            bool inParen = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // Text in parentheses is skipped; brackets aren't treated as nested.
                if (c == '(' || c == ')') { inParen = (c == '('); continue; }
                if (inParen) continue;
                char uc = char.ToUpperInvariant(c);
                bool isVal = (uc == 'X' || uc == 'Y' || uc == 'I' || uc == 'J');
                if (!isVal) continue;
                int j = i + 1;
                int v0 = j;
                if (j < line.Length && (line[j] == '-' || line[j] == '+')) j++;
                bool seenDot = false;
                while (j < line.Length)
                {
                    char d = line[j];
                    if (d >= '0' && d <= '9') { j++; continue; }
                    if (d == '.' && !seenDot) { seenDot = true; j++; continue; }
                    break;
                }
                string vs = line.Substring(v0, j - v0);
                double v;
                if (vs.Length > 0 && double.TryParse(vs, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    if (uc == 'X') { xInd = i; xEnd = j; xVal = v; }
                    else if (uc == 'Y') { yInd = i; yEnd = j; yVal = v; }
                    else if (uc == 'I') { iInd = i; iEnd = j; iVal = v; }
                    else           { jInd = i; jEnd = j; jVal = v; }
                }
                i = j - 1;
            }

            bool hasX = xInd >= 0, hasY = yInd >= 0;
            if (!hasX && !hasY) return line;

            // 起点用当前模态保持值，这样 X 行不会把 Y 带错
            double curMX = hasX ? xVal : curX;
            double curMY = hasY ? yVal : curY;
            // 尚无完整模态坐标时原样输出
            if (double.IsNaN(curMX) || double.IsNaN(curMY))
            {
                if (hasX) curX = xVal;
                if (hasY) curY = yVal;
                return line;
            }

            // 转换到过机床后的物理坐标：新X = 旧Y - ty + shiftX，新Y = wy - 旧X + shiftY
            double rnx = curMY - ty + shiftX;
            double rny = wy - curMX + shiftY;

            // 记录要替换的字段；只有单轴时旋转后两轴都会变化，用 X..Y.. 整体替换该字段
            List<int> starts = new List<int>();
            List<int> ends = new List<int>();
            List<string> reps = new List<string>();
            // A single-axis line has that word replaced by both rotated axes, since the rotation
            // moves both. Example, "bl" with W 300: "G1X100Y50" becomes G1X50.000Y200.000, then
            // "G1X120" with modal Y 50 becomes G1X50.000Y180.000.
            string combined = (hasX && hasY) ? null : "X" + Num(rnx) + "Y" + Num(rny);
            if (hasX && hasY)
            {
                starts.Add(xInd); ends.Add(xEnd); reps.Add("X" + Num(rnx));
                starts.Add(yInd); ends.Add(yEnd); reps.Add("Y" + Num(rny));
            }
            else if (hasX) { starts.Add(xInd); ends.Add(xEnd); reps.Add(combined); }
            else { starts.Add(yInd); ends.Add(yEnd); reps.Add(combined); }
            // I/J 同样旋转：I新 = J旧，J新 = -I旧
            if (iInd >= 0 || jInd >= 0)
            {
                if (iInd >= 0) { starts.Add(iInd); ends.Add(iEnd); reps.Add("I" + Num(jVal)); }
                if (jInd >= 0) { starts.Add(jInd); ends.Add(jEnd); reps.Add("J" + Num(-iVal)); }
            }
            // 降序替换
            for (int i = 0; i < starts.Count - 1; i++)
                for (int j = i + 1; j < starts.Count; j++)
                    if (starts[j] > starts[i])
                    {
                        int t = starts[i]; starts[i] = starts[j]; starts[j] = t;
                        int u = ends[i]; ends[i] = ends[j]; ends[j] = u;
                        string v = reps[i]; reps[i] = reps[j]; reps[j] = v;
                    }
            // Replacing from the right keeps the earlier start and end indices valid.
            string outLine = line;
            for (int k = 0; k < starts.Count; k++)
                outLine = outLine.Substring(0, starts[k]) + reps[k] + outLine.Substring(ends[k]);

            // 模态写回原始坐标，下一行继续按原始坐标换算
            if (hasX) curX = xVal;
            if (hasY) curY = yVal;
            return outLine;
        }

        // 逐字符扫描提取一行的 G 号与轴值（兼容换行/尾注释）
        internal static bool ParseLine(string line, ref int modalG, ref int modalDrill, out Mot m)
        {
            // Reads letter-number words until '(', ';' or '//'. G0–G3 set the motion mode and
            // cancel a cycle; G73, G81, G82 and G83 start a drill cycle and clear the motion mode;
            // G80 cancels the cycle and sets rapid. Other G codes and letters are read and
            // ignored, and R, I, J or F alone don't make a line count. Without a G, a line with X,
            // Y or Z takes the modal G, or G1 if none has been seen yet; XY under an active cycle
            // becomes a drill. Example: "X10" after G0 gives G 0.
            m = new Mot(); m.G = -1; m.F = double.NaN;
            int len = line.Length, i = 0;
            bool any = false;

            while (i < len)
            {
                char c = line[i];
                if (c == ' ' || c == '\t' || c == '\r') { i++; continue; }
                if (c == '(' || c == ';') break;
                if (c == '/' && i + 1 < len && line[i + 1] == '/') break; // // 注释
                char u = char.ToUpperInvariant(c);
                if (u < 'A' || u > 'Z') { i++; continue; }
                // 读轴值
                int vs = i + 1;
                int sp = vs;
                if (vs < len && (line[vs] == '-' || line[vs] == '+')) vs++;
                bool seenDot = false;
                while (vs < len)
                {
                    char ch = line[vs];
                    if (ch >= '0' && ch <= '9') { vs++; continue; }
                    if (ch == '.' && !seenDot) { seenDot = true; vs++; continue; }
                    break;
                }
                double v = 0;
                // A letter without digits reads as 0.
                if (vs > sp) v = ParseNum(line, sp, vs);
                i = vs;
                switch (u)
                {
                    case 'G':
                        int gv = (int)Math.Round(v);
                        if (gv >= 0 && gv <= 3) { m.G = gv; modalG = gv; modalDrill = 0; any = true; }
                        else if (gv == 73 || gv == 81 || gv == 82 || gv == 83) { m.Drill = gv; modalDrill = gv; modalG = -1; any = true; }
                        else if (gv == 80) { modalDrill = 0; modalG = 0; any = true; }
                        break;
                    case 'X': m.X = v; m.HasX = true; any = true; break;
                    case 'Y': m.Y = v; m.HasY = true; any = true; break;
                    case 'Z': m.Z = v; m.HasZ = true; any = true; break;
                    case 'R': m.R = v; m.HasR = true; break;
                    case 'I': m.I = v; m.HasI = true; break;
                    case 'J': m.J = v; m.HasJ = true; break;
                    case 'F': m.F = v; m.HasF = true; break;
                    default: break;
                }
            }
            if (!any) return false;
            if (m.G < 0 && m.Drill == 0 && modalDrill > 0 && (m.HasX || m.HasY)) m.Drill = modalDrill;
            if (m.G < 0 && m.Drill == 0) { if (!m.HasX && !m.HasY && !m.HasZ) return false; m.G = (modalG >= 0) ? modalG : 1; }
            return true;
        }
        private static double ParseNum(string s, int start, int end)
        {
            // 解析有符号小数
            int p = start;
            bool neg = false;
            // Handles sign, integer digits and one fraction part only, with no exponent; ".5"
            // gives 0.5 and "-" gives 0.
            if (p < end && (s[p] == '-' || s[p] == '+')) { neg = (s[p] == '-'); p++; }
            double val = 0;
            while (p < end && s[p] >= '0' && s[p] <= '9') { val = val * 10 + (s[p] - '0'); p++; }
            if (p < end && s[p] == '.')
            {
                p++;
                double f = 0.1;
                while (p < end && s[p] >= '0' && s[p] <= '9') { val += (s[p] - '0') * f; f *= 0.1; p++; }
            }
            return neg ? -val : val;
        }

        // ============================================================ 头尾合成：模板展开
        private static string[] ExpandTemplate(string tpl, DeviceProfile dev, string cutter)
        {
            // A null template yields no lines. Line endings are normalised and placeholders are
            // filled from the device and the cutter comment, with a built-in default replacing an
            // empty RetractY. Lines may come back empty, and callers skip them.
            if (tpl == null) return new string[0];
            string t = tpl.Replace("\r\n", "\n").Replace("\r", "\n");
            string retractY = string.IsNullOrEmpty(dev.RetractY) ? "2450" : dev.RetractY;
            t = t.Replace("{T}", dev.ToolNo)
                 .Replace("{S}", dev.Spindle)
                 .Replace("{SAFEZ}", Num(dev.SafeZ))
                 .Replace("{LOCALSAFEZ}", Num(dev.LocalSafeZ))
                 .Replace("{PLUNGEF}", Int(dev.PlungeF))
                 .Replace("{CUTF}", Int(dev.CutF))
                 .Replace("{RETRACTY}", retractY)
                 .Replace("{刀注释}", cutter ?? "")
                 .Replace("{CUTTER}", cutter ?? "");
            string[] parts = t.Split(new char[] { '\n' });
            List<string> outp = new List<string>();
            foreach (string p in parts) outp.Add(p.TrimEnd(new char[] { '\r' }));
            return outp.ToArray();
        }

        // ============================================================ 数值格式化 / 编码
        public static string Num(double v)
        {
            // Three decimals in the invariant culture; magnitudes under 5e-7 are written as 0.000.
            // Example: 12.34567 gives "12.346".
            if (Math.Abs(v) < 0.0000005) v = 0;
            return v.ToString("F3", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Rounds to the nearest whole number, ties to even (Math.Round's default): 4000.4 gives
        /// "4000".
        /// </summary>
        public static string Int(double v) { return ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Three-decimal form without zero snapping, used in messages.
        /// </summary>
        public static string F(double v) { return v.ToString("F3", CultureInfo.InvariantCulture); }
        private static readonly Encoding Gbk = Encoding.GetEncoding(936);

        // ---- 一行指令解析结果 ----
        internal struct Mot
        {
            public int G;                 // -1 表示无 G
            /// <summary>
            /// The Has* flags tell which words the line carried. Values of absent words stay 0,
            /// except F, which ParseLine starts at NaN.
            /// </summary>
            public bool HasX, HasY, HasZ, HasR, HasI, HasJ, HasF;
            public double X, Y, Z, R, I, J, F;
            public int Drill;             // 0 无，73/81/82/83
        }
    }
}
