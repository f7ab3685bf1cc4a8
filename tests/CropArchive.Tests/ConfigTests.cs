/*
 * Checks that settings survive a round trip through the config.json that FormRun swaps in beside
 * the executable. One test builds MainForm from written JSON, checks the restored window size and
 * crop width, then closes the form and reloads the file to see the new size saved with the other
 * fields untouched. The other reaches SettingsForm's private SaveAndClose through reflection,
 * first with a folder that cannot be created and then with one that can, reloading config.json
 * after each attempt.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using CropArchive;
using Xunit;

// 好几个测试都读写 exe 旁边的 config.json，不能同时跑
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CropArchive.Tests
{
    public class ConfigTests
    {
        // 像 Program.Main 那样从 config.json 起主窗体：用上次的窗口尺寸和裁剪宽度；关窗写回新尺寸，别的字段照旧
        [Fact]
        public void Start_ReadsConfigJson_WritesWindowSizeBackOnClose()
        {
            // The doubled backslashes in the C# literal leave JSON escapes, so HeadTemplate
            // decodes to a real CR LF, which is the value compared at the end; LastCropW is a JSON
            // string but must appear as the number 250.
            using (FormRun run = new FormRun("{\"WindowW\":1200,\"WindowH\":900,\"LastCropW\":\"250\",\"Device\":{\"ToolNo\":\"5\",\"CutF\":8000,\"HeadTemplate\":\"T{T}\\r\\nM03 S{S}\"}}"))
            {
                Assert.Equal(new Size(1200, 900), run.Form.Size);
                Assert.Equal(250, run.Get<NumericUpDown>("_numW").Value);
                run.Form.Show();
                run.Form.Size = new Size(1100, 800);
                run.Form.Close();

                // Reloads from disk rather than reading run.Cfg, so only values that the close
                // actually wrote can pass.
                Config c = Config.Load();
                Assert.Equal(new[] { 1100, 800 }, new[] { c.WindowW, c.WindowH });
                Assert.Equal("250", c.LastCropW);
                Assert.Equal("5", c.Device.ToolNo);
                Assert.Equal(8000, c.Device.CutF);
                Assert.Equal("T{T}\r\nM03 S{S}", c.Device.HeadTemplate);
            }
        }

        // 设置：输出目录建不出来就提示、不存；建得出来就连同「自动打开输出目录」存进 config.json
        [Fact]
        public void Settings_SavesOutputDirAndAutoOpen_RefusesUncreatableDir()
        {
            using (FormRun run = new FormRun("{}"))
            using (SettingsForm f = new SettingsForm(run.Cfg, run.Get<Uploader>("_up")))
            {
                // Both helpers use reflection because the fields and the method are non-public; a
                // renamed member makes GetField or GetMethod return null and the test throw.
                Func<string, object> field = n => typeof(SettingsForm).GetField(n, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);
                Action save = () => typeof(SettingsForm).GetMethod("SaveAndClose", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, null);
                // A path under an existing plain file cannot become a folder, which gives a
                // reliably uncreatable output directory.
                string file = Path.Combine(run.Dir, "文件"), dir = Path.Combine(run.Dir, "输出");
                File.WriteAllText(file, "");
                ((TextBox)field("_txtOut")).Text = Path.Combine(file, "子目录");
                ((CheckBox)field("_chkAutoOpen")).Checked = true;
                save();
                // The refusal shows exactly one box, titled with the settings caption, and the
                // file keeps the false AutoOpenOutput of the "{}" config.
                Assert.Equal(new[] { "设置" }, run.Titles.ToArray());
                Assert.False(Config.Load().AutoOpenOutput);

                ((TextBox)field("_txtOut")).Text = dir;
                save();
                Assert.Equal(DialogResult.OK, f.DialogResult);
                Assert.True(Directory.Exists(dir));
                Config c = Config.Load();
                Assert.Equal(dir, c.OutputDir);
                Assert.True(c.AutoOpenOutput);
            }
        }
    }
}
