/*
 * These tests drive the launcher's ALLATEC ID routes in-process. Each test instance takes a free
 * port, starts the stub ID server on it, and resets the launcher through Chung.Moi with
 * allatec_api pointing there. A logout is then sent so that no device code is left over from an
 * earlier test. Every request goes through Chung.Goi with the X-NH-K header set to Allatec.Khoa.
 * Dispose stops the listener.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TaldeVan.Tests
{
    // Đăng nhập ALLATEC ID qua /__nh/id/* với dịch vụ thay thế của stubs/.
    public class AllatecTests : IDisposable
    {
        readonly System.Net.HttpListener id;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own port and listener.
        /// </summary>
        readonly int cong = Chung.CongTrong();

        public AllatecTests()
        {
            id = Stubs.IdMau.Chay(cong);
            Moi();
        }
        /// <summary>
        /// The "no remember" test stops this listener itself, so Stop may run here on a listener
        /// that is already stopped; the catch keeps teardown quiet.
        /// </summary>
        public void Dispose() { try { id.Stop(); } catch { } }

        void Moi(params string[] args)
        {
            Chung.Moi(new JObj { ["allatec"] = true, ["allatec_api"] = "http://127.0.0.1:" + cong + "/api/launcher/" }, args);
            Allatec.Dir = Path.Combine(Env.Home, "client_pc");
            // Logging out first clears any device code left by the previous test, so cfg starts
            // with co_ma false.
            Id("logout", "{}");
        }

        static JObj Id(string duong, string than = null)
        {
            // A null body selects GET; any body, even "{}", selects POST. Without the key header
            // the route answers 403, as the second test checks.
            return Chung.Goi(than == null ? "GET" : "POST", "/__nh/id/" + duong, than, "X-NH-K", Allatec.Khoa).J;
        }

        [Fact]
        public void DangNhapGhiNhoVeVaDangXuat()
        {
            var c = Id("cfg");
            Assert.True(c.Truthy("bat")); Assert.False(c.Truthy("co_ma"));
            // The first attempt, without "code", stops at the second factor: need_2fa is set and
            // field names the "code" input. The retry with code 246810 completes the login and
            // returns a 32-character ticket.
            var k = Id("login", "{\"username\":\"binh\",\"password\":\"matkhau-binh\",\"nho\":true}");
            Assert.True(k.Truthy("need_2fa")); Assert.Equal("code", k.Str("field"));
            k = Id("login", "{\"username\":\"binh\",\"password\":\"matkhau-binh\",\"code\":\"246810\",\"nho\":true}");
            Assert.True(k.Truthy("ok")); Assert.Equal(32, k.Str("ticket").Length);
            // Mono không có DPAPI (crypt32): mã chỉ nằm trong bộ nhớ của lượt chạy này.
            Assert.Contains("chưa lưu được mã thiết bị xuống đĩa", Chung.Log);
            c = Id("cfg");
            Assert.True(c.Truthy("co_ma")); Assert.Equal("binh", c.Str("username")); Assert.True(c.Truthy("nho"));
            // phien with an empty body returns a ticket (ve) and repeats the same s on the next
            // call. moi:true forces a different s, and kiem:true answers without s. After logout,
            // phien asks for "login" again.
            var p1 = Id("phien", "{}");
            Assert.True(p1.Truthy("ve"));
            Assert.Equal(p1.Str("s"), Id("phien", "{}").Str("s"));
            var p2 = Id("phien", "{\"moi\":true}");
            Assert.NotEqual(p1.Str("s"), p2.Str("s"));
            Assert.False(Id("phien", "{\"kiem\":true}").Has("s"));
            Assert.True(Id("ticket", "{}").Truthy("ok"));
            Assert.True(Id("logout", "{}").Truthy("ok"));
            Assert.False(Id("cfg").Truthy("co_ma"));
            Assert.Equal("login", Id("phien", "{}").Str("can"));
        }

        [Fact]
        public void DangNhapSaiTheoTungO()
        {
            // Validation is per field. A blank username (a single space) points at username, and
            // an empty password points at password. A non-string password (5) gives no field at
            // all.
            Assert.Equal("username", Id("login", "{\"username\":\" \",\"password\":\"x\"}").Str("field"));
            Assert.Equal("password", Id("login", "{\"username\":\"an\",\"password\":\"\"}").Str("field"));
            var k = Id("login", "{\"username\":\"an\",\"password\":\"sai\"}");
            Assert.False(k.Truthy("ok")); Assert.Equal("Sai mật khẩu.", k.Str("msg")); Assert.Equal("password", k.Str("field"));
            Assert.Equal("Tài khoản đang bị khoá.", Id("login", "{\"username\":\"khoa\",\"password\":\"matkhau-khoa\"}").Str("msg"));
            Assert.Null(Id("login", "{\"username\":\"an\",\"password\":5}").Str("field"));
            Assert.Equal(403, Chung.Goi("GET", "/__nh/id/cfg").Ma);
            // Login is only a POST route, so a GET with a valid key gets 404.
            Assert.Equal(404, Chung.Goi("GET", "/__nh/id/login", null, "X-NH-K", Allatec.Khoa).Ma);
            // Twenty-five wrong passwords in a row trip the rate limit, and the last answer
            // carries the "too fast" message instead of "wrong password".
            for (int i = 0; i < 25; i++) k = Id("login", "{\"username\":\"an\",\"password\":\"sai\"}");
            Assert.Equal("Bạn thao tác quá nhanh.", k.Str("msg"));
        }

        [Fact]
        public void KhongGhiNhoThiGoKhiTatVaDungMatKhauKhiMatMang()
        {
            Assert.True(Id("nho", "{\"nho\":false}").Truthy("ok"));
            // Turning remember off is persisted as the text "0" in allatec_nho.txt under
            // Allatec.Dir.
            Assert.Equal("0", File.ReadAllText(Path.Combine(Allatec.Dir, "allatec_nho.txt")));
            Assert.False(Id("cfg").Truthy("nho"));
            var k = Id("login", "{\"username\":\"an\",\"password\":\"matkhau-an\"}");
            // Without remember, a successful login returns no ticket and writes no allatec_id.bin.
            Assert.True(k.Truthy("ok")); Assert.Null(k["ticket"]);
            Assert.Contains("đăng nhập không ghi nhớ", Chung.Log);
            Assert.False(File.Exists(Path.Combine(Allatec.Dir, "allatec_id.bin")));
            // Trong 60 s: mật khẩu của lượt này, không gọi mạng.
            var p = Id("phien", "{}");
            Assert.False(p.Truthy("ve")); Assert.Equal("matkhau-an", p.Str("s"));
            // With the ID server stopped, phien with moi:true still answers from the password kept
            // in memory for this run, and the log says so.
            id.Stop();
            p = Id("phien", "{\"moi\":true}");
            Assert.Equal("matkhau-an", p.Str("s"));
            Assert.Contains("dùng mật khẩu đã đăng nhập ở lượt chạy này", Chung.Log);
            // A second stub listener is bound to the same port while Allatec.KetThuc runs. The
            // finally block stops it and turns remember back on.
            var l2 = Stubs.IdMau.Chay(cong);
            try
            {
                Allatec.KetThuc();
                Assert.Contains("tắt launcher: gỡ mã thiết bị không ghi nhớ", Chung.Log);
                Assert.False(Id("cfg").Truthy("co_ma"));
            }
            finally { l2.Stop(); Id("nho", "{\"nho\":true}"); }
        }

        [Fact]
        public void TrangWebKhiTuThuKhongMoTrinhDuyet()
        {
            // Under --tu-kiem the web route only builds the URL from the page name and reports mo
            // false. An unknown page name such as "khac" gets an error message.
            Moi("--tu-kiem");
            var k = Id("web", "{\"trang\":\"dang-ky\"}");
            Assert.Equal("https://id.allatec.vn/#/dang-ky", k.Str("url"));
            Assert.False(k.Truthy("mo"));
            Assert.Equal("Trang không hợp lệ.", Id("web", "{\"trang\":\"khac\"}").Str("msg"));
        }

        [Fact]
        public void LatestTatTuXaVaLucCuKhongBoTat()
        {
            // Không có «allatec» trong client.json: máy chủ game nội bộ thì tắt, công khai thì bật.
            Chung.Moi(new JObj { ["may_chu"] = "http://127.0.0.1:1" });
            Assert.False(Id("cfg").Truthy("bat"));
            Chung.Moi(new JObj { ["may_chu"] = "https://may-chu.taldevan.test" });
            // luc is set about 100000 s ahead of now, so it is newer than any saved timestamp. An
            // update with luc-10 is ignored and leaves the feature off, with allatec.json still
            // holding tat and luc. An update with luc+10 and no allatec section turns the feature
            // back on.
            long luc = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 100000;
            Assert.True(Id("cfg").Truthy("bat"));
            Allatec.NhanLatest(new JObj { ["luc"] = luc, ["allatec"] = new JObj { ["bat"] = false } });
            Assert.False(Id("cfg").Truthy("bat"));
            // While the feature is switched off remotely, login answers with tat instead of
            // attempting a login.
            Assert.True(Id("login", "{\"username\":\"an\",\"password\":\"matkhau-an\"}").Truthy("tat"));
            Allatec.NhanLatest(new JObj { ["luc"] = luc - 10, ["allatec"] = new JObj { ["bat"] = true } });
            Assert.False(Id("cfg").Truthy("bat"));
            var x = (JObj)Json.Parse(File.ReadAllText(Path.Combine(Env.Goc, "allatec.json")));
            Assert.True(x.Truthy("tat")); Assert.Equal(luc, x.Long("luc", 0));
            Allatec.NhanLatest(new JObj { ["luc"] = luc + 10 });
            Assert.True(Id("cfg").Truthy("bat"));
        }
    }
}
