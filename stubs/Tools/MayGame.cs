// Máy chủ game thay thế (máy chủ game thật không có ở đây): trả tệp trong thư mục của nó (ETag,
// Last-Modified, 304 khi khớp), 404 cho tệp không có, và POST /api với thân JSON {"op": …}:
// "vang" trả lại thân đã nhận, "gio" trả giờ máy chủ, "loi" hỏng với lời lỗi có đường dẫn nội bộ.
using System;
using System.IO;
using System.Net;
using TaldeVan;

namespace TaldeVan.Stubs
{
    static class MayGame
    {
        public static HttpListener Chay(string goc, int port)
        {
            return Http.Nghe(port, c =>
            {
                var q = c.Request;
                if (q.HttpMethod == "POST" && q.Url.AbsolutePath.StartsWith("/api", StringComparison.Ordinal))
                {
                    var j = TaldeVan.Json.TryParse(Http.Than(c)) as JObj;
                    var op = j != null ? j.Str("op") : null;
                    if (op == "vang") Http.Json(c, 200, new JObj { ["ok"] = true, ["op"] = op, ["nhan"] = j });
                    else if (op == "gio") Http.Json(c, 200, new JObj { ["ok"] = true, ["op"] = op, ["gio"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
                    else if (op == "loi")
                        Http.Json(c, 500, new JObj { ["ok"] = false, ["err"] = "Traceback: C:\\srv\\game\\api.py dòng 12: op loi hỏng", ["trace"] = "api.py:12" });
                    else Http.Json(c, 400, new JObj { ["ok"] = false, ["err"] = "op không biết: " + (op ?? "-") });
                    return;
                }
                var f = Http.Tep(goc, q.Url.AbsolutePath);
                if (f == null || (q.HttpMethod != "GET" && q.HttpMethod != "HEAD")) { Http.Gui(c, 404, System.Text.Encoding.UTF8.GetBytes("không có"), "text/plain; charset=utf-8"); return; }
                var data = File.ReadAllBytes(f);
                var etag = "\"" + TaldeVan.Blake2b.Hex(TaldeVan.Blake2b.Hash(data, 8)) + "\"";
                var lm = File.GetLastWriteTimeUtc(f);
                lm = new DateTime(lm.Year, lm.Month, lm.Day, lm.Hour, lm.Minute, lm.Second, DateTimeKind.Utc);
                c.Response.AddHeader("ETag", etag);
                c.Response.AddHeader("Last-Modified", lm.ToString("r"));
                DateTime ims;
                if (q.Headers["If-None-Match"] == etag ||
                    (q.Headers["If-None-Match"] == null && DateTime.TryParse(q.Headers["If-Modified-Since"], null, System.Globalization.DateTimeStyles.AdjustToUniversal, out ims) && ims >= lm))
                { c.Response.StatusCode = 304; return; }
                var ext = Path.GetExtension(f).ToLowerInvariant();
                Http.Gui(c, 200, data, ext == ".html" ? "text/html; charset=utf-8" : ext == ".json" ? "application/json" : ext == ".js" ? "text/javascript" : "application/octet-stream");
            });
        }
    }
}
