/*
 * Starts two update checks against a loopback server whose first answer is a newer version and
 * every later one the running version, then expects exactly one prompt.
 */
using System;
using System.Threading;
using CropArchive;
using Xunit;

namespace CropArchive.Tests
{
    public class UpdaterTests
    {
        // 主窗体启动后的更新检查：定时器到点在后台问服务器；有新版本就提示，同一版本不出声
        [Fact]
        public void StartUpdateCheck_OffersNewerVersion_SilentOnSameOne()
        {
            int n = 0;
            using (Listener srv = new Listener(p => "{\"Version\":\"" + (Interlocked.Increment(ref n) == 1 ? "1.1.0" : ClientUpdater.DisplayVersion) + "\",\"Url\":\"https://dl.example/x.zip\"}"))
            using (FormRun run = new FormRun("{\"ServerUrl\":\"" + srv.Url + "\"}"))
            {
                // 两次检查一起到点：先答的是新版本，后答的是当前版本
                run.Call("StartUpdateCheck");
                run.Call("StartUpdateCheck");
                run.Until(() => srv.Requests("/api/update").Count >= 2 && run.Titles.Count > 0);
                // The extra half second gives a late second prompt time to appear before the title
                // list is checked.
                DateTime end = DateTime.Now.AddMilliseconds(500);
                run.Until(() => DateTime.Now > end);
                Assert.Equal(new[] { "检查更新" }, run.Titles.ToArray());
            }
        }
    }
}
