/*
 * Serves the embedded launcher page and checks its content type and markers. A path climbing out
 * of /__nh/l/ with "..", and a non-page name there, get 404, while an asset under /__nh/a/ gets
 * 200.
 */
using Xunit;

namespace TaldeVan.Tests
{
    // Trang launcher nhúng trong exe, phục vụ ở /__nh/l/.
    public class TrangTests
    {
        [Fact]
        public void TrangLauncherVaDuongCam()
        {
            Chung.Moi();
            var k = Chung.Goi("GET", "/__nh/l/launcher.html?khung=1");
            Assert.Equal(200, k.Ma);
            Assert.Equal("text/html; charset=utf-8", k.H["Content-Type"]);
            Assert.Contains("/__nh/state", k.Chu);
            Assert.Contains("pywebview-drag-region", k.Chu);
            Assert.Equal(404, Chung.Goi("GET", "/__nh/l/../x").Ma);
            Assert.Equal(404, Chung.Goi("GET", "/__nh/l/launcher.exe").Ma);
            Assert.Equal(200, Chung.Goi("GET", "/__nh/a/nen.jpg").Ma);
        }
    }
}
