using System;
using System.Collections.Generic;

namespace CropArchive
{
    internal static class XlsxLite
    {
        public static bool Write(string path, string sheetName, string[] header, List<string[]> rows, double[] widths, out string err) { throw new NotImplementedException("[layout]"); }
        public static bool Read(string path, out List<string[]> rows, out string err) { throw new NotImplementedException("[layout]"); }
    }
}
