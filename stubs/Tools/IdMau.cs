// Dịch vụ ALLATEC ID thay thế (dịch vụ đăng nhập thật không có ở đây): POST …/login, …/ticket,
// …/logout với JSON, trên danh sách tài khoản riêng của nó. Cấp và thu hồi mã thiết bị (40 ký tự),
// cấp vé (32 chữ số và chữ cái); 401 kèm field hoặc need_2fa, 401 relogin cho mã đã thu hồi,
// 423 tài khoản khoá, 429 khi gọi quá nhanh.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using TaldeVan;

namespace TaldeVan.Stubs
{
    static class IdMau
    {
        sealed class TaiKhoan { public string Mk, Ma2; public bool Khoa, KhongVe; }

        // Tài khoản thử: tên → mật khẩu, mã 2 lớp (nếu có), khoá; "an" đăng nhập kiểu cũ (không kèm vé).
        static readonly Dictionary<string, TaiKhoan> tk = new Dictionary<string, TaiKhoan>(StringComparer.OrdinalIgnoreCase)
        {
            { "an", new TaiKhoan { Mk = "matkhau-an", KhongVe = true } },
            { "binh", new TaiKhoan { Mk = "matkhau-binh", Ma2 = "246810" } },
            { "khoa", new TaiKhoan { Mk = "matkhau-khoa", Khoa = true } },
        };
        const int TOI_DA_10S = 20;

        static string Ngau(int n, string bang)
        {
            var b = new byte[n];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            var c = new char[n];
            for (int i = 0; i < n; i++) c[i] = bang[b[i] % bang.Length];
            return new string(c);
        }
        const string CHU_SO = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        static JObj Loi(string msg, string field = null)
        {
            var j = new JObj { ["ok"] = false, ["msg"] = msg };
            if (field != null) j["field"] = field;
            return j;
        }

        static JObj Ve(string u, string t)
        {
            return new JObj { ["ok"] = true, ["username"] = u, ["mode"] = "ticket", ["ticket"] = Ngau(32, CHU_SO),
                              ["ticket_ttl"] = 60, ["device_token"] = t, ["game"] = "hutt" };
        }

        public static HttpListener Chay(int port)
        {
            var ma = new Dictionary<string, string>(StringComparer.Ordinal);   // mã thiết bị → tên
            var goiGan = new Queue<DateTime>();
            return Http.Nghe(port, c =>
            {
                var p = c.Request.Url.AbsolutePath;
                var j = TaldeVan.Json.TryParse(Http.Than(c)) as JObj;
                if (c.Request.HttpMethod != "POST" || j == null) { Http.Json(c, 400, Loi("yêu cầu sai dạng")); return; }
                lock (tk)
                {
                    var now = DateTime.UtcNow;
                    while (goiGan.Count > 0 && (now - goiGan.Peek()).TotalSeconds > 10) goiGan.Dequeue();
                    if (goiGan.Count >= TOI_DA_10S) { Http.Json(c, 429, Loi("Bạn thao tác quá nhanh.")); return; }
                    goiGan.Enqueue(now);
                    string t = j.Str("device_token"), u;
                    if (p.EndsWith("/login", StringComparison.Ordinal))
                    {
                        u = j.Str("username") ?? "";
                        TaiKhoan a;
                        if (!tk.TryGetValue(u, out a)) { Http.Json(c, 401, Loi("Không có tài khoản này.", "username")); return; }
                        if (j.Str("password") != a.Mk) { Http.Json(c, 401, Loi("Sai mật khẩu.", "password")); return; }
                        if (a.Khoa) { var l = Loi("Tài khoản đang bị khoá."); l["locked"] = true; Http.Json(c, 423, l); return; }
                        if (a.Ma2 != null && j.Str("code") != a.Ma2)
                        {
                            var l = Loi(j.Str("code") == null ? "Nhập mã xác thực 2 lớp." : "Sai mã xác thực.", "code");
                            l["need_2fa"] = true; Http.Json(c, 401, l); return;
                        }
                        // Mã cũ của cùng tài khoản được giữ lại; không thì cấp mã mới.
                        string cu;
                        if (t == null || !ma.TryGetValue(t, out cu) || !string.Equals(cu, u, StringComparison.OrdinalIgnoreCase))
                            ma[t = Ngau(40, CHU_SO + "_-")] = u;
                        var ok = Ve(u, t);
                        if (a.KhongVe) { ok.Remove("ticket"); ok["mode"] = "password"; }
                        Http.Json(c, 200, ok); return;
                    }
                    if (p.EndsWith("/ticket", StringComparison.Ordinal))
                    {
                        if (t == null || !ma.TryGetValue(t, out u)) { var l = Loi("Mã thiết bị đã bị thu hồi."); l["relogin"] = true; Http.Json(c, 401, l); return; }
                        Http.Json(c, 200, Ve(u, t)); return;
                    }
                    if (p.EndsWith("/logout", StringComparison.Ordinal))
                    {
                        if (t != null) ma.Remove(t);
                        Http.Json(c, 200, new JObj { ["ok"] = true }); return;
                    }
                    Http.Json(c, 404, Loi("không có"));
                }
            });
        }
    }
}
