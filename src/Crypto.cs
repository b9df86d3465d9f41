/*
 * Wraps BouncyCastle for BLAKE2b hashing with a chosen output length in bytes and for Ed25519
 * signature checking, plus hex conversion in both directions. Hash and HashFile build a fresh
 * digest on every call, so nothing is shared between calls.
 */
using System;
using System.IO;
using Org.BouncyCastle.Crypto.Digests;

namespace TaldeVan
{
    // BLAKE2b với độ dài băm tự chọn (byte), trên BouncyCastle.
    internal sealed class Blake2b
    {
        private readonly Blake2bDigest d;
        /// <summary>
        /// n is given in bytes, but Blake2bDigest takes bits, hence n * 8. For example, Blake2b(8)
        /// yields an 8-byte digest.
        /// </summary>
        public Blake2b(int n) { d = new Blake2bDigest(n * 8); }
        public void Update(byte[] b) { d.BlockUpdate(b, 0, b.Length); }
        public void Update(byte[] b, int off, int len) { d.BlockUpdate(b, off, len); }
        public byte[] Final()
        {
            var o = new byte[d.GetDigestSize()];
            d.DoFinal(o, 0);
            return o;
        }

        public static byte[] Hash(byte[] data, int n)
        {
            var h = new Blake2b(n);
            h.Update(data);
            return h.Final();
        }
        public static byte[] Hash(byte[] data) { return Hash(data, 32); }

        public static byte[] HashFile(string path)
        {
            var h = new Blake2b(32);
            // Reads in 64 KiB chunks, so a large file is hashed without loading it whole.
            var buf = new byte[1 << 16];
            using (var f = File.OpenRead(path))
            {
                int r;
                while ((r = f.Read(buf, 0, buf.Length)) > 0) h.Update(buf, 0, r);
            }
            return h.Final();
        }

        public static string Hex(byte[] b)
        {
            var s = new System.Text.StringBuilder(b.Length * 2);
            foreach (byte v in b) s.Append(v.ToString("x2"));
            return s.ToString();
        }
    }

    // Kiểm chữ ký Ed25519 (RFC 8032), trên BouncyCastle.
    internal static class Ed25519
    {
        public static bool Verify(byte[] pub, byte[] msg, byte[] sig)
        {
            try
            {
                // Nulls or wrong lengths return false instead of throwing. The catch also turns
                // any library exception into false, so callers only ever see true or false.
                if (pub == null || msg == null || sig == null || pub.Length != 32 || sig.Length != 64) return false;
                return Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(sig, 0, pub, 0, msg, 0, msg.Length);
            }
            catch { return false; }
        }

        public static byte[] FromHex(string hex)
        {
            // Accepts upper- or lower-case digits. An odd length throws FormatException here, and
            // a pair that is not hex, such as "0g", throws from Convert.ToByte.
            if (hex.Length % 2 != 0) throw new FormatException("chuỗi hex lẻ");
            var b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }
    }
}
