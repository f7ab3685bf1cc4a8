using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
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
            TcpListener t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            _l.Prefixes.Add(Url + "/");
            _l.Start();
            Thread th = new Thread(Loop);
            th.IsBackground = true;
            th.Start();
        }

        public List<Req> Requests(string path)
        {
            lock (Got) return Got.FindAll(r => r.Path == path);
        }

        void Loop()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = _l.GetContext(); } catch { return; }
                try
                {
                    MemoryStream m = new MemoryStream();
                    c.Request.InputStream.CopyTo(m);
                    lock (Got) Got.Add(new Req { Path = c.Request.Url.AbsolutePath, Query = c.Request.Url.Query, Token = c.Request.Headers["X-Token"], Body = m.ToArray() });
                    string a = _answer(c.Request.Url.AbsolutePath);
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
        const string Tk = "{\"Ok\":true,\"Token\":\"tk1\",\"Expire\":\"2099-01-01 00:00:00\"}";

        static bool WaitFor(Func<bool> ok)
        {
            for (int i = 0; i < 100 && !ok(); i++) Thread.Sleep(100);
            return ok();
        }

        static string NcFile(string name, string text)
        {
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

        [Fact]
        public void Crop_FetchesTokenFirst_ThenUploadsFileWithCropFigures()
        {
            KeepConfigFile(delegate
            {
                using (Listener srv = new Listener(p => p == "/api/token" ? Tk : "{\"Ok\":true}"))
                {
                    Config cfg = new Config { ServerUrl = srv.Url + "/", CustomerName = "客户甲" };
                    Uploader up = new Uploader(cfg);
                    string src = NcFile("a", "G0 X0 Y0\nG1 X10 Y5 Z-1\n");
                    up.Start();
                    up.AddFromCrop(src, new CropResult { Ok = true }, new CropOptions { X0 = 12.5, Y0 = 30, W = 600, H = 900, OriginCorner = "tr", Rotate90 = true });
                    Assert.True(WaitFor(() => up.Items()[0].Done));
                    up.Stop();

                    Assert.Equal(new[] { "/api/token", "/api/upload" }, srv.Got.ConvertAll(r => r.Path).ToArray());
                    Assert.Contains(cfg.MachineCode, Encoding.UTF8.GetString(srv.Got[0].Body));
                    Listener.Req u = srv.Got[1];
                    Assert.Equal("tk1", u.Token);
                    Assert.Equal(File.ReadAllBytes(src), u.Body);
                    var meta = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Uri.UnescapeDataString(u.Query.Substring("?meta=".Length)));
                    Assert.Equal(Path.GetFileName(src), meta["File"]);
                    Assert.Equal(12.5m, Convert.ToDecimal(meta["X0"]));
                    Assert.Equal(30, Convert.ToInt32(meta["Y0"]));
                    Assert.Equal(600, Convert.ToInt32(meta["W"]));
                    Assert.Equal(900, Convert.ToInt32(meta["H"]));
                    Assert.Equal("tr", meta["OriginCorner"]);
                    Assert.Equal(true, meta["Rotate90"]);
                    Assert.Equal("客户甲", meta["Customer"]);
                    Assert.Equal(cfg.MachineCode, meta["Machine"]);
                    Assert.Equal("已上传", up.Items()[0].Status);
                    Config saved = Config.Load();
                    Assert.Equal("tk1", saved.Token);
                    Assert.Equal("2099-01-01 00:00:00", saved.TokenExpire);
                }
            });
        }

        [Fact]
        public void AllowUploadFalse_PausesQueue_LaterItemsNotSent()
        {
            using (Listener srv = new Listener(p => p == "/api/upload" ? "{\"Ok\":false,\"AllowUpload\":false}" : "{\"Ok\":true,\"AllowUpload\":false}"))
            {
                Config cfg = new Config { ServerUrl = srv.Url, Token = "tk1", TokenExpire = "2099-01-01 00:00:00" };
                Uploader up = new Uploader(cfg);
                up.Start();
                up.AddFromCrop(NcFile("a", "G1 X1\n"), new CropResult(), new CropOptions());
                Assert.True(WaitFor(() => up.Paused));
                up.AddFromCrop(NcFile("b", "G1 X2\n"), new CropResult(), new CropOptions());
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
                    Config cfg = new Config { ServerUrl = srv.Url, Token = "old", TokenExpire = "2000-01-01 00:00:00" };
                    Uploader up = new Uploader(cfg);
                    up.Start();
                    up.AddFromCrop(NcFile("a", "G1 X1\n"), new CropResult(), new CropOptions());
                    Assert.True(WaitFor(() => up.Items()[0].Status.StartsWith("上传失败")));
                    up.Stop();

                    Assert.Equal("tk1", srv.Requests("/api/upload")[0].Token);
                    Assert.False(up.Items()[0].Done);
                    Assert.Equal("", cfg.Token);
                }
            });
        }

        [Fact]
        public void UploadDisabled_NothingQueuedOrSent()
        {
            using (Listener srv = new Listener(p => Tk))
            {
                Config cfg = new Config { ServerUrl = srv.Url, UploadEnabled = false };
                Uploader up = new Uploader(cfg);
                up.Start();
                up.SendHeartbeat();
                up.AddFromCrop(NcFile("a", "G1 X1\n"), new CropResult(), new CropOptions());
                Thread.Sleep(500);
                up.Stop();
                Assert.Empty(up.Items());
                Assert.Empty(srv.Got);
            }
        }
    }
}
