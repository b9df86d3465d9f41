/*
 * Reads a packed archive whose index file is held wholly in memory and whose data sits in separate
 * volume files that are memory-mapped only when first needed. The constructor parses the index
 * sections into per-file op ranges, per-class block tables and a blob table. Each op of a file
 * names either a blob, which is a direct span in a volume, or a chunk inside a block of one of
 * three classes. Parts walks a file's ops in order and yields Part values that point into a
 * mapping, a fetched array or a decoded block; Read and Part.WriteTo copy them out. Decoded blocks
 * are shared through an LRU cache under one lock, with a per-block event so one thread decodes
 * while the others wait.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace TaldeVan
{
    internal sealed class Thieu : Exception
    {
        public Thieu(string m) : base(m) { }
    }

    /// <summary>Khóa tải thiếu — một cục |BLOB k| hoặc một khối |BLK c first|.</summary>
    internal struct LazyKey
    {
        /// <summary>
        /// With Kind 'b', Num is a blob number; with Kind 'k', Cls is the block class and Num is
        /// the first chunk number of the block.
        /// </summary>
        public char Kind;
        public int Cls;
        public uint Num;
        public static LazyKey Blob(uint k) { return new LazyKey { Kind = 'b', Num = k }; }
        public static LazyKey Block(int c, uint first) { return new LazyKey { Kind = 'k', Cls = c, Num = first }; }
    }

    /// <summary>
    /// Một nửa mở của một đoạn dữ liệu. Zero-copy: trỏ thẳng vào ánh xạ bộ nhớ của
    /// tệp đĩa, không bao giờ sao chép.
    /// Hoặc <see cref="Arr"/> != null: byte đã có sẵn trong RAM. Zero-copy theo nửa,
    /// không theo vùng.
    /// </summary>
    internal struct Part
    {
        /// <summary>
        /// When Arr is set, the bytes are Arr[Off..Off+Len); otherwise they are read from Acc
        /// starting at Off.
        /// </summary>
        public byte[] Arr;
        public long Off;
        public long Len;
        public MemoryMappedViewAccessor Acc;
        public void WriteTo(Stream s, byte[] tmp) { WriteTo(s, tmp, 0, Len); }
        /// <summary>
        /// from and count are relative to Off; the mapped path stages through tmp, so each write is
        /// at most tmp.Length bytes, e.g. count 10000 with a 4096-byte tmp writes 4096, 4096, 1808.
        /// </summary>
        public void WriteTo(Stream s, byte[] tmp, long from, long count)
        {
            // The int casts mean an array-backed part must lie within int range.
            if (Arr != null) { s.Write(Arr, (int)(Off + from), (int)count); return; }
            long p = Off + from;
            long left = count;
            while (left > 0)
            {
                int n = (int)Math.Min(left, tmp.Length);
                Acc.ReadArray(p, tmp, 0, n);
                s.Write(tmp, 0, n);
                p += n; left -= n;
            }
        }
        /// <summary>
        /// Copies the whole part into dst starting at index at; dst must have Len bytes of room
        /// there.
        /// </summary>
        public void CopyTo(byte[] dst, long at)
        {
            if (Arr != null) { Buffer.BlockCopy(Arr, (int)Off, dst, (int)at, (int)Len); return; }
            Acc.ReadArray(Off, dst, (int)at, (int)Len);
        }
        public byte[] ToArray()
        {
            byte[] r = new byte[Len];
            CopyTo(r, 0);
            return r;
        }
    }

    /// <summary>
    /// Tiệm .solvono mở ngay trên các tệp đĩa. Không build, không deploy.
    /// </summary>
    internal sealed class SolvonoPack : IDisposable
    {
        public const int VER = 2;
        public const int HDR = 32;
        public const byte K_INDEX = (byte)'I', K_BLOB = (byte)'B', K_BLOCK = (byte)'C', K_RAW = (byte)'R';
        public const int T_BLOB = 3;
        public const int CODEC_RAW = 0, CODEC_LZMA = 2, CODEC_LZMA_S = 3;
        /// <summary>
        /// Each op is a uint whose top 3 bits are a tag and whose low 29 bits are an argument: tag
        /// T_BLOB selects the blob table, and tags 0–2 select a block class in CLASSES order, e.g.
        /// op 0x60000005 gives tag 3 and argument 5, which is blob 5.
        /// </summary>
        public const int SHIFT = 29;
        public const uint MASK = (1u << SHIFT) - 1;
        public const string INDEX = "index.solvono";
        public static readonly byte[] MAGIC = Encoding.ASCII.GetBytes("SOLVONO");
        private static readonly string[] CLASSES = { "lit", "geo", "txt" };

        public readonly string Dir;
        public readonly uint Build;
        public readonly JObj Meta;
        public readonly string[] Paths;
        /// <summary>
        /// Maps each path to its position in Paths, which also indexes fsize, fops, fopn and fcty;
        /// if a path repeats, the later position wins.
        /// </summary>
        public readonly Dictionary<string, int> Idx;          // ordinal

        // index.solvono — cả bảng op được mở sẵn lúc khởi tạo.
        private readonly uint[] fsize, fops, fopn, ops;
        private readonly byte[] fcty;
        /// <summary>
        /// clen[c][k] is the byte length of chunk k of class c; bfirst[c] holds each block's First
        /// and must be ascending for BlockOf's binary search.
        /// </summary>
        private readonly uint[][] clen;
        public readonly Blk[][] Blocks;
        private readonly uint[][] bfirst;
        /// <summary>
        /// Blob table of 14-byte records: u16 volume, u64 offset, u32 length.
        /// </summary>
        private readonly byte[] bloc;
        private readonly string[] ctypes;

        public readonly string[] Vols;
        /// <summary>
        /// Mixed into every etag, so a different the_he value changes all etags.
        /// </summary>
        private readonly byte[] theHe;
        /// <summary>
        /// Volume indexes whose meta entry has truthy "nhom" and non-truthy "bo"; Span reads these
        /// through Fetch when the file is absent.
        /// </summary>
        public readonly HashSet<int> Lazy = new HashSet<int>();
        public LazyFetch Fetch;
        /// <summary>
        /// Hb is keyed by blob number and Hk by HkKey(class, first); each value holds 8 bytes
        /// copied from the LZHB or LZHK section.
        /// </summary>
        public readonly Dictionary<uint, byte[]> Hb = new Dictionary<uint, byte[]>();
        public readonly Dictionary<long, byte[]> Hk = new Dictionary<long, byte[]>();

        /// <summary>
        /// One slot per volume, null until Vol opens it; Dispose resets the slots to null.
        /// </summary>
        private readonly MemoryMappedFile[] mmf;
        private readonly MemoryMappedViewAccessor[] acc;

        // ---------------------------------------------------------- phần tử môi trường

        public static void ReadHeader(byte[] b, out byte kind, out ushort flags,
                                      out uint build, out ulong n)
        {
            // The header is HDR bytes: four ASCII magic bytes, a version byte, a kind byte, then
            // u16 flags at 6, u32 build at 8 and u64 body length at 12, all in BitConverter's
            // machine byte order.
            if (b.Length < HDR || b[0] != (byte)'C' || b[1] != (byte)'M' ||
                b[2] != (byte)'A' || b[3] != (byte)'T')
                throw new InvalidDataException("không phải tệp .solvono");
            int v = b[4];
            // Versions newer than VER are rejected; older or equal versions are accepted.
            if (v > VER)
                throw new InvalidDataException(
                    string.Format("tệp .solvono phiên bản {0} mới hơn bản đọc {1}: cập nhật client", v, VER));
            kind = b[5];
            flags = BitConverter.ToUInt16(b, 6);
            build = BitConverter.ToUInt32(b, 8);
            n = BitConverter.ToUInt64(b, 12);
        }

        /// <summary>
        /// Each section is a 4-byte ASCII tag, an 8-byte length and the body, repeated to the end,
        /// e.g. tag "PATH" with length 5 has its body at at+12..at+16 and the next tag at at+17; a
        /// repeated tag keeps the last body, and a truncated buffer throws.
        /// </summary>
        public static Dictionary<string, byte[]> UnpackSections(byte[] b)
        {
            Dictionary<string, byte[]> S = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            int at = 0;
            while (at < b.Length)
            {
                string tag = Encoding.ASCII.GetString(b, at, 4);
                long n = (long)BitConverter.ToUInt64(b, at + 4);
                at += 12;
                byte[] d = new byte[n];
                Buffer.BlockCopy(b, at, d, 0, (int)n);
                at += (int)n;
                S[tag] = d;
            }
            return S;
        }

        /// <summary>
        /// index.solvono luôn nguyên trong RAM. Thân XZ riêng, không bao giờ theo vùng.
        /// </summary>
        public static uint ReadIndexFile(string path, out Dictionary<string, byte[]> S)
        {
            byte[] fb = File.ReadAllBytes(path);
            byte kind; ushort fl; uint build; ulong n;
            ReadHeader(fb, out kind, out fl, out build, out n);
            if (kind != K_INDEX) throw new InvalidDataException("index.solvono sai loại");
            // n from the header is the length of the XZ body that starts right after the header.
            S = UnpackSections(Lzma2.DecodeXz(fb, HDR, (int)n));
            return build;
        }

        /// <summary>
        /// Trailing bytes past a multiple of 4 are dropped.
        /// </summary>
        private static uint[] U32(byte[] b)
        {
            uint[] r = new uint[b.Length / 4];
            Buffer.BlockCopy(b, 0, r, 0, r.Length * 4);
            return r;
        }
        /// <summary>
        /// A missing section yields an empty array, so absent tables become empty rather than an
        /// error.
        /// </summary>
        private static byte[] Sec(Dictionary<string, byte[]> S, string k)
        { byte[] v; return S.TryGetValue(k, out v) ? v : new byte[0]; }

        public SolvonoPack(string folder, long cacheMb = 256, LazyFetch fetch = null)
        {
            this.Dir = folder;
            this.Fetch = fetch;
            // Converts megabytes to bytes, e.g. 256 << 20 = 268435456.
            this.cap = cacheMb << 20;

            Dictionary<string, byte[]> S;
            this.Build = ReadIndexFile(Path.Combine(folder, INDEX), out S);
            Meta = (JObj)Json.Parse(Encoding.UTF8.GetString(Sec(S, "META")));
            byte[] paths = Sec(S, "PATH");
            // An empty PATH section gives no files; otherwise the text is split on '\n', so a
            // trailing newline would add an empty path.
            this.Paths = paths.Length > 0 ? Encoding.UTF8.GetString(paths).Split('\n') : new string[0];
            this.Idx = new Dictionary<string, int>(Paths.Length, StringComparer.Ordinal);
            for (int i = 0; i < Paths.Length; i++) Idx[Paths[i]] = i;

            fsize = U32(Sec(S, "FSIZ"));
            fops = U32(Sec(S, "FOPS"));
            fopn = U32(Sec(S, "FOPN"));
            fcty = Sec(S, "FCTY");
            ops = U32(Sec(S, "OPS "));
            clen = new uint[3][];
            Blocks = new Blk[3][];
            bfirst = new uint[3][];
            for (int c = 0; c < 3; c++)
            {
                clen[c] = U32(Sec(S, "CLN" + c));
                byte[] bb = Sec(S, "BLK" + c);
                // Block records are 28 bytes: u16 vol, codec byte, class byte, u32 first chunk,
                // u32 chunk count, u64 offset, u32 stored size, u32 raw size.
                int nb = bb.Length / 28;
                Blocks[c] = new Blk[nb];
                bfirst[c] = new uint[nb];
                for (int k = 0; k < nb; k++)
                {
                    int o = k * 28;
                    Blk bk = new Blk
                    {
                        Vol = BitConverter.ToUInt16(bb, o), Codec = bb[o + 2], Cls = bb[o + 3],
                        First = BitConverter.ToUInt32(bb, o + 4), N = BitConverter.ToUInt32(bb, o + 8),
                        Off = BitConverter.ToUInt64(bb, o + 12), Stored = BitConverter.ToUInt32(bb, o + 20),
                        Raw = BitConverter.ToUInt32(bb, o + 24)
                    };
                    Blocks[c][k] = bk;
                    bfirst[c][k] = bk.First;
                }
            }
            bloc = Sec(S, "BLOC");
            // Without a ctypes list, type index 0 maps to octet-stream and ContentTypeOf falls
            // back for any other index.
            List<object> ct = Meta.Arr("ctypes");
            if (ct != null && ct.Count > 0)
            {
                ctypes = new string[ct.Count];
                for (int i = 0; i < ct.Count; i++) ctypes[i] = Convert.ToString(ct[i]);
            }
            else ctypes = new[] { "application/octet-stream" };
            List<object> tap = Meta.Arr("tap") ?? new List<object>();
            this.Vols = new string[tap.Count];
            for (int i = 0; i < tap.Count; i++)
            {
                JObj t = tap[i] as JObj;
                // Volume file names come from "ten"; entries that are not objects get "".
                this.Vols[i] = t != null ? t.Str("ten", null) : "";
                if (t != null && Json.Truthy(t["nhom"]) && !Json.Truthy(t["bo"])) this.Lazy.Add(i);
            }
            theHe = Encoding.ASCII.GetBytes(Meta.Str("the_he", null) ?? "");

            byte[] lzhb = Sec(S, "LZHB");
            // LZHB holds 12-byte records (u32 blob number, 8 bytes); a partial record at the end
            // is ignored.
            for (int o = 0; o + 12 <= lzhb.Length; o += 12)
            {
                byte[] h = new byte[8];
                Buffer.BlockCopy(lzhb, o + 4, h, 0, 8);
                Hb[BitConverter.ToUInt32(lzhb, o)] = h;
            }
            byte[] lzhk = Sec(S, "LZHK");
            // LZHK holds 13-byte records (class byte, u32 first chunk, 8 bytes).
            for (int o = 0; o + 13 <= lzhk.Length; o += 13)
            {
                byte[] h = new byte[8];
                Buffer.BlockCopy(lzhk, o + 5, h, 0, 8);
                Hk[HkKey(lzhk[o], BitConverter.ToUInt32(lzhk, o + 1))] = h;
            }

            // Only the slots are allocated here; no volume is opened until Vol is called.
            this.mmf = new MemoryMappedFile[Vols.Length];
            this.acc = new MemoryMappedViewAccessor[Vols.Length];
        }

        /// <summary>
        /// The class goes in the high 32 bits and the first chunk in the low 32, e.g. class 2,
        /// first 7 gives 0x200000007.
        /// </summary>
        public static long HkKey(int cls, uint first) { return ((long)cls << 32) | first; }

        public string ContentTypeOf(int i)
        {
            int t = fcty[i];
            return t < ctypes.Length ? ctypes[t] : "application/octet-stream";
        }

        // ----------------------------------------------------------- tệp đĩa mở sẵn

        /// <summary>
        /// Mở ánh xạ bộ nhớ khi cần. Không đọc byte nào.
        /// Zero-copy: mọi view là <see cref="MemoryMappedViewAccessor"/>, không byte[] hay MemoryStream.
        /// </summary>
        private MemoryMappedViewAccessor Vol(int v)
        {
            // Double-checked: an unlocked read serves the common case, and the recheck under lk
            // stops two threads mapping the same volume.
            MemoryMappedViewAccessor a = acc[v];
            if (a != null) return a;
            lock (lk)
            {
                if (acc[v] != null) return acc[v];
                // The share flags let other processes write or delete the volume while it is
                // mapped.
                FileStream f = new FileStream(Path.Combine(Dir, Vols[v]), FileMode.Open,
                    FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
                    4096, FileOptions.RandomAccess);
                // A zero-length file cannot be mapped with capacity 0, so it is rejected with a
                // clearer message.
                if (f.Length == 0) { f.Dispose(); throw new InvalidDataException("tập rỗng: " + Vols[v]); }
                MemoryMappedFile m = MemoryMappedFile.CreateFromFile(f, null, 0,
                    MemoryMappedFileAccess.Read, null, HandleInheritability.None, false);
                mmf[v] = m;
                // Size 0 makes the view cover the whole file.
                acc[v] = m.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                return acc[v];
            }
        }
        public bool VolOpen(int v) { return acc[v] != null; }

        /// <summary>Copy byte[] từ accessor.</summary>
        public byte[] VolBytes(int v, long off, int ln)
        {
            byte[] r = new byte[ln];
            Vol(v).ReadArray(off, r, 0, ln);
            return r;
        }

        /// <summary>Bảng blob.</summary>
        public byte[] Bloc { get { return bloc; } }

        /// <summary>
        /// The fetch path is taken only when the volume is lazy, a fetcher is set, the volume is
        /// not already mapped and its file is absent; the fetched array is taken to start at 0 and
        /// hold ln bytes. Otherwise the volume is mapped, which throws if the file is missing.
        /// </summary>
        private Part Span(int vol, long off, long ln, LazyKey key)
        {
            if (Lazy.Contains(vol) && Fetch != null && acc[vol] == null &&
                !File.Exists(Path.Combine(Dir, Vols[vol])))
                return new Part { Arr = Fetch(vol, off, (int)ln, key), Off = 0, Len = ln };
            return new Part { Acc = Vol(vol), Off = off, Len = ln };
        }

        public void Dispose()
        {
            lock (lk)
            {
                // Empties the cache and closes every volume; since the slots go back to null, a
                // later Vol call would map the volume again.
                cache.Clear(); lru.Clear(); used = 0;
                for (int v = 0; v < Vols.Length; v++)
                {
                    try { if (acc[v] != null) acc[v].Dispose(); } catch { }
                    try { if (mmf[v] != null) mmf[v].Dispose(); } catch { }
                    acc[v] = null; mmf[v] = null;
                }
            }
        }

        // --------------------------------------------------------- chia khối

        private int BlockOf(int c, uint k)
        {
            // Upper-bound search that returns the last block whose First is <= k, or -1 if k
            // precedes every block, e.g. bfirst {0,100,250} with k=120 returns 1 and with k=250
            // returns 2.
            uint[] f = bfirst[c];
            int lo = 0, hi = f.Length;
            while (lo < hi) { int m = (lo + hi) >> 1; if (k < f[m]) hi = m; else lo = m + 1; }
            return lo - 1;
        }

        /// <summary>Tập vol mà một tệp cần chạm vào để đọc, tính từ các op.</summary>
        public HashSet<int> VolsOf(string path)
        {
            // An unknown path throws KeyNotFoundException from the dictionary.
            int i = Idx[path];
            uint os = fops[i];
            HashSet<int> s = new HashSet<int>();
            for (uint j = 0; j < fopn[i]; j++)
            {
                uint o = ops[os + j];
                int tag = (int)(o >> SHIFT);
                uint a = o & MASK;
                // A blob's volume is the first u16 of its 14-byte record.
                if (tag == T_BLOB) s.Add(BitConverter.ToUInt16(bloc, (int)a * 14));
                else s.Add(Blocks[tag][BlockOf(tag, a)].Vol);
            }
            return s;
        }

        /// <summary>Tệp có chạm vào vol tải thiếu chưa có trên đĩa không.</summary>
        public bool MissingLazy(string path)
        {
            // Skips the op walk when no volume is lazy.
            if (Lazy.Count == 0) return false;
            foreach (int v in VolsOf(path))
                if (Lazy.Contains(v) && acc[v] == null && !File.Exists(Path.Combine(Dir, Vols[v])))
                    return true;
            return false;
        }

        /// <summary>
        /// Holds either Data (decoded or fetched bytes) or Acc plus Base for a raw block read in
        /// place; Offs gives chunk boundaries, and Cost is what counts against the cache cap, which
        /// is 0 for in-place raw blocks since their bytes stay in the mapping.
        /// </summary>
        private sealed class Entry
        {
            public byte[] Data;
            public MemoryMappedViewAccessor Acc;
            public long Base;
            public long[] Offs;
            public long Cost;
            public LinkedListNode<long> Node;
        }

        private Entry Decode(int c, int bi)
        {
            Blk blk = Blocks[c][bi];
            Part p = Span(blk.Vol, (long)blk.Off, blk.Stored, LazyKey.Block(c, blk.First));
            Entry en = new Entry();
            if (blk.Codec == CODEC_RAW)
            {
                if (p.Arr != null) { en.Data = p.Arr; en.Base = 0; en.Cost = p.Len; }
                else { en.Acc = p.Acc; en.Base = p.Off; en.Cost = 0; }
            }
            else if (blk.Codec == CODEC_LZMA || blk.Codec == CODEC_LZMA_S)
            {
                // The decoder needs one contiguous array, so a mapped block is copied out first.
                byte[] sb = p.Arr ?? p.ToArray();
                en.Data = Lzma2.Decode(sb, 0, sb.Length, (int)blk.Raw);
                en.Cost = en.Data.Length;
            }
            else throw new InvalidDataException(string.Format("bộ nén {0} không biết", blk.Codec));
            // The decoded length must equal the raw size recorded in the block table.
            if (blk.Codec != CODEC_RAW && en.Data.Length != blk.Raw)
                throw new InvalidDataException(string.Format("khối {0} {1}: giải ra {2} byte, ghi {3}",
                    CLASSES[c], bi, en.Data.Length, blk.Raw));
            // Offs are prefix sums of chunk lengths, e.g. lengths [3,5,2] give {0,3,8,10}.
            long[] offs = new long[blk.N + 1];
            uint[] clen = this.clen[c];
            for (uint i = 0; i < blk.N; i++) offs[i + 1] = offs[i] + clen[blk.First + i];
            en.Offs = offs;
            return en;
        }

        // Bộ nhớ đệm khối chung, LRU. Khi một khối đang được giải, worker khác chờ.
        private readonly object lk = new object();
        private readonly Dictionary<long, Entry> cache = new Dictionary<long, Entry>();
        private readonly LinkedList<long> lru = new LinkedList<long>();
        private readonly Dictionary<long, ManualResetEventSlim> busy = new Dictionary<long, ManualResetEventSlim>();
        private long used;
        private readonly long cap;

        private Entry BlockEntry(int c, int bi)
        {
            // Cache key is the class in the high 32 bits and the block index in the low 32.
            long key = ((long)c << 32) | (uint)bi;
            ManualResetEventSlim done;
            for (;;)
            {
                lock (lk)
                {
                    Entry e;
                    if (cache.TryGetValue(key, out e))
                    {
                        // A hit moves to the tail so eviction takes the least recently used entry.
                        if (e.Node != null && e.Node.List != null) { lru.Remove(e.Node); lru.AddLast(e.Node); }
                        return e;
                    }
                    // If no decode is pending, this thread claims the block; otherwise it waits on
                    // done and loops to recheck the cache, claiming the block itself if the
                    // earlier decode failed.
                    if (!busy.TryGetValue(key, out done))
                    {
                        done = new ManualResetEventSlim(false);
                        busy[key] = done;
                        break;
                    }
                }
                done.Wait();
            }
            Entry decoded = null;
            try
            {
                // Decoding runs outside the lock so other blocks can be served meanwhile.
                decoded = Decode(c, bi);
            }
            finally
            {
                // Runs in finally so waiters are released even when Decode throws; then nothing is
                // cached and the exception propagates.
                lock (lk)
                {
                    if (decoded != null)
                    {
                        decoded.Node = lru.AddLast(key);
                        cache[key] = decoded;
                        used += decoded.Cost;
                        // Evicts from the front until used fits under cap, but always keeps one
                        // entry, so a block larger than cap still stays cached; Parts already
                        // handed out keep their own references to evicted arrays.
                        while (used > cap && lru.Count > 1)
                        {
                            long victim = lru.First.Value;
                            lru.RemoveFirst();
                            used -= cache[victim].Cost;
                            cache.Remove(victim);
                        }
                    }
                    busy.Remove(key);
                    done.Set();
                }
            }
            return decoded;
        }

        // ------------------------------------------- op → mảnh

        /// <summary>Một nửa zero-copy trỏ vào khối đã giải nén.</summary>
        private Part Chunk(int c, uint k)
        {
            int bi = BlockOf(c, k);
            Entry e = BlockEntry(c, bi);
            // Position of chunk k within its block, used to index Offs.
            int i = (int)(k - bfirst[c][bi]);
            long a = e.Offs[i], b = e.Offs[i + 1];
            if (e.Data != null) return new Part { Arr = e.Data, Off = e.Base + a, Len = b - a };
            return new Part { Acc = e.Acc, Off = e.Base + a, Len = b - a };
        }

        /// <summary>Blob tách theo nửa.</summary>
        private Part BlobPart(uint k)
        {
            int o = (int)k * 14;
            int v = BitConverter.ToUInt16(bloc, o);
            long off = (long)BitConverter.ToUInt64(bloc, o + 2);
            uint n = BitConverter.ToUInt32(bloc, o + 10);
            return Span(v, off, n, LazyKey.Blob(k));
        }

        // -------------------------------------------------------------- truy cập

        public bool Has(string path) { return Idx.ContainsKey(path); }

        public void Info(string path, out long size, out string ctype, out string etag)
        {
            int i = Idx[path];
            uint os = fops[i], n = fopn[i];
            size = fsize[i];
            ctype = ContentTypeOf(i);
            // The etag is an 8-byte BLAKE2b of the file's raw op words plus theHe, shown as 16 hex
            // characters; files with identical op lists get the same etag.
            Blake2b h = new Blake2b(8);
            byte[] b = new byte[n * 4];
            // os * 4 converts an op index into a byte offset in ops.
            Buffer.BlockCopy(ops, (int)os * 4, b, 0, b.Length);
            h.Update(b);
            h.Update(theHe);
            etag = Blake2b.Hex(h.Final());
        }

        /// <summary>
        /// Từng nửa, theo đúng thứ tự byte.
        /// </summary>
        public IEnumerable<Part> Parts(string path)
        {
            // As an iterator, the path lookup happens on the first MoveNext, not at the call, and
            // each block is decoded only when iteration reaches it.
            int i = Idx[path];
            uint os = fops[i];
            for (uint j = 0; j < fopn[i]; j++)
            {
                uint o = ops[os + j];
                int tag = (int)(o >> SHIFT);
                uint a = o & MASK;
                yield return tag == T_BLOB ? BlobPart(a) : Chunk(tag, a);
            }
        }

        public byte[] Read(string path)
        {
            // The first pass collects the parts so the total size is known before one array is
            // allocated; the second copies them in order.
            List<Part> sp = new List<Part>();
            long n = 0;
            foreach (Part p in Parts(path)) { sp.Add(p); n += p.Len; }
            byte[] dst = new byte[n];
            long at = 0;
            foreach (Part p in sp) { p.CopyTo(dst, at); at += p.Len; }
            return dst;
        }

        /// <summary>
        /// Reports cached block count, cached megabytes (base 1e6) and open volumes as JSON text;
        /// the doubled braces are literal braces in string.Format.
        /// </summary>
        public string Stat()
        {
            lock (lk)
            {
                int open = 0;
                foreach (MemoryMappedViewAccessor a in acc) if (a != null) open++;
                return string.Format(
                    "{{\"khoi_trong_bo_nho\":{0},\"MB\":{1},\"tap_mo\":{2}}}",
                    cache.Count, Math.Round(used / 1e6, 1).ToString(CultureInfo.InvariantCulture), open);
            }
        }
    }
}
