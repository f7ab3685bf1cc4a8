/*
 * Lays out one NC part repeatedly across a board, so several pieces are cut in one program. Build
 * works out how many pieceW by pieceH cells fit with gap between them. It crops a single piece
 * from the source into a temporary file with NcEngine.CropOnly, then splits that file into head,
 * body and tail at the first and last lines holding an X or Y number. It writes the head, then the
 * body once per cell shifted by ShiftXY, then the tail. Head and tail come from caller text when
 * given; otherwise they are the piece's own lines, adjusted by RewriteHead and RewriteTail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
namespace TextureLib
{
    /// <summary>
    /// Ok is set only on success; otherwise Error holds the reason. UsedRate is piece area times
    /// count, divided by board area.
    /// </summary>
    public class LayoutResult
    {
        public bool Ok;
        public int Cols, Rows, Count;
        public double BoardW, BoardH, PieceW, PieceH, Gap;
        public double UsedRate;
        public string Error = "";
    }

    public static class LayoutNc
    {
        /// <summary>
        /// Code page 936, the same encoding NcEngine reads and writes, so the piece file
        /// round-trips unchanged.
        /// </summary>
        static readonly Encoding Gbk = Encoding.GetEncoding(936);

        // 按指定的长、宽、间距横向循环排料，一次加工出多块
        public static LayoutResult Build(string srcPath, string dstPath,
            double pieceW, double pieceH, double boardW, double boardH,
            double gap, int wantCount,
            string toolNo, string spindle, double safeZ,
            string headText, string tailText)
        {
            var r = new LayoutResult();
            r.PieceW = pieceW; r.PieceH = pieceH; r.BoardW = boardW; r.BoardH = boardH; r.Gap = gap;
            if (pieceW <= 0 || pieceH <= 0 || boardW <= 0 || boardH <= 0) { r.Error = "尺寸不对"; return r; }

            // n pieces need n·pieceW + (n−1)·gap, hence one gap is added to the board size.
            // Example: board 1200, piece 300, gap 10 gives 1210/310 = 3.9, so 3 columns using 920.
            int cols = (int)Math.Floor((boardW + gap) / (pieceW + gap));
            int rows = (int)Math.Floor((boardH + gap) / (pieceH + gap));
            if (cols < 1) cols = 1;
            if (rows < 1) rows = 1;
            int capacity = cols * rows;
            // A wantCount of 0 or less fills the board; larger requests are capped at capacity.
            int count = wantCount > 0 ? Math.Min(wantCount, capacity) : capacity;
            if (count < 1) count = 1;
            r.Cols = cols; r.Rows = rows; r.Count = count;
            // Can exceed 1 when a single piece larger than the board is forced in.
            r.UsedRate = pieceW * pieceH * count / (boardW * boardH);

            // 先把单块裁好，再原地复制拼板
            string piecePath = dstPath + ".piece.tmp";
            try
            {
                var src = NcEngine.Analyze(srcPath);
                if (src == null || !src.Ok) { r.Error = "源 NC 读不了：" + (src == null ? "" : src.Error); return r; }
                // The seed crop starts at the source's minimum corner and is no larger than its
                // drawn extent. The "bl" corner puts that minimum at 0,0, so the cell offsets
                // alone place each copy.
                double seedW = Math.Min(pieceW, src.MaxX - src.MinX);
                double seedH = Math.Min(pieceH, src.MaxY - src.MinY);

                var op = new CropOptions();
                op.X0 = src.MinX; op.Y0 = src.MinY; op.W = seedW; op.H = seedH;
                op.OriginCorner = "bl";
                var cr = NcEngine.CropOnly(srcPath, piecePath, op);
                if (cr == null || !cr.Ok) { r.Error = "裁单块失败：" + (cr == null ? "" : cr.Error); return r; }

                string[] lines = File.ReadAllLines(piecePath, Gbk);
                // 分出程序头、刀路、程序尾
                int firstMove = -1, lastMove = -1;
                // A line counts as toolpath when X or Y is followed by a digit, optionally
                // negative, so rapids count too.
                for (int i = 0; i < lines.Length; i++)
                    if (Regex.IsMatch(lines[i], @"[XYxy]\s*-?\d"))
                    { if (firstMove < 0) firstMove = i; lastMove = i; }
                if (firstMove < 0) { r.Error = "单块里没有刀路"; return r; }

                var head = new List<string>(); var body = new List<string>(); var tail = new List<string>();
                for (int i = 0; i < lines.Length; i++)
                {
                    if (i < firstMove) head.Add(lines[i]);
                    else if (i <= lastMove) body.Add(lines[i]);
                    else tail.Add(lines[i]);
                }

                // Non-blank caller text replaces the head wholesale; otherwise the piece's own
                // head is edited.
                if (!string.IsNullOrEmpty(headText) && headText.Trim().Length > 0) head = SplitLines(headText);
                else head = RewriteHead(head, toolNo, spindle, safeZ);
                if (!string.IsNullOrEmpty(tailText) && tailText.Trim().Length > 0) tail = SplitLines(tailText);
                else tail = RewriteTail(tail, safeZ);

                using (var w = new StreamWriter(dstPath, false, Gbk, 1 << 20))
                {
                    foreach (var ln in head) w.WriteLine(ln);
                    int made = 0;
                    // Cells fill row by row and stop at count, so the last row may be partial.
                    // Example: cols 3 and count 5 give three pieces, then two.
                    for (int row = 0; row < rows && made < count; row++)
                    {
                        for (int col = 0; col < cols && made < count; col++)
                        {
                            double ox = col * (pieceW + gap);
                            double oy = row * (pieceH + gap);
                            // 单块刀路停在切深处，换下一块前先抬到安全高度，不能带刀斜插过去
                            if (made > 0) w.WriteLine("G00 Z" + safeZ.ToString("0.###"));
                            // Lines without X or Y, such as Z-only moves, are copied unchanged
                            // into every cell.
                            foreach (var ln in body)
                                w.WriteLine(ShiftXY(ln, ox, oy));
                            made++;
                        }
                    }
                    foreach (var ln in tail) w.WriteLine(ln);
                }
                r.Ok = true;
                return r;
            }
            catch (Exception ex) { r.Error = ex.Message; return r; }
            finally { try { if (File.Exists(piecePath)) File.Delete(piecePath); } catch { } }
        }

        /// <summary>
        /// Edits each head line. A line starting with T gets every T number replaced, a G43 line
        /// its H number, and an M3 or M03 line its S value. The first Z-only rapid becomes G00 Z at
        /// safeZ. An empty toolNo or spindle, or a safeZ at or below 0, leaves that part alone.
        /// </summary>
        static List<string> RewriteHead(List<string> head, string toolNo, string spindle, double safeZ)
        {
            var outList = new List<string>();
            bool zDone = false;
            foreach (var ln in head)
            {
                string x = ln;
                if (!string.IsNullOrEmpty(toolNo))
                {
                    if (Regex.IsMatch(x, @"^\s*T\d+")) x = Regex.Replace(x, @"T\d+", "T" + toolNo);
                    else if (Regex.IsMatch(x, @"^\s*G43")) x = Regex.Replace(x, @"H\d+", "H" + toolNo);
                }
                if (!string.IsNullOrEmpty(spindle) && Regex.IsMatch(x, @"^\s*M0?3")) x = Regex.Replace(x, @"S\d+", "S" + spindle);
                if (!zDone && safeZ > 0 && Regex.IsMatch(x, @"^\s*G0{0,2}\s*Z\s*-?\d") && !Regex.IsMatch(x, @"[XxYy]"))
                { x = "G00 Z" + safeZ.ToString("0.###"); zDone = true; }
                outList.Add(x);
            }
            // 没有找到显式 Z 安全高度，不凭空追加
            return outList;
        }

        static List<string> SplitLines(string text)
        {
            var list = new List<string>();
            // Line endings are normalised and each line is right-trimmed. Only trailing blank
            // lines are removed.
            foreach (var part in text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n')) list.Add(part.TrimEnd());
            while (list.Count > 0 && list[list.Count - 1].Length == 0) list.RemoveAt(list.Count - 1);
            return list;
        }

        static List<string> RewriteTail(List<string> tail, double safeZ)
        {
            // 程序尾里的 Z 安全高度，和开头一样处理
            if (safeZ <= 0) return tail;
            // Only the last Z-only rapid in the tail is replaced.
            int idx = -1;
            for (int i = 0; i < tail.Count; i++)
            {
                if (Regex.IsMatch(tail[i], @"^\s*G0{0,2}\s*Z\s*-?\d") && !Regex.IsMatch(tail[i], @"[XxYy]")) idx = i;
            }
            if (idx >= 0) tail[idx] = "G00 Z" + safeZ.ToString("0.###");
            return tail;
        }

        static string ShiftXY(string line, double dx, double dy)
        {
            // The first cell has no offset and keeps its text exactly. Otherwise every X and Y
            // number is rewritten with three decimals. Example: "G1X10.5 Y2" with dx 310 and dy 0
            // becomes "G1X320.500 Y2.000".
            if (dx == 0 && dy == 0) return line;
            string r = Regex.Replace(line, @"X\s*(-?\d+(?:\.\d*)?)", delegate(Match m)
            {
                double v; if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return m.Value;
                return "X" + NcEngine.Num(v + dx);
            }, RegexOptions.IgnoreCase);
            r = Regex.Replace(r, @"Y\s*(-?\d+(?:\.\d*)?)", delegate(Match m)
            {
                double v; if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return m.Value;
                return "Y" + NcEngine.Num(v + dy);
            }, RegexOptions.IgnoreCase);
            return r;
        }
    }
}
