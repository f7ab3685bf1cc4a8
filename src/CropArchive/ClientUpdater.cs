using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CropArchive
{
    // 检查更新：问 Config.ServerBase 的 /api/update（{Version, Url, Notes}）
    public static class ClientUpdater
    {
        public const string DisplayVersion = "1.0.0";

        // 服务器版本比当前新就返回它的答复，否则 null；连不上抛异常
        internal static Uploader.Reply Newer(Config cfg)
        {
            Uploader.Reply r = Uploader.Call(cfg.ServerBase + "/api/update", null, null);
            Version v;
            return Version.TryParse(r.Version, out v) && v > new Version(DisplayVersion) ? r : null;
        }

        // 启动 4 秒后由界面线程的定时器调用：在后台问，有新版本再回界面线程提示；已是最新或连不上都不出声
        public static void CheckBackground()
        {
            Config cfg = Config.Load();
            Task.Factory.StartNew(() => Newer(cfg)).ContinueWith(t =>
            {
                if (!t.IsFaulted && t.Result != null) Offer(null, t.Result);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public static void CheckManual(IWin32Window owner, Config cfg)
        {
            Uploader.Reply r;
            try { r = Newer(cfg); }
            catch (Exception e)
            {
                MessageBox.Show(owner, "检查更新失败：" + e.Message, "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (r == null) MessageBox.Show(owner, "已是最新版本（V" + DisplayVersion + "）。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else Offer(owner, r);
        }

        public static void ShowNotes(IWin32Window owner, Config cfg)
        {
            try
            {
                Uploader.Reply r = Uploader.Call(cfg.ServerBase + "/api/update", null, null);
                MessageBox.Show(owner, "V" + r.Version + "\r\n\r\n" + r.Notes, "更新说明", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception e)
            {
                MessageBox.Show(owner, "取不到更新说明：" + e.Message, "更新说明", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        static void Offer(IWin32Window owner, Uploader.Reply r)
        {
            string msg = "发现新版本 V" + r.Version + "（当前 V" + DisplayVersion + "）。\r\n\r\n" + r.Notes
                + "\r\n\r\n下载地址：" + r.Url + "\r\n\r\n现在打开下载地址吗？";
            if (MessageBox.Show(owner, msg, "检查更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                try { Process.Start(r.Url); } catch { }   // 打不开就算了，地址已在上面
            }
        }
    }
}
