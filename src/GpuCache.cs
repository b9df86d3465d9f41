/*
 * Checks the WebView2 profile's on-disk GPU shader cache once per launch. It reads a small JSON
 * stamp file in the profile, and if the stamp's "v" is below V it deletes the cache directory, but
 * only when that directory holds files. It then rewrites the stamp with the current V, drops any
 * "hong" key and logs a summary. The summary prefers counts from the cache's index header and
 * falls back to raw file totals. Each step catches its own exceptions and only logs them, so a
 * locked or unreadable cache does not stop startup.
 */
using System;
using System.IO;
using System.Text;

namespace TaldeVan
{
    // Soát bộ đệm shader trên đĩa của hồ sơ WebView2: dọn một lần khi chưa có dấu phiên bản,
    // rồi ghi tóm tắt vào log.
    internal static class GpuCache
    {
        /// <summary>
        /// Stamp version. Raising it makes the next Soat run delete the cache once more in every
        /// profile whose stamp is lower.
        /// </summary>
        const int V = 1;

        public static void Soat(string prof)
        {
            try
            {
                var sf = Path.Combine(prof, "nh_gpucache.json");
                var gc = Path.Combine(prof, "EBWebView", "Default", "GPUCache");
                var o = Doc(sf);
                // A missing or unparsable stamp yields an empty object, so "v" defaults to 0 and
                // the cleanup branch runs, as on a fresh profile.
                if (o.Long("v", 0L) < V)
                {
                    long b; int n; Co(gc, out b, out n);
                    if (n > 0)
                        try
                        {
                            Directory.Delete(gc, true);   // xoá đệ quy
                            Env.Log(string.Format(
                                "🧊 dọn bộ đệm shader trên đĩa ({0:0.0} MB · {1} tệp): lần đầu chạy bản có dọn bộ đệm (bộ đệm cũ có thể đã hỏng)",
                                b / 1048576.0, n));
                        }
                        catch (Exception e)
                        {
                            Env.Log("🧊 không dọn được bộ đệm shader: " + e.GetType().Name + ": " + e.Message);
                        }
                }
                // The stamp is written even when the delete threw, so a failed delete is not
                // retried on later runs until V changes.
                o["v"] = (long)V;
                o.Remove("hong");
                Ghi(sf, o);
                Env.Log(Tom(gc));
            }
            catch (Exception e)
            {
                Env.Log("bộ đệm shader trên đĩa: không soát được (" + e.GetType().Name + ")");
            }
        }

        private static string Tom(string gc)
        {
            long b; int n; Co(gc, out b, out n);
            if (n == 0) return "bộ đệm shader trên đĩa: trống";
            try
            {
                // FileShare.ReadWrite | Delete lets the index be opened even while another handle
                // has it open for writing or deleting.
                using (var f = new FileStream(Path.Combine(gc, "index"), FileMode.Open, FileAccess.Read,
                                              FileShare.ReadWrite | FileShare.Delete))
                {
                    var h = new byte[64];
                    // The header is trusted only after a full 64-byte read whose first four bytes
                    // match the expected value; otherwise control falls through to the plain size
                    // and count line.
                    if (f.Read(h, 0, 64) == 64 && BitConverter.ToUInt32(h, 0) == 0xC103CAC3u)
                    {
                        var dem = BitConverter.ToInt32(h, 8);
                        // Where the size field sits depends on the word at offset 4. At or above
                        // 0x30000 it is a 64-bit value at offset 48; below that it is a 32-bit
                        // value at offset 12.
                        long mb = BitConverter.ToUInt32(h, 4) >= 0x30000 ? BitConverter.ToInt64(h, 48) : BitConverter.ToInt32(h, 12);
                        return string.Format("bộ đệm shader trên đĩa: {0} mục · {1:0.0} MB (tệp {2:0.0} MB)",
                                             dem, mb / 1048576.0, b / 1048576.0);
                    }
                }
            }
            catch { }
            return string.Format("bộ đệm shader trên đĩa: {0:0.0} MB · {1} tệp", b / 1048576.0, n);
        }

        private static JObj Doc(string sf)
        {
            try { return (Json.Parse(File.ReadAllText(sf, Encoding.UTF8)) as JObj) ?? new JObj(); }
            catch { return new JObj(); }
        }

        private static void Ghi(string sf, JObj o)
        {
            try { File.WriteAllText(sf, Json.Dump(o, false), new UTF8Encoding(false)); }
            catch { }
        }

        /// <summary>
        /// Counts only files directly inside d, not in subdirectories. A missing directory gives 0
        /// bytes and 0 files.
        /// </summary>
        private static void Co(string d, out long b, out int n)
        {
            b = 0; n = 0;
            if (!Directory.Exists(d)) return;
            foreach (var fi in new DirectoryInfo(d).GetFiles()) { b += fi.Length; n++; }
        }
    }
}
