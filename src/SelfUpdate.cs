/*
 * Checks a signed release manifest for a newer launcher, then downloads, verifies and swaps the
 * launcher's own exe, and restarts it. Try is the entry point, called both from the background
 * loop (VongSoat, nen = true) and by other callers with nen = false. It takes a per-exe-path named
 * mutex, calls TaiVaThay to fetch, hash-check and trial-run the new exe, then renames files so the
 * new exe sits at ExeFile. MoLaiNeuDuoc and MoLaiVeLauncher then start ExeFile with --cho-pid and
 * exit this process. On startup, ChoBanCu waits for the old pid, and DonExeCu removes the renamed
 * old exe. The AppS.MoLai, Dong and Vao flags, guarded by AppS.VaoLk, stop a relaunch from
 * starting twice or during a game.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TaldeVan
{
    internal static class SelfUpdate
    {
        /// <summary>
        /// Set once the exe on disk is the new version, either replaced here or found already
        /// replaced by another process; the background loop stops when it is set.
        /// </summary>
        public static volatile bool DaThay = false;
        /// <summary>
        /// Highest manifest "luc" value seen so far, kept across threads so an older manifest read
        /// later cannot trigger an update.
        /// </summary>
        static long lucMax = 0;

        static string ExeFile { get { return Path.GetFullPath(Env.ExePath); } }
        /// <summary>
        /// The new exe, the partial download and the version-probe output all sit in Env.Here and
        /// are named after the exe's base name.
        /// </summary>
        static string Moi { get { return Path.Combine(Env.Here, Path.GetFileNameWithoutExtension(ExeFile) + ".moi.exe"); } }
        static string Part { get { return Path.Combine(Env.Here, Path.GetFileNameWithoutExtension(ExeFile) + ".moi.part"); } }
        /// <summary>
        /// The old exe is renamed to this path beside the running exe.
        /// </summary>
        static string Cu { get { return ExeFile + ".cu"; } }
        static string Pb { get { return Path.Combine(Env.Here, Path.GetFileNameWithoutExtension(ExeFile) + ".pb"); } }
        /// <summary>
        /// Accepts only a single file name of 1–80 characters, with no slashes, directly under
        /// launcher/.
        /// </summary>
        static readonly Regex Tep = new Regex(@"^launcher/[A-Za-z0-9._-]{1,80}\.exe$", RegexOptions.Compiled);
        /// <summary>
        /// Time of the last successful manifest read; the background loop schedules its next check
        /// 30 minutes after this.
        /// </summary>
        public static DateTime LanCuoi = DateTime.MinValue;

        /// <summary>
        /// Builds a Windows command-line argument by doubling backslashes that come before a quote
        /// or the end of the string, then wrapping it in quotes; for example, C:\a b\ becomes "C:\a
        /// b\\".
        /// </summary>
        public static string Quote(string a)
        {
            // Non-empty arguments without a space, tab or quote pass through unchanged, but an
            // empty string becomes "".
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            return "\"" + Regex.Replace(a, "(\\\\*)(\"|\\z)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Length > 0 ? "\\\"" : "")) + "\"";
        }

        /// <summary>
        /// Removes each named flag and its value from the argument list; for example,
        /// ["--cho-pid","12","--x"] becomes ["--x"].
        /// </summary>
        static List<string> BoCo(string[] av, params string[] names)
        {
            var o = new List<string>();
            for (int i = 0; i < av.Length; i++)
                if (names.Contains(av[i]))
                {
                    // The next item counts as the flag's value only when it does not start with
                    // "--", so a valueless flag does not swallow the flag after it.
                    if (i + 1 < av.Length && !av[i + 1].StartsWith("--", StringComparison.Ordinal)) i++;
                }
                else o.Add(av[i]);
            return o;
        }

        /// <summary>
        /// Counts other running processes whose main module resolves to this same exe path;
        /// processes that cannot be inspected are ignored.
        /// </summary>
        static int LauncherKhac()
        {
            int n = 0;
            int me = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeFile)))
                using (p)
                    try
                    {
                        if (p.Id != me && string.Equals(Path.GetFullPath(p.MainModule.FileName), ExeFile, StringComparison.OrdinalIgnoreCase)) n++;
                    }
                    catch { }
            return n;
        }

        static ProcessStartInfo Psi(string exe, IEnumerable<string> args, bool hidden)
        {
            // Every argument is quoted with Quote; UseShellExecute is false so the environment
            // variable below applies to the child.
            var psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(Quote)))
            {
                UseShellExecute = false,
                WorkingDirectory = Env.Here,
                CreateNoWindow = hidden,
            };
            psi.EnvironmentVariables["PYINSTALLER_RESET_ENVIRONMENT"] = "1";
            return psi;
        }

        static readonly HashSet<string> daBao = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Logs a message only the first time its key is seen in this process; keys include the
        /// version, so each case is reported once per offered version.
        /// </summary>
        static void BaoMotLan(string k, string s)
        {
            lock (daBao) { if (!daBao.Add(k)) return; }
            Env.Log(s);
        }

        static string MutexTen
        {
            // Session-local name built from a hash of the lower-cased exe path, so only launchers
            // running the same exe file share the lock.
            get { return @"Local\TaldeVan-tu-cap-nhat-" + Blake2b.Hex(Blake2b.Hash(Encoding.UTF8.GetBytes(ExeFile.ToLowerInvariant()), 8)); }
        }

        /// <summary>
        /// Returns the exe file's product version, or null if it is missing or unreadable.
        /// </summary>
        static string BanTrenDia()
        {
            try
            {
                var v = FileVersionInfo.GetVersionInfo(ExeFile).ProductVersion;
                return string.IsNullOrEmpty(v) ? null : v.Trim();
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns true only when this process is about to exit into the new exe; every rejected or
        /// failed path returns false.
        /// </summary>
        public static bool Try(Src src, JObj latest, bool nen)
        {
            var lch = latest.Obj("launcher");
            var thu = Env.Arg("--thu-cap-nhat-tu");
            // --thu-cap-nhat-tu overrides the version compared against, which lets an update be
            // exercised from any build.
            var cur = string.IsNullOrEmpty(thu) ? Env.Ver : thu;
            long luc = latest.Long("luc", 0);
            if (luc > 0)
            {
                // A manifest with a smaller luc than one already seen is stale and is ignored; an
                // equal value still passes.
                if (luc < Interlocked.Read(ref lucMax)) return false;
                // A compare-and-swap loop raises lucMax to luc unless another thread has already
                // raised it at least that far.
                for (long m; (m = Interlocked.Read(ref lucMax)) < luc && Interlocked.CompareExchange(ref lucMax, luc, m) != m; ) { }
            }
            if (lch == null || !Env.VerLt(cur, lch.Str("ban", null))) return false;
            string ban = lch.Str("ban", null);
            if (Env.Flag("--dev"))
            { BaoMotLan(ban + "--dev", "🔄 có launcher " + ban + " nhưng không tự cập nhật (--dev)"); return false; }
            if (string.IsNullOrEmpty(thu) && Env.Flag("--tu-kiem"))
            { BaoMotLan(ban + "đang tự thử", "🔄 có launcher " + ban + " nhưng không tự cập nhật (đang tự thử)"); return false; }
            string tep = lch.Str("tep", null) ?? ""; long co = lch.Long("co", 0);
            string b2 = (lch.Str("b2", null) ?? "").ToLowerInvariant();
            // Requires a size from 1 MiB to 400 MiB and a 64-hex-digit hash before anything is
            // downloaded.
            if (!Tep.IsMatch(tep) || co < 1048576 || co > 419430400 || !Regex.IsMatch(b2, "^[0-9a-f]{64}$"))
            {
                BaoMotLan("sai" + ban, "🔄 mục launcher trong latest.json sai dạng, bỏ qua: " + Json.Dump(lch));
                return false;
            }
            if (AppS.MoLai || AppS.Dong) return false;
            using (var mx = new Mutex(false, MutexTen))
            {
                bool coKhoa = false;
                // The background check does not wait for the lock; the other path waits up to 180
                // s. An abandoned mutex still counts as acquired.
                try { coKhoa = mx.WaitOne(nen ? 0 : 180000); }
                catch (AbandonedMutexException) { coKhoa = true; }
                if (!coKhoa) { BaoMotLan("mx" + ban, "🔄 có launcher " + ban + ": cửa sổ launcher khác đang tải bản này, chờ lượt soát sau"); return false; }
                try
                {
                    var dia = BanTrenDia();
                    // If another launcher already put this version or a newer one on disk, the
                    // download is skipped and the relaunch still happens.
                    if (dia != null && dia != Env.Ver && !Env.VerLt(dia, ban))
                    {
                        if (!DaThay) Env.Log("🔄 exe trong thư mục đã là bản " + dia + " (cửa sổ launcher khác vừa cập nhật): không tải lại");
                        DaThay = true;
                    }
                    else if (!TaiVaThay(src, ban, tep, co, b2, nen, cur)) return false;
                }
                finally { try { mx.ReleaseMutex(); } catch { } }
            }
            return MoLaiNeuDuoc(ban);
        }

        /// <summary>
        /// Downloads, verifies, trial-runs and installs the new exe; any exception is logged,
        /// leaves the current exe in place and returns false.
        /// </summary>
        static bool TaiVaThay(Src src, string ban, string tep, long co, string b2, bool nen, string cur)
        {
            // Writes and deletes a probe file first, so a read-only folder fails before any
            // download.
            try { var thu = Path.Combine(Env.Here, ".ghi_thu"); File.WriteAllBytes(thu, new byte[] { 1 }); File.Delete(thu); }
            catch { BaoMotLan("ghi" + ban, "🔄 có launcher " + ban + " nhưng thư mục " + Env.Here + " không ghi được"); return false; }
            int khac = LauncherKhac();
            Env.Log(string.Format("🔄 cập nhật launcher {0} → {1} ({2:0.0} MB)", cur, ban, co / 1e6) +
                (nen ? " · lượt soát nền" : "") + (khac > 0 ? string.Format(" · còn {0} cửa sổ launcher khác đang chạy (tự mở lại khi chưa vào game)", khac) : ""));
            string cu = Cu;
            JObj snap = nen ? null : St.Get();
            try
            {
                Progress pg = null;
                // Only a foreground update shows progress; snap lets a failure restore the prior
                // status.
                if (!nen) { St.Set("buoc", "tai", "chu", "Đang cập nhật TaldeVan lên bản " + ban + "…", "pt", 0, "da", 0L, "tong", co, "loi", ""); pg = new Progress(co, "Đang cập nhật TaldeVan lên bản " + ban + "…"); }
                Action<long> tick = n => { if (pg != null) pg.Tick(n); };
                bool dung = false;
                // Up to two downloads; a size or hash mismatch rewinds the progress by the bytes
                // received and retries.
                for (int l = 0; l < 2 && !dung; l++)
                {
                    foreach (var f in new[] { Part, Moi }) if (File.Exists(f)) File.Delete(f);
                    src.Fetch(tep, Part, co, tick, 0, null);
                    if (new FileInfo(Part).Length == co && Blake2b.Hex(Blake2b.HashFile(Part)) == b2) dung = true;
                    else { Env.Log(string.Format("🔄 exe launcher tải về sai băm (lần {0})", l + 1)); tick(-new FileInfo(Part).Length); }
                }
                if (!dung) throw new NetErr("exe launcher tải về bị hỏng hai lần liền");
                Env.Thay(Part, Moi);
                if (!nen) St.Set("buoc", "chuan_bi", "chu", "Đang kiểm tra bản launcher mới…", "pt", 100);
                if (File.Exists(Pb)) File.Delete(Pb);
                string ra = "";
                // The candidate runs hidden with --phien-ban and must exit with code 0 within 120
                // s after writing exactly the expected version into Pb.
                using (var pr = Process.Start(Psi(Moi, new[] { "--phien-ban", Pb }, true)))
                {
                    if (!pr.WaitForExit(120000)) { try { pr.Kill(); } catch { } throw new InvalidOperationException("exe mới chạy thử quá lâu"); }
                    if (File.Exists(Pb)) ra = File.ReadAllText(Pb, Encoding.UTF8).Trim();
                    if (File.Exists(Pb)) File.Delete(Pb);
                    if (pr.ExitCode != 0 || ra != ban) throw new InvalidOperationException(string.Format("exe mới chạy thử không đúng (mã {0}, ra bản «{1}», cần {2})", pr.ExitCode, ra, ban));
                }
                // If a leftover old exe cannot be deleted, the current one is parked under a name
                // with a Unix-seconds suffix; DonExeCu's ".cu*" pattern still matches it.
                if (File.Exists(cu)) { try { File.Delete(cu); } catch { cu = ExeFile + ".cu" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }
                // Windows allows a running exe to be renamed though not deleted, so the live exe
                // moves aside first; if the new one cannot take its place, the old one is moved
                // back.
                File.Move(ExeFile, cu);
                try { File.Move(Moi, ExeFile); }
                catch { File.Move(cu, ExeFile); throw; }
            }
            catch (Exception e)
            {
                Env.Log("🔄 không tự cập nhật được launcher " + ban + ": " + Src.Ten(e) + ": " + e.Message +
                    " · chơi tiếp bằng bản " + Env.Ver + " · soát lại sau 5 phút");
                foreach (var f in new[] { Part, Moi, Pb }) try { if (File.Exists(f)) File.Delete(f); } catch { }
                St.Restore(snap);
                // Setting the last check 25 minutes in the past makes the loop's 30-minute rule
                // retry in about 5 minutes.
                LanCuoi = DateTime.UtcNow.AddMinutes(-25);
                return false;
            }
            DaThay = true;
            Env.Log("🔄 đã thay launcher " + Env.Ver + " → " + ban + " (exe cũ: " + Path.GetFileName(cu) + ")");
            return true;
        }

        static bool MoLaiNeuDuoc(string ban)
        {
            // Under the lock, the relaunch is refused while in game or closing; otherwise MoLai is
            // claimed so no other path relaunches.
            lock (AppS.VaoLk) { if (AppS.Vao || AppS.Dong) { BaoMotLan("vao" + ban, "🔄 đã đặt sẵn launcher " + ban + "; cửa sổ này đang trong game nên không mở lại, lần mở sau dùng bản mới"); return false; } AppS.MoLai = true; }
            var snap = St.Get();
            Env.Log("🔄 mở lại launcher bằng bản " + ban);
            St.Set("buoc", "chuan_bi", "chu", "Đã cập nhật TaldeVan " + ban + ", đang mở lại…", "pt", 100, "loi", "", "choi_duoc", false);
            try
            {
                var bo = new List<string>();
                bo.AddRange(BoCo(Env.Args, "--thu-cap-nhat-tu", "--cho-pid", "--sach"));
                // The new process gets this pid so ChoBanCu can wait for this one to exit first.
                bo.Add("--cho-pid"); bo.Add(Process.GetCurrentProcess().Id.ToString());
                Process.Start(Psi(ExeFile, bo, false)).Dispose();
            }
            catch (Exception m)
            {
                Env.Log("🔄 không mở được exe mới (" + m.GetType().Name + ": " + m.Message + "): exe mới đã nằm sẵn, lần mở sau dùng; lần này chơi tiếp bằng bản " + Env.Ver);
                lock (AppS.VaoLk) AppS.MoLai = false;
                St.Restore(snap);
                return false;
            }
            // After a successful start, this process closes its UI, gives it 1.5 s, then exits.
            AppS.Dong = true;
            try { if (AppS.Ui != null) AppS.Ui.CloseFromAnyThread(); } catch { }
            Thread.Sleep(1500);
            Environment.Exit(0);
            return true;
        }

        /// <summary>
        /// Same relaunch as MoLaiNeuDuoc, but the exit runs on a background thread after 400 ms so
        /// this call can return true to its caller first.
        /// </summary>
        public static bool MoLaiVeLauncher()
        {
            lock (AppS.VaoLk) { if (AppS.MoLai || AppS.Dong) return false; AppS.MoLai = true; }
            try
            {
                var bo = new List<string>();
                bo.AddRange(BoCo(Env.Args, "--thu-cap-nhat-tu", "--cho-pid", "--sach"));
                bo.Add("--cho-pid"); bo.Add(Process.GetCurrentProcess().Id.ToString());
                Process.Start(Psi(ExeFile, bo, false)).Dispose();
            }
            catch (Exception e)
            {
                Env.Log("🪪 đăng xuất: không mở lại được launcher (" + e.GetType().Name + ": " + e.Message + "), trang game tự nạp lại");
                lock (AppS.VaoLk) AppS.MoLai = false;
                return false;
            }
            Env.Log("🪪 đăng xuất ALLATEC ID trong trang game: mở lại launcher về màn đăng nhập");
            new Thread(() =>
            {
                Thread.Sleep(400);
                AppS.Dong = true;
                try { if (AppS.Ui != null) AppS.Ui.CloseFromAnyThread(); } catch { }
                Thread.Sleep(1500);
                Environment.Exit(0);
            }) { IsBackground = true, Name = "mo-lai-dang-xuat" }.Start();
            return true;
        }

        public static void BatVongSoat()
        {
            if (Env.Flag("--dev")) return;
            new Thread(VongSoat) { IsBackground = true, Name = "soat-launcher" }.Start();
        }

        /// <summary>
        /// First check after 90 s when Slot is 1, otherwise after 3 s, polled every 3 s; it stops
        /// once closing, relaunching or replaced.
        /// </summary>
        static void VongSoat()
        {
            Src src = null;
            int chay = 60, ng = 0;
            DateTime toi = DateTime.UtcNow.AddSeconds(AppS.Slot == 1 ? 90 : 3);
            while (true)
            {
                Thread.Sleep(3000);
                if (AppS.Dong || AppS.MoLai || DaThay) return;
                var now = DateTime.UtcNow;
                var lan = LanCuoi;
                // A newer LanCuoi from another caller only pushes the next check later, and only
                // while no read errors are pending.
                if (lan != DateTime.MinValue && lan.AddMinutes(30) > toi && ng == 0) toi = lan.AddMinutes(30);
                if (now < toi) continue;
                // While Slot 1 is updating, checks are postponed a minute at a time.
                if (AppS.Slot == 1 && AppS.Updating) { toi = now.AddSeconds(60); continue; }
                try
                {
                    // If the source is not Ok, the loop exits and no further checks happen.
                    if (src == null) { src = AppS.Src ?? new Src(Env.Cfg["cdn"]); if (!src.Ok) break; }
                    var l = Updater.DocLatestKy(src);
                    long luc = l.Long("luc", 0);
                    // A stale manifest is skipped for 30 minutes without updating LanCuoi.
                    if (luc > 0 && luc < Interlocked.Read(ref lucMax)) { toi = now.AddMinutes(30); continue; }
                    LanCuoi = DateTime.UtcNow;
                    chay = 60;
                    if (ng > 0) Env.Log("🔄 soát nền: đọc lại được latest.json sau " + ng + " lần lỗi");
                    ng = 0;
                    Allatec.NhanLatest(l);
                    Updater.TaiByte(l);
                    Try(src, l, true);
                    toi = LanCuoi.AddMinutes(30);
                }
                catch (Exception e)
                {
                    ng++;
                    // Logs the first failure and every sixth; retry delays are 60, 120, 240, 480,
                    // 960 seconds, then 1800 seconds for each later failure.
                    if (ng == 1 || ng % 6 == 0) Env.Log("🔄 soát nền: chưa đọc được latest.json (" + Src.Ten(e) + ": " + e.Message + ") · thử lại sau " + (chay / 60) + " phút");
                    toi = now.AddSeconds(chay); chay = Math.Min(chay * 2, 1800);
                }
            }
        }

        /// <summary>
        /// Only a process started by a relaunch (with --cho-pid but not --sach) starts itself again
        /// through the shell with --sach added; it returns true when that start succeeded.
        /// </summary>
        public static bool MoLaiSach()
        {
            if (string.IsNullOrEmpty(Env.Arg("--cho-pid")) || Env.Flag("--sach")) return false;
            try
            {
                var bo = new List<string>(Env.Args); bo.Add("--sach");
                var psi = new ProcessStartInfo(ExeFile, string.Join(" ", bo.Select(Quote)));
                psi.UseShellExecute = true; psi.WorkingDirectory = Env.Here;
                using (Process.Start(psi)) { }
                return true;
            }
            catch (Exception e) { Env.Log("🔄 không mở lại sạch được (" + e.GetType().Name + ": " + e.Message + "), chạy tiếp"); return false; }
        }

        /// <summary>
        /// Waits up to 60 s for the pid passed in --cho-pid; a pid that has already exited throws
        /// and is ignored, then the elapsed time is logged.
        /// </summary>
        public static void ChoBanCu()
        {
            var cho = Env.Arg("--cho-pid"); int pid;
            if (string.IsNullOrEmpty(cho) || !int.TryParse(cho, out pid)) return;
            DateTime tu = DateTime.UtcNow;
            try { using (var p = Process.GetProcessById(pid)) p.WaitForExit(60000); } catch { }
            Env.Log(string.Format("🔄 mở lại sau khi tự cập nhật: bản cũ (pid {0}) đã thoát sau {1:0.0} s", cho, (DateTime.UtcNow - tu).TotalSeconds));
        }

        /// <summary>
        /// With lap set, retries deleting old exes up to 40 times, 3 s apart (about two minutes),
        /// while the previous process may still hold them; without it, one pass also removes
        /// leftover download and probe files.
        /// </summary>
        public static void DonExeCu(bool lap)
        {
            var con = new List<string>();
            for (int l = 0; l < (lap ? 40 : 1); l++)
            {
                con.Clear();
                var ds = new List<string>(Directory.GetFiles(Env.Here, Path.GetFileName(ExeFile) + ".cu*"));
                if (!lap) ds.AddRange(new[] { Moi, Part, Pb });
                foreach (var f in ds)
                {
                    try { if (File.Exists(f)) File.Delete(f); }
                    catch { con.Add(f); }
                }
                if (con.Count == 0) return;
                if (lap) Thread.Sleep(3000);
            }
            if (lap) Env.Log("🔄 chưa xoá được exe cũ: " + string.Join(", ", con.Select(Path.GetFileName)) + " (lần mở sau xoá tiếp)");
        }
    }
}
