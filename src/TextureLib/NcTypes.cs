/*
 * Plain data holders with no behaviour of their own: NcInfo records what was read from an NC
 * program, CropOptions describes a crop request, CropResult reports a crop together with its
 * automatic check, and VerifyResult collects a separate check's bounds, counts, errors and
 * warnings.
 */
using System.Collections.Generic;
namespace TextureLib
{
    public class NcInfo
    {
        public bool Ok;
        public double MinX, MinY, MaxX, MaxY, MinZ, MaxZ;
        public long Lines;
        public string Error = "";
        /// <summary>
        /// These start with fixed defaults (10, 30, 4000, 10000) that hold until a reader assigns
        /// other values.
        /// </summary>
        public double LocalSafeZ = 10, SafeZ = 30, PlungeF = 4000, CutF = 10000;
        public int Tool = 1;
        /// <summary>
        /// Tools starts empty while Tool already defaults to 1, so an empty list does not mean Tool
        /// is unset.
        /// </summary>
        public List<int> Tools = new List<int>();
        public string CutterComment = "";
        public string HeadText = "";
        public string TailText = "";
    }

    /// <summary>
    /// 裁剪参数：源坐标下的矩形 X0,Y0,W,H；新原点角 bl/br/tl/tr/keep；横放转 90°。
    /// HeadLines/TailLines 不为 null 时原样写入，否则按 ApplyHead/ApplyTail 用设备模板。
    /// </summary>
    public class CropOptions
    {
        public double X0, Y0, W, H;
        public string OriginCorner = "bl";
        public bool Rotate90;
        public DeviceProfile Device = new DeviceProfile();
        public List<string> HeadLines, TailLines;
        public bool ApplyHead = true, ApplyTail = true;
    }

    public class CropResult
    {
        public bool Ok;
        public long LinesIn, LinesOut, Paths, SegKept;
        public double MinX, MaxX, MinY, MaxY, MinZ, MaxZ;
        public double SecondsUsed;
        public string Error = "";
        public string VerifyMessage = "";   // 切完后自动核对的结果
        /// <summary>
        /// Unlike Ok, which starts false, VerifyOk starts true.
        /// </summary>
        public bool VerifyOk = true;
        public int ToolSections = 1;
    }

    public class VerifyResult
    {
        public bool Ok;
        public double MinX, MaxX, MinY, MaxY, MinZ, MaxZ;
        public long Lines, Cuts, Paths;
        /// <summary>
        /// Both lists start non-null, so messages can be added without a null check.
        /// </summary>
        public List<string> Errors = new List<string>();
        public List<string> Warnings = new List<string>();
    }
}
