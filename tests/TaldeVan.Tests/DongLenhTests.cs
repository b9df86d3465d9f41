/*
 * Each test runs the built launcher under mono in one command-line mode and has it write its
 * result to the file named after --ra. That file is then compared with what the test computes
 * itself or gets from the xz and b2sum tools through bash.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace TaldeVan.Tests
{
    // Dòng lệnh: --phien-ban và thiết bị thử --thu-p1, qua exe đã build như người dùng chạy.
    public class DongLenhTests
    {
        static string Sh(string lenh)
        {
            // The command is wrapped in double quotes for bash -c, so commands must not contain a
            // double quote. A non-zero exit code fails the test.
            var p = Process.Start(new ProcessStartInfo("bash", "-c \"" + lenh + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            var s = p.StandardOutput.ReadToEnd(); p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return s;
        }

        [Fact]
        public void PhienBanGhiSoBan()
        {
            var f = Path.Combine(Chung.ThuMuc(), "pb.txt");
            Assert.Equal(0, Chung.Chay("--phien-ban " + f));
            Assert.Equal("0.4.20", File.ReadAllText(f));
            // Without a target path, --phien-ban exits with code 3.
            Assert.Equal(3, Chung.Chay("--phien-ban"));
        }

        [Fact]
        public void GiaiXzVaLzma2RaDungBanGoc()
        {
            var d = Chung.ThuMuc();
            var goc = Path.Combine(d, "goc.txt");
            var sb = new StringBuilder();
            for (int i = 0; i < 20000; i++) sb.Append("dòng ").Append(i % 97).Append(" của dữ liệu thử\n");
            File.WriteAllText(goc, sb.ToString());
            // This makes two files from the same text: a .xz container, and a raw LZMA2 stream
            // with no header. The raw stream carries no size, which is why the --giai-lz2 run gets
            // --co with the original length.
            Sh("xz -k -c " + goc + " > " + goc + ".xz && xz --format=raw -c " + goc + " > " + goc + ".lz2");
            var raw = File.ReadAllBytes(goc);
            // The expected line is the 16-byte Blake2b digest in hex, a tab, and the byte length.
            var muon = Blake2b.Hex(Blake2b.Hash(raw, 16)) + "\t" + raw.Length;
            var ra = Path.Combine(d, "ra.txt");
            Chung.Chay("--thu-p1 --giai-xz " + goc + ".xz --ra " + ra);
            Assert.Equal(muon + "\n", File.ReadAllText(ra));
            Chung.Chay("--thu-p1 --giai-lz2 " + goc + ".lz2 --co " + raw.Length + " --ra " + ra);
            // StartsWith is used because the LZMA2 mode appends more tab-separated fields after
            // these two.
            Assert.StartsWith(muon + "\t", File.ReadAllText(ra));
        }

        [Fact]
        public void BamGiongB2sum()
        {
            var d = Chung.ThuMuc();
            var f = Path.Combine(d, "x.bin");
            var b = new byte[100000]; new Random(5).NextBytes(b); File.WriteAllBytes(f, b);
            var ra = Path.Combine(d, "ra.txt");
            Chung.Chay("--thu-p1 --bam " + f + " --ra " + ra);
            // b2sum -l takes bits, so 64, 128 and 256 give 8-, 16- and 32-byte digests. The
            // launcher must print the same three hex values, tab-separated.
            var muon = string.Join("\t", new[] { 64, 128, 256 }.Select(l => Sh("b2sum -l " + l + " " + f).Split(' ')[0])) + "\n";
            Assert.Equal(muon, File.ReadAllText(ra));
        }

        [Fact]
        public void SoatKyTheoKhoaPhatHanh()
        {
            var d = Chung.ThuMuc();
            var f = Path.Combine(d, "latest.json");
            // Ký bằng khoá thử: dưới khoá phát hành có sẵn, chữ ký này phải SAI.
            var l = new JObj { ["luc"] = 5, ["index"] = new JObj { ["b2"] = "ab" } };
            Stubs.NguonMau.Ky(l);
            File.WriteAllText(f, Json.Dump(l));
            var ra = Path.Combine(d, "ra.txt");
            Chung.Chay("--thu-p1 --soat-ky " + f + " --ra " + ra);
            Assert.StartsWith("SAI\t", File.ReadAllText(ra));
            // A path that does not exist yields "#LOI", a tab and the exception type name, rather
            // than a crash.
            Chung.Chay("--thu-p1 --soat-ky " + f + ".khong --ra " + ra);
            Assert.StartsWith("#LOI\tFileNotFoundException", File.ReadAllText(ra));
        }
    }
}
