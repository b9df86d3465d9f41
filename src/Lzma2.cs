/*
 * Decodes LZMA2 streams and xz containers whose blocks use only the LZMA2 filter, writes stored
 * (uncompressed) xz files, and computes the CRC-32 that the writer needs. Run walks LZMA2 control
 * bytes, copying uncompressed chunks directly and handing LZMA chunks to InitRange then Chunk. All
 * chunks share one output array that also serves as the dictionary. Probabilities, state and rep
 * distances persist across chunks until a control byte resets them. DecodeXz parses the stream and
 * block headers and calls Decode once per block. XzWriter emits the header, a single block of
 * uncompressed LZMA2 chunks, the index and the footer.
 */
using System;
using System.Collections.Generic;
using System.IO;


namespace TaldeVan
{
    /*
     * Giải nén LZMA2 và tệp xz vào bộ nhớ.
     */
    internal sealed class Lzma2
    {
        /// <summary>
        /// o is both the output and the dictionary, with op as the write position. dictStart is op
        /// at the latest dictionary reset; match distances and literal positions are measured from
        /// it.
        /// </summary>
        byte[] o; int op, dictStart;
        /// <summary>
        /// grow is false when decoding into a caller's array, so Need throws instead of resizing.
        /// max caps growth at the expected size when one is known.
        /// </summary>
        readonly bool grow;
        int max = int.MaxValue;
        /// <summary>
        /// The input window of the current LZMA chunk; ie is one past its last byte, so
        /// normalisation cannot read into the next chunk.
        /// </summary>
        byte[] ib;
        int ip, ie;
        uint range, code;
        int lc, lp, pb, lpMask, pbMask;
        /// <summary>
        /// state runs 0..11: values below 7 mean the last symbol was a literal, 7 and above mean a
        /// match or rep. rep0..rep3 hold recent distances minus one, so a copy starts rep0 + 1
        /// bytes back.
        /// </summary>
        uint state, rep0, rep1, rep2, rep3;
        /// <summary>
        /// Sized 12 states × 16 position states; isRep0Long uses the same layout.
        /// </summary>
        readonly ushort[] isMatch = new ushort[192];
        readonly ushort[] isRep = new ushort[12];
        readonly ushort[] isRepG0 = new ushort[12];
        readonly ushort[] isRepG1 = new ushort[12];
        readonly ushort[] isRepG2 = new ushort[12];
        readonly ushort[] isRep0Long = new ushort[192];
        /// <summary>
        /// Sized 4 length states × 64 slots; Dist selects the 64-entry subtree with ls &lt;&lt; 6.
        /// </summary>
        readonly ushort[] posSlot = new ushort[256];
        readonly ushort[] specPos = new ushort[114];
        readonly ushort[] align = new ushort[16];
        readonly ushort[] lenChoice = new ushort[2];
        /// <summary>
        /// lenLow and lenMid hold one 8-leaf tree per position state (16 × 8); lenHigh is a single
        /// 256-leaf tree.
        /// </summary>
        readonly ushort[] lenLow = new ushort[128], lenMid = new ushort[128], lenHigh = new ushort[256];
        readonly ushort[] repChoice = new ushort[2];
        readonly ushort[] repLow = new ushort[128], repMid = new ushort[128], repHigh = new ushort[256];
        ushort[] lit = new ushort[768];

        Lzma2(int cap, bool grow) { o = new byte[Math.Max(cap, 16)]; this.grow = grow; }
        Lzma2(byte[] into) { o = into; grow = false; }   // từ điển là chính đích - không nhân đôi

        void Need(int n)
        {
            // Growth doubles until the size covers op + n; once past 2^30 it jumps to
            // int.MaxValue. Example: length 65536, op 60000, n 10000 gives 131072.
            if (op + n <= o.Length) return;
            if (!grow || (long)op + n > max) throw new LzmaException("khối giải ra dài hơn cỡ ghi trong bảng kê");
            int s = o.Length; while (s < op + n) s = s < (1 << 30) ? s * 2 : int.MaxValue;
            if (s > max) s = max;
            Array.Resize(ref o, s);
        }

        /* ====================== dòng LZMA2 ====================== */

        void SetProps(int b)
        {
            // A props byte packs (pb * 5 + lp) * 9 + lc, so 225 and above cannot be valid.
            // Example: 93 gives lc 3, lp 0, pb 2.
            if (b >= 225) throw new LzmaException("thông số LZMA sai");
            lc = b % 9; b /= 9; lp = b % 5; pb = b / 5;
            if (lc + lp > 4) throw new LzmaException("LZMA2: lc + lp > 4");
            lpMask = (1 << lp) - 1; pbMask = (1 << pb) - 1;
            // There is one 768-entry literal coder per context; lc 3 and lp 0 need 6144 entries.
            int need = 768 << (lc + lp);
            if (lit.Length != need) lit = new ushort[need];
        }

        /// <summary>
        /// Probabilities are 11-bit (out of 2048), so 1024 means both bits are equally likely.
        /// </summary>
        static void Fill(ushort[] a) { for (int i = 0; i < a.Length; i++) a[i] = 1024; }
        void ResetState()
        {
            Fill(isMatch); Fill(isRep); Fill(isRepG0); Fill(isRepG1); Fill(isRepG2);
            Fill(isRep0Long); Fill(posSlot); Fill(specPos); Fill(align);
            Fill(lenChoice); Fill(lenLow); Fill(lenMid); Fill(lenHigh);
            Fill(repChoice); Fill(repLow); Fill(repMid); Fill(repHigh);
            Fill(lit); state = 0; rep0 = rep1 = rep2 = rep3 = 0;
        }

        void InitRange(byte[] src, int p, int len)
        {
            // A chunk needs at least the zero lead byte plus four big-endian bytes that seed code.
            if (len < 5 || p + len > src.Length) throw new LzmaException("khúc LZMA cụt");
            if (src[p] != 0) throw new LzmaException("khúc LZMA sai đầu");
            ib = src; ie = p + len;
            code = (uint)((src[p + 1] << 24) | (src[p + 2] << 16) | (src[p + 3] << 8) | src[p + 4]);
            range = 0xFFFFFFFFu; ip = p + 5;
        }

        uint Bit(ushort[] pr, int i)
        {
            // The bit splits range at bound. A 0 raises the probability by 1/32 of its distance to
            // 2048, and a 1 lowers it by 1/32.
            uint p = pr[i]; uint bound = (range >> 11) * p; uint bit;
            if (code < bound)
            {
                range = bound; pr[i] = (ushort)(p + ((2048 - p) >> 5)); bit = 0;
            }
            else
            {
                range -= bound; code -= bound; pr[i] = (ushort)(p - (p >> 5)); bit = 1;
            }
            // Once range falls below 2^24, one input byte is shifted in. Running past the packed
            // size throws instead of reading the next chunk.
            if (range < (1u << 24)) { if (ip >= ie) throw new LzmaException("khúc LZMA đọc quá cỡ"); range <<= 8; code = (code << 8) | ib[ip++]; }
            return bit;
        }

        uint Tree(ushort[] pr, int off, int bits)
        {
            uint m = 1;
            // m walks the tree from node 1 and gathers bits most-significant first; subtracting
            // 2^bits drops the leading 1. Example: 3 bits read 1,1,0 give m 14 and a result of 6.
            for (int i = 0; i < bits; i++) m = (m << 1) | Bit(pr, off + (int)m);
            return m - (1u << bits);
        }

        uint RevTree(ushort[] pr, int off, int bits)
        {
            uint m = 1, s = 0;
            // This is the same traversal, but each bit lands at its own position,
            // least-significant first; bits 1,1,0 give 3.
            for (int i = 0; i < bits; i++) { uint b = Bit(pr, off + (int)m); m = (m << 1) | b; s |= b << i; }
            return s;
        }

        uint Direct(int bits)
        {
            uint v = 0;
            for (; bits > 0; bits--)
            {
                range >>= 1;
                // t is 1 when code < range, since the subtraction then wraps and sets the top bit.
                // In that case the bit is 0 and code is unchanged; otherwise range is removed from
                // code and the bit is 1.
                uint t = (code - range) >> 31; code -= range & (t - 1);
                v = (v << 1) | (1 - t);
                if (range < (1u << 24)) { if (ip >= ie) throw new LzmaException("khúc LZMA đọc quá cỡ"); range <<= 8; code = (code << 8) | ib[ip++]; }
            }
            return v;
        }

        uint Len(ushort[] choice, ushort[] low, ushort[] mid, ushort[] high, int posState)
        {
            // The result is 0..7 from the per-position low tree, 8..15 from the mid tree, or
            // 16..271 from the shared high tree. Callers add 2, which gives a match length of
            // 2..273.
            if (Bit(choice, 0) == 0) return Tree(low, posState << 3, 3);
            if (Bit(choice, 1) == 0) return 8 + Tree(mid, posState << 3, 3);
            return 16 + Tree(high, 0, 8);
        }

        uint Dist(uint len)
        {
            // len here is the match length minus 2, so lengths 2, 3 and 4 get their own slot trees
            // and every longer match shares the fourth.
            int ls = len < 4 ? (int)len : 3;
            uint slot = Tree(posSlot, ls << 6, 6);
            if (slot < 4) return slot;
            // Slots 0..3 are the distance itself. Higher slots give a base with n extra bits, for
            // example slot 9 gives n 3 and base 24. Slots below 14 read those bits from specPos at
            // offset base − slot − 1. Larger slots read n − 4 direct bits followed by four align
            // bits.
            int n = ((int)slot >> 1) - 1;
            uint d = (2 | (slot & 1)) << n;
            if (slot < 14) return d + RevTree(specPos, (int)(d - slot) - 1, n);
            d += Direct(n - 4) << 4;
            return d + RevTree(align, 0, 4);
        }

        void Literal()
        {
            // p is the position within the dictionary. At a reset the previous byte counts as 0,
            // so the context ignores output written before dictStart.
            int p = op - dictStart;
            int prev0 = p > 0 ? o[op - 1] : 0;
            // The context takes the low lp bits of the position and the top lc bits of the
            // previous byte. With lc 3 and prev 0xE1 that is index 7, offset 5376.
            int s = 768 * (((p & lpMask) << lc) + (prev0 >> (8 - lc)));
            uint sym = 1;
            // After a match, the byte at rep0 + 1 behind guides decoding. Its bits select the
            // 0x100 or 0x200 sub-table until the first decoded bit differs from it, and then plain
            // decoding finishes the byte.
            if (state >= 7)
            {
                uint mb = o[op - (int)rep0 - 1];
                do
                {
                    uint mBit = (mb >> 7) & 1; mb <<= 1;
                    uint bit = Bit(lit, s + ((1 + (int)mBit) << 8) + (int)sym);
                    sym = (sym << 1) | bit;
                    if (mBit != bit) break;
                } while (sym < 0x100);
            }
            while (sym < 0x100) sym = (sym << 1) | Bit(lit, s + (int)sym);
            o[op++] = (byte)sym;
        }

        void Chunk(int unpacked)
        {
            int t = op + unpacked;
            // Space for the whole chunk is reserved up front, so the loop can index o without
            // further checks.
            Need(unpacked);
            while (op < t)
            {
                // This local shadows the field pb and holds the position state, the low pb bits of
                // the dictionary position.
                int pb = (op - dictStart) & pbMask;
                int s = (int)state;
                // After a literal, states 0..3 drop to 0, 4..9 drop by 3, and 10..11 drop by 6.
                if (Bit(isMatch, (s << 4) + pb) == 0) { Literal(); state = state < 4 ? 0 : (state < 10 ? state - 3 : state - 6); continue; }
                uint len;
                if (Bit(isRep, s) != 0)
                {
                    if (op == dictStart) throw new LzmaException("LZMA: lặp lại khi từ điển trống");
                    if (Bit(isRepG0, s) == 0)
                    {
                        // This is a one-byte copy at rep0 with no length decoded.
                        if (Bit(isRep0Long, (s << 4) + pb) == 0) { state = state < 7 ? 9u : 11u; o[op] = o[op - (int)rep0 - 1]; op++; continue; }
                    }
                    else
                    {
                        uint distance;
                        if (Bit(isRepG1, s) == 0) distance = rep1;
                        else { if (Bit(isRepG2, s) == 0) distance = rep2; else { distance = rep3; rep3 = rep2; } rep2 = rep1; }
                        rep1 = rep0; rep0 = distance;
                    }
                    len = Len(repChoice, repLow, repMid, repHigh, pb);
                    state = state < 7 ? 8u : 11u;
                }
                else
                {
                    rep3 = rep2; rep2 = rep1; rep1 = rep0;
                    len = Len(lenChoice, lenLow, lenMid, lenHigh, pb);
                    state = state < 7 ? 7u : 10u;
                    rep0 = Dist(len);
                    if (rep0 == 0xFFFFFFFFu) throw new LzmaException("LZMA2 không có dấu kết thúc khúc");
                }
                int ml = (int)len + 2;
                // rep0 counts from zero, so the copy may reach at most op − dictStart bytes back.
                if (rep0 >= (uint)(op - dictStart)) throw new LzmaException("LZMA: khoảng cách vượt từ điển");
                if (op + ml > t) throw new LzmaException("LZMA: đoạn lặp vượt cuối khúc");
                int a = op - (int)rep0 - 1;
                // The copy is byte by byte, so an overlapping source repeats itself. With rep0 0
                // the last byte is written ml times.
                for (int i = 0; i < ml; i++) o[op++] = o[a++];
            }
        }

        /*
         * Giải nén luồng LZMA2: control 0 dừng, 1 khúc là bản sao không nén
         * (đặt lại từ điển), 2 khúc là bản sao không nén, còn bit cao của
         * control 1xxxxxxx là khúc LZMA với cờ đặt lại phía trên.
         */
        static Lzma2 Run(byte[] src, int off, int len, int expected, out int consumed, byte[] into)
        {
            Lzma2 d;
            if (into != null) d = new Lzma2(into);
            else if (expected >= 0)
            {
                // With a known size, the initial buffer is the smaller of that size and three
                // times the input (at least 64 KiB). max then stops any growth past the expected
                // size.
                d = new Lzma2(Math.Min(expected, Math.Max(len * 3, 65536)), true);
                d.max = expected;
            }
            else d = new Lzma2(Math.Max(len * 3, 65536), true);
            int p = off, end = off + len;
            // The first chunk must reset the dictionary, and the first LZMA chunk must carry
            // props.
            bool reset = true, needProps = true;
            for (; ; )
            {
                if (p >= end) throw new LzmaException("dòng LZMA2 cụt");
                int ctrl = src[p++];
                if (ctrl == 0) break;
                if (ctrl == 1 || ctrl == 2)
                {
                    if (ctrl == 1) { d.dictStart = d.op; reset = false; }
                    else if (reset) throw new LzmaException("LZMA2: thiếu đặt lại từ điển");
                    if (p + 2 > end) throw new LzmaException("dòng LZMA2 cụt");
                    // An uncompressed chunk holds 1..65536 bytes. It passes through the dictionary
                    // but changes neither state nor props.
                    int un = ((src[p] << 8) | src[p + 1]) + 1; p += 2;
                    if (p + un > end) throw new LzmaException("dòng LZMA2 cụt");
                    d.Need(un);
                    Buffer.BlockCopy(src, p, d.o, d.op, un); d.op += un; p += un;
                    continue;
                }
                if (ctrl < 0x80) throw new LzmaException("LZMA2: byte điều khiển sai");
                if (p + 4 > end) throw new LzmaException("dòng LZMA2 cụt");
                // Unpacked size takes 21 bits (five from the control byte) plus 1, and packed size
                // takes 16 bits plus 1.
                int unpacked = ((ctrl & 0x1F) << 16) + (src[p] << 8) + src[p + 1] + 1;
                int packed = (src[p + 2] << 8) + src[p + 3] + 1; p += 4;
                // Mode 0 keeps everything, 1 resets state, 2 also reads new props, and 3 also
                // resets the dictionary.
                int mode = (ctrl >> 5) & 3;
                if (mode == 3) { d.dictStart = d.op; reset = false; }
                else if (reset) throw new LzmaException("LZMA2: thiếu đặt lại từ điển");
                if (mode >= 2)
                {
                    if (p >= end) throw new LzmaException("dòng LZMA2 cụt");
                    d.SetProps(src[p++]); needProps = false;
                }
                else if (needProps) throw new LzmaException("LZMA2: thiếu thông số");
                if (mode >= 1) d.ResetState();
                if (p + packed > end) throw new LzmaException("dòng LZMA2 cụt");
                d.InitRange(src, p, packed);
                d.Chunk(unpacked);
                p += packed;
            }
            consumed = p - off;
            if (expected >= 0 && d.op != expected) throw new LzmaException(string.Format("giải ra {0} byte, cần {1}", d.op, expected));
            return d;
        }

        public static byte[] Decode(byte[] src, int off, int len, int expected, out int consumed)
        {
            Lzma2 o = Run(src, off, len, expected, out consumed, null);
            // A buffer filled exactly is returned as is; otherwise a trimmed copy is made.
            if (o.op == o.o.Length) return o.o;
            byte[] r = new byte[o.op]; Buffer.BlockCopy(o.o, 0, r, 0, o.op); return r;
        }

        /* Giải thẳng vào mảng đích cho trước, cỡ giải ra biết trước. */
        public static int DecodeInto(byte[] src, int off, int len, byte[] dst, int expected)
        {
            int consumed;
            // Decoding starts at index 0 of dst and cannot grow it, so a larger output throws in
            // Need. The return value is the number of bytes written.
            return Run(src, off, len, expected, out consumed, dst).op;
        }

        public static byte[] Decode(byte[] src, int off, int len, int expected)
        {
            int consumed;
            return Decode(src, off, len, expected, out consumed);
        }


        static long Vli(byte[] b, ref int p)
        {
            // Each byte adds 7 bits, low group first, while the high bit marks continuation. For
            // example 0x80 0x01 gives 128. More than nine bytes throws.
            long v = 0;
            for (int i = 0; i < 9; i++)
            {
                int c = b[p++];
                v |= (long)(c & 0x7F) << (7 * i);
                if ((c & 0x80) == 0) return v;
            }
            throw new LzmaException("xz: số độ dài sai");
        }


        /*
         * Giải nén tệp xz: các khối LZMA2 (bộ lọc 0x21) nối nhau, mỗi khối đệm
         * đủ bội 4 byte rồi tới giá trị kiểm. Không kiểm giá trị kiểm của khối.
         */
        public static byte[] DecodeXz(byte[] src, int off, int len)
        {
            int end = off + len;
            // 24 bytes is the 12-byte stream header plus the 12-byte footer. The six compared
            // bytes are the stream signature.
            if (len < 24 || src[off] != 253 || src[off + 1] != 0x37 || src[off + 2] != 0x7A
                || src[off + 3] != 0x58 || src[off + 4] != 0x5A || src[off + 5] != 0)
                throw new LzmaException("không phải tệp xz");
            int m = src[off + 7] & 0x0F;
            // The low nibble of the stream flags picks the check size per block: 1..3 give 4
            // bytes, 4..6 give 8, 10..12 give 32.
            int chk = m == 0 ? 0 : m <= 3 ? 4 : m <= 6 ? 8 : m <= 9 ? 16 : m <= 12 ? 32 : 64;
            int p = off + 12;
            var pieces = new List<byte[]>();
            long total = 0;
            for (;;)
            {
                if (p >= end) throw new LzmaException("xz cụt");
                int b0 = src[p];
                // A zero size byte begins the index, and the loop stops there without reading
                // anything further.
                if (b0 == 0) break;                                 // bắt đầu bảng kê
                // The stored byte counts 4-byte units minus one, so 2 means a 12-byte header.
                int hs = (b0 + 1) * 4;
                int bits = src[p + 1];
                int q = p + 2;
                long ularge = -1;
                // Flag 0x40 marks a compressed size, which is read and discarded. Flag 0x80 marks
                // an uncompressed size, which becomes the exact length Decode must produce.
                if ((bits & 0x40) != 0) Vli(src, ref q);
                if ((bits & 0x80) != 0)
                {
                    ularge = Vli(src, ref q);
                    if (ularge < 0 || ularge > int.MaxValue) throw new LzmaException("xz: số độ dài sai");
                }
                int nf = (bits & 3) + 1;
                for (int i = 0; i < nf; i++)
                {
                    long id = Vli(src, ref q), sz = Vli(src, ref q);
                    if (id != 0x21) throw new LzmaException(string.Format("xz: bộ lọc {0} chưa hỗ trợ", id));
                    // Filter properties are skipped unread, because the output array itself serves
                    // as the dictionary.
                    q += (int)sz;
                }
                // Data begins after the declared header size, whatever q reached.
                int dataPos = p + hs, pos;
                byte[] piece = Decode(src, dataPos, end - dataPos, ularge >= 0 ? (int)ularge : -1, out pos);
                pieces.Add(piece); total += piece.Length;
                // The compressed data is padded to a multiple of four before the check value,
                // which is skipped unverified.
                int pad = (4 - (pos & 3)) & 3;
                p = dataPos + pos + pad + chk;
            }
            if (pieces.Count == 1) return pieces[0];
            byte[] r = new byte[total];
            int w = 0;
            foreach (byte[] pc in pieces) { Buffer.BlockCopy(pc, 0, r, w, pc.Length); w += pc.Length; }
            return r;
        }
    }
    internal static class Crc32
    {
        /* CRC-32 tiêu chuẩn (đa thức 0xEDB88320 đã đảo) */
        static uint[] Make()
        {
            var t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[i] = c;
            }
            return t;
        }
        static readonly uint[] T = Make();
        /* có giá trị xuất phát để tính tiếp CRC qua nhiều đoạn */
        public static uint Of(byte[] b, int off, int len, uint crc = 0)
        {
            // The seed is inverted on entry and the result on exit. Passing a previous result as
            // crc therefore continues it, so Of(b,0,n) equals Of(b,k,n−k,Of(b,0,k)).
            uint c = ~crc;
            for (int i = 0; i < len; i++) c = T[(c ^ b[off + i]) & 0xFF] ^ (c >> 8);
            return ~c;
        }
    }

    internal static class XzWriter
    {
        /*
         * Đóng gói tệp xz không nén: một khối LZMA2 gồm các khúc bản sao không nén, kiểm CRC-32.
         */
        public static byte[] Stored(byte[] data)
        {
            // The estimate allows three chunk-header bytes per 64 KiB plus room for headers and
            // index; the stream grows if that falls short.
            var m = new MemoryStream(data.Length + data.Length / 65536 * 3 + 128);
            m.Write(new byte[]{253,0x37,0x7A,0x58,0x5A,0},0,6);
            // Stream flags 0,1 select a CRC-32 check, and their CRC follows them little-endian.
            byte[] hdr={0, 1 }; m.Write(hdr,0,2); U32(m,Crc32.Of(hdr,0,2));
            // This is a 12-byte block header with one filter, id 0x21, one property byte and no
            // sizes. Its first 8 bytes are covered by the CRC in the last four.
            byte[] blk=new byte[12]{2,0,0x21,1,0x16,0,0,0,0,0,0,0};
            uint bc=Crc32.Of(blk,0,8); blk[8]=(byte)bc; blk[9]=(byte)(bc>>8); blk[10]=(byte)(bc>>16); blk[11]=(byte)(bc>>24);
            long bs=m.Position; m.Write(blk,0,12);
            int p=0; bool first=true;
            // Chunks hold up to 65536 bytes each. The first uses control 1 to reset the
            // dictionary, later ones use 2, and each stores its size minus one big-endian. Empty
            // data writes no chunks, only the end byte.
            while(p<data.Length){ int n=Math.Min(65536,data.Length-p); m.WriteByte((byte)(first?1:2)); m.WriteByte((byte)((n-1)>>8)); m.WriteByte((byte)(n-1)); m.Write(data,p,n); p+=n; first=false; }
            m.WriteByte(0);
            // packed counts the block header and chunk data, then the 4-byte check, which makes it
            // the unpadded size recorded in the index.
            long packed=m.Position-bs;
            while((m.Position-bs)%4!=0) m.WriteByte(0);
            U32(m,Crc32.Of(data,0,data.Length)); packed+=4;
            byte[] rec=new byte[64]; int q=0;
            // The index holds its indicator byte, one record count, then the unpadded and
            // uncompressed sizes, padded to four bytes before its CRC.
            rec[q++]=0; q=Vli(rec,q,1); q=Vli(rec,q,(ulong)packed); q=Vli(rec,q,(ulong)data.Length);
            while(q%4!=0) rec[q++]=0;
            uint rc=Crc32.Of(rec,0,q); m.Write(rec,0,q); U32(m,rc);
            int idx=q+4; byte[] tl=new byte[6];
            // The backward size is the index length in 4-byte units minus one; a 12-byte index,
            // CRC included, stores 2.
            uint z=(uint)(idx/4-1); tl[0]=(byte)z; tl[1]=(byte)(z>>8); tl[2]=(byte)(z>>16); tl[3]=(byte)(z>>24);
            // The footer CRC covers the backward size and the repeated stream flags, and the
            // footer ends with its two magic bytes.
            tl[4]=hdr[0]; tl[5]=hdr[1]; U32(m,Crc32.Of(tl,0,6)); m.Write(tl,0,6);
            m.WriteByte(0x59); m.WriteByte(0x5A);
            return m.ToArray();
        }
        static void U32(Stream s,uint v){ s.WriteByte((byte)v); s.WriteByte((byte)(v>>8)); s.WriteByte((byte)(v>>16)); s.WriteByte((byte)(v>>24)); }
        /// <summary>
        /// Writes 7 bits per byte, low group first, with the high bit flagging continuation; 300
        /// becomes 0xAC 0x02.
        /// </summary>
        static int Vli(byte[] b,int p,ulong v){ while(v>=0x80){ b[p++]=(byte)(v|0x80); v>>=7;} b[p++]=(byte)v; return p; }
    }
}
