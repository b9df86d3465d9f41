/*
 * Entry point of the launcher. Main handles two tool modes without opening a window: --phien-ban
 * writes VERSION to a file, and --thu-p1 runs ThuP1, which writes tab-separated results to the
 * --ra file. Otherwise Chay prepares the data folder and log, runs the self-update steps, takes a
 * window slot and starts the HTTP server on a port derived from that slot. It then picks a
 * per-slot WebView2 profile, extracts the embedded loader, checks the shader cache and blocks in
 * RunUi until the window closes. The WebView2 managed assemblies come from embedded bytes through
 * Resolve, which must be hooked before code that uses them is compiled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TaldeVan
{
    // Cửa sổ riêng bọc MỘT trang WebView2.
    internal static class Program
    {
        /// <summary>
        /// Written out by --phien-ban and shown in the startup log line.
        /// </summary>
        public const string VERSION = "0.4.20";
        // Khoá phát hành công khai Ed25519 (RFC 8032).
        public const string KHOA_KY = "adb3cdb91f8c59a66f881dce47d79dc0335345bec171d9705d229f985c2fc357";

        /// <summary>
        /// Assemblies already loaded, keyed by simple name, so each embedded DLL is loaded only
        /// once. Resolve locks on this dictionary while using it.
        /// </summary>
        private static readonly Dictionary<string, System.Reflection.Assembly> asm = new Dictionary<string, System.Reflection.Assembly>(StringComparer.Ordinal);

        internal static string Arg(string[] a, string name)
        {
            // Uses the first exact match of name. An absent flag gives null; a flag that comes
            // last or is followed by another --option gives "". E.g. {"--ra","out.txt"} gives
            // "out.txt", while {"--bam"} gives "".
            int i = Array.IndexOf(a, name);
            if (i < 0) return null;
            if (i + 1 >= a.Length || a[i + 1].StartsWith("--")) return "";
            return a[i + 1];
        }

        [STAThread]
        private static int Main(string[] args)
        {
            var phien = Arg(args, "--phien-ban");
            if (phien != null)
            {
                // Returns 0 on success and 3 when the write throws, e.g. for an empty path. In
                // this mode nothing in Chay runs.
                try { File.WriteAllText(phien, VERSION, new System.Text.UTF8Encoding(false)); return 0; }
                catch { return 3; }
            }
            if (Array.IndexOf(args, "--thu-p1") >= 0) return ThuP1(args);
            return Chay(args);
        }

        private static System.Reflection.Assembly Resolve(object s, ResolveEventArgs e)
        {
            var name = new System.Reflection.AssemblyName(e.Name).Name;
            // Only the two WebView2 managed assemblies are served here; any other name returns
            // null.
            if (name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.WinForms") return null;
            lock (asm)
            {
                System.Reflection.Assembly r;
                if (asm.TryGetValue(name, out r)) return r;
                var raw = Res.Get("dll/" + name + ".dll");
                if (raw == null) return null;
                // Loading from a byte array creates a new assembly on each call, hence the cache.
                // A missing resource returns null and the load fails.
                return asm[name] = System.Reflection.Assembly.Load(raw);
            }
        }

        // Thư mục loader WebView2 nằm NGOÀI launcher.exe, đặt tên theo băm của bytes nhúng.
        // Tên tmp gắn pid.
        private static string LoaderDir()
        {
            var raw = Res.Get("native/WebView2Loader.dll");
            var local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            if (string.IsNullOrEmpty(local)) local = Path.GetTempPath();
            // The folder name is the hex of an 8-byte hash of the DLL bytes. Different embedded
            // bytes therefore land in a different folder, and matching bytes reuse the existing
            // one.
            var dir = Path.Combine(local, "SOLVONO", "runtime", Blake2b.Hex(Blake2b.Hash(raw, 8)));
            var dest = Path.Combine(dir, "WebView2Loader.dll");
            // Rewrites only when the DLL is missing or its length differs from the embedded bytes.
            if (!File.Exists(dest) || new FileInfo(dest).Length != raw.Length)
            {
                Directory.CreateDirectory(dir);
                // The pid suffix keeps two launchers starting at once from writing the same temp
                // file.
                var tmp = dest + ".tmp" + Process.GetCurrentProcess().Id;
                File.WriteAllBytes(tmp, raw);
                try { Env.Replace(tmp, dest); }
                catch { if (!File.Exists(dest)) throw; try { File.Delete(tmp); } catch { } }
            }
            return dir;
        }

        /// <summary>
        /// NoInlining keeps RunUi's body out of Chay, so whatever MainUi needs is loaded only when
        /// RunUi is compiled, which happens after Resolve is hooked. WaitWebviewCu is marked the
        /// same way for the same reason.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RunUi(string prof, string loaderDir, string url, string title,
                                  bool test, double secs)
        {
            var ui = new MainUi(prof, loaderDir, url, title, test, secs);
            // Set before Run, so code that reads AppS.Ui during the session, such as Mem.Kids,
            // finds the window.
            AppS.Ui = ui;
            Qos.Start();
            ui.Run();
        }

        private static int Chay(string[] args)
        {
            Env.Init(args);
            try
            {
                Directory.CreateDirectory(Env.Home);
                // At startup the log is deleted outright once it exceeds 2 MiB (2,097,152 bytes);
                // any failure here is ignored.
                if (File.Exists(Env.LogF) && new FileInfo(Env.LogF).Length > 2 * 1024 * 1024) File.Delete(Env.LogF);
            }
            catch { }

            System.Net.ServicePointManager.DefaultConnectionLimit = 32;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // When MoLaiSach returns true the process exits with 0 before taking a slot or
            // starting the server.
            if (SelfUpdate.MoLaiSach()) return 0;
            SelfUpdate.ChoBanCu();
            SelfUpdate.DonExeCu(false);
            // The second DonExeCu pass, with true, runs on a background thread so it does not hold
            // up startup.
            new Thread(delegate () { SelfUpdate.DonExeCu(true); }) { IsBackground = true }.Start();

            AppS.Slot = Updater.TakeSlot();
            // Per-slot port: slot 1 keeps the configured port (8151 by default), the others
            // take the following ones.
            const int CONG_MAC_DINH = 8151;
            var http = HttpServer.Start(
                (int)Env.Cfg.Long("cong", CONG_MAC_DINH) + (AppS.Slot - 1),
                Routes.Handle);
            AppS.Port = http.Port;


            Env.Log("mở launcher " + VERSION + " · cửa sổ " + AppS.Slot + " · cổng " + AppS.Port + " · thư mục " + Env.Home
                    + (Env.DataDuPhong ? " · DỮ LIỆU Ở " + Env.Goc + " (thư mục cài không ghi được)" : "")
                    + " · " + (Env.DaCai ? "dữ liệu game " + Env.Data : "game CHƯA cài")
                    + (Env.Dev ? " · cờ dev (?dev: bảng thêm bot)" : ""));

            // Only slot 1 can install, and only with --tu-kiem while the game is missing; it also
            // starts the update thread. Other slots just call Ready and set an error state with a
            // message if it throws.
            if (AppS.Slot == 1)
            {
                if (!Env.DaCai && Env.Flag("--tu-kiem")) Updater.Cai(false);
                Updater.StartUpdateThread();
            }
            else
            {
                try { Updater.Ready(""); }
                catch (Exception ex)
                {
                    St.Set("buoc", "loi", "loi", "Chưa có dữ liệu game. Mở cửa sổ đầu tiên để tải.", "choi_duoc", false);
                    Env.Log("cửa sổ phụ: " + ex.Message);
                }
            }

            SelfUpdate.BatVongSoat();

            var tuKiem = Env.Arg("--tu-kiem");
            var oLauncher = Env.Flag("--o-launcher");
            // Khung is set in --tu-kiem mode unless --o-launcher is given, or when the config has
            // khung_rieng with a falsy value. It adds ?khung=1 to the start URL.
            AppS.Khung = (tuKiem != null && !oLauncher) || (Env.Cfg.Has("khung_rieng") && !Env.Cfg.Truthy("khung_rieng"));
            var url = "/__nh/l/launcher.html" + (AppS.Khung ? "?khung=1" : "");
            var title = (tuKiem != null && !oLauncher) ? "Hồi Ức Thiên Tuyệt - Tân Thế Giới" : "TaldeVan";
            // Hồ sơ WebView2: mỗi cửa sổ một thư mục (client_pc / client_pc_2 / client_pc_3).
            // ho_so: thư mục hồ sơ; tên tương đối tính theo thư mục cha của dữ liệu game.
            string prof;
            var hoSo = (Env.Cfg.Str("ho_so", null) ?? "").Trim();
            if (hoSo.Length > 0)
            {
                // A relative ho_so is resolved against the parent folder of Env.Data, so "p" next
                // to a data folder D:\G\data gives D:\G\p. Slots 2 and up add _2, _3 after
                // trimming a trailing slash.
                var cha = Path.IsPathRooted(hoSo) ? hoSo : Path.Combine(Path.GetDirectoryName(Env.Data), hoSo);
                prof = AppS.Slot == 1 ? cha : cha.TrimEnd('\\', '/') + "_" + AppS.Slot;
            }
            else
            {
                var local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
                if (string.IsNullOrEmpty(local)) local = Env.Home;
                prof = Path.Combine(local, "FennetiaGame", AppS.Slot == 1 ? "client_pc" : "client_pc_" + AppS.Slot);
            }
            Directory.CreateDirectory(prof);
            Allatec.Dir = prof;
            Env.Log("hồ sơ trình duyệt: " + prof);
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            string loaderDir;
            try { loaderDir = LoaderDir(); }
            catch (Exception e)
            {
                Env.Log("không bung được WebView2Loader: " + e.GetType().Name + ": " + e.Message);
                MessageBox.Show("Launcher không ghi được tệp cần thiết vào %LOCALAPPDATA%\\SOLVONO (" + e.GetType().Name + ").",
                                "TaldeVan", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 2;
            }
            // With --cho-pid, calls MainUi.ChoWebviewCu for this profile with 15 before the shader
            // cache is examined.
            if (Env.Flag("--cho-pid"))
                WaitWebviewCu(prof);
            // Runs before RunUi, so the cache is checked and possibly deleted before this
            // launcher's window opens the profile.
            GpuCache.Soat(prof);
            var want = 60.0;
            // want stays 60 when --tu-kiem has no value. A value that does not parse sets want to
            // 0, because TryParse writes 0 on failure.
            if (!string.IsNullOrEmpty(tuKiem)) double.TryParse(tuKiem, NumberStyles.Float, CultureInfo.InvariantCulture, out want);
            // tuKiem != null turns on test mode even when --tu-kiem is given without a value.
            RunUi(prof, loaderDir, url, title, tuKiem != null, want);
            // Runs after the window closes. Errors from Allatec cleanup are logged and errors from
            // disposing AppS.R are ignored.
            try { Allatec.KetThuc(); }
            catch (Exception e) { Env.Log("🪪 tắt launcher: gỡ mã không ghi nhớ lỗi (" + e.GetType().Name + ")"); }
            Env.GomLoi(null);
            var r = AppS.R;
            if (r != null) { try { r.Dispose(); } catch { } }
            return 0;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void WaitWebviewCu(string prof)
        {
            MainUi.ChoWebviewCu(prof, 15);
        }

        // -------- thiết bị thử (không mở cửa sổ) --------
        private static int ThuP1(string[] a)
        {
            var ra = Arg(a, "--ra");
            var sb = new System.Text.StringBuilder();
            try
            {
                string f;
                // Only the first matching mode runs, in the order listed. With none of them given,
                // the output file is written empty.
                if ((f = Arg(a, "--giai-lz2")) != null)
                {
                    var raw = File.ReadAllBytes(f);
                    // --co is required here; without it int.Parse throws and the error becomes a
                    // #LOI line.
                    var co = int.Parse(Arg(a, "--co"));
                    var sw = Stopwatch.StartNew();
                    var mo = Lzma2.Decode(raw, 0, raw.Length, co);
                    // Writes the hex of a 16-byte hash of the decoded bytes, the decoded length
                    // and the elapsed milliseconds, tab-separated.
                    sb.Append(Blake2b.Hex(Blake2b.Hash(mo, 16))).Append('\t').Append(mo.Length).Append('\t')
                      .Append(sw.ElapsedMilliseconds).Append('\n');
                }
                else if ((f = Arg(a, "--giai-xz")) != null)
                {
                    var raw = File.ReadAllBytes(f);
                    var mo = Lzma2.DecodeXz(raw, 0, raw.Length);
                    sb.Append(Blake2b.Hex(Blake2b.Hash(mo, 16))).Append('\t').Append(mo.Length).Append('\n');
                }
                else if ((f = Arg(a, "--bam")) != null)
                {
                    var raw = File.ReadAllBytes(f);
                    // Writes hashes of 8, 16 and 32 bytes. The 8-byte one can be compared with the
                    // folder names LoaderDir builds.
                    sb.Append(Blake2b.Hex(Blake2b.Hash(raw, 8))).Append('\t')
                      .Append(Blake2b.Hex(Blake2b.Hash(raw, 16))).Append('\t')
                      .Append(Blake2b.Hex(Blake2b.Hash(raw, 32))).Append('\n');
                }
                else if ((f = Arg(a, "--soat-ky")) != null)
                {
                    // Kiểm chữ ký Ed25519 (RFC 8032) của manifest trên JSON chuẩn hoá, bỏ khoá 'ky'.
                    var goc = (JObj)Json.Parse(File.ReadAllText(f, System.Text.Encoding.UTF8));
                    // A missing ky decodes to an empty byte array.
                    var ky = Convert.FromBase64String(goc.Str("ky", null) ?? "");
                    var ruot = new JObj();
                    // The signed bytes are the UTF-8 of Json.Dump(..., true) over every key except
                    // ky, so a signer has to produce exactly the same dump.
                    foreach (var kv in goc) if (kv.Key != "ky") ruot[kv.Key] = kv.Value;
                    var canon = System.Text.Encoding.UTF8.GetBytes(Json.Dump(ruot, true));
                    sb.Append(Ed25519.Verify(Ed25519.FromHex(KHOA_KY), canon, ky) ? "DUNG" : "SAI")
                      .Append('\t').Append(Blake2b.Hex(Blake2b.Hash(canon, 16))).Append('\n');
                }
                else if ((f = Arg(a, "--doc-goi")) != null)
                {
                    // Đọc các mục của một gói (cách nhau --buoc), in băm từng mục rồi tổng kết "#xong".
                    var buoc = Math.Max(1, int.Parse(Arg(a, "--buoc") ?? "1"));
                    var sw = Stopwatch.StartNew();
                    long tong = 0; int lm = 0;
                    using (var pk = new SolvonoPack(f, 256, null))
                    {
                        sb.Append("#ban\t").Append(pk.Build).Append('\t').Append(pk.Paths.Length).Append('\n');
                        for (int i = 0; i < pk.Paths.Length; i += buoc)
                        {
                            long len; string kind, hdr;
                            pk.Info(pk.Paths[i], out len, out kind, out hdr);
                            var raw = pk.Read(pk.Paths[i]);
                            tong += raw.Length; lm++;
                            sb.Append(pk.Paths[i]).Append('\t').Append(len).Append('\t').Append(kind).Append('\t')
                              .Append(hdr).Append('\t').Append(Blake2b.Hex(Blake2b.Hash(raw, 16))).Append('\n');
                        }
                        sb.Append("#xong\t").Append(lm).Append('\t').Append(tong).Append('\t')
                          .Append(sw.ElapsedMilliseconds).Append('\t').Append(pk.Stat()).Append('\n');
                    }
                }
            }
            catch (Exception e)
            {
                // An error appends a #LOI line with type, message and stack trace, after any lines
                // already written.
                sb.Append("#LOI\t").Append(e.GetType().Name).Append(": ").Append(e.Message).Append('\n')
                  .Append(e.StackTrace).Append('\n');
            }
            // Returns 0 once the file is written; success or failure is read from the --ra file's
            // contents.
            File.WriteAllText(ra, sb.ToString(), new System.Text.UTF8Encoding(false));
            return 0;
        }
    }
}
