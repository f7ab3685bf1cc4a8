using System.IO;
using CropArchive;
using Xunit;

// 好几个测试都读写 exe 旁边的 config.json，不能同时跑
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CropArchive.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SaveThenLoad_KeepsDeviceAndWindowFields()
        {
            string path = Path.Combine(Config.BaseDir, "config.json");
            string old = File.Exists(path) ? File.ReadAllText(path) : null;
            try
            {
                Config c = Config.Load();
                c.WindowW = 1234; c.WindowH = 777;
                c.Device.ToolNo = "5"; c.Device.CutF = 8000; c.Device.Rotate90 = true;
                c.Device.HeadTemplate = "T{T}\r\nM03 S{S}";
                c.Save();

                Config d = Config.Load();
                Assert.Equal(1234, d.WindowW);
                Assert.Equal(777, d.WindowH);
                Assert.Equal("5", d.Device.ToolNo);
                Assert.Equal(8000, d.Device.CutF);
                Assert.True(d.Device.Rotate90);
                Assert.Equal("T{T}\r\nM03 S{S}", d.Device.HeadTemplate);
            }
            finally
            {
                if (old == null) File.Delete(path); else File.WriteAllText(path, old);
            }
        }
    }
}
