using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace CropArchive
{
    // 最小的 .xlsx 读写：只用 ZipArchive，不要 Excel 也不要第三方库
    internal static class XlsxLite
    {
        static readonly XNamespace Ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        const string Head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n";

        // 一张表：第一行表头，后面数据行；能读成数字的格子存成数字，别的存成内联文字，空格子不写
        public static bool Write(string path, string sheetName, string[] header, List<string[]> rows, double[] widths, out string err)
        {
            err = "";
            try
            {
                StringBuilder sb = new StringBuilder(Head + "<worksheet xmlns=\"" + Ns + "\">");
                if (widths != null && widths.Length > 0)
                {
                    sb.Append("<cols>");
                    for (int i = 0; i < widths.Length; i++)
                        sb.Append("<col min=\"" + (i + 1) + "\" max=\"" + (i + 1) + "\" width=\"" + widths[i].ToString(CultureInfo.InvariantCulture) + "\" customWidth=\"1\"/>");
                    sb.Append("</cols>");
                }
                sb.Append("<sheetData>");
                List<string[]> all = new List<string[]>();
                all.Add(header ?? new string[0]);
                if (rows != null) all.AddRange(rows);
                for (int r = 0; r < all.Count; r++)
                {
                    sb.Append("<row r=\"" + (r + 1) + "\">");
                    string[] cells = all[r] ?? new string[0];
                    for (int c = 0; c < cells.Length; c++)
                    {
                        string v = cells[c];
                        if (string.IsNullOrEmpty(v)) continue;
                        string at = ColName(c) + (r + 1);
                        double d;
                        // 表头一律写文字，免得数字表头被当成数
                        if (r > 0 && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                            sb.Append("<c r=\"" + at + "\"><v>" + d.ToString("R", CultureInfo.InvariantCulture) + "</v></c>");
                        else
                            sb.Append("<c r=\"" + at + "\" t=\"inlineStr\"><is><t xml:space=\"preserve\">" + SecurityElement.Escape(v) + "</t></is></c>");
                    }
                    sb.Append("</row>");
                }
                sb.Append("</sheetData></worksheet>");

                using (FileStream fs = new FileStream(path, FileMode.Create))
                using (ZipArchive z = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    Put(z, "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                        + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                        + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                        + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                        + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
                    Put(z, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                        + "<Relationship Id=\"rId1\" Type=\"" + RelNs + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                    Put(z, "xl/workbook.xml", "<workbook xmlns=\"" + Ns + "\" xmlns:r=\"" + RelNs + "\"><sheets>"
                        + "<sheet name=\"" + SecurityElement.Escape(string.IsNullOrEmpty(sheetName) ? "Sheet1" : sheetName) + "\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                    Put(z, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                        + "<Relationship Id=\"rId1\" Type=\"" + RelNs + "/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                    Put(z, "xl/worksheets/sheet1.xml", sb.ToString());
                }
                return true;
            }
            catch (Exception ex) { err = ex.Message; return false; }
        }

        // 读第一张表：每行按列位置排成 string[]（空的格子补 ""，至少补到表头的列数），表头行也在里面
        public static bool Read(string path, out List<string[]> rows, out string err)
        {
            rows = new List<string[]>();
            err = "";
            try
            {
                using (ZipArchive z = ZipFile.OpenRead(path))
                {
                    // 共享字符串（Excel、WPS、LibreOffice 存文字都放这里）
                    List<string> shared = new List<string>();
                    XDocument sst = Load(z, "xl/sharedStrings.xml");
                    if (sst != null) foreach (XElement si in sst.Root.Elements(Ns + "si")) shared.Add(Text(si));

                    // 工作簿里第一张表 → 关系表里它的文件
                    XElement first = Load(z, "xl/workbook.xml").Root.Element(Ns + "sheets").Element(Ns + "sheet");
                    string rid = (string)first.Attribute(RelNs + "id");
                    string target = Load(z, "xl/_rels/workbook.xml.rels").Root.Elements()
                        .Where(e => (string)e.Attribute("Id") == rid).Select(e => (string)e.Attribute("Target")).First();
                    target = target.StartsWith("/") ? target.Substring(1) : "xl/" + target;
                    XDocument ws = Load(z, target);
                    if (ws == null) { err = "表格里找不到工作表"; return false; }

                    foreach (XElement row in ws.Root.Element(Ns + "sheetData").Elements(Ns + "row"))
                    {
                        List<string> vals = new List<string>();
                        foreach (XElement c in row.Elements(Ns + "c"))
                        {
                            int col = ColIndex((string)c.Attribute("r"), vals.Count);
                            while (vals.Count < col) vals.Add("");
                            string t = (string)c.Attribute("t"), v = (string)c.Element(Ns + "v");
                            if (t == "s" && v != null) v = shared[int.Parse(v, CultureInfo.InvariantCulture)];
                            else if (t == "inlineStr") v = Text(c.Element(Ns + "is"));
                            vals.Add(v ?? "");
                        }
                        while (rows.Count > 0 && vals.Count < rows[0].Length) vals.Add("");
                        rows.Add(vals.ToArray());
                    }
                }
                return true;
            }
            catch (Exception ex) { err = ex.Message; return false; }
        }

        static void Put(ZipArchive z, string name, string xml)
        {
            using (StreamWriter w = new StreamWriter(z.CreateEntry(name).Open(), new UTF8Encoding(false)))
                w.Write(xml.StartsWith("<?xml") ? xml : Head + xml);
        }

        static XDocument Load(ZipArchive z, string name)
        {
            ZipArchiveEntry e = z.GetEntry(name);
            if (e == null) return null;
            using (Stream s = e.Open()) return XDocument.Load(s);
        }

        // 富文本分成几段 <r><t>，拼起来；注音 <rPh> 不要
        static string Text(XElement e)
        {
            if (e == null) return "";
            return string.Concat(e.Descendants(Ns + "t").Where(t => t.Parent.Name.LocalName != "rPh").Select(t => t.Value));
        }

        // 0 → A，25 → Z，26 → AA
        static string ColName(int i)
        {
            string s = "";
            for (i++; i > 0; i = (i - 1) / 26) s = (char)('A' + (i - 1) % 26) + s;
            return s;
        }

        // "C7" → 2；没写位置的格子紧跟上一个
        static int ColIndex(string r, int next)
        {
            if (string.IsNullOrEmpty(r)) return next;
            int n = 0;
            foreach (char ch in r)
            {
                if (ch < 'A' || ch > 'Z') break;
                n = n * 26 + (ch - 'A' + 1);
            }
            return n > 0 ? n - 1 : next;
        }
    }
}
