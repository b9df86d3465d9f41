/*
 * Keeps the packed .solvono data in Env.Data in step with either a signed server list or volumes
 * already copied into the folder, then opens the reader that serves them. Update picks the path.
 * UpdateCdn checks latest.json and downloads the new index and the needed volumes. UpdateLocal
 * verifies volumes already on disk. Both end in Prepare, which unpacks pending blocks into "r"
 * files, rewrites index.solvono to point at them and records the block locations and hashes in
 * chay.json. UpdateThread runs Update under updLk and AppS.Updating with automatic retry.
 * SuaDuLieu rehashes files and deletes bad ones before rerunning it, and TakeSlot, Cai and
 * KiemChuaCai cover instance locks and first install.
 */
#pragma warning disable 618
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TaldeVan
{
    static class Updater
    {
        /// <summary>
        /// Guards only the check-and-set of AppS.Updating in UpdateThread and SuaDuLieu, so a
        /// second caller sees the flag already raised and backs off instead of starting a parallel
        /// run.
        /// </summary>
        static readonly object updLk = new object();
        /// <summary>
        /// Set by Cai and cleared once Update gets past its install check; if it is still set when
        /// an update thread ends, that thread starts another, so an install requested while a run
        /// was already finishing is not dropped.
        /// </summary>
        static volatile bool caiCho;
        /// <summary>
        /// Streams opened by TakeSlot are added here and never closed in this class, so their byte
        /// locks last as long as the process.
        /// </summary>
        static readonly List<FileStream> locks = new List<FileStream>();

        /// <summary>
        /// One parsed index: its build number, the raw sections in file order, the META JSON and
        /// three block tables, one for each BLK0..BLK2 section.
        /// </summary>
        sealed class Idx
        {
            public uint Build;
            public List<KeyValuePair<string, byte[]>> S;
            public JObj Meta;
            public Blk[][] Blocks;
        }

        /// <summary>
        /// Reads the whole file, takes the build and the compressed body length from the header,
        /// xz-decodes the bytes after the header, then splits the result into records of a 4-byte
        /// ASCII name, an 8-byte length and that many payload bytes; a "META" record holding 100
        /// bytes therefore takes 112, and p moves 12 and then 100.
        /// </summary>
        static List<KeyValuePair<string, byte[]>> Sections(string path, out uint build)
        {
            byte[] f = File.ReadAllBytes(path);
            byte k;
            ushort d;
            ulong lenz;
            SolvonoPack.ReadHeader(f, out k, out d, out build, out lenz);
            byte[] b = Lzma2.DecodeXz(f, SolvonoPack.HDR, (int)lenz);
            var ds = new List<KeyValuePair<string, byte[]>>();
            int p = 0;
            while (p < b.Length)
            {
                string name = Encoding.ASCII.GetString(b, p, 4);
                long n = (long)BitConverter.ToUInt64(b, p + 4);
                p += 12;
                byte[] d2 = new byte[n];
                Buffer.BlockCopy(b, p, d2, 0, (int)n);
                p += (int)n;
                ds.Add(new KeyValuePair<string, byte[]>(name, d2));
            }
            return ds;
        }

        /// <summary>
        /// Linear scan that returns the first section with that name; a missing section gives an
        /// empty array, so a missing BLKn simply yields no blocks.
        /// </summary>
        static byte[] Sec(List<KeyValuePair<string, byte[]>> S, string k)
        {
            foreach (var s in S) if (s.Key == k) return s.Value;
            return new byte[0];
        }

        /// <summary>
        /// Decodes one 28-byte block record: Vol u16 at 0, Codec at 2, Cls at 3, First u32 at 4, N
        /// u32 at 8, Off u64 at 12, Stored u32 at 20, Raw u32 at 24, the same order WriteBlk emits
        /// and the stride ParseIndex walks.
        /// </summary>
        static Blk ReadBlk(byte[] b, int p)
        {
            return new Blk
            {
                Vol = BitConverter.ToUInt16(b, p), Codec = b[p + 2], Cls = b[p + 3],
                First = BitConverter.ToUInt32(b, p + 4), N = BitConverter.ToUInt32(b, p + 8),
                Off = BitConverter.ToUInt64(b, p + 12),
                Stored = BitConverter.ToUInt32(b, p + 20), Raw = BitConverter.ToUInt32(b, p + 24)
            };
        }

        /// <summary>
        /// Writes the 28-byte layout ReadBlk expects (2+1+1+4+4+8+4+4); the BinaryWriter is flushed
        /// but not disposed, which leaves the caller's stream open for the next record.
        /// </summary>
        internal static void WriteBlk(Stream s, ushort vol, byte codec, byte cls, uint first, uint n,
                             ulong off, uint stored, uint raw)
        {
            var w = new BinaryWriter(s);
            w.Write(vol); w.Write(codec); w.Write(cls);
            w.Write(first); w.Write(n); w.Write(off); w.Write(stored); w.Write(raw);
            w.Flush();
        }

        /// <summary>
        /// Builds an Idx from an index file; blocks of volumes marked "bo" are dropped from the
        /// tables unless ho_so is "chay", so a prepared index is loaded as written; trailing bytes
        /// shorter than one 28-byte record are ignored by the loop bound.
        /// </summary>
        static Idx ParseIndex(string p)
        {
            var x = new Idx();
            x.S = Sections(p, out x.Build);
            x.Meta = (JObj)Json.Parse(Encoding.UTF8.GetString(Sec(x.S, "META")));
            var tap = x.Meta.Arr("tap");
            var boBlok = new HashSet<int>();
            // boBlok holds positions in "tap", and Blk.Vol is compared against them, so a block's
            // Vol is its volume's index in that list.
            for (int i = 0; i < tap.Count; i++) if (((JObj)tap[i]).Truthy("bo")) boBlok.Add(i);
            bool chay = x.Meta.Str("ho_so", null) == "chay";
            x.Blocks = new Blk[3][];
            for (int c = 0; c < 3; c++)
            {
                byte[] g = Sec(x.S, "BLK" + c);
                var lk = new List<Blk>();
                for (int i = 0; i + 28 <= g.Length; i += 28)
                {
                    Blk b = ReadBlk(g, i);
                    if (boBlok.Count > 0 && !chay && boBlok.Contains(b.Vol)) continue;
                    lk.Add(b);
                }
                x.Blocks[c] = lk.ToArray();
            }
            return x;
        }

        /// <summary>
        /// Returns tap positions flagged "nhom" and not "bo"; these are handed to LazyGv in
        /// OpenReader and skipped by NeedVols, RoomFor and Prepare, so their blocks are never
        /// unpacked here.
        /// </summary>
        public static HashSet<int> LazyVols(JObj meta)
        {
            var h = new HashSet<int>();
            var tap = meta.Arr("tap");
            for (int i = 0; i < tap.Count; i++)
            {
                JObj t = (JObj)tap[i];
                if (t.Truthy("nhom") && !t.Truthy("bo")) h.Add(i);
            }
            return h;
        }

        /// <summary>
        /// Key into chay["khoi"] made from class, First, the volume's file name and Off, for
        /// example class 1, First 500, name "a.solvono", Off 4096 gives "1:500:a.solvono:4096";
        /// using the name rather than Vol keeps the key stable if the volume's tap position
        /// changes.
        /// </summary>
        static string BlockKey(int c, Blk b, List<object> tap)
        {
            return c + ":" + b.First + ":" + ((JObj)tap[b.Vol]).Str("ten") + ":" + b.Off;
        }

        /// <summary>
        /// Hashes a file's contents after the HDR header bytes in 64 KiB reads; the header is read
        /// and passed to tick only, so progress still counts the full file size and the digest
        /// matches what Prepare records for r files, whose header it also leaves out.
        /// </summary>
        public static string VolHash(string p, Action<long> tick = null)
        {
            var h = new Blake2b(16);
            var buf = new byte[1 << 16];
            // Shared read, write and delete access lets hashing run while other handles to the
            // volume are open.
            using (var f = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16))
            {
                byte[] head = new byte[SolvonoPack.HDR];
                int n = f.Read(head, 0, head.Length);
                if (tick != null) tick(n);
                int r;
                while ((r = f.Read(buf, 0, buf.Length)) > 0)
                {
                    h.Update(buf, 0, r);
                    if (tick != null) tick(r);
                }
            }
            return Blake2b.Hex(h.Final());
        }

        /// <summary>
        /// True only when index.solvono parses, ho_so is "chay", every entry that is neither "bo"
        /// nor "nhom" exists, and each "B" entry has exactly its "co" size; "C" and "R" entries are
        /// checked only for existence, and any exception counts as false.
        /// </summary>
        public static bool LocalOk()
        {
            try
            {
                uint b;
                var S = Sections(Path.Combine(Env.Data, "index.solvono"), out b);
                JObj meta = (JObj)Json.Parse(Encoding.UTF8.GetString(Sec(S, "META")));
                foreach (JObj t in meta.Arr("tap"))
                {
                    if (t.Truthy("bo") || t.Truthy("nhom")) continue;
                    string fp = Path.Combine(Env.Data, t.Str("ten"));
                    if (!File.Exists(fp)) return false;
                    if (t.Str("loai") == "B" && new FileInfo(fp).Length != t.Long("co", 0)) return false;
                }
                return meta.Str("ho_so", null) == "chay";
            }
            catch { return false; }
        }

        /// <summary>
        /// Loads chay.json, or an empty object, fills missing defaults, then prunes khoi: each
        /// entry is [file, offset, length], and one with fewer than three items or reaching past
        /// the file's current size is removed, so those blocks are unpacked again.
        /// </summary>
        public static JObj LoadChay()
        {
            JObj j = Env.JLoad(Path.Combine(Env.Data, "chay.json"), null) as JObj ?? new JObj();
            if (!(j["khoi"] is JObj)) j["khoi"] = new JObj();
            if (j["rseq"] == null) j["rseq"] = 0;
            if (j["index_b2"] == null) j["index_b2"] = "";
            if (!(j["tap_ok"] is JObj)) j["tap_ok"] = new JObj();
            var khoi = j.Obj("khoi");
            var size = new Dictionary<string, long>();
            foreach (string key in khoi.Keys.ToList())
            {
                var m = khoi.Arr(key);
                // A three-item entry ["r0003.solvono", 1000, 500] whose file is 1200 bytes long
                // fails below, since 1500 > 1200; a missing file gets size -1, so all of its
                // entries go.
                if (m == null || m.Count < 3) { khoi.Remove(key); continue; }
                string vol = Convert.ToString(m[0]);
                long off = Json.ToLong(m[1], 0), len = Json.ToLong(m[2], 0);
                long sz;
                if (!size.TryGetValue(vol, out sz))
                {
                    string fp = Path.Combine(Env.Data, vol);
                    // Sizes are cached per file name so many entries pointing into one r file cost
                    // one FileInfo lookup.
                    size[vol] = sz = File.Exists(fp) ? new FileInfo(fp).Length : -1;
                }
                if (off + len > sz) khoi.Remove(key);
            }
            return j;
        }

        /// <summary>
        /// vb gets every non-"bo", non-lazy "B" volume, because those are always kept on disk; vc
        /// gets only the "C" volumes that still have at least one block without a khoi record, so a
        /// "C" volume fully unpacked in an earlier run is not fetched again.
        /// </summary>
        static void NeedVols(Idx x, JObj chay, out List<int> vb, out List<int> vc)
        {
            var lz = LazyVols(x.Meta);
            var tap = x.Meta.Arr("tap");
            var khoi = chay.Obj("khoi");
            var coKB = new HashSet<int>();
            for (int c = 0; c < 3; c++)
                foreach (Blk b in x.Blocks[c])
                {
                    if (lz.Contains(b.Vol)) continue;
                    if (khoi.Has(BlockKey(c, b, tap))) continue;
                    coKB.Add(b.Vol);
                }
            vb = new List<int>();
            vc = new List<int>();
            for (int i = 0; i < tap.Count; i++)
            {
                JObj t = (JObj)tap[i];
                if (t.Truthy("bo") || lz.Contains(i)) continue;
                if (t.Str("loai") == "B") vb.Add(i);
                else if (t.Str("loai") == "C" && coKB.Contains(i)) vc.Add(i);
            }
        }

        /// <summary>
        /// Requires free space for extra bytes (downloads) plus the raw size of every pending
        /// non-lazy block plus 200 MiB; with extra 1e9 and needRaw 2e9 the drive needs at least
        /// 3,209,715,200 bytes free, and the message reports only the first two terms.
        /// </summary>
        static void RoomFor(Idx x, JObj chay, long extra, HashSet<int> lz)
        {
            var tap = x.Meta.Arr("tap");
            var khoi = chay.Obj("khoi");
            long needRaw = 0;
            for (int c = 0; c < 3; c++)
                foreach (Blk b in x.Blocks[c])
                {
                    if (lz.Contains(b.Vol)) continue;
                    if (khoi.Has(BlockKey(c, b, tap))) continue;
                    needRaw += b.Raw;
                }
            long free = Env.FreeBytes(Env.Data);
            if (free < extra + needRaw + 200L * 1024 * 1024)
                throw new UserErr(string.Format("Ổ đĩa thiếu chỗ: cần khoảng {0:0.0} GB trống, đang còn {1:0.0} GB.",
                    (extra + needRaw) / 1e9, free / 1e9));
        }

        /// <summary>
        /// Builds an HDR-sized header with the four-byte tag, SolvonoPack.VER at 4, kind at 5,
        /// build at 8..11 and the payload length n at 12..19; bytes 6, 7 and any from 20 on stay
        /// zero, and r files pass n as 0.
        /// </summary>
        internal static byte[] Header(byte kind, uint build, ulong n)
        {
            byte[] h = new byte[SolvonoPack.HDR];
            h[0] = (byte)'C'; h[1] = (byte)'M'; h[2] = (byte)'A'; h[3] = (byte)'T';
            h[4] = SolvonoPack.VER; h[5] = kind;
            Buffer.BlockCopy(BitConverter.GetBytes(build), 0, h, 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(n), 0, h, 12, 8);
            return h;
        }

        /// <summary>
        /// Inverse of Sections: packs each section as 4 name bytes, a u64 length and its data,
        /// wraps that with XzWriter.Stored and writes header plus body to p + ".tmp", so the file
        /// at p is touched only by Env.Replace after the whole write succeeded.
        /// </summary>
        internal static void WriteIndexFile(string p, uint build, List<KeyValuePair<string, byte[]>> S)
        {
            var ms = new MemoryStream();
            foreach (var s in S)
            {
                byte[] name = Encoding.ASCII.GetBytes(s.Key);
                // Only the first 4 bytes of the name are written, and a name shorter than 4 bytes
                // makes this Write throw.
                ms.Write(name, 0, 4);
                ms.Write(BitConverter.GetBytes((ulong)s.Value.Length), 0, 8);
                ms.Write(s.Value, 0, s.Value.Length);
            }
            byte[] b = XzWriter.Stored(ms.ToArray());
            string tmp = p + ".tmp";
            using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            {
                byte[] h = Header(SolvonoPack.K_INDEX, build, (ulong)b.Length);
                f.Write(h, 0, h.Length);
                f.Write(b, 0, b.Length);
            }
            Env.Replace(tmp, p);
        }

        /// <summary>
        /// Unpacks every non-lazy block missing from khoi, reading sources from cdir (Env.Data for
        /// UpdateLocal, Env.Tmp for UpdateCdn) and appending raw bytes to r files in Env.Data; then
        /// writes an index whose blocks point at those files, saves chay.json and deletes .solvono
        /// files no longer listed. It returns the count of blocks unpacked in this call, which is 0
        /// when all were done and only the rewrite and cleanup run.
        /// </summary>
        static int Prepare(Idx x, JObj chay, string cdir, string indexB2)
        {
            var tap = x.Meta.Arr("tap");
            var lz = LazyVols(x.Meta);
            var khoi = chay.Obj("khoi");
            var chuaGiai = new List<KeyValuePair<int, Blk>>();
            for (int c = 0; c < 3; c++)
                foreach (Blk b in x.Blocks[c])
                {
                    if (lz.Contains(b.Vol)) continue;
                    if (khoi.Has(BlockKey(c, b, tap))) continue;
                    chuaGiai.Add(new KeyValuePair<int, Blk>(c, b));
                }

            if (chuaGiai.Count > 0)
            {
                St.Set("buoc", "chuan_bi", "ban", (long)x.Build);
                var pb = new Progress(chuaGiai.Sum(t => (long)t.Value.Raw), "Đang chuẩn bị dữ liệu (chỉ làm một lần)…");
                var fh = new Dictionary<int, FileStream>();
                object fhLk = new object();
                // Every pooled buffer is sized for the largest block, so any rented buffer fits
                // any block; with Raw sizes 1 MiB and 3 MiB every output buffer is 3 MiB, and
                // DefaultIfEmpty(0u) covers a set where all blocks are stored raw.
                int maxRaw = (int)chuaGiai.Max(t => t.Value.Raw);
                int maxSt = (int)chuaGiai.Where(t => t.Value.Codec != SolvonoPack.CODEC_RAW).Select(t => t.Value.Stored).DefaultIfEmpty(0u).Max();
                var poolI = new Stack<byte[]>();
                var poolO = new Stack<byte[]>();
                object poolLk = new object();
                // Buffers come back through give and are reused by later groups; one lock covers
                // both stacks, and an empty stack allocates a fresh buffer.
                Func<Stack<byte[]>, int, byte[]> rent = (pool, n) =>
                {
                    lock (poolLk) if (pool.Count > 0) return pool.Pop();
                    return new byte[n];
                };
                Action<Stack<byte[]>, byte[]> give = (pool, b) => { lock (poolLk) pool.Push(b); };
                // Reads exactly b.Stored bytes at b.Off into d; each source volume is opened once
                // and cached in fh, and the whole read sits under fhLk because parallel decoders
                // share that FileStream's position.
                Action<Blk, byte[]> stored = (b, d) =>
                {
                    lock (fhLk)
                    {
                        FileStream g;
                        if (!fh.TryGetValue(b.Vol, out g))
                            fh[b.Vol] = g = new FileStream(Path.Combine(cdir, ((JObj)tap[b.Vol]).Str("ten")),
                                FileMode.Open, FileAccess.Read, FileShare.Read);
                        g.Seek((long)b.Off, SeekOrigin.Begin);
                        int at = 0, r;
                        while (at < b.Stored && (r = g.Read(d, at, (int)b.Stored - at)) > 0) at += r;
                        if (at != b.Stored) throw new UserErr("Dữ liệu giải ra không đúng cỡ. Chép lại bộ dữ liệu.");
                    }
                };
                // Returns a rented output buffer holding b.Raw bytes; raw-codec blocks are read
                // straight into it, others go through a pooled input buffer and Lzma2.DecodeInto,
                // which must yield exactly Raw bytes; on success the caller owns the output buffer
                // and returns it after writing, on failure it goes back to the pool here.
                Func<KeyValuePair<int, Blk>, byte[]> dec = cb =>
                {
                    Blk b = cb.Value;
                    byte[] o = rent(poolO, maxRaw);
                    try
                    {
                        if (b.Codec == SolvonoPack.CODEC_RAW)
                        {
                            if (b.Stored != b.Raw)
                                throw new UserErr("Dữ liệu giải ra không đúng cỡ. Chép lại bộ dữ liệu.");
                            stored(b, o);
                            return o;
                        }
                        byte[] st = rent(poolI, maxSt);
                        try
                        {
                            stored(b, st);
                            if (Lzma2.DecodeInto(st, 0, (int)b.Stored, o, (int)b.Raw) != b.Raw)
                                throw new UserErr("Dữ liệu giải ra không đúng cỡ. Chép lại bộ dữ liệu.");
                        }
                        finally { give(poolI, st); }
                        return o;
                    }
                    catch { give(poolO, o); throw; }
                };
                // r_b2 maps each r file name to the hash of everything written after its header,
                // built incrementally in rh; SuaDuLieu compares it with VolHash, which skips the
                // header the same way.
                if (!(chay["r_b2"] is JObj)) chay["r_b2"] = new JObj();
                var rb2 = chay.Obj("r_b2");
                FileStream rf = null;
                string rname = "";
                long rsize = 0;
                Blake2b rh = null;
                // Closes the current r file and stores its hash, then takes the next number from
                // rseq, creates that file with a header whose length field is 0 and resets rsize
                // to the header size.
                Action morFile = () =>
                {
                    if (rf != null) { rf.Dispose(); rb2[rname] = Blake2b.Hex(rh.Final()); }
                    // rseq is kept in chay.json, so new r file names keep counting up and do not
                    // reuse a name from an earlier run. For example, rseq 7 gives "r0008.solvono".
                    long seq = Json.ToLong(chay["rseq"], 0) + 1;
                    chay["rseq"] = seq;
                    rname = "r" + seq.ToString("0000") + ".solvono";
                    rf = new FileStream(Path.Combine(Env.Data, rname), FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 20);
                    byte[] h = Header(SolvonoPack.K_RAW, x.Build, 0);
                    rf.Write(h, 0, h.Length);
                    rsize = SolvonoPack.HDR;
                    rh = new Blake2b(16);
                };
                // Opening the first file before the loop keeps rf non-null for every write.
                morFile();
                try
                {
                    // Groups of four are decoded in parallel, but their results are written one by
                    // one in list order, so the layout of r files and the offsets recorded in khoi
                    // follow chuaGiai's order.
                    int part = 4;
                    for (int i0 = 0; i0 < chuaGiai.Count; i0 += part)
                    {
                        var P = chuaGiai.GetRange(i0, Math.Min(part, chuaGiai.Count - i0));
                        byte[][] ra = new byte[P.Count][];
                        try
                        {
                            try
                            {
                                Parallel.For(0, P.Count, new ParallelOptions { MaxDegreeOfParallelism = part },
                                    delegate(int j) { ra[j] = dec(P[j]); });
                            }
                            catch (AggregateException _ae)
                            {
                                // Parallel.For wraps failures in AggregateException; rethrowing
                                // the first inner one with its original stack lets UpdateThread
                                // see a UserErr as UserErr and show its message.
                                System.Runtime.ExceptionServices.ExceptionDispatchInfo.
                                    Capture(_ae.Flatten().InnerExceptions[0]).Throw();
                            }
                            for (int j = 0; j < P.Count; j++)
                            {
                                byte[] o = ra[j];
                                int n = (int)P[j].Value.Raw;
                                // Rolls over to a new r file once this block would push it past
                                // 256 MiB. The `rsize > SolvonoPack.HDR` test means a file holding
                                // only its header always takes the next block, so a block larger
                                // than 256 MiB gets a file of its own instead of an endless rollover.
                                if (rsize + n > (256L << 20) && rsize > SolvonoPack.HDR) morFile();
                                rf.Write(o, 0, n);
                                rh.Update(o, 0, n);
                                // The recorded offset counts the header, so the first block in a
                                // fresh r file sits at offset SolvonoPack.HDR; LoadChay later
                                // checks offset + length against the file size.
                                khoi[BlockKey(P[j].Key, P[j].Value, tap)] = new List<object> { rname, rsize, (long)n };
                                rsize += n;
                                pb.Tick(n);
                            }
                        }
                        finally
                        {
                            // Runs even when a write throws, so every decoded buffer of the group
                            // returns to the pool.
                            foreach (byte[] o in ra)
                                if (o != null) give(poolO, o);
                        }
                    }
                    poolI.Clear();
                    poolO.Clear();
                }
                finally
                {
                    // On failure too the last r file is closed with its hash recorded and all
                    // source handles are released, but chay.json is saved only below, after every
                    // block was written.
                    if (rf != null) { rf.Dispose(); rb2[rname] = Blake2b.Hex(rh.Final()); }
                    foreach (FileStream fs in fh.Values) fs.Dispose();
                }
                Env.JSave(Path.Combine(Env.Data, "chay.json"), chay);
            }

            // Every r file still referenced by a non-lazy block, in ordinal order, so the new tap
            // positions are assigned in file name order.
            var thang = new SortedSet<string>(StringComparer.Ordinal);
            for (int c = 0; c < 3; c++)
                foreach (Blk b in x.Blocks[c])
                {
                    if (lz.Contains(b.Vol)) continue;
                    thang.Add(Convert.ToString(khoi.Arr(BlockKey(c, b, tap))[0]));
                }

            // Each tap entry is copied to the same position, so lazy blocks keep valid Vol values;
            // non-lazy "C" volumes become "bo" because their content now lives in r files.
            var tapMoi = new List<object>();
            for (int i = 0; i < tap.Count; i++)
            {
                JObj t = (JObj)tap[i];
                JObj c = new JObj();
                foreach (var kv in t) c[kv.Key] = kv.Value;
                if (t.Str("loai") == "C" && !lz.Contains(i)) c["bo"] = true;
                tapMoi.Add(c);
            }
            // r files are appended after the original entries: with 10 entries, r0001 and r0002
            // become positions 10 and 11; "co" is the file's current size and "b2" is left empty.
            var roi = new Dictionary<string, int>();
            foreach (string th in thang)
            {
                roi[th] = tapMoi.Count;
                var j = new JObj();
                j["ten"] = th; j["loai"] = "R";
                j["co"] = new FileInfo(Path.Combine(Env.Data, th)).Length;
                j["b2"] = ""; j["ban"] = (long)x.Build;
                tapMoi.Add(j);
            }

            var S2 = new List<KeyValuePair<string, byte[]>>();
            JObj mm = new JObj();
            foreach (var kv in x.Meta) mm[kv.Key] = kv.Value;
            mm["tap"] = tapMoi;
            mm["ho_so"] = "chay";
            // BLK0..BLK2 are rebuilt, with lazy blocks copied unchanged and every other block
            // redirected to its r file as a raw block whose stored and raw sizes both equal the
            // written length; META is replaced by the copy marked "chay", and all other sections
            // pass through as they were.
            foreach (var s in x.S)
            {
                // Blocks of "bo" volumes were already dropped by ParseIndex, so they are absent
                // from the rewritten tables.
                if (s.Key.StartsWith("BLK", StringComparison.Ordinal) && s.Key.Length == 4 && s.Key[3] >= '0' && s.Key[3] <= '2')
                {
                    int c = s.Key[3] - '0';
                    var ms = new MemoryStream();
                    foreach (Blk b in x.Blocks[c])
                    {
                        if (lz.Contains(b.Vol))
                        {
                            WriteBlk(ms, b.Vol, b.Codec, b.Cls, b.First, b.N, b.Off, b.Stored, b.Raw);
                            continue;
                        }
                        var kb = khoi.Arr(BlockKey(c, b, tap));
                        long off = Json.ToLong(kb[1], 0), sz = Json.ToLong(kb[2], 0);
                        WriteBlk(ms, (ushort)roi[Convert.ToString(kb[0])], SolvonoPack.CODEC_RAW, b.Cls, b.First, b.N, (ulong)off, (uint)sz, (uint)sz);
                    }
                    S2.Add(new KeyValuePair<string, byte[]>(s.Key, ms.ToArray()));
                }
                else if (s.Key == "META") S2.Add(new KeyValuePair<string, byte[]>("META", Encoding.UTF8.GetBytes(Json.Dump(mm))));
                else S2.Add(s);
            }
            // The order is: write the new index, then save chay.json, then delete unused .solvono
            // files. A stop partway through therefore leaves extra files behind rather than an
            // index pointing at deleted ones.
            WriteIndexFile(Path.Combine(Env.Data, "index.solvono"), x.Build, S2);
            // index_b2 is the hash of the index as received, not of the rewritten file, so
            // UpdateCdn can compare it with latest.json's index hash to tell the build is current.
            chay["index_b2"] = indexB2;
            chay["ban"] = (long)x.Build;
            // Only keys of this build's non-lazy blocks survive, so records from older builds are
            // dropped and the r files only they used stop being listed.
            var giu = new HashSet<string>();
            for (int c = 0; c < 3; c++)
                foreach (Blk b in x.Blocks[c])
                {
                    if (lz.Contains(b.Vol)) continue;
                    giu.Add(BlockKey(c, b, tap));
                }
            foreach (string key in khoi.Keys.ToList())
                if (!giu.Contains(key)) khoi.Remove(key);
            // Compared case-insensitively to match Windows file names. index.solvono is always kept.
            var giuTap = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "index.solvono" };
            // Entries marked "bo", including the "C" volumes just unpacked, are not kept and are
            // deleted below.
            foreach (JObj t in tapMoi) if (!t.Truthy("bo")) giuTap.Add(t.Str("ten"));
            // tap_ok and r_b2 are trimmed to the kept names so stale hashes cannot match a later
            // file with the same name.
            var tok = chay.Obj("tap_ok");
            foreach (string key in tok.Keys.ToList()) if (!giuTap.Contains(key)) tok.Remove(key);
            // The fallback covers a call where nothing was unpacked and r_b2 was never created.
            var rb2Giu = chay.Obj("r_b2") ?? new JObj();
            foreach (string key in rb2Giu.Keys.ToList()) if (!giuTap.Contains(key)) rb2Giu.Remove(key);
            chay["r_b2"] = rb2Giu;
            Env.JSave(Path.Combine(Env.Data, "chay.json"), chay);
            // Deletes every .solvono in Env.Data that is not kept, which includes UpdateLocal's
            // index_moi.solvono; a delete that fails is ignored and the file stays.
            foreach (string f in Directory.GetFiles(Env.Data, "*.solvono"))
            {
                if (giuTap.Contains(Path.GetFileName(f))) continue;
                try { File.Delete(f); } catch { }
            }
            // Removes the download folder, including "C" volumes and the downloaded index that
            // Prepare read from Env.Tmp.
            try { if (Directory.Exists(Env.Tmp)) Directory.Delete(Env.Tmp, true); } catch { }
            return chuaGiai.Count;
        }

        /// <summary>
        /// Uses index_moi.solvono when present, otherwise index.solvono; an index already marked
        /// "chay" needs no work and either opens as is or, if LocalOk failed, is reported as
        /// missing files; otherwise it checks sizes, space and hashes of the needed volumes and
        /// runs Prepare on Env.Data.
        /// </summary>
        static void UpdateLocal(JObj chay, bool have)
        {
            string incoming = Path.Combine(Env.Data, "index_moi.solvono");
            string live = Path.Combine(Env.Data, "index.solvono");
            string use = File.Exists(incoming) ? incoming : live;
            if (!File.Exists(use)) throw new UserErr("Thư mục Data chưa có dữ liệu game.");
            var x = ParseIndex(use);
            if (x.Meta.Str("ho_so", null) == "chay")
            {
                if (have) { Ready(""); return; }
                throw new UserErr("Dữ liệu game trong thư mục Data bị thiếu tệp. Chép lại bộ dữ liệu.");
            }
            List<int> vb, vc;
            NeedVols(x, chay, out vb, out vc);
            var lz = LazyVols(x.Meta);
            var tap = x.Meta.Arr("tap");
            // Lazy volumes already on disk are checked too, although they are not required.
            var lzDu = lz.OrderBy(i => i)
                .Where(i => File.Exists(Path.Combine(Env.Data, ((JObj)tap[i]).Str("ten")))).ToList();
            var kiem = vb.Concat(vc).Concat(lzDu).ToList();
            JObj tok = chay.Obj("tap_ok");
            // A volume is hashed only when tap_ok does not already hold this index's hash for its
            // name, so a rerun after an interruption skips volumes verified earlier.
            var soat = kiem.Where(i => tok.Str(((JObj)tap[i]).Str("ten"), null) != ((JObj)tap[i]).Str("b2", null)).ToList();
            // Every checked volume must exist at exactly its "co" size, "C" ones included, before
            // any hashing starts.
            var thieu = kiem.Select(i => (JObj)tap[i])
                .Where(v => { string fp = Path.Combine(Env.Data, v.Str("ten")); return !File.Exists(fp) || new FileInfo(fp).Length != v.Long("co", 0); })
                .Select(v => v.Str("ten")).ToList();
            if (thieu.Count > 0)
                throw new UserErr(string.Format("Dữ liệu game thiếu {0} tệp (ví dụ {1}). Chép lại bộ dữ liệu.", thieu.Count, thieu[0]));
            RoomFor(x, chay, 0, lz);
            if (soat.Count > 0)
            {
                St.Set("buoc", "chuan_bi", "ban", (long)x.Build);
                var pb = new Progress(soat.Sum(i => ((JObj)tap[i]).Long("co", 0)), "Đang kiểm tra dữ liệu…");
                foreach (int i in soat)
                {
                    JObj t = (JObj)tap[i];
                    if (VolHash(Path.Combine(Env.Data, t.Str("ten")), pb.Tick) != t.Str("b2"))
                        throw new UserErr("Dữ liệu game bị hỏng (tệp " + t.Str("ten") + "). Chép lại bộ dữ liệu.");
                    // Each verified hash is stored right away but saved only after the whole loop,
                    // so a failure midway keeps none of this run's results on disk.
                    tok[t.Str("ten")] = t.Str("b2");
                }
                Env.JSave(Path.Combine(Env.Data, "chay.json"), chay);
            }
            // The reader is closed before Prepare, as in UpdateCdn: a retry after a failure finds it
            // open on the volumes Prepare replaces or deletes.
            CloseReader();
            // The recorded index hash is taken from the index file that was parsed, not from the
            // rewritten index.solvono.
            int kb = Prepare(x, chay, Env.Data, Blake2b.Hex(Blake2b.Hash(File.ReadAllBytes(use))));
            Env.Log(string.Format("dữ liệu đặt sẵn bản {0}: soát {1} tập · giải sẵn {2} khối", x.Build, soat.Count, kb));
            Ready("");
        }

        /// <summary>
        /// Reads and checks the signed latest.json, applies its side data, and returns early when
        /// the build is already current; otherwise it downloads and verifies the new index into
        /// Env.Tmp, downloads the needed volumes, moves "B" volumes into Env.Data, and runs Prepare
        /// with Env.Tmp as the source. When local data is usable, most server problems fall back to
        /// Ready with a note instead of failing.
        /// </summary>
        static void UpdateCdn(Src src, JObj chay, bool have)
        {
            AppS.Src = src;
            JObj latest;
            try
            {
                // Any parse or shape problem is raised as FormatException,
                // DecoderFallbackException or InvalidCastException so the second catch handles it.
                latest = Json.Parse(Encoding.UTF8.GetString(src.Small("latest.json", 4 << 20))) as JObj;
                if (latest == null || !(latest["index"] is JObj) || string.IsNullOrEmpty(((JObj)latest["index"]).Str("b2", null)))
                    throw new FormatException("latest.json sai dạng");
            }
            catch (NetErr e)
            {
                Env.Log("không đọc được latest.json: " + e.Message);
                if (have) { Ready("Không nối được máy chủ cập nhật. Đang vào game bằng bản có sẵn trên máy."); return; }
                throw;
            }
            catch (Exception e) when (e is FormatException || e is DecoderFallbackException || e is InvalidCastException)
            {
                Env.Log("latest.json không đọc được: " + e.GetType().Name + ": " + e.Message);
                if (have) { Ready("Máy chủ cập nhật trả dữ liệu lạ. Đang vào game bằng bản có sẵn trên máy."); return; }
                // Bad content is reported as NetErr so UpdateThread retries it like a network
                // failure.
                throw new NetErr("Máy chủ cập nhật trả dữ liệu lạ (mạng có thể đang bị chặn hoặc cần đăng nhập Wi-Fi).");
            }
            // A failed signature is a UserErr, which UpdateThread shows without retrying.
            string why;
            if (!KyHopLe(latest, out why))
            {
                Env.Log("latest.json " + why + ": KHÔNG cập nhật");
                if (have) { Ready("Bản cập nhật trên máy chủ không xác minh được. Đang chơi bằng bản trên máy."); return; }
                throw new UserErr("Dữ liệu trên máy chủ tải không xác minh được (sai chữ ký). Launcher không tải để giữ an toàn cho máy của bạn.");
            }
            // Self-update and the other handlers only see latest.json after its signature passed.
            SelfUpdate.LanCuoi = DateTime.UtcNow;
            SelfUpdate.Try(src, latest, false);
            Allatec.NhanLatest(latest);
            // Stops when the list uses a format newer than 2, or asks for a client newer than
            // this one.
            if (latest.Long("dinh_dang", 1) > 2 || Env.VerLt(Program.VERSION, latest.Str("client_toi_thieu", null)))
                throw new UserErr("Có bản launcher mới, bản này đã cũ. Tải bản mới" +
                    (latest.Str("tai_client", null) is string u && u.Length > 0 ? " tại " + u : "") + " rồi mở lại.");
            // A positive luc below the stored luc_ky marks a list older than one already accepted:
            // with luc_ky 500 and luc 400 it is ignored; a missing luc (0) skips this check.
            long luc = latest.Long("luc", 0);
            if (luc > 0 && luc < chay.Long("luc_ky", 0))
            {
                Env.Log(string.Format("latest.json cũ hơn bản đã nhận (luc {0} < {1}): bỏ qua", luc, chay.Long("luc_ky", 0)));
                if (have) { Ready(""); return; }
                throw new NetErr("Máy chủ tải đang trả bản cũ hơn bản đã có. Thử lại sau ít phút.");
            }
            // Errors from the games block are only logged and do not stop the update.
            try { Games.NhanLatest(latest); }
            catch (Exception _e) { Env.Log("🎮 khối games của latest.json: " + _e.GetType().Name + ": " + _e.Message); }
            JObj nc = latest.Obj("index");
            // Same index hash as last prepared: only luc_ky is refreshed, saved under AppS.ChayLk
            // as the download loop also does.
            if (have && nc.Str("b2") == chay.Str("index_b2"))
            {
                if (luc > 0 && luc != chay.Long("luc_ky", 0)) { lock (AppS.ChayLk) { chay["luc_ky"] = luc; Env.JSave(Path.Combine(Env.Data, "chay.json"), chay); } }
                Ready("");
                return;
            }

            // Any leftover incoming index is deleted so the fetch starts from scratch; the whole
            // file is then hashed and a mismatch deletes it and throws NetErr for a retry.
            Directory.CreateDirectory(Env.Tmp);
            string incoming = Path.Combine(Env.Tmp, "index_moi.solvono");
            if (File.Exists(incoming)) File.Delete(incoming);
            src.Fetch("data/" + (nc.Str("ten", null) is string ten && ten.Length > 0 ? ten : "index.solvono"), incoming, nc.Long("co", 0), delegate(long d) { }, 0, null);
            if (Blake2b.Hex(Blake2b.Hash(File.ReadAllBytes(incoming))) != nc.Str("b2"))
            {
                File.Delete(incoming);
                throw new NetErr("Bảng kê dữ liệu tải về bị hỏng. Đang thử lại.");
            }
            var x = ParseIndex(incoming);
            List<int> vb, vc;
            NeedVols(x, chay, out vb, out vc);
            var tap = x.Meta.Arr("tap");
            JObj tok = chay.Obj("tap_ok");
            var tai = new List<KeyValuePair<JObj, string>>();
            // A "B" volume already in Env.Data at its exact size with a matching tap_ok hash is
            // kept without rehashing; any other is downloaded.
            foreach (int i in vb)
            {
                JObj t = (JObj)tap[i];
                string fp = Path.Combine(Env.Data, t.Str("ten"));
                if (File.Exists(fp) && new FileInfo(fp).Length == t.Long("co", 0)
                    && tok.Str(t.Str("ten"), null) == t.Str("b2"))
                    continue;
                tai.Add(new KeyValuePair<JObj, string>(t, Path.Combine(Env.Tmp, t.Str("ten"))));
            }
            // Every needed "C" volume is downloaded because it is only a source for Prepare and is
            // deleted with Env.Tmp afterwards.
            foreach (int i in vc)
            {
                JObj t = (JObj)tap[i];
                tai.Add(new KeyValuePair<JObj, string>(t, Path.Combine(Env.Tmp, t.Str("ten"))));
            }
            // Total download size is passed to RoomFor as extra, so space is checked for downloads
            // and unpacked data together.
            long nen = tai.Sum(j => j.Key.Long("co", 0));
            RoomFor(x, chay, nen, LazyVols(x.Meta));
            // luc_ky only grows; it reaches disk with the next save of chay.json.
            chay["luc_ky"] = Math.Max(luc, chay.Long("luc_ky", 0));
            if (tai.Count > 0)
            {
                St.Set("buoc", "tai", "ban", (long)x.Build);
                var pb = new Progress(nen, "Đang tải dữ liệu game…");
                foreach (var kv in tai)
                {
                    JObj t = kv.Key;
                    string name = kv.Value;
                    long want = t.Long("co", 0);
                    bool ok = false;
                    // At most two attempts; the first may reuse a complete file left in Env.Tmp by
                    // an earlier run if size and hash match, for example a "C" volume downloaded
                    // before Prepare failed.
                    for (int att = 0; att < 2 && !ok; att++)
                    {
                        string part = name + ".part";
                        if (att == 0 && File.Exists(name) && new FileInfo(name).Length == want
                            && VolHash(name) == t.Str("b2"))
                        {
                            pb.Tick(want);
                            ok = true;
                            break;
                        }
                        // Each download goes to a .part file, and Env.Thay puts it at name only
                        // after its size and hash are checked.
                        src.Fetch("data/" + t.Str("ten"), part, want, pb.Tick, 0, null);
                        if (new FileInfo(part).Length == want && VolHash(part) == t.Str("b2"))
                        {
                            Env.Thay(part, name);
                            ok = true;
                        }
                        else
                        {
                            Env.Log("tập " + t.Str("ten") + " tải về sai băm, tải lại");
                            // Progress is rolled back by the bad file's size before it is deleted
                            // and fetched again.
                            pb.Tick(-new FileInfo(part).Length);
                            File.Delete(part);
                        }
                    }
                    // NetErr lets UpdateThread retry with backoff; a "B" volume already moved
                    // stays recorded in tap_ok and is skipped next time.
                    if (!ok) throw new NetErr("Dữ liệu tải về bị hỏng hai lần liền. Đang thử lại.");
                    // "B" volumes move into Env.Data right away and their hash is saved at once,
                    // so an interrupted run keeps them; "C" volumes stay in Env.Tmp for Prepare.
                    if (t.Str("loai") == "B")
                    {
                        Env.Thay(name, Path.Combine(Env.Data, t.Str("ten")));
                        lock (AppS.ChayLk) { tok[t.Str("ten")] = t.Str("b2"); Env.JSave(Path.Combine(Env.Data, "chay.json"), chay); }
                    }
                }
            }
            // The reader is closed before Prepare, because Prepare rewrites index.solvono and deletes
            // .solvono files it may hold open.
            CloseReader();
            int kb = Prepare(x, chay, Env.Tmp, nc.Str("b2"));
            Env.Log(string.Format("cập nhật xong bản {0}: tải {1} tập {2:0} MB · giải sẵn {3} khối",
                x.Build, tai.Count, nen / 1e6, kb));
            Ready("");
        }

        /// <summary>
        /// Verifies the Ed25519 signature in "ky" (base64) over the UTF-8 of Json.Dump applied to
        /// every other field; the public key is the config's khoa_ky when set, otherwise
        /// Program.KHOA_KY, and any exception from decoding counts as a failed check.
        /// </summary>
        public static bool KyHopLe(JObj latest, out string why)
        {
            why = "";
            string khoa = (Env.Cfg.Str("khoa_ky", null) ?? "").Trim();
            if (khoa.Length == 0) khoa = Program.KHOA_KY;
            string sig = latest.Str("ky", null);
            if (string.IsNullOrEmpty(sig)) { why = "thiếu chữ ký"; return false; }
            JObj body = new JObj();
            foreach (var kv in latest) if (kv.Key != "ky") body[kv.Key] = kv.Value;
            bool ok;
            try { ok = Ed25519.Verify(Ed25519.FromHex(khoa), Encoding.UTF8.GetBytes(Json.Dump(body, true)), Convert.FromBase64String(sig)); }
            catch { ok = false; }
            if (!ok) why = "sai chữ ký";
            return ok;
        }

        /// <summary>
        /// Closes the lazy fetcher before the reader it is attached to; AppS.R is cleared before
        /// Dispose, and errors from Dispose are swallowed.
        /// </summary>
        static void CloseReader()
        {
            var lz = AppS.Lazy; if (lz != null) { lz.Close(); AppS.Lazy = null; }
            var r = AppS.R;
            if (r != null) { AppS.R = null; try { r.Dispose(); } catch { } }
        }

        /// <summary>
        /// Reopens the reader on the current data and publishes the ready state with its build; if
        /// OpenReader throws, the exception goes to the caller and no ready state is set.
        /// </summary>
        public static void Ready(string note)
        {
            CloseReader();
            OpenReader();
            Mem.Gom("sẵn sàng", true, 160L);
            St.Set("buoc", "san_sang", "chu", "Sẵn sàng", "pt", 100, "bao", note, "ban", (long)AppS.R.Build, "choi_duoc", true);
        }

        /// <summary>
        /// Opens SolvonoPack on Env.Data and, when a usable source exists and the index has lazy
        /// volumes, attaches a LazyGv so the reader's Fetch goes through it, optionally starting
        /// its background download; AppS fields are assigned only after everything was built.
        /// </summary>
        public static void OpenReader()
        {
            CloseReader();
            var r = new SolvonoPack(Env.Data, 64L, null);
            Src s = AppS.Src ?? new Src(Env.Cfg["cdn"]);
            LazyGv lz = null;
            if (s.Ok && LazyVols(r.Meta).Count > 0)
            {
                lz = new LazyGv(s, r.Meta);
                r.Fetch = lz.Fetch;
                lz.Attach(r, r.Bloc);
                JObj st = lz.Status();
                Env.Log(string.Format("🪑 nhóm tải khi cần: {0} tập {1:0.00} GB · trên máy {2:0.00} GB{3}",
                    lz.Vols.Count, st.Long("tong", 0) / 1e9, st.Long("da", 0) / 1e9, lz.Xong ? " (đủ)" : ""));
                if (Env.Cfg.Truthy("tai_truoc_gia_vien") && !lz.Xong) lz.StartBg(true);
            }
            // Lower-case name to stored name map for case-insensitive lookups; if two paths differ
            // only by case, the later one in r.Paths wins.
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string n in r.Paths) map[n.ToLowerInvariant()] = n;
            AppS.Low = map;
            AppS.R = r;
            AppS.Lazy = lz;
        }

        /// <summary>
        /// When not installed, only KiemChuaCai runs; the update proceeds only if that made the
        /// install flag true. have is computed before any change, so the CDN path can fall back to
        /// existing data.
        /// </summary>
        static void Update()
        {
            if (!Env.DaCai) { KiemChuaCai(); if (!Env.DaCai) return; }
            caiCho = false;
            Directory.CreateDirectory(Env.Data);
            JObj chay = LoadChay();
            bool have = LocalOk();
            St.Set("buoc", "kiem", "chu", "Đang kiểm tra phiên bản…", "pt", 0, "loi", "", "choi_duoc", have, "bao", "");
            Src src = new Src(Env.Cfg["cdn"]);
            if (src.Ok)
            {
                UpdateCdn(src, chay, have);
                return;
            }
            UpdateLocal(chay, have);
        }

        // Khởi chạy luồng cập nhật. Cùng một lúc chỉ một luồng: cái nào gọi khi đang chạy thì chỉ đánh thức
        // luồng đó (bấm "thử lại"). Cờ Updating chỉ hạ xuống ở cuối luồng, nên sửa dữ liệu và lần cập nhật
        // không gối nhau được.
        public static void UpdateThread()
        {
            lock (updLk)
            {
                if (AppS.Updating) { AppS.RetryNow.Set(); return; }
                AppS.Updating = true;
            }
            try
            {
                // Backoff between automatic retries: 5, 10, 20, 40, then 60 seconds for each later
                // retry.
                int delay = 5;
                for (; ; )
                {
                    // Reset before each attempt so a retry signal that arrived earlier does not
                    // skip the next countdown.
                    AppS.RetryNow.Reset();
                    try { Update(); return; }
                    catch (Exception ex)
                    {
                        Env.Log("cập nhật lỗi: " + ex.GetType().Name + ": " + ex.Message);
                        // Only NetErr is retried automatically, and only while AppS.Vao is false
                        // and this is slot 1; every other failure shows its message and ends the
                        // thread.
                        bool tamThoi = ex is NetErr;
                        string msg = ex is NetErr || ex is UserErr ? ex.Message
                            : ex is IOException || ex is UnauthorizedAccessException
                                ? "Không ghi được dữ liệu vào ổ đĩa (" + ex.GetType().Name + "). Kiểm tra chỗ trống / quyền ghi của thư mục game."
                                : "Có lỗi khi cập nhật (" + ex.GetType().Name + "). Thử lại.";
                        // After a failure the existing data is reopened if possible, so the error
                        // state can still allow play.
                        bool have = LocalOk();
                        if (have && AppS.R == null) try { OpenReader(); } catch { have = false; }
                        if (!tamThoi || AppS.Vao || AppS.Slot != 1)
                        {
                            St.Set("buoc", "loi", "loi", msg, "choi_duoc", have);
                            return;
                        }
                        for (int g = delay; g > 0; g--)
                        {
                            St.Set("buoc", "loi", "loi", msg + " Tự thử lại sau " + g + " giây.", "choi_duoc", have, "tu_thu", g);
                            // The countdown ends early when another caller sets RetryNow or
                            // AppS.Vao becomes true.
                            if (AppS.RetryNow.WaitOne(1000) || AppS.Vao) break;
                        }
                        if (AppS.Vao) { St.Set("buoc", "loi", "loi", msg, "choi_duoc", have, "tu_thu", 0); return; }
                        St.Set("buoc", "kiem", "chu", "Đang thử lại…", "loi", "", "tu_thu", 0);
                        delay = Math.Min(delay * 2, 60);
                    }
                }
            }
            finally
            {
                lock (updLk) AppS.Updating = false;
                // Starts a fresh run when Cai asked for an install that this run did not reach,
                // unless AppS.Dong is set.
                if (caiCho && !AppS.Dong) StartUpdateThread();
            }
        }

        /// <summary>
        /// Background thread, so a running update does not keep the process alive.
        /// </summary>
        public static void StartUpdateThread()
        {
            new Thread(UpdateThread) { IsBackground = true, Name = "cap-nhat" }.Start();
        }

        /// <summary>
        /// Rehashes every listed "B" and "C" volume that has a hash and exists, plus every r file
        /// recorded in r_b2, on the caller's thread; it returns silently while an update runs, in
        /// AppS.Vao, outside slot 1 or before install.
        /// </summary>
        public static void SuaDuLieu()
        {
            lock (updLk)
            {
                if (AppS.Updating || AppS.Vao || AppS.Slot != 1 || !Env.DaCai) return;
                AppS.Updating = true;
            }
            bool hop = false;
            try
            {
                St.Set("buoc", "chuan_bi", "chu", "Đang kiểm tra dữ liệu…", "pt", 0, "loi", "", "bao", "");
                uint b;
                var S = Sections(Path.Combine(Env.Data, "index.solvono"), out b);
                JObj meta = (JObj)Json.Parse(Encoding.UTF8.GetString(Sec(S, "META")));
                JObj chay = LoadChay();
                var danh = new List<KeyValuePair<string, string>>();
                foreach (JObj t in meta.Arr("tap"))
                {
                    if (t.Truthy("bo")) continue;
                    if (t.Str("loai") != "B" && t.Str("loai") != "C") continue;
                    if (string.IsNullOrEmpty(t.Str("b2"))) continue;
                    if (!File.Exists(Path.Combine(Env.Data, t.Str("ten")))) continue;
                    danh.Add(new KeyValuePair<string, string>(t.Str("ten"), t.Str("b2")));
                }
                JObj mgv = chay.Obj("r_b2");
                if (mgv != null) foreach (var kv in mgv)
                {
                    string b2 = Convert.ToString(kv.Value);
                    if (string.IsNullOrEmpty(b2) || !File.Exists(Path.Combine(Env.Data, kv.Key))) continue;
                    danh.Add(new KeyValuePair<string, string>(kv.Key, b2));
                }
                // Progress total is the full size of every file, matching VolHash, which ticks the
                // header bytes too.
                var pb = new Progress(danh.Sum(t => new FileInfo(Path.Combine(Env.Data, t.Key)).Length), "Đang kiểm tra dữ liệu…");
                var hong = danh.Where(t => VolHash(Path.Combine(Env.Data, t.Key), pb.Tick) != t.Value).Select(t => t.Key).ToList();
                if (hong.Count == 0)
                {
                    Env.Log("🩺 kiểm tra dữ liệu: " + danh.Count + " tập đều đúng");
                    St.Set("buoc", "san_sang", "chu", "Sẵn sàng", "pt", 100, "bao",
                        string.Format("Đã kiểm tra {0} tệp dữ liệu: tất cả đều tốt.", danh.Count),
                        "choi_duoc", true);
                    hop = true;
                }
                else
                {
                    Env.Log("🩺 kiểm tra dữ liệu: " + hong.Count + " tập sai [" + string.Join(", ", hong.Take(6)) + "] — xoá rồi cập nhật lại");
                    // The reader is closed before deleting files it may have open.
                    CloseReader();
                    lock (AppS.ChayLk)
                    {
                        // For each bad file its tap_ok hash, r_b2 hash and every khoi entry
                        // pointing into it are dropped, so the next Prepare unpacks those blocks
                        // again.
                        var khoi = chay.Obj("khoi");
                        foreach (string t in hong)
                        {
                            try { File.Delete(Path.Combine(Env.Data, t)); } catch { }
                            chay.Obj("tap_ok").Remove(t);
                            if (mgv != null) mgv.Remove(t);
                            foreach (string key in khoi.Keys.ToList())
                                if (Convert.ToString(khoi.Arr(key)[0]) == t) khoi.Remove(key);
                        }
                        // Clearing index_b2 stops UpdateCdn from treating the build as current, so
                        // missing volumes get fetched again.
                        chay["index_b2"] = "";
                        Env.JSave(Path.Combine(Env.Data, "chay.json"), chay);
                    }
                    St.Set("bao", string.Format("Đã thấy {0} tệp hỏng, đang tải lại phần đó…", hong.Count));
                }
            }
            catch (Exception e)
            {
                Env.Log("🩺 kiểm tra dữ liệu lỗi: " + e.GetType().Name + ": " + e.Message);
                St.Set("buoc", "loi", "loi", "Kiểm tra dữ liệu lỗi (" + e.GetType().Name + ").", "choi_duoc", LocalOk());
                hop = true;
            }
            finally { AppS.Updating = false; }
            // hop stays false only after bad files were deleted, and only then does an update run
            // follow; by now Updating has been cleared so UpdateThread can take the flag.
            if (!hop) UpdateThread();
        }

        // Khoá từng chỗ chứa và GIỮ (ống được chừa mở để khoá còn sống): hai launcher mở
        // từ hai thư mục khác nhau vẫn nhận ra nhau.
        public static int TakeSlot()
        {
            // Slot files live in Env.Goc, and also in Env.Data when installed data lives outside
            // Env.Rieng, so launchers sharing either folder compete for the same numbers.
            var chos = new List<string> { Env.Goc };
            if (Env.DaCai && !string.Equals(Path.GetFullPath(Env.Data), Path.GetFullPath(Env.Rieng),
                    StringComparison.OrdinalIgnoreCase))
                chos.Add(Env.Data);
            // Tries slots 1 to 8 in order; a slot counts only if every folder's lock file for that
            // number could be locked, otherwise those streams are closed and the next number is
            // tried; 9 means none was free.
            for (int n = 1; n < 9; n++)
            {
                var giu = new List<FileStream>();
                bool ok = true;
                foreach (string cho in chos)
                {
                    FileStream f = null;
                    try
                    {
                        Directory.CreateDirectory(cho);
                        string fp = Path.Combine(cho, ".khoa" + n);
                        bool moi = !File.Exists(fp);
                        f = new FileStream(fp, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
                        // Locks one byte at offset 0; another process holding it makes this throw
                        // IOException, which marks the slot taken.
                        f.Lock(0, 1);
                        // Only a lock file newly created in Env.Goc is hidden; errors from that
                        // are ignored.
                        if (moi && cho == Env.Goc)
                            try { File.SetAttributes(fp, FileAttributes.Hidden); } catch { }
                        giu.Add(f);
                    }
                    catch (IOException) { if (f != null) f.Dispose(); ok = false; break; }
                    catch (UnauthorizedAccessException) { if (f != null) f.Dispose(); ok = false; break; }
                }
                if (ok)
                {
                    locks.AddRange(giu);
                    return n;
                }
                foreach (var f in giu) f.Dispose();
            }
            return 9;
        }

        /// <summary>
        /// Same fetch, shape check and signature check as UpdateCdn, but every problem is thrown to
        /// the caller instead of falling back.
        /// </summary>
        public static JObj DocLatestKy(Src src)
        {
            JObj l = Json.Parse(Encoding.UTF8.GetString(src.Small("latest.json", 4 << 20))) as JObj;
            if (l == null || !(l["index"] is JObj)) throw new FormatException("latest.json sai dạng");
            string why;
            if (!KyHopLe(l, out why)) throw new UserErr("latest.json " + why);
            return l;
        }

        /// <summary>
        /// Only before install: the download size is goi_byte minus the gv byte count when the
        /// tai_truoc_gia_vien option is off, clamped at 0; goi_byte 10e9 and gv byte 3e9 give 7e9
        /// to download and 3e9 fetched later.
        /// </summary>
        public static void TaiByte(JObj latest)
        {
            if (Env.DaCai || latest == null) return;
            JObj nhom = latest.Obj("nhom"), gv = nhom != null ? nhom.Obj("gv") : null;
            long gvByte = gv != null && !Env.Cfg.Truthy("tai_truoc_gia_vien") ? gv.Long("byte", 0) : 0;
            St.Set("tai_byte", Math.Max(0, latest.Long("goi_byte", 0) - gvByte),
                "gv_byte", gvByte,
                "trong_byte", Env.FreeBytes(Env.Goc));
        }

        /// <summary>
        /// Publishes the not-installed state, then, if a CDN is configured, reads the signed
        /// latest.json to show the download size; on failure it logs and leaves a note and does
        /// nothing else.
        /// </summary>
        static void KiemChuaCai()
        {
            Src src = new Src(Env.Cfg["cdn"]);
            St.Set("buoc", "chua_cai", "chu", "Chưa cài đặt", "pt", 0, "loi", "", "choi_duoc", false,
                "bao", "", "da_cai", false, "thu_muc", Env.Rieng,
                "trong_byte", Env.FreeBytes(Env.Goc), "tai_byte", 0L, "gv_byte", 0L, "co_cdn", src.Ok);
            if (!src.Ok) return;
            AppS.Src = src;
            JObj latest;
            try { latest = DocLatestKy(src); }
            catch (Exception e)
            {
                Env.Log("📦 chưa cài game · chưa đọc được latest.json: " + Src.Ten(e) + ": " + e.Message);
                if (!Env.DaCai) St.Set("bao", "Chưa nối được máy chủ cập nhật, dung lượng tải sẽ hiện khi nối được.");
                return;
            }
            SelfUpdate.LanCuoi = DateTime.UtcNow;
            // Install may have started on another thread meanwhile, so self-update is tried only
            // while still not installed.
            if (!Env.DaCai) SelfUpdate.Try(src, latest, false);
            try { Games.NhanLatest(latest); }
            catch (Exception _e) { Env.Log("🎮 khối games của latest.json: " + _e.GetType().Name + ": " + _e.Message); }
            Allatec.NhanLatest(latest);
            TaiByte(latest);
        }

        /// <summary>
        /// Returns a JObj with ok and, on refusal, msg; install is allowed only in slot 1 and not
        /// while AppS.MoLai is set, and the target folder must accept a one-byte test write and
        /// delete.
        /// </summary>
        public static JObj Cai(bool batLuong = true)
        {
            JObj kq = new JObj();
            if (Env.DaCai)
            {
                kq["ok"] = true;
                return kq;
            }
            if (AppS.Slot != 1)
            {
                kq["ok"] = false;
                kq["msg"] = "Chỉ cài được ở cửa sổ launcher đầu tiên.";
                return kq;
            }
            if (AppS.MoLai)
            {
                kq["ok"] = false;
                kq["msg"] = "Launcher vừa cập nhật, đang mở lại.";
                return kq;
            }
            try
            {
                Directory.CreateDirectory(Env.Rieng);
                string dauDo = Path.Combine(Env.Rieng, ".thu_ghi");
                File.WriteAllBytes(dauDo, new byte[] { 1 });
                File.Delete(dauDo);
            }
            catch (Exception e)
            {
                Env.Log("📦 không tạo được thư mục cài " + Env.Rieng + ": " + e.GetType().Name + ": " + e.Message);
                kq["ok"] = false;
                kq["msg"] = "Không tạo được thư mục cài game (" + e.GetType().Name + "). Kiểm tra quyền ghi của thư mục launcher.";
                return kq;
            }
            // caiCho is raised before DaCai, so an update thread already past its install check
            // still leads to a new run from its finally block.
            Env.DatData(Env.Rieng);
            caiCho = true;
            Env.DaCai = true;
            Env.Log(string.Format("📦 cài Hồi Ức Thiên Tuyệt vào {0} · ổ đĩa còn {1:0.0} GB", Env.Rieng, Env.FreeBytes(Env.Goc) / 1e9));
            St.Set("da_cai", true, "buoc", "kiem", "chu", "Đang chuẩn bị cài đặt…", "pt", 0, "loi", "", "bao", "", "tu_thu", 0);
            // With batLuong false no update thread is started here.
            if (batLuong) StartUpdateThread();
            kq["ok"] = true;
            return kq;
        }
    }
}
