/*
 * Runs the built launcher as a real mono process in its own directory and drives it over HTTP. The
 * tests cover a second window sharing that folder, entering games at real window sizes, the
 * self-check mode and self-update. MoLauncher copies the exe and the BouncyCastle dll, writes
 * client.json with a free port and starts the process. It then waits until /__nh/state answers or
 * the process exits. Dispose kills the process and every relaunched copy whose command line names
 * the directory. The last theory instead calls SelfUpdate.Try in-process, with Env.ExePath
 * pointing at a copied exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace TaldeVan.Tests
{
    // Launcher chạy thật (mono TaldeVan.exe dưới Xvfb) từ một thư mục riêng có client.json.
    sealed class MoLauncher : IDisposable
    {
        public readonly string Dir;
        public readonly int Cong;
        public readonly Process P;
        /// <summary>
        /// Kept so that a second launcher built with cung reuses the same config and port.
        /// </summary>
        readonly JObj cfg;

        // cung: launcher thứ hai mở từ cùng thư mục đó.
        public MoLauncher(JObj cfg, string args = "", MoLauncher cung = null)
        {
            // When cung is given, the cfg argument is ignored and may be null. Config and
            // directory come from the first launcher, and nothing is copied or written.
            this.cfg = cfg = cung != null ? cung.cfg : cfg;
            Dir = cung != null ? cung.Dir : Chung.ThuMuc();
            if (cung == null)
            {
                foreach (var f in new[] { Chung.Exe, Path.Combine(Path.GetDirectoryName(Chung.Exe), "BouncyCastle.Cryptography.dll") })
                    File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));
                // A port is only picked when the config lacks "cong", so a caller can fix it.
                if (!cfg.Has("cong")) cfg["cong"] = Chung.CongTrong();
                File.WriteAllText(Path.Combine(Dir, "client.json"), Json.Dump(cfg));
            }
            // The second window is expected on the first one's port plus one; for example, cong
            // 5000 means the second launcher answers on 5001.
            Cong = (int)cfg.Long("cong", 0) + (cung != null ? 1 : 0);
            P = Process.Start(new ProcessStartInfo("mono", "TaldeVan.exe " + args) { UseShellExecute = false, WorkingDirectory = Dir });
            // Waiting also ends if the process exits, so a launcher that dies at once fails the
            // later asserts rather than hanging here.
            Assert.True(Chung.Cho(() => P.HasExited || Goi("GET", "/__nh/state").Ma == 200, 60));
        }

        /// <summary>
        /// Read from disk on every access, or "" before the file exists, so polling with Chung.Cho
        /// sees new lines.
        /// </summary>
        public string Log { get { var f = Path.Combine(Dir, "launcher.log"); return File.Exists(f) ? File.ReadAllText(f) : ""; } }
        public JObj St { get { return Goi("GET", "/__nh/state").J; } }

        public Kq Goi(string method, string duong)
        {
            // Than starts empty, so a failed connection gives Ma 0 with an empty body instead of
            // null.
            var k = new Kq { Than = new byte[0] };
            try
            {
                var q = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Cong + duong);
                q.Method = method; q.Timeout = 30000;
                // POSTs send no body, so a zero length is declared.
                if (method == "POST") q.ContentLength = 0;
                HttpWebResponse r;
                try { r = (HttpWebResponse)q.GetResponse(); }
                catch (WebException we) when (we.Response is HttpWebResponse) { r = (HttpWebResponse)we.Response; }
                using (r) using (var s = r.GetResponseStream()) using (var m = new MemoryStream())
                { s.CopyTo(m); k.Ma = (int)r.StatusCode; k.Than = m.ToArray(); }
            }
            catch (WebException) { k.Ma = 0; }
            return k;
        }

        // Dừng launcher này và mọi bản nó mở lại (dòng lệnh chứa thư mục của nó).
        public void Dispose()
        {
            // The process can exit between the check and Kill, so exceptions are swallowed.
            try { if (!P.HasExited) P.Kill(); } catch { }
            // Reading /proc ties this to Linux. Each numeric entry whose cmdline contains Dir is
            // killed, and entries that vanish or cannot be read are skipped.
            foreach (var d in Directory.GetDirectories("/proc"))
                try
                {
                    int pid;
                    if (int.TryParse(Path.GetFileName(d), out pid) && File.ReadAllText(Path.Combine(d, "cmdline")).Contains(Dir))
                        Process.GetProcessById(pid).Kill();
                }
                catch { }
        }
    }

    public class TienTrinhTests
    {
        [Fact]
        public void CuaSoThuHaiNhanSlot2VaBaoThieuDuLieu()
        {
            // b shares a's folder, so its start line lands in a's launcher.log. With no game data,
            // b reports "loi" and its /__nh/cai fails, while a reports "chua_cai".
            using (var a = new MoLauncher(new JObj()))
            using (var b = new MoLauncher(null, "", a))
            {
                Assert.Contains("mở launcher 0.4.20 · cửa sổ 1 · cổng " + a.Cong + " · thư mục " + a.Dir, a.Log);
                Assert.Contains("mở launcher 0.4.20 · cửa sổ 2 · cổng " + b.Cong, a.Log);
                Assert.Equal("chua_cai", a.St.Str("buoc"));
                var st = b.St;
                Assert.Equal("loi", st.Str("buoc"));
                Assert.Equal("Chưa có dữ liệu game. Mở cửa sổ đầu tiên để tải.", st.Str("loi"));
                Assert.False(b.Goi("POST", "/__nh/cai").J.Truthy("ok"));
            }
        }

        [Fact]
        public void VaoGameDoiCoCuaSoThat()
        {
            var cfg = Chung.CfgNguon(Chung.Nguon(100, "http://127.0.0.1:1"));
            using (var a = new MoLauncher(cfg))
            {
                // Entering fails before /__nh/cai. After it, the state is polled until "san_sang".
                Assert.False(a.Goi("POST", "/__nh/vao?game=hutt-ttg&muc=1").J.Truthy("ok"));
                Assert.True(a.Goi("POST", "/__nh/cai").J.Truthy("ok"));
                Assert.True(Chung.Cho(() => a.St.Str("buoc") == "san_sang"));
                var cs = a.Goi("GET", "/__nh/cuaso").J;
                // Of the four listed size levels, only the first three have "vua" set.
                Assert.Equal(new[] { true, true, true, false }, cs.Arr("cac_muc").Cast<JObj>().Select(m => m.Truthy("vua")).ToArray());
                var v = a.Goi("POST", "/__nh/vao?game=hutt-ttg&muc=1").J;
                Assert.True(v.Truthy("ok"));
                // Level 1 gives 1280×720 and is saved in client.json as cua_so.muc, then reported
                // by /__nh/cuaso.
                Assert.Equal("[1280,720]", Json.Dump(v["vung"]));
                var luu = (JObj)Json.Parse(File.ReadAllText(Path.Combine(a.Dir, "client.json")));
                Assert.Equal(1, luu.Obj("cua_so").Long("muc", -1));
                Assert.Equal(1, a.Goi("GET", "/__nh/cuaso").J.Long("muc", -1));
                // Level 4 gives 1920×1080 and logs full screen. The returned url is the configured
                // base plus web/co-tuong/.
                v = a.Goi("POST", "/__nh/vao?game=co-tuong&muc=4").J;
                Assert.Equal("[1920,1080]", Json.Dump(v["vung"]));
                Assert.Equal("http://127.0.0.1:1/web/co-tuong/", v.Str("url"));
                Assert.Contains("toàn màn hình", a.Log);
                Assert.Equal("game này chưa mở", a.Goi("POST", "/__nh/vao?game=dua-ngua&muc=1").J.Str("loi"));
                // toan_doi logs level 3 at 1600×900; dong then makes the process exit within 20 s.
                a.Goi("POST", "/__nh/cua?lam=toan_doi");
                Assert.True(Chung.Cho(() => a.Log.Contains("cỡ cửa sổ: mức 3 · 1600 × 900")));
                a.Goi("POST", "/__nh/cua?lam=dong");
                Assert.True(a.P.WaitForExit(20000));
            }
        }

        [Fact]
        public void TuKiemCaiChoSanSangGhiKetQuaRoiDong()
        {
            var cfg = Chung.CfgNguon(Chung.Nguon(100));
            using (var a = new MoLauncher(cfg, "--tu-kiem 1"))
            {
                // In this mode the launcher exits by itself within 90 s after writing
                // tu_kiem.json. It leaves client.json without "cua_so".
                Assert.True(a.P.WaitForExit(90000));
                var k = (JObj)Json.Parse(File.ReadAllText(Path.Combine(a.Dir, "tu_kiem.json")));
                Assert.Equal("0.4.20", k.Str("pb"));
                Assert.Equal("san_sang", k.Obj("trang_thai").Str("buoc"));
                Assert.True(k.Has("ok") && k.Has("nap_giay") && k.Has("may_chu_noi_bo"));
                var luu = (JObj)Json.Parse(File.ReadAllText(Path.Combine(a.Dir, "client.json")));
                Assert.False(luu.Has("cua_so"));
            }
        }

        [Fact]
        public void TuCapNhatThayExeRoiMoLai()
        {
            var nguon = Chung.ThuMuc();
            // The source publishes the test's own exe as 0.4.20, and the flag starts an update
            // anyway, so the log shows 0.4.20 on both sides.
            Stubs.NguonMau.Ghi(nguon, 100, null, Chung.Exe, "0.4.20");
            var cfg = Chung.CfgNguon(nguon);
            using (var a = new MoLauncher(cfg, "--thu-cap-nhat-tu 0.4.19"))
            {
                var exe = Path.Combine(a.Dir, "TaldeVan.exe");
                Assert.True(Chung.Cho(() => a.Log.Contains("mở lại sau khi tự cập nhật"), 60), a.Log);
                Assert.Contains("đã thay launcher 0.4.20 → 0.4.20 (exe cũ: TaldeVan.exe.cu)", a.Log);
                Assert.Equal(File.ReadAllBytes(Path.Combine(nguon, "launcher/TaldeVan-0.4.20.exe")), File.ReadAllBytes(exe));
                // The old exe is kept under a .cu name until the relaunched copy removes every
                // *.cu* file; after that the first process has exited.
                Assert.True(Chung.Cho(() => Directory.GetFiles(a.Dir, "*.cu*").Length == 0, 30));
                Assert.True(a.P.WaitForExit(10000));
            }
        }

        // Lỗi khi tự cập nhật: exe giữ nguyên, lần soát sau dời về 5 phút nữa.
        [Theory]
        [InlineData("0.4.21", false)]
        [InlineData("0.4.20", true)]
        public void TuCapNhatLoiGiuExeCu(string ban, bool saiBam)
        {
            var nguon = Chung.ThuMuc();
            Stubs.NguonMau.Ghi(nguon, 100, null, Chung.Exe, ban);
            var f = Path.Combine(nguon, "latest.json");
            var l = (JObj)Json.Parse(File.ReadAllText(f));
            // The launcher hash is replaced with a value the download does not match, then latest
            // is re-signed, so only the download check fails.
            if (saiBam) { l.Obj("launcher")["b2"] = new string('0', 64); Stubs.NguonMau.Ky(l); }
            // In the 0.4.21 case the published exe is really this build, so its trial run prints
            // 0.4.20 and is rejected.
            var d = Chung.Moi(Chung.CfgNguon(nguon), "--thu-cap-nhat-tu", "0.4.19");
            Env.ExePath = Path.Combine(d, "TaldeVan.exe");
            File.Copy(Chung.Exe, Env.ExePath);
            File.Copy(Path.Combine(Path.GetDirectoryName(Chung.Exe), "BouncyCastle.Cryptography.dll"), Path.Combine(d, "BouncyCastle.Cryptography.dll"));
            var truoc = File.ReadAllBytes(Env.ExePath);
            // Try runs in this process against the copied exe at Env.ExePath. It must return false
            // and leave the exe's bytes unchanged.
            Assert.False(SelfUpdate.Try(new Src(nguon), l, false));
            Assert.Equal(truoc, File.ReadAllBytes(Env.ExePath));
            Assert.Contains(saiBam ? "exe launcher tải về bị hỏng hai lần liền" : "exe mới chạy thử không đúng (mã 0, ra bản «0.4.20», cần 0.4.21)", Chung.Log);
            // LanCuoi lands 25 minutes before now, give or take 5 s, which moves the next check to
            // 5 minutes later as described above.
            Assert.InRange((DateTime.UtcNow.AddMinutes(-25) - SelfUpdate.LanCuoi).TotalSeconds, -5, 5);
            // No download or .cu files are left, only the two copies and the log.
            Assert.Equal(new[] { "BouncyCastle.Cryptography.dll", "TaldeVan.exe", "launcher.log" }, Directory.GetFiles(d).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToArray());
            if (saiBam) return;
            // --dev và --tu-kiem không bao giờ tự cập nhật.
            Env.Args = new[] { "--dev" };
            Assert.False(SelfUpdate.Try(new Src(nguon), l, false));
            Env.Args = new[] { "--tu-kiem" };
            Assert.False(SelfUpdate.Try(new Src(nguon), l, false));
            Assert.Contains("có launcher 0.4.21 nhưng không tự cập nhật (--dev)", Chung.Log);
            Assert.Contains("có launcher 0.4.21 nhưng không tự cập nhật (đang tự thử)", Chung.Log);
        }
    }
}
