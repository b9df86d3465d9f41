/*
 * Gathers machine facts and throttles diagnostic lines for the log. May queries CPU details
 * through WMI and total RAM through GlobalMemoryStatusEx once per process and caches them; each
 * Json call then adds live power and card fields. Ghi writes the one-time "máy:" line, while So
 * and Vv rate-limit their input and strip control characters from it. Mem measures private memory
 * of the launcher and of the child processes returned by AppS.Ui.Procs, sums it per child label,
 * trims children's working sets and forces a .NET collection above a threshold. May's lk lock
 * guards both the CPU cache and the So and Vv counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TaldeVan
{
    // Thông tin máy (CPU, RAM, pin) đọc 1 lần/tiến trình trên luồng phụ.
    internal static class May
    {
        /// <summary>
        /// Runs Doc off the calling thread, so later callers can find the result already cached. A
        /// caller that arrives while the query is still running blocks on lk until it finishes.
        /// </summary>
        public static void DocNen()
        {
            new Thread(delegate () { Doc(); }) { IsBackground = true, Name = "may" }.Start();
        }

        // MEMORYSTATUSEX
        [StructLayout(LayoutKind.Sequential)]
        private struct MEMSTAT
        {
            /// <summary>
            /// Must hold the struct's size before the call, which is why Doc sets it from
            /// Marshal.SizeOf.
            /// </summary>
            public uint Len;
            public uint Load;
            public ulong Total, Avail, TotalPage, AvailPage, TotalVirt, AvailVirt, AvailExt;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMSTAT m);

        /// <summary>
        /// Result cached by Doc. It is volatile so that the unlocked first check sees the object
        /// published by the background thread.
        /// </summary>
        private static volatile JObj cpu;
        private static readonly object lk = new object();

        private static JObj Doc()
        {
            // Double-checked locking: once the value is cached the fast path skips the lock, and
            // the recheck under lk stops a second thread from repeating the WMI query.
            if (cpu != null) return cpu;
            lock (lk)
            {
                if (cpu != null) return cpu;
                var o = new JObj();
                try
                {
                    using (var s = new ManagementObjectSearcher("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor"))
                        foreach (ManagementObject m in s.Get())
                        {
                            o["cpu"] = (Convert.ToString(m["Name"]) ?? "").Trim();
                            o["nhan"] = Convert.ToInt32(m["NumberOfCores"]);
                            o["luong"] = Convert.ToInt32(m["NumberOfLogicalProcessors"]);
                            o["mhz"] = Convert.ToInt32(m["MaxClockSpeed"]);
                            // Only the first Win32_Processor row is used; any further rows are
                            // ignored.
                            break;
                        }
                }
                catch (Exception e) { o["cpu_loi"] = e.GetType().Name; }
                try
                {
                    var ms = new MEMSTAT { Len = (uint)Marshal.SizeOf(typeof(MEMSTAT)) };
                    // Total bytes divided by 2^30 and rounded to one decimal, e.g. 17,179,869,184
                    // bytes gives 16.0.
                    if (GlobalMemoryStatusEx(ref ms)) o["ram_gb"] = Math.Round(ms.Total / (double)(1L << 30), 1);
                }
                catch { }
                // A partial result, for instance one with only cpu_loi set, is cached too, so
                // neither query is retried later in this process.
                cpu = o;
                return o;
            }
        }

        private static string Hien(JObj o, string k)
        {
            var v = o[k];
            // A missing key prints "?". JNum values are formatted through their Raw member and
            // everything else with the invariant culture.
            return v == null ? "?" : Convert.ToString(v is JNum ? ((JNum)v).Raw : v, CultureInfo.InvariantCulture);
        }

        public static JObj Json()
        {
            var o = new JObj();
            // Copies the cached fields into a fresh object, so the per-call keys added below never
            // land in the shared cache.
            foreach (var k in Doc().Keys) o[k] = Doc()[k];
            try
            {
                var p = SystemInformation.PowerStatus;
                // The machine counts as a laptop only when a battery is reported and the status is
                // known. chay_pin is then true when the power line is offline.
                var laptop = ((p.BatteryChargeStatus & BatteryChargeStatus.NoSystemBattery) == 0)
                           && p.BatteryChargeStatus != BatteryChargeStatus.Unknown;
                o["laptop"] = laptop;
                o["chay_pin"] = laptop && p.PowerLineStatus == PowerLineStatus.Offline;
            }
            catch { }
            o["card"] = MainUi.CardMay;
            o["card_ve"] = MainUi.CardVe;
            return o;
        }

        // Ghi dòng "máy: ..." vào log, chỉ một lần mỗi tiến trình.
        public static void Ghi(Func<string, string> q)
        {
            // Exchange stores 1 and returns the previous value, so only the first caller across
            // all threads continues.
            if (Interlocked.Exchange(ref daGhi, 1) == 1) return;
            var o = Json();
            Func<string, string> lay = k =>
            {
                var s = q(k);
                // Values from q become "?" when null or empty and are cut to 60 characters.
                if (string.IsNullOrEmpty(s)) return "?";
                return s.Length <= 60 ? s : s.Substring(0, 60);
            };
            Env.Log("máy: " + (o.Str("cpu", null) ?? "CPU ?") + " · " + Hien(o, "nhan") + " nhân " + Hien(o, "luong")
                    + " luồng · RAM " + Hien(o, "ram_gb") + " GB"
                    + (o.Truthy("laptop") ? (o.Truthy("chay_pin") ? " · laptop đang chạy pin" : " · laptop cắm sạc") : "")
                    + " · đo nhanh CPU " + lay("cpu") + " · card " + lay("card") + " · đề xuất " + lay("de_xuat")
                    + " · vào " + lay("co"));
        }

        // Số đo từ game: tối đa 300 dòng, cách nhau ít nhất 2 s, mỗi dòng tối đa 300 ký tự.
        public static void So(string v)
        {
            if (string.IsNullOrEmpty(v)) return;
            long now = DateTime.UtcNow.Ticks;
            lock (lk)
            {
                // Both limits are checked and updated under lk: at most 300 accepted lines per
                // process, and none within 2 s of the last accepted one. A call inside that window
                // is dropped, not delayed.
                if (soN >= 300 || now - soT < 2 * TimeSpan.TicksPerSecond) return;
                soT = now;
                soN++;
            }
            var sb = new StringBuilder(Math.Min(v.Length, 300));
            foreach (var ch in v)
            {
                if (sb.Length >= 300) break;
                // Characters below space, such as newlines and tabs, are dropped, so one call
                // cannot produce several log lines.
                if (ch >= ' ') sb.Append(ch);
            }
            Env.Log("đo game: " + sb);
        }

        // Log vòng vẽ: tối đa 40 dòng mỗi 10 s, 6000 dòng mỗi tiến trình, mỗi dòng tối đa 2000 ký tự.
        public static void Vv(byte[] body)
        {
            if (body == null || body.Length == 0) return;
            string s;
            // Only the first 65,536 bytes are decoded. A multi-byte sequence cut at that boundary
            // becomes a replacement character rather than an error.
            try { s = Encoding.UTF8.GetString(body, 0, Math.Min(body.Length, 65536)); }
            catch { return; }
            foreach (var dong in s.Split('\n'))
            {
                if (dong.Length == 0) continue;
                long now = DateTime.UtcNow.Ticks;
                lock (lk)
                {
                    // The 10 s window restarts at the first line that arrives after it expires, so
                    // the 40-line cap applies per window started by traffic, not per fixed
                    // interval.
                    if (now - vvT > 10 * TimeSpan.TicksPerSecond) { vvT = now; vvW = 0; }
                    // This is break, not continue: once a cap is hit, the remaining lines of this
                    // body are dropped as well.
                    if (vvN >= 6000 || vvW >= 40) break;
                    vvN++;
                    vvW++;
                }
                var sb = new StringBuilder(Math.Min(dong.Length, 2000));
                foreach (var ch in dong)
                {
                    if (sb.Length >= 2000) break;
                    if (ch >= ' ') sb.Append(ch);
                }
                Env.Log("vòng vẽ: " + sb);
            }
        }

        /// <summary>
        /// Set once by Ghi through Interlocked.Exchange. The fields below hold So's last accepted
        /// time and count, and Vv's window start, lifetime count and in-window count, all changed
        /// only under lk.
        /// </summary>
        private static int daGhi;   // 0/1
        private static long soT;
        private static int soN;
        private static long vvT;
        private static int vvN;
        private static int vvW;
    }

    // Bộ nhớ riêng của tiến trình launcher và các tiến trình WebView con.
    internal static class Mem
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct PMC2   // PROCESS_MEMORY_COUNTERS_EX2
        {
            /// <summary>
            /// Field order and widths must match the native structure, because GetPmc fills it up
            /// to the size given in cb.
            /// </summary>
            public uint cb, PageFaultCount;
            public UIntPtr PeakWorkingSetSize, WorkingSetSize, QuotaPeakPagedPoolUsage, QuotaPagedPoolUsage,
                           QuotaPeakNonPagedPoolUsage, QuotaNonPagedPoolUsage, PagefileUsage, PeakPagefileUsage, PrivateUsage, PrivateWorkingSetSize;
            public ulong SharedCommitUsage;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", EntryPoint = "K32GetProcessMemoryInfo")]
        private static extern bool GetPmc(IntPtr h, ref PMC2 c, uint cb);
        [DllImport("kernel32.dll")]
        private static extern bool GetProcessWorkingSetSizeEx(IntPtr h, out UIntPtr min, out UIntPtr max, out uint flags);
        [DllImport("kernel32.dll")]
        private static extern bool SetProcessWorkingSetSizeEx(IntPtr h, UIntPtr min, UIntPtr max, uint flags);
        [DllImport("kernel32.dll", EntryPoint = "K32EmptyWorkingSet")]
        private static extern bool EmptyWorkingSet(IntPtr h);

        // Private working set của một tiến trình; null = không mở/đọc được.
        public static long? PrivateWs(int pid)
        {
            // Opening fails for processes that have exited or deny access, giving null. After a
            // successful open, the handle is closed in finally on every path.
            var h = OpenProcess(0x1000 | 0x0010, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var c = new PMC2(); c.cb = (uint)Marshal.SizeOf(typeof(PMC2));
                // A failed query also returns null, which One treats like an unreadable process.
                return GetPmc(h, ref c, c.cb) ? (long)c.PrivateWorkingSetSize.ToUInt64() : (long?)null;
            }
            finally { CloseHandle(h); }
        }

        private static long One(int pid)
        {
            var p = PrivateWs(pid);
            // Null or zero from PrivateWs falls back to Process.PrivateMemorySize64. An exception
            // there, such as for a process that is gone, counts as 0 bytes.
            if (p.HasValue && p.Value > 0) return p.Value;
            try { using (var pr = Process.GetProcessById(pid)) return pr.PrivateMemorySize64; }   // fallback
            catch { return 0; }
        }

        private static JObj ramV;
        private static DateTime ramT = DateTime.MinValue;
        private static readonly object ramLk = new object();

        // Tiến trình con của cửa sổ, làm mới sau 10 s hoặc khi được yêu cầu.
        private static List<KeyValuePair<int, string>> kids = new List<KeyValuePair<int, string>>();
        private static DateTime kidsT = DateTime.MinValue;

        private static List<KeyValuePair<int, string>> Kids(bool fresh)
        {
            // The list is refreshed when a refresh is forced, when it is empty, or when it is
            // older than 10 s. If AppS.Ui is absent or Procs throws, the old list is kept but the
            // timer still resets.
            if (fresh || kids.Count == 0 || (DateTime.UtcNow - kidsT).TotalSeconds > 10)
            {
                try { if (AppS.Ui != null) kids = AppS.Ui.Procs(); }
                catch { }
                kidsT = DateTime.UtcNow;
            }
            return kids;
        }

        // RAM theo nhóm (MB), lưu đệm 1 s.
        public static JObj RamNow()
        {
            lock (ramLk)
            {
                // Calls within 1 s of the last measurement return the same shared object, so
                // callers must not modify it.
                if (ramV != null && (DateTime.UtcNow - ramT).TotalSeconds < 1) return ramV;
                var nhom = new Dictionary<string, long>
                {
                    { "trang", 0L }, { "gpu", 0L }, { "khac", 0L },
                    { "vo", One(Process.GetCurrentProcess().Id) }
                };
                int n = 0;
                foreach (var kv in Kids(false))
                {
                    long b = One(kv.Key);
                    // Each child's label must be one of the keys above, or the += throws. n counts
                    // only children with a nonzero reading.
                    if (b > 0) { nhom[kv.Value] += b; n++; }
                }
                var o = new JObj();
                // Each group is rounded to whole MB on its own, e.g. 1,258,291 bytes gives 1. nhom
                // sums the three child groups and tong adds vo, the launcher itself, so rounding
                // can shift the totals by a few MB.
                foreach (var kv in nhom) o[kv.Key] = (long)Math.Round(kv.Value / 1048576.0);
                long tong = Json.ToLong(o["trang"], 0L) + Json.ToLong(o["gpu"], 0L) + Json.ToLong(o["khac"], 0L);
                o["nhom"] = tong;
                o["tong"] = tong + Json.ToLong(o["vo"], 0L);
                o["n"] = n;
                ramV = o;
                ramT = DateTime.UtcNow;
                return o;
            }
        }

        // Dọn heap .NET của tiến trình chính khi vượt ngưỡng; trả MB còn lại, -1 = bỏ qua/lỗi.
        public static long Gom(string why, bool luon = false, long nguongMb = 160)
        {
            try
            {
                int pid;
                using (var p = Process.GetCurrentProcess()) pid = p.Id;
                long truoc = One(pid);
                // nguongMb << 20 turns MB into bytes, e.g. 160 gives 167,772,160. Below that, and
                // unless luon is set, nothing is collected and -1 is returned.
                if (!luon && truoc < nguongMb << 20) return -1;
                // CompactOnce makes the following blocking full collection also compact the large
                // object heap; the runtime resets the setting after that collection.
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(2, GCCollectionMode.Forced, true, true);
                long sau = One(pid);
                if (Env.LogDu)
                    Env.Log(string.Format("🧹 dọn bộ nhớ vỏ ({0}): {1} MB, còn {2} MB", why, truoc >> 20, sau >> 20));
                // The result is MB via >> 20, which truncates, e.g. 167,772,159 bytes gives 159.
                return sau >> 20;
            }
            catch { return -1; }
        }

        // Cất bộ nhớ đang giữ của các tiến trình con, tối đa một lần mỗi 3 s.
        private static readonly object catLk = new object();
        private static DateTime catT = DateTime.MinValue;

        public static JObj Cat(string why, double frac = 0.5)
        {
            var o = new JObj();
            lock (catLk)
            {
                // A call within 3 s of the previous one, whether that one failed or not, returns
                // ok=false and touches no process, because catT is set before the work starts.
                if ((DateTime.UtcNow - catT).TotalSeconds < 3)
                {
                    o["ok"] = false;
                    o["ly_do"] = "vừa cất";
                    return o;
                }
                catT = DateTime.UtcNow;
                var sw = Stopwatch.StartNew();
                try
                {
                    long truoc = 0; int so = 0;
                    // Kids(true) forces a fresh child list, so trimming targets processes that are
                    // alive now.
                    foreach (var kv in Kids(true))
                    {
                        // truoc sums private working sets before trimming; children that cannot be
                        // read add 0.
                        truoc += PrivateWs(kv.Key) ?? 0;
                        var h = OpenProcess(0x0100 | 0x0400, false, kv.Key);
                        if (h == IntPtr.Zero) continue;
                        try
                        {
                            bool gioi = false;
                            var c = new PMC2(); c.cb = (uint)Marshal.SizeOf(typeof(PMC2));
                            UIntPtr min, max; uint flags;
                            if (GetPmc(h, ref c, c.cb) && GetProcessWorkingSetSizeEx(h, out min, out max, out flags))
                            {
                                // The target maximum is frac of the current working set but never
                                // less than 64 MB. With frac 0.5, 300 MB gives 150 MB, while 100
                                // MB gives 64 MB.
                                ulong tran = Math.Max(64UL << 20, (ulong)(c.WorkingSetSize.ToUInt64() * frac));
                                // Sets a temporary limit whose minimum is at most half the target
                                // and whose maximum is the target. gioi records whether this
                                // succeeded.
                                gioi = SetProcessWorkingSetSizeEx(h, new UIntPtr(Math.Min(min.ToUInt64(), tran / 2)), new UIntPtr(tran), 0x2 | 0x4);
                                // The original minimum and maximum are restored at once with
                                // different flags, so the child is not left limited. The result of
                                // this restore is not checked.
                                SetProcessWorkingSetSizeEx(h, min, max, 0x2 | 0x8);
                            }
                            // EmptyWorkingSet is tried when the limit could not be set. so counts
                            // children for which either call succeeded.
                            if (gioi || EmptyWorkingSet(h)) so++;
                        }
                        finally { CloseHandle(h); }
                    }
                    o["ok"] = so > 0;
                    o["truoc"] = (long)Math.Round(truoc / 1048576.0);
                    o["so"] = so;
                    // Also tries a .NET collection in the launcher. It only runs above 160 MB and
                    // otherwise records -1.
                    o["vo"] = Gom("cất", false, 160);
                    o["ms"] = Math.Round(sw.Elapsed.TotalMilliseconds, 1);
                    if (Env.LogDu)
                        Env.Log("cất bộ nhớ đang giữ (" + (why.Length > 40 ? why.Substring(0, 40) : why) + "): " + Json.Dump(o, false));
                    return o;
                }
                catch (Exception e)
                {
                    o["ok"] = false;
                    var s = e.GetType().Name + ": " + e.Message;
                    // The reason is cut to 160 characters.
                    o["ly_do"] = s.Length > 160 ? s.Substring(0, 160) : s;
                    return o;
                }
            }
        }
    }
}
