/*
 * Exercises the launcher's local HTTP server against a stub game server started on a free port. It
 * covers forwarding with caching headers and error mapping, and 403 for requests carrying a
 * foreign Host, Origin or Sec-Fetch-Site. It also covers ping and per-game server checks, the
 * refusal messages for entering a game, and the page's logging endpoints. Each test first calls
 * Chung.Moi with the client config it needs, then sends requests through Chung.Goi. Tests that
 * turn on Env.Dev or AppS.MoLai set them back to false, so later asserts see the normal behaviour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace TaldeVan.Tests
{
    // Chuyển tiếp tới máy chủ game (bản thay thế của stubs/), cùng nguồn, ping, vào game, log của trang.
    public class MayChuTests
    {
        /// <summary>
        /// The stub root is found five directories above the test exe's folder, so it depends on
        /// the build output layout.
        /// </summary>
        static string GocGame { get { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Chung.Exe), "../../../../../stubs/game")); } }

        [Fact]
        public void ChuyenTiepToiMayChuGame()
        {
            int cong = Chung.CongTrong();
            var may = Stubs.MayGame.Chay(GocGame, cong);
            Chung.Moi(new JObj { ["may_chu"] = "http://127.0.0.1:" + cong + "/" });
            try
            {
                var k = Chung.Goi("GET", "/tin/thong_bao.json");
                Assert.Equal(200, k.Ma);
                Assert.Contains("Máy chủ thử", k.Chu);
                Assert.Equal("application/json", k.H["Content-Type"]);
                Assert.True(k.H.ContainsKey("Last-Modified"));
                // Sending the first response's ETag back as If-None-Match must give 304, so
                // conditional headers reach the game server.
                Assert.Equal(304, Chung.Goi("GET", "/tin/thong_bao.json", null, "If-None-Match", k.H["ETag"]).Ma);
                Assert.Equal(404, Chung.Goi("GET", "/tin/khong.json").Ma);
                // A /jx1/data/ path the stub lacks answers with this fixed text instead of a
                // status-only reply.
                Assert.Equal("không có trong client", Chung.Goi("GET", "/jx1/data/x.dat").Chu);
                // The reply carries the posted value back under "nhan", so the body and
                // Content-Type reached the game server.
                var v = Chung.Goi("POST", "/api/x", "{\"op\":\"vang\",\"v\":7}", "Content-Type", "application/json").J;
                Assert.Equal(7, v.Obj("nhan").Long("v", 0));
                var l = Chung.Goi("POST", "/api/x", "{\"op\":\"loi\"}");
                Assert.Equal(500, l.Ma);
                // An upstream failure becomes a 500 with a fixed generic JSON body.
                Assert.Equal("{\"ok\":false,\"err\":\"máy chủ chưa trả được dữ liệu, thử lại sau\"}", l.Chu);
                // With Env.Dev on, the same failure body includes upstream detail, here the api.py
                // name.
                Env.Dev = true;
                Assert.Contains("api.py", Chung.Goi("POST", "/api/x", "{\"op\":\"loi\"}").Chu);
                Env.Dev = false;
                // Stopping the stub mid-test exercises the remembered 404 and the 502 for an
                // unreachable upstream.
                may.Stop();
                // 404 được nhớ 60 s: máy chủ tắt vẫn trả 404, còn đích khác thì 502.
                Assert.Equal(404, Chung.Goi("GET", "/tin/khong.json").Ma);
                var h = Chung.Goi("GET", "/tin/thong_bao.json");
                Assert.Equal(502, h.Ma);
                // The 502 body is JSON whose "ok" is falsy.
                Assert.False(h.J.Truthy("ok"));
            }
            finally { may.Stop(); }
            // The root path redirects to /play.html after the game server is gone.
            var g = Chung.Goi("GET", "/");
            Assert.Equal(302, g.Ma); Assert.Equal("/play.html", g.H["Location"]);
            Env.Cfg["may_chu_game"] = Json.Parse("[{\"ten\":\"A\",\"cong\":\"wss://g.test/a\"},{\"cong\":\"http://g.test/b\"}]");
            var ini = Chung.Goi("GET", "/jx1/data/serverlist.ini").Chu;
            Assert.Contains("Count=1\n0_Title=A\n0_Address=127.0.0.1\n0_Gate=wss://g.test/a\n0_Tag=Alpha\n", ini);
        }

        [Theory]
        [InlineData("Host", "127.0.0.1:9999")]
        [InlineData("Origin", "http://evil.test")]
        [InlineData("Sec-Fetch-Site", "cross-site")]
        public void KhacNguonBiChan(string ten, string gt)
        {
            // Any one of these headers with a foreign value makes the state API, the play page and
            // the id config all answer 403 with Connection: close.
            Chung.Moi();
            foreach (var d in new[] { "/__nh/state", "/play.html", "/__nh/id/cfg" })
            {
                var k = Chung.Goi("GET", d, null, ten, gt);
                Assert.Equal(403, k.Ma);
                Assert.Equal("close", k.H["Connection"]);
            }
            // A same-origin Sec-Fetch-Site still gets 200.
            Assert.Equal(200, Chung.Goi("GET", "/__nh/state", null, "Sec-Fetch-Site", "same-origin").Ma);
        }

        [Fact]
        public void PingVaMayChuCuaGame()
        {
            int cong = Chung.CongTrong();
            var may = Stubs.MayGame.Chay(GocGame, cong);
            Chung.Moi(new JObj { ["may_chu"] = "http://127.0.0.1:" + cong });
            // While the stub runs, ping reports ok with a measured "ms". After Stop, both ping and
            // may_chu report not ok.
            var p = Chung.Goi("GET", "/__nh/ping").J;
            Assert.True(p.Truthy("ok")); Assert.True(p.Has("ms"));
            Assert.True(Chung.Goi("GET", "/__nh/may_chu?game=hutt-ttg").J.Truthy("ok"));
            Assert.Equal("không có game này", Chung.Goi("GET", "/__nh/may_chu?game=khong").J.Str("loi"));
            may.Stop();
            Assert.False(Chung.Goi("GET", "/__nh/ping").J.Truthy("ok"));
            Assert.False(Chung.Goi("GET", "/__nh/may_chu?game=hutt-ttg").J.Truthy("ok"));
        }

        [Fact]
        public void VaoGameBiTuChoi()
        {
            Chung.Moi();
            // The received list adds a visible game with a url, a locked game and a hidden game.
            // The built-in hutt-ttg is refused as not installed, unknown and hidden ids share one
            // message, and the locked id gets its own. With AppS.MoLai set, even the valid game is
            // refused.
            Games.NhanLatest((JObj)Json.Parse("{\"games\":[{\"id\":\"co\",\"url\":\"http://127.0.0.1:1/co/\",\"hien\":true},{\"id\":\"khoa\",\"hien\":true,\"khoa\":true},{\"id\":\"an\",\"hien\":false}]}"));
            Func<string, string> vao = g => Chung.Goi("POST", "/__nh/vao?game=" + g + "&muc=1").J.Str("loi");
            Assert.Equal("game chưa cài đặt", vao("hutt-ttg"));
            Assert.Equal("không có game này", vao("khac"));
            Assert.Equal("không có game này", vao("an"));
            Assert.Equal("game này chưa mở", vao("khoa"));
            AppS.MoLai = true;
            Assert.Equal("launcher vừa cập nhật, đang mở lại", vao("co"));
            AppS.MoLai = false;
            // The listing shows the built-in hutt-ttg first, then the received games in order. The
            // hidden one is dropped and the locked one is marked here with "!".
            var ds = Chung.Goi("GET", "/__nh/games").J.Arr("games").Cast<JObj>().Select(x => x.Str("id") + (x.Truthy("khoa") ? "!" : "")).ToArray();
            Assert.Equal(new[] { "hutt-ttg", "co", "khoa!" }, ds);
            // Origin keeps scheme, host and port and drops path and query; a URL with no host
            // gives "".
            Assert.Equal("http://127.0.0.1:1", Games.Origin("http://127.0.0.1:1/co/?a=1"));
            Assert.Equal("", Games.Origin("about:blank"));
        }

        [Fact]
        public void LogMayVaSoDoCuaTrang()
        {
            Chung.Moi();
            Assert.Equal(200, Chung.Goi("GET", "/__nh/may").Ma);
            // Only the first machine report is logged; the second POST with cpu=99 adds no " máy:
            // " line.
            Chung.Goi("POST", "/__nh/may?cpu=41&card=Thu&de_xuat=2&co=1");
            Chung.Goi("POST", "/__nh/may?cpu=99");
            Assert.Single(Chung.Log.Split('\n').Where(x => x.Contains(" máy: ")));
            Assert.Contains("đo nhanh CPU 41 · card Thu · đề xuất 2 · vào 1", Chung.Log);
            // v is the URL-encoded "fps=60"; only the first measurement reaches the log.
            Chung.Goi("POST", "/__nh/so?v=fps%3D60");
            Chung.Goi("POST", "/__nh/so?v=fps%3D59");
            Assert.Contains("đo game: fps=60", Chung.Log);
            Assert.DoesNotContain("fps=59", Chung.Log);
            // Fifty frame lines are posted but only 40 are logged.
            Chung.Goi("POST", "/__nh/vv", string.Join("\n", Enumerable.Range(0, 50).Select(i => "khung " + i)));
            Assert.Equal(40, Chung.Log.Split('\n').Count(x => x.Contains("vòng vẽ: khung")));
            // /__nh/ram answers 404 unless Env.Dev is on.
            Assert.Equal(404, Chung.Goi("GET", "/__nh/ram").Ma);
            Env.Dev = true;
            Assert.Equal(200, Chung.Goi("GET", "/__nh/ram").Ma);
            Env.Dev = false;
            Assert.True(Chung.Goi("POST", "/__nh/cat").J.Has("ok"));
            Assert.True(Chung.Goi("GET", "/__nh/stat").J.Has("doc"));
        }
    }
}
