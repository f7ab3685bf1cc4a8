using System;
using System.Collections.Generic;
using System.Drawing;

namespace TextureLib
{
    public static class NcPreview
    {
        public class NcDrawData
        {
            public List<PointF[]> Segs = new List<PointF[]>();
        }
        public static NcDrawData Prepare(string path, bool rotated, int maxSegs) { throw new NotImplementedException("[crop]"); }
        public static void DrawPaths(Graphics g, NcDrawData d, int w, int h) { throw new NotImplementedException("[crop]"); }
        public static void DrawCropBox(Graphics g, double minX, double minY, double maxX, double maxY, double x0, double y0, double w, double h, int pw, int ph, bool rotated) { throw new NotImplementedException("[crop]"); }
        public static void GetTransform(double minX, double minY, double maxX, double maxY, int w, int h, out double scale, out double baseX, out double baseY) { throw new NotImplementedException("[crop]"); }
    }
}
