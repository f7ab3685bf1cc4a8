using System.Collections.Generic;
namespace TextureLib
{
    /// <summary>
    /// LayoutNc reads only Ok, Error and the X/Y extents from this.
    /// </summary>
    public class NcInfo
    {
        public bool Ok;
        public double MinX, MinY, MaxX, MaxY, MinZ, MaxZ;
        public long Lines;
        public string Error = "";
        public double LocalSafeZ = 10, SafeZ = 30, PlungeF = 4000, CutF = 10000;
        public int Tool = 1;
        public List<int> Tools = new List<int>();
        public string CutterComment = "";
        public string HeadText = "";
        public string TailText = "";
    }

    /// <summary>
    /// Result of cropping; LayoutNc checks only Ok and Error.
    /// </summary>
    public class CropResult
    {
        public bool Ok;
        public long LinesIn, LinesOut, Paths, SegKept;
        public double MinX, MaxX, MinY, MaxY, MinZ, MaxZ;
        public double SecondsUsed;
        public string Error = "";
        public string VerifyMessage = "";   // 切完后自动核对的结果
        public bool VerifyOk = true;
        public int ToolSections = 1;
    }

    public class VerifyResult
    {
        public bool Ok;
        public double MinX, MaxX, MinY, MaxY, MinZ, MaxZ;
        public long Lines, Cuts, Paths;
        public List<string> Errors = new List<string>();
        public List<string> Warnings = new List<string>();
    }
}
