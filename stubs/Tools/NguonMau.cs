// Nguồn tải mẫu (thay cho nguồn tải thật không có ở đây): ghi một thư mục nguồn như launcher đọc:
// latest.json ở gốc (ký Ed25519 bằng khoá riêng của bản thay thế), data/index.solvono và các tập
// data/*.solvono (một tập B, một tập C có khối thô và khối LZMA2, một tập nhóm Gia Viên tải khi cần),
// launcher/ cho exe tự cập nhật. Khối LZMA2 nén bằng `xz --format=raw` của Debian.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TaldeVan;

namespace TaldeVan.Stubs
{
    static class NguonMau
    {
        // Khoá ký riêng của nguồn mẫu (không phải khoá phát hành của launcher).
        static readonly byte[] Bi = TaldeVan.Blake2b.Hash(Encoding.UTF8.GetBytes("TaldeVan nguồn tải mẫu"), 32);
        /// <summary>
        /// Bi is a fixed hash of a constant text, so every run of the sample source signs with the
        /// same Ed25519 key pair and prints the same KhoaCongKhai.
        /// </summary>
        static readonly byte[] Pk = KhoaCong();
        static byte[] KhoaCong() { var pk = new byte[32]; Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.GeneratePublicKey(Bi, 0, pk, 0); return pk; }
        public static string KhoaCongKhai { get { return TaldeVan.Blake2b.Hex(Pk); } }

        // Ký latest.json trên Json.Dump(thân, true), bỏ khoá "ky".
        public static void Ky(JObj latest)
        {
            var than = new JObj();
            foreach (var kv in latest) if (kv.Key != "ky") than[kv.Key] = kv.Value;
            var m = Encoding.UTF8.GetBytes(TaldeVan.Json.Dump(than, true));
            var sig = new byte[64];
            Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Sign(Bi, 0, Pk, 0, m, 0, m.Length, sig, 0);
            latest["ky"] = Convert.ToBase64String(sig);
        }

        public static byte[] NenLzma2(byte[] raw)
        {
            var psi = new ProcessStartInfo("xz", "--format=raw --lzma2=dict=1MiB -c")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                var t = new Thread(() => { p.StandardInput.BaseStream.Write(raw, 0, raw.Length); p.StandardInput.Close(); });
                t.Start();
                var ms = new MemoryStream();
                p.StandardOutput.BaseStream.CopyTo(ms);
                t.Join(); p.WaitForExit();
                if (p.ExitCode != 0) throw new IOException("xz lỗi " + p.ExitCode);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Seeded System.Random gives the same bytes for the same seed within one runtime, so the
        /// logo, intro and Gia Viên blobs are fixed filler rather than real images, repeated on
        /// every run.
        /// </summary>
        static byte[] NgauNhien(int n, int seed) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }
        static byte[] Chu(string s) { return Encoding.UTF8.GetBytes(s); }

        sealed class Tap { public string Tien, Loai; public bool Nhom; public MemoryStream D = new MemoryStream(); }

        public static void Ghi(string outDir, uint build, string web, string exe, string ban)
        {
            var taps = new[] { new Tap { Tien = "b", Loai = "B" }, new Tap { Tien = "c", Loai = "C" }, new Tap { Tien = "gv", Loai = "B", Nhom = true } };
            foreach (var t in taps) t.D.Write(new byte[32], 0, 32);
            var cln = new[] { new List<uint>(), new List<uint>(), new List<uint>() };
            var blk = new[] { new MemoryStream(), new MemoryStream(), new MemoryStream() };
            var bloc = new MemoryStream(); var lzhb = new MemoryStream(); var lzhk = new MemoryStream();
            int nBlob = 0;
            Func<int, byte[], uint> blob = (v, d) =>
            {
                long off = taps[v].D.Position; taps[v].D.Write(d, 0, d.Length);
                var w = new BinaryWriter(bloc); w.Write((ushort)v); w.Write((ulong)off); w.Write((uint)d.Length);
                if (taps[v].Nhom) { var h = new BinaryWriter(lzhb); h.Write((uint)nBlob); h.Write(TaldeVan.Blake2b.Hash(d, 8)); }
                return (uint)(3u << 29 | (uint)nBlob++);
            };
            // Một khối gồm các mảnh liền nhau của một lớp; trả op của từng mảnh.
            Func<int, int, byte, byte[][], uint[]> khoi = (v, c, codec, manh) =>
            {
                uint first = (uint)cln[c].Count;
                foreach (var m in manh) cln[c].Add((uint)m.Length);
                var raw = manh.SelectMany(m => m).ToArray();
                var st = codec == 0 ? raw : NenLzma2(raw);
                long off = taps[v].D.Position; taps[v].D.Write(st, 0, st.Length);
                Updater.WriteBlk(blk[c], (ushort)v, codec, (byte)c, first, (uint)manh.Length, (ulong)off, (uint)st.Length, (uint)raw.Length);
                if (taps[v].Nhom) { var h = new BinaryWriter(lzhk); h.Write((byte)c); h.Write(first); h.Write(TaldeVan.Blake2b.Hash(st, 8)); }
                return Enumerable.Range(0, manh.Length).Select(i => (uint)c << 29 | (first + (uint)i)).ToArray();
            };

            var ctypes = new List<object> { "application/octet-stream", "text/html; charset=utf-8", "text/css; charset=utf-8",
                "text/javascript; charset=utf-8", "application/json", "image/png" };
            var teps = new List<KeyValuePair<string, uint[]>>();
            var ct = new List<byte>(); var co = new List<uint>();
            Action<string, int, uint[], int> them = (p, t, ops, n) => { teps.Add(new KeyValuePair<string, uint[]>(p, ops)); ct.Add((byte)t); co.Add((uint)n); };

            var play = Chu("<!doctype html><html><head><meta charset=\"utf-8\"><title>Hồi Ức Thiên Tuyệt</title>" +
                "<link rel=\"stylesheet\" href=\"css/game.css\"></head><body><h1>Bản dữ liệu " + build + "</h1>" +
                "<script src=\"js/game.js\"></script></body></html>\n");
            var css1 = Chu("body{margin:0;background:#06080c;color:#e8e2d0}\n");
            var css2 = Chu("h1{font:600 28px serif;text-align:center}\n");
            // The script and the item list embed the build number, so the C set's contents, and
            // with them its hashed file name, change with each build while the B and Gia Viên sets
            // stay the same.
            var js = Chu(string.Concat(Enumerable.Range(0, 400).Select(i => "PJX1.o" + i + "=function(){return " + (i * build) + ";};\n")));
            var items = Chu("{\"ban\":" + build + ",\"do\":[" + string.Join(",", Enumerable.Range(0, 300).Select(i => "{\"id\":" + i + ",\"ten\":\"Món " + i + "\"}")) + "]}");
            var logo = NgauNhien(8192, 1);
            var intro = NgauNhien(300 * 1024, 2);

            // Tập C: khối thô (lớp txt) và khối LZMA2 (lớp txt, lớp lit).
            var o1 = khoi(1, 2, 0, new[] { play, css1, css2 });
            var o2 = khoi(1, 2, 2, new[] { js });
            var o3 = khoi(1, 0, 2, new[] { items.Take(4000).ToArray(), items.Skip(4000).ToArray() });
            them("play.html", 1, new[] { o1[0] }, play.Length);
            them("css/game.css", 2, new[] { o1[1], o1[2] }, css1.Length + css2.Length);
            them("js/game.js", 3, o2, js.Length);
            them("data/items.json", 4, o3, items.Length);
            // Tập B: các cục (blob).
            them("img/Logo.png", 5, new[] { blob(0, logo) }, logo.Length);
            them("media/intro.bin", 0, new[] { blob(0, intro) }, intro.Length);
            // Tập nhóm Gia Viên: các cục liền nhau và một khối LZMA2, tải khi cần.
            var gvTen = new[] { "ban", "ghe", "tu", "den" };
            for (int i = 0; i < gvTen.Length; i++)
            {
                var ten = gvTen[i];
                var d = NgauNhien(60 * 1024, 10 + i);
                them("gv/" + ten + ".png", 5, new[] { blob(2, d) }, d.Length);
            }
            var gvj = Chu("{\"phong\":[" + string.Join(",", Enumerable.Range(0, 200).Select(i => "\"ô " + i + "\"")) + "]}");
            them("gv/phong.json", 4, khoi(2, 1, 2, new[] { gvj }), gvj.Length);

            var data = Path.Combine(outDir, "data");
            Directory.CreateDirectory(data);
            var tap = new List<object>();
            long goi = 0, gvByte = 0;
            for (int v = 0; v < taps.Length; v++)
            {
                var body = taps[v].D.ToArray().Skip(32).ToArray();
                var ten = taps[v].Tien + TaldeVan.Blake2b.Hex(TaldeVan.Blake2b.Hash(body, 4)) + ".solvono";
                var f = taps[v].D.ToArray();
                Buffer.BlockCopy(Updater.Header((byte)taps[v].Loai[0], build, (ulong)body.Length), 0, f, 0, 32);
                File.WriteAllBytes(Path.Combine(data, ten), f);
                var t = new JObj { ["ten"] = ten, ["loai"] = taps[v].Loai, ["co"] = (long)f.Length, ["b2"] = TaldeVan.Blake2b.Hex(TaldeVan.Blake2b.Hash(body, 16)) };
                if (taps[v].Nhom) { t["nhom"] = true; gvByte += f.Length; }
                goi += f.Length;
                tap.Add(t);
            }
            var meta = new JObj { ["tap"] = tap, ["ctypes"] = ctypes, ["the_he"] = "1" };
            var S = new List<KeyValuePair<string, byte[]>>();
            Action<string, byte[]> sec = (k, b) => S.Add(new KeyValuePair<string, byte[]>(k, b));
            Func<IEnumerable<uint>, byte[]> u32 = xs => xs.SelectMany(BitConverter.GetBytes).ToArray();
            sec("META", Chu(TaldeVan.Json.Dump(meta)));
            sec("PATH", Chu(string.Join("\n", teps.Select(t => t.Key))));
            sec("FSIZ", u32(co));
            var fops = new List<uint>(); var allOps = new List<uint>();
            foreach (var t in teps) { fops.Add((uint)allOps.Count); allOps.AddRange(t.Value); }
            sec("FOPS", u32(fops));
            sec("FOPN", u32(teps.Select(t => (uint)t.Value.Length)));
            sec("FCTY", ct.ToArray());
            sec("OPS ", u32(allOps));
            for (int c = 0; c < 3; c++) sec("CLN" + c, u32(cln[c]));
            for (int c = 0; c < 3; c++) sec("BLK" + c, blk[c].ToArray());
            sec("BLOC", bloc.ToArray()); sec("LZHB", lzhb.ToArray()); sec("LZHK", lzhk.ToArray());
            var ip = Path.Combine(data, "index.solvono");
            Updater.WriteIndexFile(ip, build, S);
            var idx = File.ReadAllBytes(ip);

            // luc is the current time, so latest.json and its signature differ on each run even
            // for the same build and inputs.
            var latest = new JObj
            {
                ["luc"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["dinh_dang"] = 2, ["ban"] = (long)build,
                ["index"] = new JObj { ["ten"] = "index.solvono", ["co"] = (long)idx.Length, ["b2"] = TaldeVan.Blake2b.Hex(TaldeVan.Blake2b.Hash(idx)) },
                ["goi_byte"] = goi, ["nhom"] = new JObj { ["gv"] = new JObj { ["byte"] = gvByte } },
            };
            if (web != null)
                latest["games"] = new List<object>
                {
                    new JObj { ["id"] = "co-tuong", ["ten"] = "Cờ Tướng", ["ten_cua_so"] = "Cờ Tướng - TaldeVan", ["url"] = web.TrimEnd('/') + "/web/co-tuong/", ["hien"] = true, ["khoa"] = false },
                    new JObj { ["id"] = "dua-ngua", ["ten"] = "Đua Ngựa", ["url"] = web.TrimEnd('/') + "/web/dua-ngua/", ["hien"] = true, ["khoa"] = true },
                    new JObj { ["id"] = "an", ["ten"] = "Game ẩn", ["url"] = web.TrimEnd('/') + "/web/an/", ["hien"] = false },
                };
            if (exe != null)
            {
                // Bản exe mới; đệm tới 1 MiB (launcher nhận exe từ 1 MiB), phần đệm nằm sau ảnh PE nên không ảnh hưởng khi chạy.
                var b = File.ReadAllBytes(exe);
                if (b.Length < 1048576) Array.Resize(ref b, 1048576);
                var tep = "launcher/TaldeVan-" + ban + ".exe";
                Directory.CreateDirectory(Path.Combine(outDir, "launcher"));
                File.WriteAllBytes(Path.Combine(outDir, tep), b);
                latest["launcher"] = new JObj { ["ban"] = ban, ["tep"] = tep, ["co"] = (long)b.Length, ["b2"] = TaldeVan.Blake2b.Hex(TaldeVan.Blake2b.Hash(b)) };
            }
            Ky(latest);
            File.WriteAllText(Path.Combine(outDir, "latest.json"), TaldeVan.Json.DumpPretty(latest, 2), new UTF8Encoding(false));

        }
    }
}
