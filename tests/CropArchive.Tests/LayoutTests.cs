/*
 * Tests the layout page and the readers feeding it. Some tests build MainForm directly and call
 * its private members by reflection. Those that write files or raise message boxes go through
 * FormRun. Table parts are injected the way a table import would, and a single opened NC is tiled
 * across the board. The tests check the grid counts, the per-board files and the offset of the cut
 * path. DxfReader and XlsxLite are tested on files built in temp folders: a DXF with a board
 * frame, a hole and an L shape, and workbooks written by XlsxLite or assembled by hand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CropArchive;
using TextureLib;
using Xunit;

namespace CropArchive.Tests
{
    public class LayoutTests
    {
        static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "layout-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Reads a non-public MainForm field of o; a wrong name makes GetField return null.
        /// </summary>
        static T Field<T>(object o, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>
        /// The search moves on one character at a time, so overlapping matches count: "aaa"
        /// contains "aa" twice.
        /// </summary>
        static int Count(string text, string what)
        {
            int n = 0;
            for (int i = text.IndexOf(what); i >= 0; i = text.IndexOf(what, i + 1)) n++;
            return n;
        }

        // 排版页：间距框跟着刀径 + 1，块数 0 = 排满整板，结果卡按这两个框算
        [Fact]
        public void LayoutPage_GapFollowsToolDiameterAndCountZeroFillsBoard()
        {
            using (MainForm f = new MainForm(new Config()))
            {
                NumericUpDown dia = Field<NumericUpDown>(f, "_dvDia"), gap = Field<NumericUpDown>(f, "_numLayGap");
                NumericUpDown count = Field<NumericUpDown>(f, "_numLayCount");
                NumericUpDown w = Field<NumericUpDown>(f, "_numW"), h = Field<NumericUpDown>(f, "_numH");
                w.Value = 300; h.Value = 400;
                dia.Value = 10;
                // Diameter 10 gives gap 10 + 1 = 11.
                Assert.Equal(11m, gap.Value);
                // 进排版页时 SyncLayoutPiece 也按刀径 + 1 重设间距，块数回 0
                gap.Value = 3; count.Value = 2;
                typeof(MainForm).GetMethod("SetLayoutMode", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { true });
                Assert.Equal(11m, gap.Value);
                Assert.Equal(0m, count.Value);
                // LayoutCounts takes four out parameters; Invoke writes them back into a, where
                // slots 0..2 hold columns, rows and total.
                object[] a = new object[4];
                typeof(MainForm).GetMethod("LayoutCounts", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, a);
                // (1220+11)/(311) = 3 列，(2440+11)/(411) = 5 行，全排满
                Assert.Equal(3, (int)a[0]);
                Assert.Equal(5, (int)a[1]);
                Assert.Equal(15, (int)a[2]);
                Assert.Contains("3 列 × 5 行", Field<Label>(f, "_lblLayoutInfo").Text);
            }
        }

        // 排版页，零件像「导入表格」那样放进来：一张板放得下出一个文件；
        // 放不下时每张板一个文件，结果卡的利用率按要用的几张板算；板放不下的零件给提示
        [Fact]
        public void LayoutPage_TableParts_OneFileOrOneFilePerBoard()
        {
            using (FormRun run = new FormRun())
            {
                run.Call("SetLayoutMode", true);
                string outDir = run.Cfg.ResolvedOutputDir;
                // Three kinds with quantities 3 + 1 + 1 give 5 pieces.
                SetParts(run, Part("1", 600, 400, 3), Part("抽屉", 300, 200, 1), Part("3", 500, 800, 1));
                Assert.StartsWith("已导入 3 种零件，共 5 件", run.Get<Label>("_lblLaySrc").Text);
                run.Call("GenerateLayoutNc");
                // Single() fails unless everything fits on one board and only one file is written.
                string nc = File.ReadAllText(Directory.GetFiles(outDir).Single());
                // The string appears once per piece, 5 in all.
                Assert.Equal(5, Count(nc, "G1Z0.000F"));
                Assert.DoesNotContain("M00", nc);
                // The depth goes 0.1 below the 18 mm thickness of every part.
                Assert.Contains("Z-18.100", nc);
                // 第一件最高的 500×800 放在边距 10 处，6 mm 刀的刀路在外面让出半个刀径
                Assert.Contains("G1X7.000Y7.000", nc);

                SetParts(run, Part("大", 1100, 2000, 2));
                // 2 × 1100 × 2000 / (2 × 1220 × 2440)
                string info = run.Get<Label>("_lblLayoutInfo").Text;
                // Only one 1100 × 2000 part fits on a board, so two boards are needed; 4,400,000 /
                // 5,953,600 = 0.739.
                Assert.Contains("需要 2 张板", info);
                Assert.EndsWith("板材利用率：73.9%", info);
                run.Call("GenerateLayoutNc");
                // The per-board names end in the board character plus one character before .nc.
                string[] boards = Directory.GetFiles(outDir, "*_板?.nc");
                Assert.Equal(2, boards.Length);
                foreach (string f in boards)
                {
                    string t = File.ReadAllText(f);
                    Assert.Equal(1, Count(t, "G1Z0.000F"));
                    Assert.DoesNotContain("M00", t);
                }

                SetParts(run, Part("太大", 3000, 3000, 1));
                run.Call("GenerateLayoutNc");
                // 比板宽的零件换行后也放不下，不伸出板外
                SetParts(run, Part("太宽", 1300, 500, 1));
                run.Call("GenerateLayoutNc");
                // The two oversized cases each raise a box with the plain layout title and write
                // nothing, so the folder keeps the 1 + 2 files from before.
                Assert.Equal(new[] { "排版完成", "排版完成", "排版", "排版" }, run.Titles.ToArray());
                Assert.Equal(3, Directory.GetFiles(outDir).Length);
            }
        }

        // LayLoadTable 读完表格后的做法：换掉零件表，按板厚定每刀深，刷新来源和结果卡
        static void SetParts(FormRun run, params PartItem[] parts)
        {
            // Modifies the form's own list instance in place, so the form sees the new parts
            // without reassignment.
            List<PartItem> list = run.Get<List<PartItem>>("_layParts");
            list.Clear();
            list.AddRange(parts);
            run.Call("LayStepFromParts");
            run.Call("UpdateLaySrc");
        }

        static PartItem Part(string name, double w, double h, int qty)
        {
            PartItem p = new PartItem(); p.Name = name; p.W = w; p.H = h; p.Thick = 18; p.Qty = qty;
            return p;
        }

        // 没导入零件：打开的单块 NC 按板尺寸复制排满，每块按 块尺寸 + 间距 平移；刀号、转速取设备卡
        [Fact]
        public void LayoutPage_TilesTheOpenedNcOverTheBoard()
        {
            using (FormRun run = new FormRun())
            {
                StringBuilder sb = new StringBuilder("T1\r\nM03 S18000\r\nG00 Z50\r\nG00 X0 Y0\r\nG01 Z-2 F3000\r\n");
                // A zigzag raster from y=0 to y=100 alternating between x=100 and x=0, giving a
                // 100 × 100 block.
                for (int y = 0; y <= 100; y += 20) sb.Append("G01 X" + (y % 40 == 0 ? 100 : 0) + " Y" + y + " F8000\r\nG01 Y" + Math.Min(100, y + 20) + "\r\n");
                sb.Append("G00 Z50\r\nM30\r\n");
                string src = Path.Combine(run.Dir, "块.nc");
                File.WriteAllText(src, sb.ToString());
                run.Open(src);
                run.Call("SetLayoutMode", true);
                run.Get<TextBox>("_dvTool").Text = "3";
                run.Get<TextBox>("_dvSpindle").Text = "16000";
                run.Call("GenerateLayoutNc");
                Assert.Equal(new[] { "排版完成" }, run.Titles.ToArray());
                // 块 100×100，间距 7：(1220+7)/107 = 11 列，(2440+7)/107 = 22 行
                string dst = Directory.GetFiles(run.Cfg.ResolvedOutputDir).Single();
                // 11 columns × 22 rows = 242 blocks, and the file name reports the block size and
                // count.
                Assert.EndsWith("_100x100_242块.nc", dst);
                NcInfo info = NcEngine.Analyze(dst);
                // Tiles start at 0, with no board margin, so MaxX = 1070 + 100 = 1170 and MaxY =
                // 2247 + 100 = 2347.
                Assert.Equal(0, info.MinX, 3);
                Assert.Equal(10 * 107 + 100, info.MaxX, 3);
                Assert.Equal(21 * 107 + 100, info.MaxY, 3);
                string t = File.ReadAllText(dst);
                // The source's T1 and S18000 are replaced by the tool and spindle typed into the
                // device fields.
                Assert.Contains("T3", t);
                Assert.Contains("S16000", t);
                // 块与块之间不能在切深处快移
                double z = 0;
                foreach (string ln in File.ReadAllLines(dst))
                {
                    if (Regex.IsMatch(ln, @"^G0?0\s*X")) Assert.True(z > 0, "带刀快移：" + ln);
                    Match mz = Regex.Match(ln, @"Z(-?[\d.]+)");
                    if (mz.Success) z = double.Parse(mz.Groups[1].Value, CultureInfo.InvariantCulture);
                }
            }
        }

        static void Poly(StringBuilder sb, params double[] xy)
        {
            // Group 90 holds the vertex count and group 70 set to 1 marks the polyline closed;
            // each vertex is written as a 10/20 pair.
            sb.Append("0\nLWPOLYLINE\n8\n0\n90\n" + xy.Length / 2 + "\n70\n1\n");
            for (int i = 0; i < xy.Length; i += 2) sb.Append("10\n" + xy[i] + "\n20\n" + xy[i + 1] + "\n");
        }

        static List<PartItem> ReadDxf(string dir, StringBuilder body)
        {
            string path = Path.Combine(dir, "parts.dxf");
            // Only an ENTITIES section is written, which is enough for TryRead, and its error text
            // becomes the assert message.
            File.WriteAllText(path, "0\nSECTION\n2\nENTITIES\n" + body + "0\nENDSEC\n0\nEOF\n");
            List<PartItem> parts; string err;
            Assert.True(DxfReader.TryRead(path, out parts, out err), err);
            return parts;
        }

        // DXF：整板外框和零件里的孔不算零件；零件按外框角的相对位置摆，顺着轮廓切
        [Fact]
        public void DxfReader_DropsBoardFrameAndHoles_PartsCutAlongOutline()
        {
            string dir = TempDir();
            try
            {
                StringBuilder sb = new StringBuilder();
                // 1220 × 2440 frame whose corner (50,50) becomes the origin for part positions.
                Poly(sb, 50, 50, 1270, 50, 1270, 2490, 50, 2490);                        // 板材外框
                Poly(sb, 150, 150, 550, 150, 550, 450, 150, 450);                         // 矩形零件
                sb.Append("0\nCIRCLE\n8\n0\n10\n350\n20\n300\n40\n50\n");                 // 它上面的孔
                Poly(sb, 600, 100, 900, 100, 900, 300, 750, 300, 750, 600, 600, 600);     // L 形零件
                List<PartItem> parts = ReadDxf(dir, sb);
                Assert.Equal(2, parts.Count);
                PartItem rect = parts.First(p => p.Poly.Count == 4), ell = parts.First(p => p.Poly.Count == 6);
                Assert.Equal(400, rect.W, 3); Assert.Equal(300, rect.H, 3);
                // (150,150) minus the frame corner (50,50) gives (100,100); the L's box corner
                // (600,100) gives (550,50).
                Assert.Equal(100, rect.PosX, 3); Assert.Equal(100, rect.PosY, 3);
                Assert.Equal(550, ell.PosX, 3); Assert.Equal(50, ell.PosY, 3);

                // L 形的内角 (750,300) 往缺口里让出刀半径 3
                CutOptions o = new CutOptions(); o.ToolDia = 6;
                CutResult r = CutNc.Build(parts, o, Path.Combine(dir, "dxf.nc"));
                Assert.True(r.Ok, r.Error);
                // The inner corner (750,300) relative to the frame is (700,250); moving the tool
                // radius of 3 into the notch on both axes gives (703,253).
                Assert.Contains("G1X703.000Y253.000", File.ReadAllText(r.Path));

                // 只有两个轮廓时外面那个不是外框：带孔的零件留下，孔去掉
                sb = new StringBuilder();
                Poly(sb, 0, 0, 400, 0, 400, 300, 0, 300);
                sb.Append("0\nCIRCLE\n8\n0\n10\n200\n20\n150\n40\n50\n");
                parts = ReadDxf(dir, sb);
                Assert.Single(parts);
                Assert.Equal(400, parts[0].W, 3);

                // 分开画的边：折线的终点接在直线的起点上，接成的外形四个角都在；只有一个外形时摆在 0,0
                sb = new StringBuilder("0\nLINE\n8\n0\n10\n0\n20\n0\n11\n400\n21\n0\n");
                Poly(sb, 400, 300, 0, 300, 0, 0);
                parts = ReadDxf(dir, sb);
                Assert.Single(parts);
                // The joined outline must contain the far corner (400,300), and a single outline
                // is placed at (0,0).
                Assert.Contains(new PtD(400, 300), parts[0].Poly);
                Assert.Equal(new[] { 0.0, 0.0 }, new[] { parts[0].PosX, parts[0].PosY });
            }
            finally { Directory.Delete(dir, true); }
        }

        // 下载表格模板写的表：读回来表头也在，列宽写进了表
        [Fact]
        public void XlsxLite_WriteThenRead()
        {
            string dir = TempDir();
            try
            {
                string path = Path.Combine(dir, "排版尺寸表.xlsx"), err;
                string[] header = { "编号", "宽(mm)", "高(mm)", "板厚(mm)", "数量" };
                List<string[]> rows = new List<string[]> { new[] { "1", "600", "400", "18", "3" }, new[] { "抽屉 <A&B>", "300", "200", "", "" } };
                // The second row holds < and & characters, which must be escaped and come back
                // unchanged, and has two empty trailing cells.
                Assert.True(XlsxLite.Write(path, "排版", header, rows, new double[] { 16, 14, 14, 14, 12 }, out err), err);

                List<string[]> back;
                Assert.True(XlsxLite.Read(path, out back, out err), err);
                Assert.Equal(3, back.Count);
                Assert.Equal(header, back[0]);
                Assert.Equal(rows[0], back[1]);
                // 行尾空着的格子也补到表头的列数（LayLoadTable 要至少 4 列，空的板厚、数量按 18、1 算）
                Assert.Equal(rows[1], back[2]);
                using (ZipArchive z = ZipFile.OpenRead(path))
                using (StreamReader sr = new StreamReader(z.GetEntry("xl/worksheets/sheet1.xml").Open()))
                    Assert.Contains("<col min=\"1\" max=\"1\" width=\"16\" customWidth=\"1\"/>", sr.ReadToEnd());

                // A missing file returns false with a non-empty error message.
                Assert.False(XlsxLite.Read(Path.Combine(dir, "没有.xlsx"), out back, out err));
                Assert.NotEqual("", err);
            }
            finally { Directory.Delete(dir, true); }
        }
        static void Entry(ZipArchive z, string name, string xml)
        {
            // StreamWriter writes UTF-8 without a BOM, which matches the encoding given in the
            // declaration.
            using (StreamWriter w = new StreamWriter(z.CreateEntry(name).Open())) w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + xml);
        }

        // LibreOffice / Excel 另存后的样子：文字进共享字符串（中文和英文分成几段富文本），表挂在 rId2，空格子不写
        [Fact]
        public void XlsxLite_ReadsSheetSavedWithSharedStrings()
        {
            string dir = TempDir();
            try
            {
                const string M = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
                const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
                string path = Path.Combine(dir, "saved.xlsx");
                using (ZipArchive z = ZipFile.Open(path, ZipArchiveMode.Create))
                {
                    // The sheet is reached through r:id rId2, and rId1 points to styles, so the
                    // reader has to resolve the relationship instead of assuming the first id.
                    Entry(z, "xl/workbook.xml", "<workbook " + M + " xmlns:r=\"" + R + "\"><sheets><sheet name=\"排版\" sheetId=\"1\" state=\"visible\" r:id=\"rId2\"/></sheets></workbook>");
                    Entry(z, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                        + "<Relationship Id=\"rId1\" Type=\"" + R + "/styles\" Target=\"styles.xml\"/>"
                        + "<Relationship Id=\"rId2\" Type=\"" + R + "/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                    // String 1 is split into two rich-text runs that must be joined; string 2 has
                    // a phonetic rPh run whose text must be ignored.
                    Entry(z, "xl/sharedStrings.xml", "<sst " + M + " count=\"3\" uniqueCount=\"3\"><si><t xml:space=\"preserve\">编号</t></si>"
                        + "<si><r><rPr><rFont val=\"Noto Sans CJK SC\"/></rPr><t xml:space=\"preserve\">宽</t></r><r><rPr><rFont val=\"Arial\"/></rPr><t xml:space=\"preserve\">(mm)</t></r></si>"
                        + "<si><t>门板</t><rPh sb=\"0\" eb=\"2\"><t>もんばん</t></rPh></si></sst>");
                    // Row 2 skips B2 and D2, stores C2 as a number and gives E2 no type attribute.
                    Entry(z, "xl/worksheets/sheet1.xml", "<worksheet " + M + "><sheetData>"
                        + "<row r=\"1\"><c r=\"A1\" s=\"1\" t=\"s\"><v>0</v></c><c r=\"B1\" s=\"1\" t=\"s\"><v>1</v></c></row>"
                        + "<row r=\"2\"><c r=\"A2\" t=\"s\"><v>2</v></c><c r=\"C2\" s=\"0\" t=\"n\"><v>1200.5</v></c><c r=\"E2\"><v>3</v></c></row>"
                        + "</sheetData></worksheet>");
                }
                List<string[]> rows; string err;
                Assert.True(XlsxLite.Read(path, out rows, out err), err);
                Assert.Equal(2, rows.Count);
                Assert.Equal(new[] { "编号", "宽(mm)" }, rows[0]);
                // Skipped cells come back as "", and each row ends at its own last cell, so row 1
                // keeps two entries while row 2 has five.
                Assert.Equal(new[] { "门板", "", "1200.5", "", "3" }, rows[1]);
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
