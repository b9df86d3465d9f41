/*
 * This is the shared harness for running the launcher inside the test process. Moi resets the
 * static AppS, Env and St state onto a fresh temp folder. Goi feeds a request straight into
 * Routes.Handle and parses the raw HTTP bytes that come back into a Kq. Cho polls a condition, Cai
 * starts an install and waits for it, and Chay runs the built exe under mono. Parallel test
 * execution is turned off for the assembly because all tests share that static state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaldeVan.Tests
{
    // Trả lời của máy chủ nội bộ.
    sealed class Kq
    {
        public int Ma;
        public Dictionary<string, string> H = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Than;
        public string Chu { get { return Encoding.UTF8.GetString(Than); } }
        /// <summary>
        /// This is null when the body is not a JSON object, because of the "as" cast.
        /// </summary>
        public JObj J { get { return Json.TryParse(Chu) as JObj; } }
    }

    static class Chung
    {
        // Như Program.Chay: hai assembly WebView2 nạp từ tài nguyên nhúng qua Program.Resolve.
        static Chung()
        {
            // Resolve is private and static, so it is found by reflection. The static constructor
            // hooks it once per test process.
            var m = typeof(Program).GetMethod("Resolve", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            AppDomain.CurrentDomain.AssemblyResolve += (ResolveEventHandler)Delegate.CreateDelegate(typeof(ResolveEventHandler), m);
        }

        public static string Exe { get { return typeof(Program).Assembly.Location; } }

        public static string ThuMuc()
        {
            // The folder name is the first 10 hex characters of a new Guid under
            // temp/taldevan-thu. These folders are not removed.
            var d = Path.Combine(Path.GetTempPath(), "taldevan-thu", Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(d);
            return d;
        }

        public static int CongTrong()
        {
            // Port 0 lets the OS pick a free loopback port. The listener is stopped before
            // returning so that the caller can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return p;
        }

        // Chạy exe dưới Mono như người dùng gõ lệnh.
        public static int Chay(string args, int ms = 60000)
        {
            // The exe path is quoted, but args are passed through as one raw string, so callers
            // quote their own arguments.
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args) { UseShellExecute = false };
            using (var p = Process.Start(psi))
            {
                // On timeout the process is killed, and the exception message carries the args.
                if (!p.WaitForExit(ms)) { p.Kill(); throw new TimeoutException(args); }
                return p.ExitCode;
            }
        }

        // Launcher trong tiến trình này, trỏ vào một thư mục mới như Env.Init làm với thư mục exe.
        public static string Moi(JObj cfg = null, params string[] args)
        {
            var d = ThuMuc();
            // The previous lazy loader and reader are closed before the fields are nulled, so
            // nothing from the last test keeps running against the old folder.
            var lz = AppS.Lazy; if (lz != null) lz.Close();
            var r = AppS.R; if (r != null) r.Dispose();
            AppS.R = null; AppS.Lazy = null; AppS.Src = null; AppS.Ui = null;
            AppS.Slot = 1; AppS.Port = 8151;
            AppS.Vao = AppS.MoLai = AppS.Dong = AppS.Updating = false;
            Env.Args = args; Env.Cfg = cfg ?? new JObj();
            // Home, Here and Goc all point to the same new folder, and the private data folder is
            // placed beneath it.
            Env.Home = Env.Here = Env.Goc = d;
            Env.LogF = Path.Combine(d, "launcher.log");
            Env.Dev = Env.Flag("--dev"); Env.LogDu = Env.Dev;
            Env.Srv = (Env.Cfg.Str("may_chu") ?? "").TrimEnd('/');
            Env.Rieng = Path.Combine(d, "hutt-ttg");
            Env.DatData(Env.Rieng);
            Env.DaCai = false;
            St.Set("buoc", "kiem", "loi", "", "bao", "", "tu_thu", 0);
            return d;
        }

        /// <summary>
        /// This returns "" before anything has been logged, so Contains checks on it simply fail
        /// instead of throwing.
        /// </summary>
        public static string Log { get { return File.Exists(Env.LogF) ? File.ReadAllText(Env.LogF) : ""; } }

        public static Kq Goi(string method, string target, string body = null, params string[] hs)
        {
            var q = new HttpReq { Method = method, Target = target };
            int qi = target.IndexOf('?');
            q.Path = qi < 0 ? target : target.Substring(0, qi);
            q.Query = qi < 0 ? "" : target.Substring(qi + 1);
            q.Headers["Host"] = "127.0.0.1:" + AppS.Port;
            // hs holds header names and values in pairs; an odd trailing name is ignored.
            for (int i = 0; i + 1 < hs.Length; i += 2) q.Headers[hs[i]] = hs[i + 1];
            if (body != null) q.Body = Encoding.UTF8.GetBytes(body);
            var ms = new MemoryStream();
            // The second argument is true only for HEAD requests.
            Routes.Handle(q, new HttpRes(ms, method == "HEAD"));
            var all = ms.ToArray();
            int cut = 0;
            while (cut + 3 < all.Length && !(all[cut] == '\r' && all[cut + 1] == '\n' && all[cut + 2] == '\r' && all[cut + 3] == '\n')) cut++;
            var dong = Encoding.UTF8.GetString(all, 0, cut).Split(new[] { "\r\n" }, StringSplitOptions.None);
            var k = new Kq { Ma = int.Parse(dong[0].Split(' ')[1]), Than = all.Skip(cut + 4).ToArray() };
            // Each header line is split at its first colon and the value is trimmed, so
            // "Content-Range: bytes 40-59/99" keeps the whole range text.
            foreach (var l in dong.Skip(1)) { int c = l.IndexOf(':'); k.H[l.Substring(0, c)] = l.Substring(c + 1).Trim(); }
            return k;
        }

        public static bool Cho(Func<bool> dk, int giay = 60)
        {
            var het = DateTime.UtcNow.AddSeconds(giay);
            // The condition is checked every 100 ms until the deadline, then once more, so a
            // condition that turns true right at the end still counts.
            while (DateTime.UtcNow < het) { if (dk()) return true; Thread.Sleep(100); }
            return dk();
        }

        // Nguồn tải mẫu của stubs/ trong một thư mục mới.
        public static string Nguon(uint build, string web = null)
        {
            var d = ThuMuc();
            Stubs.NguonMau.Ghi(d, build, web, null, null);
            return d;
        }

        public static JObj CfgNguon(object cdn)
        {
            return new JObj { ["cdn"] = cdn, ["khoa_ky"] = Stubs.NguonMau.KhoaCongKhai };
        }

        // Cài qua POST /__nh/cai và chờ tới khi sẵn sàng hoặc lỗi.
        public static string Cai()
        {
            Assert.True(Goi("POST", "/__nh/cai").J.Truthy("ok"));
            // The first wait ends on san_sang or loi. The second gives the update thread up to 10
            // s more to clear Updating, so the next step does not race it.
            Cho(() => !AppS.Updating && (St.Buoc == "san_sang" || St.Buoc == "loi"));
            Cho(() => !AppS.Updating, 10);
            return St.Buoc;
        }
    }
}
