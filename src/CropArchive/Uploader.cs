using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using TextureLib;

namespace CropArchive
{
    // 后台存档：裁剪过的源 NC 连同裁剪参数和结果、客户名、机器码上传到 Config.ServerBase。
    // 协议（HTTP + JSON，回复里都带 AllowUpload）：
    //   GET  /api/ping                                  → {Ok, Name, AllowUpload}
    //   POST /api/token     {Machine, Customer}          → {Ok, Token, Expire, AllowUpload}
    //   POST /api/heartbeat {Machine, Customer, Version} → {Ok, AllowUpload}
    //   POST /api/upload?meta=<JSON>  头 X-Token，正文是文件本身 → {Ok, AllowUpload, Error}；令牌无效回 401
    //   GET  /api/update                                → {Version, Url, Notes}（ClientUpdater 用）
    public class Uploader
    {
        const int RetryMs = 30000;   // 失败或暂停后隔多久再试

        // 服务器回复（各接口共用）
        internal class Reply
        {
            public bool Ok;
            public bool AllowUpload = true;
            public string Error = "", Name = "", Token = "", Expire = "";
            public string Version = "", Url = "", Notes = "";
        }

        // 上传队列里的一项
        public class Item
        {
            public string Path, Meta, Status = "等待上传";
            public long Size;
            public bool Done;
        }

        readonly Config _cfg;
        readonly List<Item> _items = new List<Item>();
        readonly AutoResetEvent _wake = new AutoResetEvent(false);
        volatile bool _stop, _paused;
        public event EventHandler Changed;

        public Uploader(Config cfg) { _cfg = cfg; }

        // 服务器说 AllowUpload=false：暂停上传，队列等着
        public bool Paused { get { return _paused; } }

        public List<Item> Items()
        {
            lock (_items) return new List<Item>(_items);
        }

        public void Start()
        {
            Thread t = new Thread(Run);
            t.IsBackground = true;
            t.Start();
        }

        public void Stop()
        {
            _stop = true;
            _wake.Set();
        }

        // 开机报一次在线：机器码、客户名、版本；不等回复，失败不提示
        public void SendHeartbeat()
        {
            if (!_cfg.UploadEnabled) return;
            string url = _cfg.ServerBase + "/api/heartbeat";
            byte[] body = Json(new Dictionary<string, object> { { "Machine", _cfg.MachineCode }, { "Customer", _cfg.CustomerName }, { "Version", ClientUpdater.DisplayVersion } });
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { _paused = !Call(url, body, null).AllowUpload; } catch { }
            });
        }

        // 裁剪成功后排队：源文件 + 裁剪框、原点、方向、裁剪结果（行数、刀路块、包络、核对）、客户名、机器码
        public void AddFromCrop(string src, CropResult r, CropOptions o)
        {
            if (!_cfg.UploadEnabled) return;
            Item it = new Item();
            it.Path = src;
            it.Size = new FileInfo(src).Length;
            it.Meta = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "File", Path.GetFileName(src) }, { "Size", it.Size },
                { "X0", o.X0 }, { "Y0", o.Y0 }, { "W", o.W }, { "H", o.H },
                { "OriginCorner", o.OriginCorner }, { "Rotate90", o.Rotate90 },
                { "LinesIn", r.LinesIn }, { "LinesOut", r.LinesOut }, { "Paths", r.Paths },
                { "MinX", r.MinX }, { "MaxX", r.MaxX }, { "MinY", r.MinY }, { "MaxY", r.MaxY }, { "MinZ", r.MinZ }, { "MaxZ", r.MaxZ },
                { "VerifyMessage", r.VerifyMessage },
                { "Customer", _cfg.CustomerName }, { "Machine", _cfg.MachineCode },
                { "Time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }
            });
            lock (_items) _items.Add(it);
            _wake.Set();
        }

        public static string TestConnection(string url)
        {
            try
            {
                Reply r = Call(url + "/api/ping", null, null);
                return "连接成功" + (r.Name.Length > 0 ? "：" + r.Name : "") + (r.AllowUpload ? "" : "（服务器暂停上传）");
            }
            catch (Exception e) { return "连接失败：" + e.Message; }
        }

        // 按机器码取令牌，连同有效期存进配置
        public bool FetchToken(out string msg)
        {
            try
            {
                Reply r = Call(_cfg.ServerBase + "/api/token", Json(new Dictionary<string, object> { { "Machine", _cfg.MachineCode }, { "Customer", _cfg.CustomerName } }), null);
                _paused = !r.AllowUpload;
                if (!r.Ok || string.IsNullOrEmpty(r.Token)) { msg = "获取令牌失败：" + r.Error; return false; }
                _cfg.Token = r.Token;
                _cfg.TokenExpire = r.Expire;
                _cfg.Save();
                msg = "已获取令牌，有效至 " + r.Expire;
                return true;
            }
            catch (Exception e) { msg = "获取令牌失败：" + e.Message; return false; }
        }

        void Run()
        {
            while (!_stop)
            {
                bool retry = false;
                foreach (Item it in Items())
                {
                    if (_stop) return;
                    if (it.Done) continue;
                    try
                    {
                        SetStatus(it, "上传中…");
                        Send(it);
                        it.Done = !_paused;
                        SetStatus(it, _paused ? "服务器暂停上传，等待中" : "已上传");
                    }
                    catch (Exception e) { SetStatus(it, "上传失败，稍后重试：" + e.Message); }
                    if (!it.Done) retry = true;
                    if (_paused) break;
                }
                _wake.WaitOne(retry ? RetryMs : Timeout.Infinite);
            }
        }

        void Send(Item it)
        {
            if (_paused)
            {
                _paused = !Call(_cfg.ServerBase + "/api/ping", null, null).AllowUpload;
                if (_paused) return;
            }
            DateTime exp;
            string msg;
            if ((string.IsNullOrEmpty(_cfg.Token) || (DateTime.TryParse(_cfg.TokenExpire, out exp) && exp < DateTime.Now))
                && !FetchToken(out msg)) throw new Exception(msg);
            Reply r;
            try { r = Call(_cfg.ServerBase + "/api/upload?meta=" + Uri.EscapeDataString(it.Meta), File.ReadAllBytes(it.Path), _cfg.Token); }
            catch (WebException e)
            {
                HttpWebResponse hr = e.Response as HttpWebResponse;
                if (hr != null && hr.StatusCode == HttpStatusCode.Unauthorized) _cfg.Token = "";   // 令牌失效：下次重新获取
                throw;
            }
            _paused = !r.AllowUpload;
            if (!r.Ok && !_paused) throw new Exception(r.Error);
        }

        void SetStatus(Item it, string s)
        {
            it.Status = s;
            EventHandler h = Changed;
            if (h != null) h(this, EventArgs.Empty);
        }

        static byte[] Json(object o)
        {
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(o));
        }

        // 有正文就 POST，否则 GET；回复按 JSON 读
        internal static Reply Call(string url, byte[] body, string token)
        {
            HttpWebRequest q = (HttpWebRequest)WebRequest.Create(url);
            q.Timeout = 30000;
            if (token != null) q.Headers["X-Token"] = token;
            if (body != null)
            {
                q.Method = "POST";
                q.ContentLength = body.Length;
                using (Stream s = q.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            using (WebResponse w = q.GetResponse())
            using (StreamReader rd = new StreamReader(w.GetResponseStream(), Encoding.UTF8))
                return new JavaScriptSerializer().Deserialize<Reply>(rd.ReadToEnd());
        }
    }
}
