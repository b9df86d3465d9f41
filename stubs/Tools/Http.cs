// Máy chủ HTTP nhỏ của các bản thay thế (HttpListener trên 127.0.0.1) và máy chủ tĩnh có Range.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace TaldeVan.Stubs
{
    static class Http
    {
        public static HttpListener Nghe(int port, Action<HttpListenerContext> xu)
        {
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            new Thread(() =>
            {
                while (l.IsListening)
                {
                    HttpListenerContext c;
                    try { c = l.GetContext(); } catch { break; }
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { xu(c); } catch (Exception e) { Console.Error.WriteLine(e); try { c.Response.StatusCode = 500; } catch { } }
                        try { c.Response.Close(); } catch { }
                    });
                }
            }) { IsBackground = true }.Start();
            return l;
        }

        public static void Gui(HttpListenerContext c, int code, byte[] body, string ct)
        {
            c.Response.StatusCode = code;
            c.Response.ContentType = ct;
            c.Response.ContentLength64 = body.Length;
            if (c.Request.HttpMethod != "HEAD") c.Response.OutputStream.Write(body, 0, body.Length);
        }

        public static void Json(HttpListenerContext c, int code, TaldeVan.JObj o)
        {
            Gui(c, code, Encoding.UTF8.GetBytes(TaldeVan.Json.Dump(o)), "application/json; charset=utf-8");
        }

        public static string Than(HttpListenerContext c)
        {
            using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) return r.ReadToEnd();
        }

        // Tệp trong thư mục gốc, không cho thoát ra ngoài; null nếu không có.
        public static string Tep(string goc, string duong)
        {
            var rel = Uri.UnescapeDataString(duong).TrimStart('/');
            // Any path containing "..", even inside a single file name such as a..b.txt, is
            // answered as missing, and percent-escapes are decoded before that check.
            if (rel.Length == 0 || rel.Contains("..")) return null;
            var f = Path.Combine(goc, rel);
            return File.Exists(f) ? f : null;
        }
    }

    // Máy chủ tĩnh thay cho nguồn tải web: GET/HEAD, một khoảng Range (206), ngoài cỡ 416.
    static class MayTinh
    {
        public static HttpListener Chay(string goc, int port)
        {
            return Http.Nghe(port, c =>
            {
                var f = Http.Tep(goc, c.Request.Url.AbsolutePath);
                if (f == null) { Http.Gui(c, 404, new byte[0], "text/plain"); return; }
                var data = File.ReadAllBytes(f);
                var rg = c.Request.Headers["Range"];
                // Only one bytes=start-end or bytes=start- range is honoured; a suffix range like
                // bytes=-500 or a list of ranges gets the whole file with 200, which HTTP allows
                // as ignoring Range.
                var m = rg == null ? null : System.Text.RegularExpressions.Regex.Match(rg, @"^bytes=(\d+)-(\d*)$");
                c.Response.AddHeader("Accept-Ranges", "bytes");
                if (m == null || !m.Success) { Http.Gui(c, 200, data, "application/octet-stream"); return; }
                long a = long.Parse(m.Groups[1].Value);
                long b = m.Groups[2].Value.Length > 0 ? Math.Min(long.Parse(m.Groups[2].Value), data.Length - 1) : data.Length - 1;
                if (a >= data.Length || a > b)
                {
                    c.Response.AddHeader("Content-Range", "bytes */" + data.Length);
                    Http.Gui(c, 416, new byte[0], "text/plain"); return;
                }
                var part = new byte[b - a + 1];
                Buffer.BlockCopy(data, (int)a, part, 0, part.Length);
                c.Response.AddHeader("Content-Range", "bytes " + a + "-" + b + "/" + data.Length);
                Http.Gui(c, 206, part, "application/octet-stream");
            });
        }
    }
}
