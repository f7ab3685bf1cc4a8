using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using TextureLib;

namespace CropArchive
{
    // 设备参数：TextureLib 的 DeviceProfile 加上板材方向
    public class DeviceCfg : DeviceProfile
    {
        public bool Rotate90 = false;   // 横放（转 90°）

        public new DeviceCfg Clone()
        {
            DeviceProfile p = base.Clone();
            return new DeviceCfg
            {
                Name = p.Name, ToolNo = p.ToolNo, Spindle = p.Spindle, SafeZ = p.SafeZ,
                LocalSafeZ = p.LocalSafeZ, PlungeF = p.PlungeF, CutF = p.CutF, ToolDia = p.ToolDia,
                OriginCorner = p.OriginCorner, RetractY = p.RetractY,
                HeadTemplate = p.HeadTemplate, TailTemplate = p.TailTemplate,
                ToolModel = p.ToolModel, ToolImage = p.ToolImage, Rotate90 = Rotate90
            };
        }
    }

    // 配置：exe 同目录下的 config.json
    public class Config
    {
        // 没填服务器时用的内置地址
        const string DefaultServer = "https://archive.example";

        public DeviceCfg Device = new DeviceCfg();
        public string OutputDir = "";
        public bool AutoOpenOutput = false;
        public int WindowW = 0, WindowH = 0;
        public int StartupFail = 0;            // 上次打开文件时留下的标记
        public string LastOpenFile = "";
        public string LastCropW = "", LastCropH = "";
        public string ServerUrl = "";
        public string CustomerName = "";
        public string Token = "";
        public string TokenExpire = "";
        public bool UploadEnabled = true;

        public static string BaseDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string ResourcesDir { get { return Path.Combine(BaseDir, "resources"); } }
        public static string DesktopDir { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }
        static string FilePath { get { return Path.Combine(BaseDir, "config.json"); } }

        // 读的是这个；设置里写的是 ServerUrl
        [ScriptIgnore]
        public string ServerBase
        {
            get
            {
                string s = (ServerUrl ?? "").Trim().TrimEnd('/');
                return s.Length == 0 ? DefaultServer : s;
            }
        }

        // 输出目录没填时放到 exe 同目录的「输出」
        [ScriptIgnore]
        public string ResolvedOutputDir
        {
            get { return string.IsNullOrEmpty(OutputDir) ? Path.Combine(BaseDir, "输出") : OutputDir; }
        }

        // 机器码：机器名 + 用户名的摘要，同一台机器不变
        [ScriptIgnore]
        public string MachineCode
        {
            get
            {
                using (MD5 md5 = MD5.Create())
                {
                    byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName));
                    return BitConverter.ToString(h, 0, 8).Replace("-", "");
                }
            }
        }

        public static Config Load()
        {
            Config c = null;
            try
            {
                if (File.Exists(FilePath))
                    c = new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(FilePath, Encoding.UTF8));
            }
            catch { }   // 配置坏了就用默认值
            if (c == null) c = new Config();
            if (c.Device == null) c.Device = new DeviceCfg();
            return c;
        }

        public void Save()
        {
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
        }
    }
}
