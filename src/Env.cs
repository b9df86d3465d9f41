using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TaldeVan
{
    // Môi trường của launcher: dòng lệnh, thư mục, client.json, log và các hàm tệp dùng chung.
    internal static class Env
    {
        public static string[] Args = new string[0];
        public static string ExePath, Here, Home, Goc, Rieng, Data, Tmp, TmpGv, LogF;
        public static bool DataDuPhong, DaCai, Dev, LogDu;
        public static JObj Cfg = new JObj();
        public static string Srv = "";
        public static string Play = "/play.html";
        // Đích thuộc về client (dữ liệu jx1): không có trong gói thì trả 404, không hỏi máy chủ game.
        public static Regex Never = new Regex(@"^/jx1/", RegexOptions.Compiled);
        // Các mức cửa sổ game {rộng, cao}.
        public static int[][] MUC = { new[] { 1024, 576 }, new[] { 1280, 720 }, new[] { 1600, 900 }, new[] { 1920, 1080 } };
        public static string Ver { get { return Program.VERSION; } }

        private static readonly object logLk = new object();

        public static void Init(string[] args)
        {
            Args = args;
            ExePath = System.Reflection.Assembly.GetEntryAssembly().Location;
            Here = Path.GetDirectoryName(Path.GetFullPath(ExePath));
            Home = Here;
            LogF = Path.Combine(Home, "launcher.log");
            Cfg = JLoad(Path.Combine(Home, "client.json"), null) as JObj ?? new JObj();
            Dev = Flag("--dev");
            LogDu = Dev || Cfg.Truthy("log_du");
            Srv = (Cfg.Str("may_chu", null) ?? "").Trim().TrimEnd('/');
            // Thư mục cài không ghi được thì dữ liệu launcher sang thư mục riêng của người dùng.
            Goc = Here;
            DataDuPhong = false;
            try
            {
                var thu = Path.Combine(Here, ".ghi_thu" + System.Diagnostics.Process.GetCurrentProcess().Id);
                File.WriteAllBytes(thu, new byte[] { 1 });
                File.Delete(thu);
            }
            catch
            {
                Goc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaldeVan");
                DataDuPhong = true;
            }
            Rieng = Path.Combine(Goc, "hutt-ttg");
            // client.json «du_lieu»: thư mục dữ liệu game khác; tên tương đối tính từ Home.
            var du = (Cfg.Str("du_lieu", null) ?? "").Trim();
            DatData(du.Length > 0 ? Path.GetFullPath(Path.Combine(Home, du)) : Rieng);
            DaCai = File.Exists(Path.Combine(Data, "index.solvono"));
        }

        public static void DatData(string dir)
        {
            Data = dir;
            Tmp = Path.Combine(dir, "tmp");
            TmpGv = Path.Combine(dir, "tmp_gv");
        }

        // Giá trị sau cờ của dòng lệnh đã nhận, theo Program.Arg.
        public static string Arg(string name) { return Program.Arg(Args, name); }

        public static bool Flag(string name) { return Array.IndexOf(Args, name) >= 0; }

        // a < b theo từng số của phiên bản chấm; b rỗng thì false.
        public static bool VerLt(string a, string b)
        {
            if (string.IsNullOrEmpty(b)) return false;
            var x = (a ?? "").Split('.');
            var y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                long p = 0, q = 0;
                if (i < x.Length) long.TryParse(x[i], NumberStyles.None, CultureInfo.InvariantCulture, out p);
                if (i < y.Length) long.TryParse(y[i], NumberStyles.None, CultureInfo.InvariantCulture, out q);
                if (p != q) return p < q;
            }
            return false;
        }

        public static void Log(string line)
        {
            if (LogF == null) return;
            lock (logLk)
            {
                try { File.AppendAllText(LogF, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + line + "\n", new UTF8Encoding(false)); }
                catch { }
            }
        }

        // Gom lỗi lặp lại: đếm theo loại, mỗi phút ghi một dòng tổng kết; null thì ghi ngay (lúc tắt).
        private static readonly Dictionary<string, int> loi = new Dictionary<string, int>(StringComparer.Ordinal);
        private static DateTime loiT = DateTime.UtcNow;
        public static void GomLoi(string kind)
        {
            string tom = null;
            lock (loi)
            {
                if (kind != null) { int n; loi.TryGetValue(kind, out n); loi[kind] = n + 1; }
                if (loi.Count > 0 && (kind == null || (DateTime.UtcNow - loiT).TotalSeconds >= 60))
                {
                    var ds = new List<string>();
                    foreach (var kv in loi) ds.Add(kv.Key + " ×" + kv.Value);
                    tom = "lỗi gom " + Math.Round((DateTime.UtcNow - loiT).TotalSeconds) + " s: " + string.Join(" · ", ds);
                    loi.Clear();
                    loiT = DateTime.UtcNow;
                }
            }
            if (tom != null) Log(tom);
        }

        public static object JLoad(string path, object def)
        {
            try { return File.Exists(path) ? Json.Parse(File.ReadAllText(path, Encoding.UTF8)) : def; }
            catch { return def; }
        }

        public static void JSave(string path, object o)
        {
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, Json.Dump(o, false), new UTF8Encoding(false));
            Replace(tmp, path);
        }

        // Thay tệp đích bằng tệp đã ghi xong.
        public static void Replace(string tmp, string dst)
        {
            if (File.Exists(dst)) File.Replace(tmp, dst, null);
            else File.Move(tmp, dst);
        }

        // Đưa tệp tải xong vào chỗ, thay tệp cũ nếu có.
        public static void Thay(string src, string dst)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            Replace(src, dst);
        }

        public static long FreeBytes(string path)
        {
            try
            {
                var full = Path.GetFullPath(path);
                DriveInfo best = null;
                foreach (var d in DriveInfo.GetDrives())
                {
                    var root = d.RootDirectory.FullName;
                    if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && (best == null || root.Length > best.RootDirectory.FullName.Length))
                        best = d;
                }
                return best != null ? best.AvailableFreeSpace : 0;
            }
            catch { return 0; }
        }
    }
}
