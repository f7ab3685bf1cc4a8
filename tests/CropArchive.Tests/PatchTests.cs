/*
 * Covers patch-board NC output, checked both through the form's patch tab and directly through
 * PatchNc.Build, plus the 10° ramp rule and the click-to-start drawing. Points pulls the compact
 * X..Y.. coordinates out of generated text, and AssertSpan checks their bounding box against the
 * expected toolpath. Opt supplies a fixed set of board, tool and device-card values that the
 * direct Build tests change one field at a time. The form test reaches private controls and fields
 * through reflection via FormRun and Set, then reads the written file back for assertions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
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
    public class PatchTests
    {
        /// <summary>
        /// Generated NC files are read back with code page 936, so the Chinese file name and text
        /// round-trip for the string comparisons.
        /// </summary>
        static readonly Encoding Gbk = Encoding.GetEncoding(936);
        /// <summary>
        /// NonPublic is included so that private form fields and protected methods such as
        /// Control.OnClick can be reached.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Writes a field by name on the object's runtime type; a misspelled name makes GetField
        /// return null, and the SetValue call then throws NullReferenceException.
        /// </summary>
        static void Set(object o, string name, object v) { o.GetType().GetField(name, Any).SetValue(o, v); }

        // 所有带 X..Y.. 的行的坐标，按文件顺序
        static List<double[]> Points(string nc)
        {
            var pts = new List<double[]>();
            // Only matches X immediately followed by Y with no space, which is the compact form
            // the generators write; Z values are ignored, and the invariant culture keeps the
            // decimal point parsing the same under any locale.
            foreach (Match m in Regex.Matches(nc, @"X(-?[0-9.]+)Y(-?[0-9.]+)"))
                pts.Add(new[] { double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) });
            return pts;
        }

        static void AssertSpan(List<double[]> pts, double x0, double x1, double y0, double y1)
        {
            // The sentinels survive an empty list, so the assertion then fails instead of passing
            // by accident.
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            foreach (var p in pts) { minX = Math.Min(minX, p[0]); maxX = Math.Max(maxX, p[0]); minY = Math.Min(minY, p[1]); maxY = Math.Max(maxY, p[1]); }
            Assert.Equal(new[] { x0, x1, y0, y1 }, new[] { minX, maxX, minY, maxY });
        }

        // GeneratePatch 的选项：设备卡默认值、每刀深 9.1（板厚 18）、顺铣
        static PatchNc.Options Opt()
        {
            var d = new DeviceCfg();
            var o = new PatchNc.Options();
            // With these sizes the tests expect a toolpath spanning 0..306 × 0..406 and passes at
            // -9.1 and -18.1.
            o.W = 300; o.H = 400; o.Thick = 18; o.StepDown = 9.1; o.ToolDia = 6; o.Climb = true;
            o.StartCorner = "tr"; o.ToolNo = d.ToolNo; o.Spindle = d.Spindle; o.SafeZ = d.SafeZ; o.LocalSafeZ = d.LocalSafeZ;
            o.PlungeF = d.PlungeF; o.CutF = d.CutF; o.HeadTemplate = d.HeadTemplate; o.TailTemplate = d.TailTemplate;
            return o;
        }

        // 补板页：设备卡改刀号/转速/安全高度，指定点 + 右上角原点 + 横放，生成补板 NC
        [Fact]
        public void PatchTab_GeneratePatch_WritesTurnedFileWithDeviceHead()
        {
            string nc;
            using (FormRun run = new FormRun())
            {
                // 窗体没显示，PerformClick 不触发：直接走按钮的 OnClick
                typeof(Control).GetMethod("OnClick", Any).Invoke(run.Get("_tabPatch"), new object[] { EventArgs.Empty });
                Assert.True(run.Get<bool>("_patchMode"));
                // The device card must have been moved into the patch page's scroll panel when the
                // tab opened.
                Assert.Same(run.Get("_patchScroll"), run.Get<Control>("_devCard").Parent);
                Assert.Contains(run.Cfg.ResolvedOutputDir, run.Get<Label>("_lblFile").Text);

                run.Get<NumericUpDown>("_pwW").Value = 300;
                run.Get<NumericUpDown>("_pwH").Value = 400;
                run.Get<NumericUpDown>("_pwThick").Value = 18;
                run.Get<ComboBox>("_pwOrigin").SelectedIndex = 3;
                run.Get<ComboBox>("_pwRotate").SelectedIndex = 1;
                // 刀号 3 清空再打 8，框里就是 8
                TextBox tool = run.Get<TextBox>("_dvTool");
                tool.Text = "3";
                tool.Text = "";
                tool.SelectedText = "8";
                Assert.Equal("8", tool.Text);
                run.Get<TextBox>("_dvSpindle").Text = "20000";
                run.Get<NumericUpDown>("_dvSafeZ").Value = 50;
                // The tail template follows the new safe height, so changing _dvSafeZ to 50
                // rewrites its Z line.
                Assert.Equal("G00 Z50.000\r\nM30", run.Get<TextBox>("_dvTail").Text);
                // 同点图上点板右边中间
                Set(run.Form, "_pwStartX", 300.0); Set(run.Form, "_pwStartY", 200.0);
                // Index 4 selects the clicked point, which the summary text later reports as 指定点.
                run.Get<ComboBox>("_pwStart").SelectedIndex = 4;

                run.Call("GeneratePatch");
                Assert.Equal(new[] { "补板 NC 已生成" }, run.Titles.ToArray());
                // 切 9.1 和 18.1 两刀
                Assert.Contains("共 2 刀", run.Texts[0]);
                Assert.Contains("下刀点 指定点", run.Texts[0]);
                nc = File.ReadAllText(Path.Combine(run.Cfg.ResolvedOutputDir, "补板_300x400.nc"), Gbk);
            }
            // The tool number entered in the box drives both the T word and the G43 H offset.
            Assert.StartsWith("T8\r\nM03 S20000\r\nG43 H8\r\nG00 Z50.000\r\n", nc);
            Assert.EndsWith("G00 Z50.000\r\nM30\r\n", nc);
            // The final pass goes 0.1 below the 18 mm board thickness.
            Assert.Contains("Z-18.100", nc);
            // 0..306 × 0..406 转 90° 后是 406 × 306，右上角在 0,0
            AssertSpan(Points(nc), -406, 0, -306, 0);
            // 下刀点在刀路右边 (306, 203)，顺时针转 90° 是 (203, 0)，再移原点
            Assert.Contains("\r\nG0X-203.000Y-306.000\r\n", nc);
        }

        [Fact]
        public void Build_PassesRampCornerAndCustomStart()
        {
            var o = Opt();
            string nc = PatchNc.Build(o);
            var pts = Points(nc);
            AssertSpan(pts, 0, 306, 0, 406);
            // 9.1 一刀，剩下 9.0 不并入，末刀切到 18.1
            var zs = new List<string>();
            foreach (Match m in Regex.Matches(nc, @"Z(-\d+\.\d+)")) zs.Add(m.Groups[1].Value);
            Assert.Equal(new[] { "-9.100", "-18.100" }, zs.ToArray());
            string[] lines = nc.Split(new[] { "\r\n" }, StringSplitOptions.None);
            // The plunge to Z0 at the device's plunge feed anchors every index check; the rapid to
            // the start point sits two lines above it.
            int plunge = Array.IndexOf(lines, "G1Z0.000F4000");
            Assert.Equal("G0X306.000Y406.000", lines[plunge - 2]);
            // 10° 斜线下刀：9.1 / tan10° ≈ 51.609 mm，顺着右边往下（顺铣先去右下角）
            Assert.Equal("G1X306.000Y354.391Z-9.100F10000", lines[plunge + 1]);
            // After the ramp reaches depth, the cut continues down the right edge to the corner.
            Assert.Equal("G1X306.000Y0.000", lines[plunge + 2]);

            o.Climb = false;
            lines = PatchNc.Build(o).Split(new[] { "\r\n" }, StringSplitOptions.None);
            plunge = Array.IndexOf(lines, "G1Z0.000F4000");
            // Conventional milling ramps along the top edge instead: 306 − 51.609 = 254.391.
            Assert.StartsWith("G1X254.391Y406.000Z-9.100", lines[plunge + 1]);

            // 顺铣从右下下刀
            o.Climb = true; o.StartCorner = "br";
            Assert.Contains("\r\nG0X306.000Y0.000\r\n", PatchNc.Build(o));

            // 指定点在板的左边中间 → 从刀路左边 (0, 203) 开始
            o.StartX = 0; o.StartY = 200;
            lines = PatchNc.Build(o).Split(new[] { "\r\n" }, StringSplitOptions.None);
            plunge = Array.IndexOf(lines, "G1Z0.000F4000");
            Assert.Equal("G0X0.000Y203.000", lines[plunge - 2]);
        }

        // G1X 往下走的每一行：降的 Z 不超过平面上走过的长度 × tan10°（留 0.002 舍入）
        static void AssertRampsKeepTenDegrees(string nc)
        {
            // p holds the last X, Y and Z, all starting at 0; each line updates only the axes it
            // names, so unnamed axes keep their modal value.
            var p = new double[3];
            foreach (string l in nc.Split('\n'))
            {
                var q = (double[])p.Clone();
                foreach (Match m in Regex.Matches(l, @"([XYZ])(-?[0-9.]+)"))
                    q["XYZ".IndexOf(m.Groups[1].Value)] = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                double run = Math.Sqrt((q[0] - p[0]) * (q[0] - p[0]) + (q[1] - p[1]) * (q[1] - p[1]));
                // Only G1 lines that start with X are checked, and only a descent can fail; 0.002
                // covers the three-decimal rounding, e.g. 51.609 × tan10° ≈ 9.100.
                if (l.StartsWith("G1X")) Assert.True(p[2] - q[2] <= run * Math.Tan(10 * Math.PI / 180) + 0.002, l);
                p = q;
            }
        }

        // 斜线下刀拐过角时，每段都按 10° 下：补板 40×40 顺铣右上，排版零件 200×97
        [Fact]
        public void Ramps_KeepTenDegreesRoundCorners()
        {
            var o = Opt();
            // A 40 mm board gives a 46 mm path side, shorter than the 51.609 mm ramp, so the ramp
            // has to turn the corner.
            o.W = 40; o.H = 40;
            AssertRampsKeepTenDegrees(PatchNc.Build(o));

            string path = Path.GetTempFileName();
            try
            {
                var c = new CutOptions(); c.StepDown = 9.1;
                var part = new PartItem(); part.W = 200; part.H = 97;
                // CutNc writes to the temp path, which is deleted in finally whether or not the
                // asserts pass.
                Assert.True(CutNc.Build(new List<PartItem> { part }, c, path).Ok);
                AssertRampsKeepTenDegrees(File.ReadAllText(path, Gbk));
            }
            finally { File.Delete(path); }
        }

        // 点图：点在哪，下刀点就画在哪（刀径大时也不偏）
        [Fact]
        public void PatchDraw_ClickedStartIsDrawnWhereClicked()
        {
            using (var bmp = new Bitmap(640, 560))
            using (var g = Graphics.FromImage(bmp))
            {
                // NaN coordinates mean no point has been clicked yet; the call records LastOx,
                // LastOy and LastScale for the conversion below.
                PatchDraw.Draw(g, 640, 560, 300, 400, 40, "tr", double.NaN, double.NaN);
                // Picks the screen pixel 100 mm in from the drawing origin on both axes.
                var pt = new Point((int)(PatchDraw.LastOx + 100 * PatchDraw.LastScale), (int)(PatchDraw.LastOy + 100 * PatchDraw.LastScale));
                double mx, my;
                Assert.True(PatchDraw.HitTest(640, 560, 300, 400, 40, pt, out mx, out my));
                PatchDraw.Draw(g, 640, 560, 300, 400, 40, "tr", mx, my);
                Color c = bmp.GetPixel(pt.X, pt.Y);
                // After redrawing with the hit-tested millimetres, the start marker's colour must
                // sit exactly on the clicked pixel.
                Assert.Equal(Color.FromArgb(226, 96, 22).ToArgb(), c.ToArgb());
            }
        }
    }
}
