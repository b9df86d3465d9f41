/*
 * These tests cover installing game data from the stub source that Chung.Nguon writes into a temp
 * folder. The source is reached either as a folder path or over HTTP through Stubs.MayTinh. After
 * a fresh Chung.Moi, a test installs through the /__nh/cai route, then updates, repairs or reads
 * files back through Chung.Goi and AppS.R. Results are checked through St, Chung.Log and the files
 * in Env.Data.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace TaldeVan.Tests
{
    // Dữ liệu game từ nguồn tải: cài, cập nhật, sửa, phục vụ tệp, nhóm tải khi cần.
    public class DuLieuTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CaiTuNguonThuMucVaNguonWeb(bool web)
        {
            var nguon = Chung.Nguon(100);
            System.Net.HttpListener may = null;
            int cong = Chung.CongTrong();
            if (web) may = Stubs.MayTinh.Chay(nguon, cong);
            try
            {
                Chung.Moi(Chung.CfgNguon(web ? (object)("http://127.0.0.1:" + cong + "/") : nguon));
                // Run directly, the update pass only checks the source. It leaves the step at
                // chua_cai with positive gv_byte, tai_byte and trong_byte, and the install itself
                // comes later from the POST.
                Updater.UpdateThread();
                var st = St.Get();
                Assert.Equal("chua_cai", st.Str("buoc"));
                Assert.True(st.Truthy("co_cdn"));
                Assert.True(st.Long("gv_byte", 0) > 0 && st.Long("tai_byte", 0) > 0 && st.Long("trong_byte", 0) > 0);
                Assert.Equal("san_sang", Chung.Cai());
                Assert.Equal(100, St.Get().Long("ban", 0));
                Assert.True(File.Exists(Path.Combine(Env.Data, "chay.json")));
                Assert.True(Updater.LocalOk());
                Assert.Contains("giải sẵn 3 khối", Chung.Log);
                // Splitting on <h1> and </h1> leaves the heading text at index 1.
                Assert.Equal("Bản dữ liệu 100", Encoding.UTF8.GetString(AppS.R.Read("play.html")).Split(new[] { "<h1>", "</h1>" }, StringSplitOptions.None)[1]);
            }
            finally { if (may != null) may.Stop(); }
        }

        [Fact]
        public void CapNhatChiTaiTapDoi()
        {
            var nguon = Chung.Nguon(100);
            Chung.Moi(Chung.CfgNguon(nguon));
            Assert.Equal("san_sang", Chung.Cai());
            // Single() means build 100 has exactly one b*.solvono file. Its write time is recorded
            // so the test can later prove the update left it untouched.
            var truoc = Directory.GetFiles(Env.Data, "b*.solvono").Single();
            var luc = File.GetLastWriteTimeUtc(truoc);
            Stubs.NguonMau.Ghi(nguon, 101, null, null, null);
            Assert.Equal(200, Chung.Goi("POST", "/__nh/retry").Ma);
            Assert.True(Chung.Cho(() => !AppS.Updating && St.Get().Long("ban", 0) == 101));
            Assert.Equal("san_sang", St.Buoc);
            // An unchanged timestamp, together with "tải 1 tập" in the log, shows that moving from
            // 100 to 101 fetched only the changed file.
            Assert.Equal(luc, File.GetLastWriteTimeUtc(truoc));
            Assert.Contains("cập nhật xong bản 101: tải 1 tập", Chung.Log);
            Assert.Contains("Bản dữ liệu 101", Chung.Goi("GET", "/play.html").Chu);
        }

        [Fact]
        public void KhongCoCdnThiChuanBiBoDuLieuDatSan()
        {
            var nguon = Chung.Nguon(100);
            Chung.Moi();
            // With no cdn in config, the data files are copied in by hand and DaCai is set. The
            // update pass must then accept them as build 100 without any download.
            Directory.CreateDirectory(Env.Data);
            foreach (var f in Directory.GetFiles(Path.Combine(nguon, "data"))) File.Copy(f, Path.Combine(Env.Data, Path.GetFileName(f)));
            Env.DaCai = true;
            Updater.UpdateThread();
            Assert.Equal("san_sang", St.Buoc);
            Assert.Contains("dữ liệu đặt sẵn bản 100", Chung.Log);
            Assert.Equal(200, Chung.Goi("GET", "/js/game.js").Ma);
        }

        [Fact]
        public void SuaDuLieuTaiLaiTapHong()
        {
            Chung.Moi(Chung.CfgNguon(Chung.Nguon(100)));
            Assert.Equal("san_sang", Chung.Cai());
            Assert.True(Chung.Goi("POST", "/__nh/sua").J.Truthy("ok"));
            // The first repair runs on intact data and must report that everything is fine. Only
            // then is a byte corrupted.
            Assert.True(Chung.Cho(() => !AppS.Updating && (St.Get().Str("bao") ?? "").Contains("tất cả đều tốt")));
            var b = Directory.GetFiles(Env.Data, "b*.solvono").Single();
            // Flipping all bits of byte 1000 keeps the size the same, so only a hash check can
            // notice the change.
            var d = File.ReadAllBytes(b); d[1000] ^= 0xFF; File.WriteAllBytes(b, d);
            Assert.True(Chung.Goi("POST", "/__nh/sua").J.Truthy("ok"));
            Assert.True(Chung.Cho(() => Chung.Log.Contains("1 tập sai") && !AppS.Updating && St.Buoc == "san_sang"));
            Assert.NotEqual(d[1000], File.ReadAllBytes(b)[1000]);
        }

        [Fact]
        public void PhucVuTepTuGoi()
        {
            Chung.Moi(Chung.CfgNguon(Chung.Nguon(100)));
            Assert.Equal("san_sang", Chung.Cai());
            var css = Chung.Goi("GET", "/css/game.css");
            Assert.Equal(200, css.Ma);
            Assert.Equal("text/css; charset=utf-8", css.H["Content-Type"]);
            Assert.StartsWith("body{margin:0", css.Chu);
            Assert.EndsWith("text-align:center}\n", css.Chu);
            // Sending the ETag back as If-None-Match gives 304.
            Assert.Equal(304, Chung.Goi("GET", "/css/game.css", null, "If-None-Match", css.H["ETag"]).Ma);
            var all = AppS.R.Read("css/game.css");
            // Khoảng vắt qua hai mảnh của tệp.
            var r = Chung.Goi("GET", "/css/game.css", null, "Range", "bytes=40-59");
            Assert.Equal(206, r.Ma);
            Assert.Equal(all.Skip(40).Take(20).ToArray(), r.Than);
            Assert.Equal("bytes 40-59/" + all.Length, r.H["Content-Range"]);
            Assert.Equal(416, Chung.Goi("GET", "/css/game.css", null, "Range", "bytes=" + all.Length + "-").Ma);
            // Paths match case-insensitively: /IMG/LOGO.PNG returns the 8192-byte logo.
            Assert.Equal(8192, Chung.Goi("GET", "/IMG/LOGO.PNG").Than.Length);
            // Percent-encoded dots, a double slash and "./" are resolved, so /js/../css/game.css
            // is served as /css/game.css.
            Assert.Equal(css.Chu, Chung.Goi("GET", "/js/%2E%2E//css/./game.css").Chu);
            // HEAD returns no body but still reports the full 300 KiB length, and this media file
            // gets no ETag.
            var h = Chung.Goi("HEAD", "/media/intro.bin");
            Assert.Equal(0, h.Than.Length);
            Assert.Equal((300 * 1024).ToString(), h.H["Content-Length"]);
            Assert.False(h.H.ContainsKey("ETag"));
            var play = Chung.Goi("GET", "/play.html");
            Assert.Contains("/__nh/goi", play.Chu);
            Assert.EndsWith("-gv1\"", play.H["ETag"]);
        }

        [Fact]
        public void NhomTaiKhiCanVaTaiNen()
        {
            var nguon = Chung.Nguon(100);
            int cong = Chung.CongTrong();
            var may = Stubs.MayTinh.Chay(nguon, cong);
            var cfg = Chung.CfgNguon("http://127.0.0.1:" + cong);
            Chung.Moi(cfg);
            Assert.Equal("san_sang", Chung.Cai());
            // Nguồn tắt: mảnh chưa lấy được thì 503 và Retry-After.
            may.Stop();
            var k = Chung.Goi("GET", "/gv/ghe.png");
            Assert.Equal(503, k.Ma);
            Assert.Equal("3", k.H["Retry-After"]);
            may = Stubs.MayTinh.Chay(nguon, cong);
            try
            {
                AppS.Lazy.Stop.Reset();
                Assert.Equal(60 * 1024, Chung.Goi("GET", "/gv/ghe.png").Than.Length);
                Assert.Equal(200, Chung.Goi("GET", "/gv/phong.json").Ma);
                var gv = Chung.Goi("GET", "/__nh/goi").J.Obj("gv");
                // After two gv files have been fetched on demand, le counts at least 2 and le_byte
                // is positive.
                Assert.True(gv.Long("le", 0) >= 2 && gv.Long("le_byte", 0) > 0);
                // tai_truoc_gia_vien: tải nền cả tập khi mở bộ đọc.
                cfg["tai_truoc_gia_vien"] = true;
                Updater.OpenReader();
                Assert.True(Chung.Cho(() => Chung.Goi("GET", "/__nh/goi").J.Obj("gv").Truthy("xong")));
                // Once the whole gv group is downloaded, play.html no longer contains /__nh/goi.
                Assert.DoesNotContain("/__nh/goi", Chung.Goi("GET", "/play.html").Chu);
            }
            finally { may.Stop(); }
        }

        [Fact]
        public void DocGoiLietKeMoiMuc()
        {
            var cfg = Chung.CfgNguon(Chung.Nguon(100));
            cfg["tai_truoc_gia_vien"] = true;
            Chung.Moi(cfg);
            Assert.Equal("san_sang", Chung.Cai());
            Assert.True(Chung.Cho(() => AppS.Lazy.Xong));
            var ra = Path.Combine(Chung.ThuMuc(), "ra.txt");
            Chung.Chay("--thu-p1 --doc-goi " + Env.Data + " --buoc 2 --ra " + ra);
            var dong = File.ReadAllLines(ra);
            // The first line holds build 100 and the count 11. The second line starts with
            // play.html and carries its 16-byte Blake2b hex in the fifth column. The last line
            // starts with "#xong\t6\t".
            Assert.True(dong[0] == "#ban\t100\t11", string.Join("\n", dong));
            Assert.Equal("play.html", dong[1].Split('\t')[0]);
            Assert.Equal(Blake2b.Hex(Blake2b.Hash(AppS.R.Read("play.html"), 16)), dong[1].Split('\t')[4]);
            Assert.True(dong.Last().StartsWith("#xong\t6\t"), string.Join("\n", dong));
        }

        [Fact]
        public void NguonDauKhongTraLoiThiDungNguonSau()
        {
            // The first cdn entry is a free port with nothing listening, so that source fails and
            // the folder source after it is used.
            var cdn = new System.Collections.Generic.List<object> { "http://127.0.0.1:" + Chung.CongTrong(), Chung.Nguon(100) };
            Chung.Moi(Chung.CfgNguon(cdn));
            Assert.Equal("san_sang", Chung.Cai());
            Assert.Contains("đọc latest.json ở http://127.0.0.1", Chung.Log);
        }

        [Fact]
        public void LatestCuHonHoacDoiLauncherMoiHon()
        {
            var nguon = Chung.Nguon(100);
            Chung.Moi(Chung.CfgNguon(nguon));
            Assert.Equal("san_sang", Chung.Cai());
            var f = Path.Combine(nguon, "latest.json");
            var l = (JObj)Json.Parse(File.ReadAllText(f));
            Action<string, object> doi = (k, v) => { l[k] = v; Stubs.NguonMau.Ky(l); File.WriteAllText(f, Json.Dump(l)); };
            // latest.json is re-signed after each change, so it is only the content that differs.
            // Setting luc 100 lower makes it older than the build already taken, and it is
            // skipped.
            doi("luc", l.Long("luc", 0) - 100);
            Updater.UpdateThread();
            Assert.Equal("san_sang", St.Buoc);
            Assert.Contains("latest.json cũ hơn bản đã nhận", Chung.Log);
            // A minimum launcher of 0.5.0 is above this launcher's 0.4.20, so the step becomes
            // loi. choi_duoc stays true, so the installed build can still be played.
            doi("client_toi_thieu", "0.5.0");
            Updater.UpdateThread();
            Assert.Equal("loi", St.Buoc);
            Assert.StartsWith("Có bản launcher mới, bản này đã cũ.", St.Get().Str("loi"));
            Assert.True(St.Get().Truthy("choi_duoc"));
        }

        [Fact]
        public void ManhNhomSaiBamThi503()
        {
            var nguon = Chung.Nguon(100);
            // Corrupting a gv file does not block the install, since gv is fetched only on demand.
            // The file whose hash fails gets 503, phong.json is still served, and the group later
            // reports an error.
            HongTap(nguon, "gv*.solvono", 100);
            Chung.Moi(Chung.CfgNguon(nguon));
            Assert.Equal("san_sang", Chung.Cai());
            Assert.Equal(503, Chung.Goi("GET", "/gv/ban.png").Ma);
            Assert.Contains("ảnh tải về sai băm", Chung.Log);
            Assert.Equal(200, Chung.Goi("GET", "/gv/phong.json").Ma);
            Assert.True(Chung.Cho(() => (Chung.Goi("GET", "/__nh/goi").J.Obj("gv").Str("loi") ?? "").Length > 0));
        }

        [Fact]
        public void ChuKySaiThiKhongTai()
        {
            var nguon = Chung.Nguon(100);
            // Inserting a 1 before the goi_byte value changes the signed content, so the signature
            // check fails. Nothing is then left in Env.Tmp and no .solvono file is written.
            var l = File.ReadAllText(Path.Combine(nguon, "latest.json")).Replace("\"goi_byte\": ", "\"goi_byte\": 1");
            File.WriteAllText(Path.Combine(nguon, "latest.json"), l);
            Chung.Moi(Chung.CfgNguon(nguon));
            Assert.Equal("loi", Chung.Cai());
            Assert.Contains("sai chữ ký", St.Get().Str("loi"));
            Assert.False(Directory.Exists(Env.Tmp) && Directory.GetFiles(Env.Tmp).Length > 0);
            Assert.Empty(Directory.GetFiles(Env.Data, "*.solvono"));
        }

        [Fact]
        public void TapSaiBamTaiLaiRoiBaoLoi()
        {
            var nguon = Chung.Nguon(100);
            HongTap(nguon, "b*.solvono", 500);
            Chung.Moi(Chung.CfgNguon(nguon));
            Assert.Contains("bị hỏng hai lần liền", Goi_Cai_ChoThuLai().Str("loi"));
            // A bad hash is retried, and a second bad download of the same file ends the install
            // with the "corrupted twice in a row" error.
            Assert.Equal(2, Chung.Log.Split('\n').Count(x => x.Contains("tải về sai băm, tải lại")));
        }

        [Fact]
        public void NguonKhongTraLoiThiThuLai()
        {
            // The port is free and unbound, so the connection is refused and the update loop
            // schedules a retry in 5 seconds.
            Chung.Moi(Chung.CfgNguon("http://127.0.0.1:" + Chung.CongTrong()));
            Assert.Equal("Máy chủ tải từ chối kết nối. Tự thử lại sau 5 giây.", Goi_Cai_ChoThuLai().Str("loi"));
        }

        [Fact]
        public void GioiHanTocDoDuoiNguongChamVanTaiXong()
        {
            // Nguồn gửi từng khúc 1000 byte (chunked); giới hạn 1000 byte/giây thì phút đầu chưa tới 256 KiB.
            Chung.Moi();
            int cong = Chung.CongTrong();
            var may = new System.Net.HttpListener();
            may.Prefixes.Add("http://127.0.0.1:" + cong + "/");
            may.Start();
            new System.Threading.Thread(() =>
            {
                try
                {
                    for (; ; )
                    {
                        var c = may.GetContext();
                        c.Response.SendChunked = true;
                        // 64 chunks of 1000 bytes make 64000 bytes. At the 1000-byte limit that
                        // takes about 64 s, so the 80 s timer only sets dung if the transfer runs
                        // well over that.
                        for (int i = 0; i < 64; i++) c.Response.OutputStream.Write(new byte[1000], 0, 1000);
                        c.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            var dung = new System.Threading.ManualResetEvent(false);
            using (new System.Threading.Timer(_ => dung.Set(), null, 80000, -1))
            try
            {
                var dst = Path.Combine(Chung.ThuMuc(), "tap.part");
                new Src("http://127.0.0.1:" + cong).Fetch("tap", dst, 64000, n => { }, 1000, dung);
                Assert.Equal(64000, new FileInfo(dst).Length);
            }
            finally { may.Stop(); }
        }

        // Đổi một byte của tập trong nguồn, giữ nguyên cỡ.
        static void HongTap(string nguon, string mau, int at)
        {
            // The pattern must match exactly one file. XOR with 1 changes a single bit and keeps
            // the size the same.
            var f = Directory.GetFiles(Path.Combine(nguon, "data"), mau).Single();
            var d = File.ReadAllBytes(f); d[at] ^= 1; File.WriteAllBytes(f, d);
        }

        // Lỗi mạng: vòng cập nhật báo lỗi cho người dùng rồi đếm ngược để tự thử lại; vào game thì thôi.
        static JObj Goi_Cai_ChoThuLai()
        {
            Assert.True(Chung.Goi("POST", "/__nh/cai").J.Truthy("ok"));
            JObj st = null;
            // The countdown has started once tu_thu reads 5, and the state captured at that moment
            // carries the error message. Setting Vao then stops the retry loop, which must end
            // with the step still at loi.
            Assert.True(Chung.Cho(() => (st = St.Get()).Long("tu_thu", 0) == 5));
            AppS.Vao = true;
            Assert.True(Chung.Cho(() => !AppS.Updating));
            Assert.Equal("loi", St.Buoc);
            return st;
        }
    }
}
