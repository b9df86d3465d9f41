/*
 * Holds process-wide state that several threads share: static fields for the window, the port, the
 * package and status flags, a table of named counters, and the state object the launcher page
 * reads. The counters and the page state each sit behind their own lock. Readers always get a
 * copy, so they can enumerate the result without holding the lock. A caller can take St.Get as a
 * snapshot and later hand it to St.Restore to roll the page state back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace TaldeVan
{
    // Trạng thái chung của launcher đang chạy.
    internal static class AppS
    {
        public static IUi Ui;
        /// <summary>
        /// Slot starts at 1. Port stays 0 until something assigns it.
        /// </summary>
        public static int Slot = 1, Port;
        public static SolvonoPack R;
        public static LazyGv Lazy;
        // tên viết thường → tên thật trong gói
        public static Dictionary<string, string> Low = new Dictionary<string, string>(StringComparer.Ordinal);
        public static Src Src;
        public static bool Khung;
        /// <summary>
        /// volatile makes each single read or write visible to other threads. It does not make a
        /// check followed by a set atomic.
        /// </summary>
        public static volatile bool Updating, Vao, MoLai, Dong;
        public static readonly object VaoLk = new object(), ChayLk = new object();
        /// <summary>
        /// Manual-reset event that starts unsignalled. Once Set, it stays signalled for every
        /// waiter until Reset is called.
        /// </summary>
        public static readonly ManualResetEvent RetryNow = new ManualResetEvent(false);

        /// <summary>
        /// Named counters with ordinal keys. Every access locks on the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, long> dem = new Dictionary<string, long>(StringComparer.Ordinal);

        public static void Bump(string name, long n)
        {
            // TryGetValue leaves v at 0 for a missing name, so the first Bump creates the entry.
            // Bump("x", 5) followed by Bump("x", 2) leaves 7.
            lock (dem) { long v; dem.TryGetValue(name, out v); dem[name] = v + n; }
        }

        public static long StatOf(string name)
        {
            lock (dem) { long v; return dem.TryGetValue(name, out v) ? v : 0; }
        }

        public static JObj Stat()
        {
            var o = new JObj();
            // Copies under the lock, so the returned object can be serialised or changed without
            // racing Bump.
            lock (dem) foreach (var kv in dem) o[kv.Key] = kv.Value;
            return o;
        }
    }

    // Trạng thái trang launcher đọc ở /__nh/state.
    internal static class St
    {
        /// <summary>
        /// Page state starts with step "kiem". This object is also the lock for every St member.
        /// </summary>
        private static readonly JObj st = new JObj { ["buoc"] = "kiem" };

        public static void Set(params object[] kv)
        {
            // Arguments come as alternating key, value pairs, so Set("buoc", "x", "pt", 40) writes
            // two keys. A trailing odd argument is ignored, and a non-string key throws
            // InvalidCastException.
            lock (st) for (int i = 0; i + 1 < kv.Length; i += 2) st[(string)kv[i]] = kv[i + 1];
        }

        public static JObj Get()
        {
            var o = new JObj();
            lock (st) foreach (var kv in st) o[kv.Key] = kv.Value;
            return o;
        }

        public static string Buoc { get { lock (st) return st.Str("buoc"); } }

        /// <summary>
        /// Makes the state equal to snap: keys missing from snap are removed first, then snap's
        /// values are written. Keys already present keep their original position. A null snap
        /// leaves the state untouched.
        /// </summary>
        public static void Restore(JObj snap)
        {
            if (snap == null) return;
            lock (st)
            {
                // The keys are copied into a list first, because removing entries while
                // enumerating st.Keys would break the enumerator.
                foreach (var k in new List<string>(st.Keys)) if (!snap.Has(k)) st.Remove(k);
                foreach (var kv in snap) st[kv.Key] = kv.Value;
            }
        }
    }

    // Cửa sổ như máy chủ nội bộ thấy.
    internal interface IUi
    {
        void Minimize();
        void CloseFromAnyThread();
        void ToanDoi();
        JObj WinInfo();
        object WinApply(string muc, string nen, JObj game);
        List<KeyValuePair<int, string>> Procs();
    }

    /// <summary>Lỗi mạng, lời đã viết cho người dùng.</summary>
    internal sealed class NetErr : Exception
    {
        public NetErr(string m) : base(m) { }
        public NetErr(string m, Exception inner) : base(m, inner) { }
    }

    internal sealed class LzmaException : Exception
    {
        public LzmaException(string m) : base(m) { }
    }

    // Bản ghi khối 28 byte.
    internal struct Blk
    {
        /// <summary>
        /// The field widths add up to the 28-byte record: 2+1+1+4+4+8+4+4.
        /// </summary>
        public ushort Vol;
        public byte Codec, Cls;
        public uint First, N;
        public ulong Off;
        public uint Stored, Raw;
    }

    internal delegate byte[] LazyFetch(int vol, long off, int ln, LazyKey key);

    /// <summary>
    /// Sequential layout keeps L, T, R, B in declared order, matching the Win32 RECT of four 32-bit
    /// ints: left, top, right, bottom.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT { public int L, T, R, B; }
}
