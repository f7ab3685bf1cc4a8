using System;
using TextureLib;

namespace CropArchive
{
    public class Uploader
    {
        readonly Config _cfg;
        public event EventHandler Changed;

        public Uploader(Config cfg) { _cfg = cfg; }
        public void Start() { }
        public void Stop() { }
        public void SendHeartbeat() { }
        public void AddFromCrop(string src, CropResult r, CropOptions o) { }
        public static string TestConnection(string url) { throw new NotImplementedException("[archive]"); }
        public bool FetchToken(out string msg) { throw new NotImplementedException("[archive]"); }
    }
}
