/*
 * Serves byte ranges from large data volumes over the network on demand, while a background thread
 * downloads whole volumes to disk. The constructor picks volumes from metadata and measures what
 * is already on disk. Attach then supplies the pack and blob table that Fetch relies on. Fetch
 * either reads a keyed piece directly, or extends a blob request over following adjacent blobs,
 * checks hashes, caches the pieces in a 48 MiB LRU, and lets concurrent callers wait on a request
 * already in flight. The lock lk guards the counters, cache, in-flight list and thread handle
 * shared by callers and the background thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace TaldeVan
{
    sealed class LazyGv
    {
        readonly Src src;
        /// <summary>
        /// Keyed by the entry's position in the metadata "tap" list; Attach's records name volumes
        /// by this same number.
        /// </summary>
        public readonly Dictionary<int, JObj> Vols = new Dictionary<int, JObj>();
        readonly object lk = new object();
        /// <summary>
        /// Sum of the lengths of all arrays in lru, kept in step by LruPut and eviction.
        /// </summary>
        long used;
        const long CAP = 48 * 1024 * 1024;
        /// <summary>
        /// Blob cache keyed by blob index; lruOrder holds the oldest entry first, and lruNode gives
        /// each key's node so it can be moved or removed without a scan.
        /// </summary>
        readonly Dictionary<uint, byte[]> lru = new Dictionary<uint, byte[]>();
        readonly LinkedList<uint> lruOrder = new LinkedList<uint>();
        readonly Dictionary<uint, LinkedListNode<uint>> lruNode =
            new Dictionary<uint, LinkedListNode<uint>>();
        /// <summary>
        /// Set by Attach; both Fetch paths read its hash tables, so Attach must run before Fetch.
        /// </summary>
        SolvonoPack R;
        /// <summary>
        /// Ranges currently being downloaded, so an overlapping request waits instead of
        /// downloading again.
        /// </summary>
        readonly List<Job> dang = new List<Job>();
        /// <summary>
        /// Caps concurrent ranged requests at six.
        /// </summary>
        readonly SemaphoreSlim sem = new SemaphoreSlim(6);
        /// <summary>
        /// Per volume, sorted triples of offset, length and blob index, as built by Attach.
        /// </summary>
        Dictionary<int, List<long[]>> blobs = new Dictionary<int, List<long[]>>();
        /// <summary>
        /// Time of the last background failure; StartBg waits 60 seconds after it unless forced.
        /// </summary>
        DateTime bgFail = DateTime.MinValue;
        public readonly ManualResetEvent Stop = new ManualResetEvent(false);
        Thread bg;
        long stTong, stDa, stLe, stLeLoi, stLeByte;
        bool stDang, stXong; string stLoi = "";
        public LazyGv(Src src, JObj meta)
        {
            this.src = src;
            List<object> v = meta.Arr("tap");
            for (int g = 0; g < v.Count; g++)
            {
                JObj it = (JObj)v[g];
                if (it.Truthy("nhom") && !it.Truthy("bo"))
                {
                    // Only grouped entries that are not marked "bo" are served, and only their
                    // sizes count toward the total.
                    Vols[g] = it;
                    stTong += it.Long("co", 0);
                }
            }
            Da();
        }
        public bool Xong { get { lock (lk) return stXong; } }
        /// <summary>
        /// Splits bloc into 14-byte records: a 16-bit volume number, a 64-bit offset and a 32-bit
        /// length. The blob index is the record's position, so bytes 28 to 41 form blob 2. A
        /// trailing remainder shorter than 14 bytes is ignored, and records for unknown volumes are
        /// dropped.
        /// </summary>
        public void Attach(SolvonoPack r, byte[] bloc)
        {
            R = r;
            var pp = new Dictionary<int, List<long[]>>();
            for (int i = 0; i + 14 <= bloc.Length; i += 14)
            {
                int v = BitConverter.ToUInt16(bloc, i);
                if (Vols.ContainsKey(v))
                {
                    List<long[]> l;
                    if (!pp.TryGetValue(v, out l))
                        pp[v] = l = new List<long[]>();
                    l.Add(new long[] {
                        (long)BitConverter.ToUInt64(bloc, i + 2),
                        BitConverter.ToUInt32(bloc, i + 10), i / 14 });
                }
            }
            // Orders by offset, then length, then index, the same comparison Win's binary search
            // uses.
            foreach (var l in pp.Values)
                l.Sort((x, y) => x[0] != y[0] ? x[0].CompareTo(y[0])
                                 : x[1] != y[1] ? x[1].CompareTo(y[1]) : x[2].CompareTo(y[2]));
            blobs = pp;
        }
        /// <summary>
        /// A complete file counts in full. Otherwise its .part file counts, capped at the volume
        /// size. The result marks all volumes complete only if every file exists at exactly its
        /// size.
        /// </summary>
        bool Da()
        {
            long got = 0; bool all = true;
            foreach (JObj v in Vols.Values)
            {
                string p = Path.Combine(Env.Data, v.Str("ten", null));
                long co = v.Long("co", 0);
                if (File.Exists(p) && new FileInfo(p).Length == co) got += co;
                else
                {
                    all = false;
                    string part = Path.Combine(Env.TmpGv, v.Str("ten", null) + ".part");
                    if (File.Exists(part))
                        got += Math.Min(new FileInfo(part).Length, co);
                }
            }
            lock (lk) { stDa = got; stXong = all; }
            return all;
        }
        public JObj Status()
        {
            lock (lk)
                return new JObj
                {
                    ["tong"] = stTong, ["da"] = stDa, ["dang"] = stDang, ["xong"] = stXong,
                    ["loi"] = stLoi, ["le"] = stLe, ["le_loi"] = stLeLoi, ["le_byte"] = stLeByte
                };
        }
        string Rel(int vol) { return "data/" + Vols[vol].Str("ten", null); }
        /// <summary>
        /// Null on either side counts as a mismatch, so a blob with no expected hash fails when the
        /// hash table is non-empty.
        /// </summary>
        static bool Same(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }
        void LruPut(uint k, byte[] d)
        {
            LinkedListNode<uint> node;
            // Replacing a key first subtracts the old array's length and unlinks its node, so used
            // stays exact and the key ends up newest.
            if (lruNode.TryGetValue(k, out node)) { lruOrder.Remove(node); used -= lru[k].Length; }
            lru[k] = d;
            lruNode[k] = lruOrder.AddLast(k);
            used += d.Length;
        }

        /// <summary>
        /// Any failure other than Thieu is counted, logged and rethrown as Thieu.
        /// </summary>
        public byte[] Fetch(int vol, long off, int ln, LazyKey key)
        {
            try
            {
                StartBg();
                // Keyed pieces skip the cache and batching: one ranged read, checked against R.Hk
                // only when that table has entries.
                if (key.Kind == 'k')
                {
                    sem.Wait();
                    byte[] d;
                    try { d = src.Range(Rel(vol), off, ln, 20000); }
                    finally { sem.Release(); }
                    byte[] e;
                    R.Hk.TryGetValue(SolvonoPack.HkKey(key.Cls, key.Num), out e);
                    if (R.Hk.Count > 0 && !Same(e, Blake2b.Hash(d, 8)))
                        throw new NetErr("mảnh tải về sai băm", null);
                    lock (lk) { stLe++; stLeByte += d.Length; }
                    return d;
                }
                // A single 90-second deadline covers every wait for jobs already in flight.
                DateTime han = DateTime.UtcNow.AddSeconds(90);
                Job job;
                List<long[]> take;
                for (; ; )
                {
                    ManualResetEventSlim mr;
                    lock (lk)
                    {
                        byte[] d;
                        // Blob indexes are unique across volumes, so the cache needs no volume in
                        // its key. A hit moves the entry to the newest end.
                        if (lru.TryGetValue(key.Num, out d))
                        {
                            LinkedListNode<uint> node = lruNode[key.Num];
                            lruOrder.Remove(node); lruOrder.AddLast(node);
                            return d;
                        }
                        // Only a job that fully covers the requested range is waited on; otherwise
                        // this call builds its own window and owns the job.
                        job = dang.FirstOrDefault(x => x.Vol == vol && x.A <= off && off + ln <= x.B);
                        if (job == null)
                        {
                            long end;
                            Win(vol, off, ln, key.Num, out end, out take);
                            job = new Job { Vol = vol, A = off, B = end };
                            dang.Add(job);
                            break;
                        }
                        mr = job.Ev;
                    }
                    TimeSpan w = han - DateTime.UtcNow;
                    // Each wait lasts at least one second, and the loop then checks the cache
                    // again for the blob the other job stored.
                    if (!mr.Wait(TimeSpan.FromSeconds(Math.Max(1, w.TotalSeconds))) || DateTime.UtcNow > han)
                        throw new NetErr("chờ lấy dữ liệu quá lâu", null);
                    // Once the background download has put the volume on disk, the read is taken
                    // from the local file instead.
                    if (File.Exists(Path.Combine(Env.Data, Vols[vol].Str("ten", null))))
                        return R.VolBytes(vol, off, ln);
                }

                try
                {
                    sem.Wait();
                    byte[] all;
                    // One request covers every blob Win chose. Each blob is then copied out by its
                    // offset relative to off.
                    try { all = src.Range(Rel(vol), off, (int)(job.B - off), 20000); }
                    finally { sem.Release(); }
                    var kept = new Dictionary<uint, byte[]>();
                    foreach (long[] n in take)
                    {
                        var b = new byte[n[1]];
                        Buffer.BlockCopy(all, (int)(n[0] - off), b, 0, (int)n[1]);
                        byte[] e;
                        R.Hb.TryGetValue((uint)n[2], out e);
                        // A bad hash fails the call only for the requested blob; a bad neighbour
                        // is just left out of the cache.
                        if (R.Hb.Count > 0 && !Same(e, Blake2b.Hash(b, 8)))
                        {
                            if ((uint)n[2] == key.Num)
                                throw new NetErr("ảnh tải về sai băm", null);
                            continue;
                        }
                        kept[(uint)n[2]] = b;
                    }
                    lock (lk)
                    {
                        stLe++; stLeByte += all.Length;
                        foreach (var kv in kept) LruPut(kv.Key, kv.Value);
                        // All pieces just added sit at the newest end, so eviction stops before
                        // reaching them. The requested blob therefore survives even when one
                        // window exceeds CAP.
                        while (used > CAP && lru.Count > kept.Count)
                        {
                            uint ev = lruOrder.First.Value;
                            lruOrder.RemoveFirst(); used -= lru[ev].Length;
                            lru.Remove(ev); lruNode.Remove(ev);
                        }
                    }
                    return kept[key.Num];
                }
                finally
                {
                    // Always runs, even on error, so waiters wake and retry rather than hanging
                    // until the deadline.
                    lock (lk) dang.Remove(job);
                    job.Ev.Set();
                }
            }
            catch (Thieu) { throw; }
            catch (Exception e)
            {
                // The volume name lookup is guarded because vol may not be in Vols.
                lock (lk) stLeLoi++;
                string ten;
                try { ten = Vols[vol].Str("ten", null); }
                catch { ten = "?"; }
                Env.Log(string.Format("🪑 lấy mảnh {0}:{1} của {2} lỗi: {3}: {4}",
                    key.Kind, key.Num, ten, Src.Ten(e), e.Message));
                throw new Thieu(Src.LoiMang(e));
            }
        }

        /// <summary>
        /// Finds the requested blob in the sorted list, then extends the window over following
        /// blobs. Each added blob must start exactly where the window ends and keep the total span
        /// within 512 KiB. It must also be uncached and must not start inside another in-flight job
        /// for the volume. For example, blobs 1000+200 and 1200+300 give end 1500. Runs under lk.
        /// </summary>
        void Win(int vol, long off, int ln, uint k, out long end, out List<long[]> take)
        {
            List<long[]> lst;
            blobs.TryGetValue(vol, out lst);
            lst = lst ?? new List<long[]>();
            // Lower-bound binary search with the same ordering as Attach's sort.
            int lo = 0, hi = lst.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                var x = lst[mid];
                if ((x[0] != off ? x[0].CompareTo(off)
                    : x[1] != ln ? x[1].CompareTo(ln) : x[2].CompareTo(k)) < 0)
                    lo = mid + 1;
                else hi = mid;
            }
            int p = lo;
            take = new List<long[]> { new long[] { off, ln, k } };
            end = off + ln;
            var act = dang.Where(x => x.Vol == vol).Select(x => new long[] { x.A, x.B }).ToList();
            while (p + 1 < lst.Count)
            {
                var n = lst[p + 1];
                if (n[0] != end || end - off + n[1] > 512 * 1024
                    || lru.ContainsKey((uint)n[2])
                    || act.Any(a => a[0] <= n[0] && n[0] < a[1]))
                    break;
                p++; take.Add(n); end = n[0] + n[1];
            }
        }
        /// <summary>
        /// A thread already running, all volumes complete, or Stop being set prevents a start. The
        /// thread is created under the lock but started outside it.
        /// </summary>
        public void StartBg(bool force = false)
        {
            lock (lk)
            {
                if (bg != null || stXong || Stop.WaitOne(0)) return;
                if (!force && (DateTime.UtcNow - bgFail).TotalSeconds < 60) return;
                bg = new Thread(Bg) { IsBackground = true, Name = "tai-nen-gv" };
            }
            bg.Start();
        }
        void Bg()
        {
            lock (lk) { stDang = true; stLoi = ""; }
            bool ok = false;
            try
            {
                Directory.CreateDirectory(Env.TmpGv);
                // Removes leftover .part files that match no current volume.
                var xoa = new HashSet<string>(Vols.Values.Select(v => v.Str("ten", null) + ".part"));
                foreach (string f in Directory.GetFiles(Env.TmpGv, "*.part"))
                    if (!xoa.Contains(Path.GetFileName(f)))
                    {
                        try { File.Delete(f); } catch { }
                    }
                // Configured limit in megabytes, converted to bytes and never negative, passed to
                // each volume fetch.
                double limit = Math.Max(0, Env.Cfg.Double("gioi_han_nen_mb", 0)) * 1048576.0;
                foreach (KeyValuePair<int, JObj> kv in Vols.OrderBy(x => x.Key).ToList())
                {
                    JObj v = kv.Value;
                    string p = Path.Combine(Env.Data, v.Str("ten", null));
                    long co = v.Long("co", 0);
                    if (File.Exists(p) && new FileInfo(p).Length == co) continue;
                    // Requires room for the volume plus 300 MiB to spare.
                    if (Env.FreeBytes(Env.Data) < co + 300L * 1024 * 1024)
                        throw new InvalidOperationException(
                            "Ổ đĩa sắp hết chỗ: dừng tải nền dữ liệu Gia Viên (vẫn lấy từng món khi cần).");
                    string part = Path.Combine(Env.TmpGv, v.Str("ten", null) + ".part");
                    bool done = false;
                    // Each volume gets three tries. A try succeeds only when size and "b2" hash
                    // both match; the file is then moved into place and recorded in chay.json.
                    for (int att = 0; att < 3; att++)
                    {
                        src.Fetch("data/" + v.Str("ten", null), part, co,
                                   delegate (long n) { lock (lk) stDa += n; }, limit, Stop);
                        if (new FileInfo(part).Length == co && Updater.VolHash(part, null) == v.Str("b2", null))
                        {
                            Env.Thay(part, p);
                            lock (AppS.ChayLk)
                            {
                                JObj ch = Updater.LoadChay();
                                ch.Obj("tap_ok")[v.Str("ten", null)] = v.Str("b2", null);
                                Env.JSave(Path.Combine(Env.Data, "chay.json"), ch);
                            }
                            Env.Log("🪑 tải nền xong tập " + v.Str("ten", null) + " (" + ((double)co / 1000000).ToString("0") + " MB)");
                            done = true;
                            break;
                        }
                        Env.Log("🪑 tập " + v.Str("ten", null) + " tải về sai băm, tải lại");
                        // Takes back the progress counted for the rejected part before deleting
                        // it.
                        lock (lk) stDa -= new FileInfo(part).Length;
                        File.Delete(part);
                    }
                    if (!done) throw new InvalidOperationException(
                        "Dữ liệu Gia Viên tải về hỏng nhiều lần (" + v.Str("ten", null) + ").");
                }
                ok = true;
            }
            catch (Exception e)
            {
                // InvalidOperationException messages are the local ones above and are shown as
                // they are; other errors go through Src.LoiMang.
                string loi = e is InvalidOperationException ? e.Message : Src.LoiMang(e);
                bool ngat = Stop.WaitOne(0);
                if (!ngat) Env.Log("🪑 tải nền Gia Viên dừng: " + Src.Ten(e) + ": " + e.Message);
                lock (lk) stLoi = ngat ? "" : loi;
                // Starts the 60-second pause before StartBg will try again without force.
                bgFail = DateTime.UtcNow;
            }
            finally
            {
                // Clearing bg lets StartBg start a new thread. Da then recounts progress from the
                // files on disk.
                lock (lk) { stDang = false; bg = null; }
                Da();
                // After a fully successful run with every volume complete, the cache is emptied to
                // free its memory.
                if (ok && Xong) lock (lk)
                    {
                        lru.Clear(); lruOrder.Clear(); lruNode.Clear(); used = 0;
                    }
            }
        }
        /// <summary>
        /// Blocks further StartBg calls and is passed to each background volume fetch.
        /// </summary>
        public void Close() { Stop.Set(); }

        /// <summary>
        /// A volume range A to B in flight. Ev is set when its owner finishes, whether or not it
        /// succeeded.
        /// </summary>
        sealed class Job { public int Vol; public long A, B; public ManualResetEventSlim Ev = new ManualResetEventSlim(false); }
    }
}
