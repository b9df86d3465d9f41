// Điểm vào của các bản thay thế (stubs): nguồn tải mẫu, máy chủ tĩnh có Range, máy chủ game, dịch vụ ALLATEC ID.
//   nguon OUT BUILD [--web URL] [--launcher EXE BAN] : ghi nguồn tải mẫu vào OUT
//   tinh DIR PORT                                   : phục vụ DIR qua HTTP (GET/HEAD, Range)
//   game DIR PORT                                   : máy chủ game thay thế
//   id PORT                                         : dịch vụ ALLATEC ID thay thế
using System;
using System.Threading;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("TaldeVan.Tests")]

namespace TaldeVan.Stubs
{
    static class MainCls
    {
        static string Arg(string[] a, string name) { int i = Array.IndexOf(a, name); return i >= 0 && i + 1 < a.Length ? a[i + 1] : null; }

        static int Main(string[] a)
        {
            if (a.Length >= 3 && a[0] == "nguon")
            {
                int li = Array.IndexOf(a, "--launcher");
                NguonMau.Ghi(a[1], uint.Parse(a[2]), Arg(a, "--web"), li > 0 ? a[li + 1] : null, li > 0 ? a[li + 2] : null);
                Console.WriteLine("nguồn mẫu bản " + a[2] + " ở " + a[1] + " · khoa_ky " + NguonMau.KhoaCongKhai);
                return 0;
            }
            if (a.Length >= 3 && a[0] == "tinh") { MayTinh.Chay(a[1], int.Parse(a[2])); Thread.Sleep(Timeout.Infinite); }
            if (a.Length >= 3 && a[0] == "game") { MayGame.Chay(a[1], int.Parse(a[2])); Thread.Sleep(Timeout.Infinite); }
            if (a.Length >= 2 && a[0] == "id") { IdMau.Chay(int.Parse(a[1])); Thread.Sleep(Timeout.Infinite); }
            Console.Error.WriteLine("dùng: nguon OUT BUILD [--web URL] [--launcher EXE BAN] | tinh DIR PORT | game DIR PORT | id PORT");
            return 2;
        }
    }
}
