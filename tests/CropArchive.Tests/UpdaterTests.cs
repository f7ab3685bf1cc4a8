using System.Net;
using CropArchive;
using Xunit;

namespace CropArchive.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void Newer_OffersHigherVersion_NotSameOne_ThrowsWhenUnreachable()
        {
            string ver = "1.1.0";
            string url;
            using (Listener srv = new Listener(p => "{\"Version\":\"" + ver + "\",\"Url\":\"https://dl.example/x.zip\",\"Notes\":\"说明\"}"))
            {
                url = srv.Url;
                Config cfg = new Config { ServerUrl = url };
                Uploader.Reply r = ClientUpdater.Newer(cfg);
                Assert.Equal("https://dl.example/x.zip", r.Url);
                Assert.Equal("/api/update", srv.Got[0].Path);

                ver = ClientUpdater.DisplayVersion;
                Assert.Null(ClientUpdater.Newer(cfg));
            }
            Assert.ThrowsAny<WebException>(() => ClientUpdater.Newer(new Config { ServerUrl = url }));
        }
    }
}
