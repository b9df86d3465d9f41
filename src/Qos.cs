using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Collections.Generic;

namespace TaldeVan
{
    // QoS / Hiệu suất — ưu tiên CPU cho tiến trình WebView2.
    //
    // Windows 11 có thể hạ tốc tiết kiệm điện (EcoQoS) cho các tiến trình nền
    // của app. Trong khi cửa sổ app đang hiện thì cởi cho tiến trình trang và
    // GPU của WebView2 khỏi hạ tốc và đặt Above Normal; khi mọi cửa sổ của app
    // đã thu nhỏ thì trả về mặc định, để máy nào muốn tiết kiệm thì vẫn tiết kiệm.
    internal static class Qos
    {
        /// <summary>
        /// ProcessPowerThrottling and EXECUTION_SPEED are used with Get/SetProcessInformation;
        /// ABOVE_NORMAL and NORMAL are priority classes for SetPriorityClass.
        /// </summary>
        const int ProcessPowerThrottling = 4;
        const uint EXECUTION_SPEED = 0x1;
        const uint ABOVE_NORMAL = 0x8000, NORMAL = 0x20;
        const uint PROCESS_SET_INFORMATION = 0x200;
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        [StructLayout(LayoutKind.Sequential)] struct PPT { public uint Version, ControlMask, StateMask; }

        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")] static extern bool SetProcessInformation(IntPtr h, int cls, ref PPT info, int size);
        [DllImport("kernel32.dll")] static extern bool GetProcessInformation(IntPtr h, int cls, ref PPT info, int size);
        [DllImport("kernel32.dll")] static extern bool SetPriorityClass(IntPtr h, uint cls);

        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassNameW(IntPtr h, StringBuilder sb, int n);
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc f, IntPtr l);
        /// <summary>
        /// The static enumCb field keeps this delegate alive while EnumWindows calls back into
        /// managed code.
        /// </summary>
        delegate bool EnumProc(IntPtr h, IntPtr l);

        // Chỉ đếm các cửa sổ WinForms đang hiện của chính tiến trình này (lớp
        // "WindowsForms…"); các cửa sổ khác không khớp nên không bị tính.
        static readonly EnumProc enumCb = EnumCb;
        static uint mePid;
        static int nWin, nThu;
        static bool EnumCb(IntPtr h, IntPtr l)
        {
            uint pid; GetWindowThreadProcessId(h, out pid);
            // Returning true keeps EnumWindows going; hidden windows and those of other processes
            // are skipped.
            if (pid != mePid || !IsWindowVisible(h)) return true;
            // A 64-character buffer is enough for the prefix test even if a longer class name is
            // cut off.
            var sb = new StringBuilder(64); GetClassNameW(h, sb, 64);
            if (sb.ToString().StartsWith("WindowsForms", StringComparison.Ordinal))
            { nWin++; if (IsIconic(h)) nThu++; }
            return true;
        }
        static bool ThuNho()
        {
            if (mePid == 0) using (var self = Process.GetCurrentProcess()) mePid = (uint)self.Id;
            nWin = 0; nThu = 0;
            EnumWindows(enumCb, IntPtr.Zero);
            // With no visible form counted, the app is not treated as minimized, so priority stays
            // raised.
            return nWin > 0 && nThu == nWin;
        }

        // PID của tiến trình WebView2 đã đặt → tên thành phần, để trả về mặc
        // định khi cửa sổ bị thu nhỏ.
        static readonly Dictionary<int, string> dat = new Dictionary<int, string>();
        static Timer tm; static bool ghiLog; static bool nen;

        public static void Start()
        {
            // A missing key leaves the feature on; only an explicit false value turns it off.
            if (Env.Cfg.Has("uu_tien")
                && !Env.Cfg.Truthy("uu_tien"))
            {
                Env.Log("ưu tiên CPU: tắt (client.json «uu_tien»: false)");
                return;
            }
            // First tick after 3 s, then every 5 s; the static field keeps the timer from being
            // collected.
            tm = new Timer(_ => Tick(), null, 3000, 5000);
        }

        static bool Dat(int pid, bool cao, bool uuTien)
        {
            // Query rights are needed for GetProcessInformation. A failed open returns false, so
            // the PID is not recorded in dat.
            var h = OpenProcess(PROCESS_SET_INFORMATION | PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return false;
            try
            {
                // Đọc cấu hình hiện có của tiến trình rồi chỉ sửa đúng bit
                // EXECUTION_SPEED.
                var cur = new PPT { Version = 1 };
                int size = Marshal.SizeOf(typeof(PPT));
                // If reading fails, start from empty masks so only the EXECUTION_SPEED bit is
                // touched.
                if (!GetProcessInformation(h, ProcessPowerThrottling, ref cur, size))
                    cur = new PPT { Version = 1 };
                cur.Version = 1;
                if (cao)
                {
                    cur.ControlMask |= EXECUTION_SPEED;
                    cur.StateMask &= ~EXECUTION_SPEED;     // tắt hạ tốc
                }
                else
                {
                    // Clearing the control bit hands the decision back to the system instead of
                    // forcing throttling on.
                    cur.ControlMask &= ~EXECUTION_SPEED;   // trả cho Chromium/Windows
                    cur.StateMask &= ~EXECUTION_SPEED;
                }
                // Only the throttling call decides the result; the priority class result is not
                // checked.
                bool ok = SetProcessInformation(h, ProcessPowerThrottling, ref cur, size);
                if (uuTien) SetPriorityClass(h, cao ? ABOVE_NORMAL : NORMAL);
                return ok;
            }
            finally { CloseHandle(h); }
        }

        static void Tick()
        {
            try
            {
                var ui = AppS.Ui;
                if (ui == null || AppS.Dong) return;
                bool thu = ThuNho();
                var procs = ui.Procs();
                if (thu)
                {
                    // nen makes the restore run once per minimize; an empty dat means nothing was
                    // raised.
                    if (nen || dat.Count == 0) return;
                    foreach (var kv in dat)
                        Dat(kv.Key, false, true);
                    // Emptying the map lets the next visible tick raise the processes again,
                    // including any started meanwhile.
                    dat.Clear();
                    nen = true;
                    return;
                }
                nen = false;
                int moi = 0;
                // This runs on every visible tick, so a process that comes back under a new PID is
                // picked up within 5 s.
                foreach (var t in procs)
                    if ((t.Value == "trang" || t.Value == "gpu") && Dat(t.Key, true, true))
                    { dat[t.Key] = t.Value; moi++; }
                if (moi > 0 && !ghiLog)
                {
                    ghiLog = true;
                    Env.Log($"ưu tiên CPU: {moi} tiến trình WebView2 (trang · GPU) không bị Windows hạ tốc tiết kiệm điện (EcoQoS, nhân E) khi cửa sổ đang hiện");
                }
            }
            catch (Exception e) { if (!ghiLog) { ghiLog = true; Env.Log("ưu tiên CPU: lỗi " + e.GetType().Name); } }
        }
    }
}
