/*
 * Data classes shared by the library, each with its defaults in field initialisers. TextureItem
 * groups a pattern with its NC files, and NcItem holds one NC file's scanned size, extents, feeds
 * and tool data. DeviceProfile holds machine settings plus the head and tail templates, and
 * AppConfig holds application settings together with the device list. Only NcItem.SizeDisplay,
 * DeviceProfile.Clone and AppConfig.Active contain logic.
 */
using System;
using System.Collections.Generic;
namespace TextureLib
{
    // 一个纹样/肌理
    public class TextureItem
    {
        public string Code = "";      // 代号 B648
        public string Id = "";        // 同款编号 00-02
        public string Name = "";      // 显示名
        public string Dir = "";       // 文件夹
        public string CoverPath = ""; // 封面图
        public bool CoverIsAuto = false; // 封面是自动配的还是认证绑定的
        public List<NcItem> Ncs = new List<NcItem>();
    }
    public class NcItem
    {
        public string Path = "";      // 原始NC文件
        public string FileName = "";  // 文件名
        public double Width;          // 图案尺寸（去掉空刀和对刀位后）
        public double Height;
        public string SizeText = "";  // 文件名里直接带的尺寸，用来秒开
        public int Tool = 1;          // 代码里的刀具号
        public double MinX, MinY, MaxX, MaxY, MinZ, MaxZ;
        /// <summary>
        /// LocalSafeZ, CutF and PlungeF default to the same values NcEngine.Analyze reports when a
        /// file doesn't show them.
        /// </summary>
        public double LocalSafeZ = 10;
        public double CutF = 10000;
        public double ToolDia = 6;
        public double PlungeF = 4000;
        public string CutterComment = ""; // NC注释里带的刀具型号
        public long Lines;
        public long Bytes;
        public bool Scanned = false;
        /// <summary>
        /// Prefers the scanned size (rounded), then the size text from the file name, then a
        /// placeholder. Example: Width 1199.6 and Height 600.2 give 1200×600.
        /// </summary>
        public string SizeDisplay()
        {
            if (Scanned) return Math.Round(Width) + "×" + Math.Round(Height);
            if (!string.IsNullOrEmpty(SizeText)) return SizeText;
            return "尺寸待扫描";
        }
    }
    public class DeviceProfile
    {
        public string Name = "默认设备";
        public string ToolNo = "1";
        public string Spindle = "18000";
        public double SafeZ = 30;
        public double LocalSafeZ = 10;
        public double PlungeF = 4000;
        public double CutF = 10000;
        public double ToolDia = 6;
        public string OriginCorner = "bl";   // 裁下来的纹样以哪个角为零点
        /// <summary>
        /// When empty, ExpandTemplate fills {RETRACTY} with its own default.
        /// </summary>
        public string RetractY = "";          // 抬刀位置，留空不管
        // 开头结尾模板里可以用 {T} {S} {SAFEZ} 这样的标记
        public string HeadTemplate = "T{T}\r\nM03 S{S}\r\nG43 H{T}\r\nG00 Z{SAFEZ}\r\n{刀注释}";
        /// <summary>
        /// ExpandTemplate also understands {LOCALSAFEZ}, {PLUNGEF}, {CUTF}, {RETRACTY} and
        /// {CUTTER}; any other braces pass through unchanged.
        /// </summary>
        public string TailTemplate = "G00 Z{SAFEZ}\r\nM30";
        public string ToolModel = "";    // 刀具型号备注
        public string ToolImage = "";    // 刀具图片路径

        /// <summary>
        /// Every field is a string or a number, so the copy can be edited without touching this
        /// profile.
        /// </summary>
        public DeviceProfile Clone()
        {
            return new DeviceProfile
            {
                Name = Name, ToolNo = ToolNo, Spindle = Spindle, SafeZ = SafeZ,
                LocalSafeZ = LocalSafeZ, PlungeF = PlungeF, CutF = CutF, ToolDia = ToolDia,
                OriginCorner = OriginCorner, RetractY = RetractY,
                HeadTemplate = HeadTemplate, TailTemplate = TailTemplate,
                ToolModel = ToolModel, ToolImage = ToolImage
            };
        }
    }
    public class AppConfig
    {
        public string LibraryRoot = @"E:\肌理板优化中";
        public string OutputDir = "";
        public List<DeviceProfile> Devices = new List<DeviceProfile>();
        public int ActiveDevice = 0;
        public string QrImagePath = "";
        public string QrTitle = "扫码付款";
        public string QrNote = "选好纹样后扫码付款，付款后发送 NC 文件";
        public string QrPrice = "";
        public string LicenseKey = "";
        public bool Licensed = false;
        public string TrialStart = "";
        public int TrialDays = 30;
        public List<CoverOverride> Covers = new List<CoverOverride>();
        public int WindowWidth = 1280;
        public int WindowHeight = 820;
        public string Mode = "local";
        public string ServerUrl = "";
        public string Token = "";
        public string LicenseCode = "";
        public string AccountPhone = "";
        public string AccountPassword = "";
        public string LicenseCustomer = "";
        public string LicenseExpire = "";
        public string RemoteCacheDir = "";
        public string AboutTitle = "RenreTec 肌理设计工作室";
        public string AboutInfo = "经营范围：\r\n· 肌理浮雕设计与雕刻\r\n· 木门、护墙板、柜门肌理加工\r\n· CNC 五轴雕刻加工\r\n\r\n联系电话：\r\n微信 / QQ：\r\n工作室地址：";

        /// <summary>
        /// An empty list gets a new default profile, and an out-of-range ActiveDevice is reset to 0
        /// before indexing. Both cases change the config itself.
        /// </summary>
        public DeviceProfile Active()
        {
            if (Devices.Count == 0)
            {
                Devices.Add(new DeviceProfile());
                return Devices[0];
            }
            if (ActiveDevice < 0 || ActiveDevice >= Devices.Count) ActiveDevice = 0;
            return Devices[ActiveDevice];
        }
    }
    public class CoverOverride
    {
        public string Id = "";
        public string ImagePath = "";
    }
}
