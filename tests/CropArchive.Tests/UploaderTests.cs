/*
 * Listener is a loopback HTTP server that records every request on a background thread and answers
 * through a path-to-JSON callback. UploaderTests drives Uploader through the crop page and
 * directly, then checks what reached the server: the token fetch, the raw file bytes, the meta
 * query string, the pause on AllowUpload false, and the handling of rejected tokens. WaitFor and
 * FormRun.Until poll, because uploads run on Uploader's own thread. KeepConfigFile restores
 * config.json, since fetching a token saves it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CropArchive;
using TextureLib;
using Xunit;

namespace CropArchive.Tests
{
    // 测试里自己起的回环服务：记下每个请求，按路径回 JSON（回 null 即 401）
    sealed class Listener : IDisposable
    {
        public class Req { public string Path, Query, Token; public byte[] Body; }

        public readonly string Url;
        public readonly List<Req> Got = new List<Req>();
        readonly HttpListener _l = new HttpListener();
        readonly Func<string, string> _answer;

        public Listener(Func<string, string> answer)
        {
            _answer = answer;
            // Binding port 0 lets the OS pick a free port; it is released again so HttpListener
            // can take the same number.
            TcpListener t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            // HttpListener prefixes must end with a slash.
            _l.Prefixes.Add(Url + "/");
            _l.Start();
            Thread th = new Thread(Loop);
            // A background thread does not keep the test process alive after the tests finish.
            th.IsBackground = true;
            th.Start();
        }

        public List<Req> Requests(string path)
        {
            // Got is filled on the listener thread, so reads take the same lock, and FindAll hands
            // back a separate list.
            lock (Got) return Got.FindAll(r => r.Path == path);
        }

        void Loop()
        {
            while (true)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose closes the listener, which ends the loop.
                try { c = _l.GetContext(); } catch { return; }
                try
                {
                    MemoryStream m = new MemoryStream();
                    c.Request.InputStream.CopyTo(m);
                    lock (Got) Got.Add(new Req { Path = c.Request.Url.AbsolutePath, Query = c.Request.Url.Query, Token = c.Request.Headers["X-Token"], Body = m.ToArray() });
                    string a = _answer(c.Request.Url.AbsolutePath);
                    // A null answer becomes a 401 that still carries a "{}" body, so clients
                    // always get parseable JSON.
                    if (a == null) c.Response.StatusCode = 401;
                    byte[] b = Encoding.UTF8.GetBytes(a ?? "{}");
                    c.Response.ContentLength64 = b.Length;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
                catch { }   // 对方先断开：别让测试进程跟着崩
            }
        }

        public void Dispose() { _l.Close(); }
    }

    public class UploaderTests
    {
        /// <summary>
        /// The far-off expiry keeps the fetched token valid for the whole test.
        /// </summary>
        const string Tk = "{\"Ok\":true,\"Token\":\"tk1\",\"Expire\":\"2099-01-01 00:00:00\"}";

        static bool WaitFor(Func<bool> ok)
        {
            // Polls for up to about 10 seconds (100 × 100 ms), then checks one last time.
            for (int i = 0; i < 100 && !ok(); i++) Thread.Sleep(100);
            return ok();
        }

        static string NcFile(string name, string text)
        {
            // The name is fixed per test, so reruns overwrite the same temp file.
            string p = Path.Combine(Path.GetTempPath(), "uploader-test-" + name + ".nc");
            File.WriteAllText(p, text);
            return p;
        }

        // Uploader 取到令牌会存 config.json：测完放回原样
        static void KeepConfigFile(Action a)
        {
            string path = Path.Combine(Config.BaseDir, "config.json");
            string old = File.Exists(path) ? File.ReadAllText(path) : null;
            try { a(); }
            finally { if (old == null) File.Delete(path); else File.WriteAllText(path, old); }
        }

        // 裁剪页裁一次：源文件排进上传队列，先取令牌，再连同裁剪框和裁剪结果传到服务器
        [Fact]
        public void CropPage_Crop_UploadsSourceWithBoxAndCropFigures()
        {
            using (Listener srv = new Listener(p => p == "/api/token" ? Tk : "{\"Ok\":true}"))
            using (FormRun run = new FormRun("{\"ServerUrl\":\"" + srv.Url + "/\",\"CustomerName\":\"客户甲\"}"))
            {
                // 斜线 (0,0)→(100,40) 从框底 (25,10) 进、框右 (70,28) 出，横放后是 (0,45)→(18,0)
                string src = NcFile("crop", "T1\nG0 Z50\nG0 X0 Y0\nG1 Z-1 F1000\nG1 X100 Y0 F3000\nG1 Y80\nG1 X0\nG1 Y0\nG1 X100 Y40\nG0 Z50\nM30\n");
                run.Cfg.OutputDir = Path.Combine(run.Dir, "out");
                run.Form.Show();   // Load：起上传线程、报心跳
                run.Open(src);
                run.Get<NumericUpDown>("_numW").Value = 50;
                run.Get<NumericUpDown>("_numH").Value = 40;
                run.Get<NumericUpDown>("_numX0").Value = 20;
                run.Get<NumericUpDown>("_numY0").Value = 10;
                run.Get<ComboBox>("_cmbDir").SelectedIndex = 1;   // 横放：转 90° 并自检
                run.Crop();
                Uploader up = run.Get<Uploader>("_up");
                // Waits until the single queued item reports Done.
                run.Until(() => up.Items().Count == 1 && up.Items()[0].Done);
                Assert.Equal(src, up.Items()[0].Path);
                Assert.Equal("tk1", Config.Load().Token);
                run.Form.Close();

                Assert.Contains(run.Cfg.MachineCode, Encoding.UTF8.GetString(srv.Requests("/api/heartbeat")[0].Body));
                Assert.Contains(run.Cfg.MachineCode, Encoding.UTF8.GetString(srv.Requests("/api/token")[0].Body));
                Listener.Req u = srv.Requests("/api/upload")[0];
                Assert.Equal("tk1", u.Token);
                // The upload body is the source file's raw bytes, not the cropped output.
                Assert.Equal(File.ReadAllBytes(src), u.Body);
                // Crop metadata travels as URL-escaped JSON in the query after "?meta=".
                var meta = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Uri.UnescapeDataString(u.Query.Substring("?meta=".Length)));
                Assert.Equal(Path.GetFileName(src), meta["File"]);
                Assert.Equal(new double[] { 20, 10, 50, 40 }, new[] { "X0", "Y0", "W", "H" }.Select(k => Convert.ToDouble(meta[k])).ToArray());
                Assert.Equal("bl", meta["OriginCorner"]);
                Assert.Equal(true, meta["Rotate90"]);
                Assert.Equal("客户甲", meta["Customer"]);
                Assert.Equal(run.Cfg.MachineCode, meta["Machine"]);
                // 裁剪结果：行数、刀路块和裁剪页显示的一致；横放自检；包络是框里那段斜线
                string info = run.Get<Label>("_lblInfo").Text;
                Assert.Contains("行数 " + meta["LinesIn"] + " → " + meta["LinesOut"] + " · 刀路块 " + meta["Paths"] + " · ", info);
                Assert.Equal("自检通过 ✓", meta["VerifyMessage"]);
                Assert.Equal(new double[] { 0, 18, 0, 45, -1, -1 }, new[] { "MinX", "MaxX", "MinY", "MaxY", "MinZ", "MaxZ" }.Select(k => Convert.ToDouble(meta[k])).ToArray());
            }
        }

        [Fact]
        public void AllowUploadFalse_PausesQueue_LaterItemsNotSent()
        {
            // Every answer says AllowUpload false, so the queue never resumes during the test.
            using (Listener srv = new Listener(p => p == "/api/upload" ? "{\"Ok\":false,\"AllowUpload\":false}" : "{\"Ok\":true,\"AllowUpload\":false}"))
            {
                // A valid stored token means no token request is made.
                Config cfg = new Config { ServerUrl = srv.Url, Token = "tk1", TokenExpire = "2099-01-01 00:00:00" };
                Uploader up = new Uploader(cfg);
                up.Start();
                up.AddFromCrop(NcFile("a", "G1 X1\n"), new CropResult(), new CropOptions());
                Assert.True(WaitFor(() => up.Paused));
                up.AddFromCrop(NcFile("b", "G1 X2\n"), new CropResult(), new CropOptions());
                // Gives the worker time to act on the second item while paused.
                Thread.Sleep(800);
                up.Stop();

                Assert.Single(srv.Requests("/api/upload"));
                Assert.Single(srv.Requests("/api/ping"));   // 第二项来时只问了是否恢复
                Assert.All(up.Items(), it => Assert.False(it.Done));
                Assert.Contains("暂停", up.Items()[0].Status);
            }
        }

        [Fact]
        public void ExpiredToken_Refetched_RejectedUploadStaysQueuedAndDropsToken()
        {
            KeepConfigFile(delegate
            {
                using (Listener srv = new Listener(p => p == "/api/token" ? Tk : null))
                {
                    // The year-2000 expiry forces a fresh token fetch before the upload.
                    Config cfg = new Config { ServerUrl = srv.Url, Token = "old", TokenExpire = "2000-01-01 00:00:00" };
                    Uploader up = new Uploader(cfg);
                    up.Start();
                    up.AddFromCrop(NcFile("a", "G1 X1\n"), new CropResult(), new CropOptions());
                    Assert.True(WaitFor(() => up.Items()[0].Status.StartsWith("上传失败")));
                    up.Stop();

                    // The 401 on upload must come after the refetched token was used; the rejected
                    // item stays queued and the stored token is cleared.
                    Assert.Equal("tk1", srv.Requests("/api/upload")[0].Token);
                    Assert.False(up.Items()[0].Done);
                    Assert.Equal("", cfg.Token);
                }
            });
        }
    }
}
