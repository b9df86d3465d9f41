/*
 * Handles each HTTP request of a local launcher and game client server: it rejects cross-origin
 * requests, normalizes the path, then picks one of three routes. Paths under /__nh/ go to the
 * launcher's control endpoints. Other non-POST requests may get a redirect, a serverlist.ini built
 * from config, or a file from the local pack, with ETag, Range and lazy-download handling.
 * Everything else is forwarded to the game server, with recent 404s remembered and, outside dev,
 * internal details masked in API errors. Threads share a per-thread 64 KB copy buffer, the
 * lock-guarded MISS map and an atomic log counter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TaldeVan {
    // Điều phối yêu cầu HTTP: cổng phát → Routes.Handle → Launcher/Serve/Forward.
    static class Routes {
        /// <summary>
        /// Maps an extension to its Content-Type for /__nh/l/ files and also serves as the
        /// allow-list: an extension missing here gets 404 even if the resource exists.
        /// </summary>
        static readonly Dictionary<string, string> L_CT = new Dictionary<string, string>
        {
            {".html","text/html; charset=utf-8"}, {".webp","image/webp"}, {".png","image/png"},
            {".jpg","image/jpeg"}, {".svg","image/svg+xml"}, {".woff2","font/woff2"},
            {".css","text/css; charset=utf-8"}, {".js","text/javascript; charset=utf-8"},
            {".json","application/json"},
        };
        /// <summary>
        /// The only names /__nh/a/ will serve; any other name gets 404 without a resource lookup.
        /// </summary>
        static readonly string[] MO_TEP = { "nen.jpg", "logo.webp" };

        const string LOI_CHUNG = "máy chủ chưa trả được dữ liệu, thử lại sau";
        // câu chung thay thông điệp API khi có manh mối nội bộ hiện trước khách

        static readonly byte[] GOI_JS = Encoding.UTF8.GetBytes(
            "<script>(()=>{let e0=-1,l0=-1,tl=0,ts=0,iv=0;" +
            "const say=(m,b)=>{try{if(typeof window.toast==='function')window.toast(m,b);}catch(e){}};" +
            "const tick=async()=>{try{const r=await fetch('/__nh/goi',{cache:'no-store'});if(!r.ok){clearInterval(iv);return;}" +
            "const g=(await r.json()).gv||{};const now=Date.now();" +
            "if(l0===0&&g.le>0&&now-ts>600000){ts=now;say('Đang tải đồ Gia Viên lần đầu, món đồ sẽ hiện dần');}" +
            "if(e0>=0&&g.le_loi>e0&&now-tl>60000){tl=now;say('Mạng chập chờn: vài món đồ Gia Viên chưa tải được, đang thử lại',true);}" +
            "e0=g.le_loi|0;l0=g.le|0;if(g.xong)clearInterval(iv);}catch(e){}};" +
            "iv=setInterval(tick,4000);tick();})();</script>");

        /// <summary>
        /// Collapses a path the way POSIX normpath does: empty and "." segments vanish and ".."
        /// pops the previous segment. A relative path keeps leading "..", while an absolute path
        /// drops ".." at the root. Examples: "/a/./b/../c" → "/a/c", "/../x" → "/x", "a/../../b" →
        /// "../b", "" → ".".
        /// </summary>
        public static string NormPath(string p) {
            if (p.Length == 0) return ".";
            bool abs = p[0] == '/';
            // Exactly two leading slashes are kept, as POSIX allows, while one or three or more
            // become one: "//x" stays "//x" but "///x" becomes "/x".
            int keep = abs ? (p.StartsWith("//", StringComparison.Ordinal) && !p.StartsWith("///", StringComparison.Ordinal) ? 2 : 1) : 0;
            var st = new List<string>();
            foreach (string s in p.Split('/')) {
                if (s.Length == 0 || s == ".") continue;
                if (s == "..") {
                    // ".." is stacked when nothing in a relative path can be popped or the top is
                    // already ".."; otherwise it pops, and at the root of an absolute path it is
                    // dropped.
                    if ((!abs && st.Count == 0) || (st.Count > 0 && st[st.Count - 1] == "..")) st.Add(s);
                    else if (st.Count > 0) st.RemoveAt(st.Count - 1);
                } else st.Add(s);
            }
            // "/" gives keep = 1 and an empty stack, so the result is "/" rather than ".".
            string r = new string('/', keep) + string.Join("/", st);
            return r.Length > 0 ? r : ".";
        }

        /// <summary>
        /// Counts blocked requests across all threads via Interlocked; once it passes 20, further
        /// blocks go unlogged.
        /// </summary>
        static int chanN;
        static void BaoChan(HttpReq q) {
            // chống ô nhiễm log: chỉ ghi 20 lần đầu
            if (Interlocked.Increment(ref chanN) > 20) return;
            // Shows null as "-", cuts to 80 chars and turns control characters into '?', so a
            // crafted header cannot split or flood a log line.
            Func<string, string> hien = v => v == null ? "-"
                : new string(Cut(v, 80).Select(ch => ch < ' ' ? '?' : ch).ToArray());
            Env.Log("🛡 chặn yêu cầu không cùng nguồn: " + hien(q.Method) + " " + hien(q.Path) +
                    " (Host " + hien(q.Header("Host")) + " · Origin " + hien(q.Header("Origin")) +
                    " · Sec-Fetch-Site " + hien(q.Header("Sec-Fetch-Site")) + ")");
        }

        /// <summary>
        /// The origin check runs first, before any routing. Unescaping happens before NormPath so
        /// that encoded segments such as "%2e%2e" are collapsed too.
        /// </summary>
        public static void Handle(HttpReq q, HttpRes r) {
            try {
                // Close stops the connection being reused after a refused request.
                if (!Allatec.CungNguon(q)) { BaoChan(q); r.Close = true; r.Send(403, null, "text/plain; charset=utf-8", "Cache-Control", "no-store"); return; }
                string p = NormPath(Uri.UnescapeDataString(q.Path));

                // Launcher paths win over pack files and forwarding, whatever the method.
                if (p.StartsWith("/__nh/", StringComparison.Ordinal)) { Launcher(q, r, p); return; }

                // A POST is never answered from the pack; it always goes to Forward.
                if (q.Method != "POST") {
                    if (p == "/" || p == "/index.html") { r.Send(302, null, "text/plain; charset=utf-8", "Location", Env.Play); return; }
                    // Only when the config key is truthy; otherwise this path is treated like any
                    // other file.
                    if (p == "/jx1/data/serverlist.ini" && Env.Cfg.Truthy("may_chu_game")) {
                        r.Send(200, Encoding.UTF8.GetBytes(ServerlistIni()), "text/plain; charset=utf-8", "Cache-Control", "no-cache");
                        return;
                    }
                    // R is null when no pack is loaded, and then every non-launcher request is
                    // forwarded.
                    SolvonoPack R = AppS.R; string rel = p.TrimStart('/');
                    // tên không có trong pack: tra ngược qua tên viết thường
                    string ten; if (R != null && !R.Has(rel) && AppS.Low.TryGetValue(rel.ToLowerInvariant(), out ten)) rel = ten;
                    // Names still missing after the lowercase lookup fall through to Forward.
                    if (R != null && R.Has(rel)) { Serve(q, r, R, rel); return; }
                }
                Forward(q, r);
            } catch (IOException) { r.Close = true; }
            catch (SocketException) { r.Close = true; }
            catch (Exception ex) {
                // IOException and SocketException above are dropped connections and only close.
                // Anything else is logged with the target cut to 120 chars.
                Env.Log(q.Method + " " + Cut(q.Target, 120) + " lỗi " + ex.GetType().Name + ": " + ex.Message);
                r.Close = true;
                // A 500 can only go out while no status line has been written; after that, closing
                // the connection is the only signal, and errors while sending are swallowed.
                if (!r.Started) { try { r.Send(500, null, "text/plain; charset=utf-8"); } catch { } }
            }
        }
        /// <summary>
        /// Expects a non-null string; it never pads, only truncates.
        /// </summary>
        static string Cut(string s, int n) => s.Length <= n ? s : s.Substring(0, n);

        /// <summary>
        /// A config value that is a string becomes one entry used as its gate URL. A list keeps
        /// only its object elements.
        /// </summary>
        static string ServerlistIni() {
            object cfg = Env.Cfg["may_chu_game"];
            var ds = new List<JObj>();
            if (cfg is string) ds.Add(new JObj { ["cong"] = cfg });
            else if (cfg is List<object> lst) { foreach (object o in lst) if (o is JObj jo) ds.Add(jo); }
            ds = ds.Where(x => Regex.IsMatch(x.Str("cong") ?? "", "^wss?://")).ToList();
            string vung = Env.Cfg.Str("vung_may_chu");
            var dong = new List<string> {
                "; sinh bởi TaldeVan từ client.json may_chu_game", "[List]", "RegionCount=1",
                "Region_0=" + (string.IsNullOrEmpty(vung) ? "Alpha Test" : vung), "", "[Region_0]", "Count=" + ds.Count };
            for (int i = 0; i < ds.Count; i++) {
                JObj m = ds[i]; string ten = m.Str("ten"), nhan = m.Str("nhan");
                dong.Add(i + "_Title=" + (string.IsNullOrEmpty(ten) ? "Bạch Long Đảo" : ten));
                // Address is always loopback; the real endpoint travels in _Gate.
                dong.Add(i + "_Address=127.0.0.1");
                dong.Add(i + "_Gate=" + m.Str("cong"));
                dong.Add(i + "_Tag=" + (string.IsNullOrEmpty(nhan) ? "Alpha" : nhan));
            }
            // Lines are joined with LF and end with a trailing newline.
            return string.Join("\n", dong) + "\n";
        }

        // ---------- launcher qua giao diện web ----------

        static void Launcher(HttpReq q, HttpRes r, string p) {
            // Matches by exact path and, where checked, by method. A known path sent with another
            // method falls through the remaining checks to the final 404.
            if (p == "/__nh/state") { r.SendJson(St.Get(), "Cache-Control", "no-store"); return; }
            if (p == "/__nh/ping")  { Allatec.Ping(q, r); return; }
            if (p.StartsWith("/__nh/id/", StringComparison.Ordinal)) { Allatec.Route(q, r, p); return; }
            if (p == "/__nh/cai" && q.Method == "POST") {
                if (!Allatec.CungNguon(q)) { r.Send(403, null, "text/plain; charset=utf-8"); return; }
                r.SendJson(Updater.Cai(true), "Cache-Control", "no-store"); return;
            }
            if (p == "/__nh/retry" && q.Method == "POST") {
                // Only slot 1 acts: a running update is woken through RetryNow, otherwise a new
                // update thread starts. Every caller gets {} back.
                if (AppS.Slot == 1) {
                    if (AppS.Updating) AppS.RetryNow.Set(); else Updater.StartUpdateThread();
                }
                r.Send(200, Encoding.ASCII.GetBytes("{}"), "application/json"); return;
            }
            if (p.StartsWith("/__nh/l/", StringComparison.Ordinal)) {
                // Backslashes become slashes before the ".." segment check, so "a\..\b" is
                // rejected the same way as "a/../b".
                string rel = p.Substring("/__nh/l/".Length).Replace('\\', '/').TrimStart('/');
                string ext = Path.GetExtension(rel).ToLowerInvariant();
                byte[] data = null;
                // The name must be non-empty, have no ".." segment and use an allowed extension; a
                // null from Res.Get then also means 404.
                if (rel.Length > 0 && !rel.Split('/').Contains("..") && L_CT.ContainsKey(ext)) data = Res.Get("launcher/" + rel);
                if (data == null) { r.Send(404, null, "text/plain; charset=utf-8"); return; }
                // HTML is revalidated each time, and other launcher assets are cached for a day
                // (86400 s).
                r.Send(200, data, L_CT[ext], "Cache-Control", ext == ".html" ? "no-cache" : "max-age=86400"); return;
            }
            if (p == "/__nh/games") {
                r.SendJson(new JObj {["launcher"] = new JObj {
                    ["pb"] = Program.VERSION, ["dev"] = Env.Dev, ["khung"] = AppS.Khung,
                    ["du_phong"] = Env.DataDuPhong,
                    ["tu_kiem"] = Env.Flag("--tu-kiem")},
                    ["games"] = Games.DanhSach()},
                    "Cache-Control", "no-store"); return;
            }
            if (p == "/__nh/may_chu") {
                // A missing game parameter is passed on as an empty string.
                r.SendJson(Games.KiemMayChu(q.Q("game") ?? ""), "Cache-Control", "no-store"); return;
            }
            if (p == "/__nh/goi") {
                LazyGv gv = AppS.Lazy;
                // No lazy loader means 404, which the script injected into play.html takes as its
                // cue to stop polling.
                if (gv == null) { r.Send(404, null, "text/plain; charset=utf-8"); return; }
                r.SendJson(new JObj { ["gv"] = gv.Status() },
                    "Cache-Control", "no-store"); return;
            }
            if (p == "/__nh/sua" && q.Method == "POST") {
                // chỉ slot 1, trước khi vào game
                var rp = new JObj();
                // Refused while updating, after entering a game, outside slot 1, or when nothing
                // is installed. The message checks "not installed" first, then "updating"; the
                // generic text covers the other two cases.
                if (AppS.Updating || AppS.Vao || AppS.Slot != 1 || !Env.DaCai) {
                    rp["ok"] = false;
                    rp["msg"] = !Env.DaCai ? "Game chưa cài đặt trên máy này."
                        : AppS.Updating ? "Đang cập nhật, chờ xong rồi thử lại."
                        : "Chỉ kiểm tra được ở cửa sổ launcher đầu tiên, trước khi vào game.";
                } else {
                    // The check runs on a background thread so the reply returns at once and the
                    // thread cannot keep the process alive.
                    new Thread(Updater.SuaDuLieu) { IsBackground = true }.Start();
                    rp["ok"] = true; rp["msg"] = "Đang kiểm tra dữ liệu…";
                }
                r.SendJson(rp); return;
            }
            if (p == "/__nh/cua" && q.Method == "POST") {
                // Unknown actions, or a missing window, are silently ignored; a window error is
                // logged and the reply is still {}.
                string lam = q.Q("lam") ?? "";
                try {
                    if (lam == "thu_nho" && AppS.Ui != null) AppS.Ui.Minimize();
                    else if (lam == "dong" && AppS.Ui != null) { AppS.Dong = true; AppS.Ui.CloseFromAnyThread(); }
                    else if (lam == "toan_doi" && AppS.Ui != null) AppS.Ui.ToanDoi();
                } catch (Exception ex) { Env.Log("nút cửa sổ " + lam + ": " + ex.GetType().Name + ": " + ex.Message); }
                r.Send(200, Encoding.ASCII.GetBytes("{}"), "application/json"); return;
            }
            if (p == "/__nh/cuaso") { r.SendJson(AppS.Ui != null ? AppS.Ui.WinInfo() : new JObj(), "Cache-Control", "no-store"); return; }
            if (p == "/__nh/may") {
                // POST saves settings by reading each key from the query through the callback, and
                // GET returns the current settings.
                if (q.Method == "POST") { May.Ghi(k => q.Q(k)); r.Send(200, Encoding.ASCII.GetBytes("{}"), "application/json"); return; }
                r.SendJson(May.Json(), "Cache-Control", "no-store"); return;
            }
            if (p == "/__nh/vao" && q.Method == "POST") {
                string maGi = q.Q("game") ?? "";
                JObj rp = null; string loi = null;
                // An empty code or "hutt-ttg" selects the installed game and needs Env.DaCai. Any
                // other code must be listed as "hien" and not "khoa".
                if (maGi.Length > 0 && maGi != "hutt-ttg") {
                    rp = Games.Web(maGi);
                    if (rp == null || !rp.Truthy("hien")) loi = "không có game này";
                    else if (rp.Truthy("khoa")) loi = "game này chưa mở";
                } else if (!Env.DaCai) loi = "game chưa cài đặt";
                // Checking MoLai and setting Vao under VaoLk keeps them consistent with other code
                // that takes the same lock; once Vao is set, /__nh/sua refuses.
                lock (AppS.VaoLk) {
                    if (loi == null && AppS.MoLai) loi = "launcher vừa cập nhật, đang mở lại";
                    if (loi == null) AppS.Vao = true;
                }
                if (loi != null) { r.SendJson(new JObj { ["ok"] = false, ["loi"] = loi }, "Cache-Control", "no-store"); return; }
                if (rp != null) Games.Vao(rp);
                AppS.RetryNow.Set();
                // ok is true only when the window returns a value; muc defaults to "0" and nen may
                // be null.
                object v = AppS.Ui != null ? AppS.Ui.WinApply(q.Q("muc") ?? "0", q.Q("nen"), rp) : null;
                JObj resp = new JObj { ["ok"] = v != null, ["vung"] = v };
                // Only games found through Games.Web carry a url.
                if (rp != null) resp["url"] = rp.Str("url");
                r.SendJson(resp, "Cache-Control", "no-store"); return;
            }
            if (p.StartsWith("/__nh/a/", StringComparison.Ordinal)) {
                string f = p.Substring("/__nh/a/".Length);
                byte[] mo = MO_TEP.Contains(f) ? Res.Get("mo/" + f) : null;
                if (mo == null) { r.Send(404, null, "text/plain; charset=utf-8"); return; }
                string fe = Path.GetExtension(f).ToLowerInvariant();
                // Maps .png too, though MO_TEP currently holds only .jpg and .webp.
                r.Send(200, mo, fe == ".jpg" ? "image/jpeg" : fe == ".webp" ? "image/webp" : fe == ".png" ? "image/png" : "application/octet-stream",
                    "Cache-Control", "max-age=86400"); return;
            }
            if (p == "/__nh/stat") {
                // The pack's stats arrive as a JSON string and are parsed so they nest under "doc"
                // as an object.
                var sto = AppS.Stat(); SolvonoPack R = AppS.R; sto["doc"] = R != null ? Json.Parse(R.Stat()) : null;
                r.SendJson(sto, "Cache-Control", "no-store"); return;
            }
            if (p == "/__nh/cat" && q.Method == "POST") { r.SendJson(Mem.Cat(q.Q("v") ?? "", 0.5), "Cache-Control", "no-store"); return; }
            if (p == "/__nh/so" && q.Method == "POST") { May.So(q.Q("v") ?? ""); r.Send(200, Encoding.ASCII.GetBytes("{}"), "application/json"); return; }
            if (p == "/__nh/vv" && q.Method == "POST") { May.Vv(q.Body); r.Send(200, Encoding.ASCII.GetBytes("{}"), "application/json"); return; }
            if (p == "/__nh/ram" && Env.Dev) {                // chỉ bản dev: không phơi thông tin máy ra mạng
                object o;
                // A failed read is returned as JSON, with the error cut to 160 chars, instead of
                // an HTTP error.
                try { o = Mem.RamNow(); }
                catch (Exception ex) { o = new JObj { ["loi"] = Cut(ex.GetType().Name + ": " + ex.Message, 160) }; }
                r.SendJson(o, "Cache-Control", "no-store"); return;
            }
            r.Send(404, null, "text/plain; charset=utf-8");
        }

        // ---------- serve bản sao địa phương ----------

        static readonly Regex RangeRe = new Regex(@"^bytes=(\d*)-(\d*)$", RegexOptions.Compiled);

        /// <summary>
        /// Info supplies the size, content type and hash used for the ETag. data stays null while
        /// the body can be streamed part by part from the pack, and holds the whole body when it
        /// had to be built or fetched in memory.
        /// </summary>
        static void Serve(HttpReq q, HttpRes r, SolvonoPack R, string rel) {
            R.Info(rel, out long size, out string ct, out string bam);
            string ext = Path.GetExtension(rel).ToLowerInvariant();
            byte[] data = null;
            LazyGv gvr = AppS.Lazy;

            // The injected script polls /__nh/goi every 4 s. It shows a toast at most every 10
            // minutes when loading starts from zero, and one at most every minute when the error
            // count rises. It stops on a non-OK reply or once xong is true.
            if (rel == "play.html" && gvr != null && !gvr.Xong) {
                // tiêm đồng hồ Gia Viên vào trang khi đồ Gia Viên chưa tải xong
                byte[] raw = R.Read(rel);
                // The match is a case-sensitive byte search for the last "</body>". With none,
                // cuoi is raw.Length and the script is appended at the end.
                int cuoi = LastIndexOf(raw, Encoding.ASCII.GetBytes("</body>"));
                data = cuoi >= 0 ? Concat(raw, 0, cuoi, GOI_JS, raw, cuoi) : Concat(raw, 0, raw.Length, GOI_JS, raw, raw.Length);
                // The "-gv1" suffix keeps the injected page and the plain page from ever
                // validating each other's cached copy.
                size = data.Length; bam = bam + "-gv1";
            }
            // 0x40000 is 256 KiB. Big files and media get no ETag and no-store; smaller files get
            // an ETag with no-cache, so every use revalidates.
            bool big = size >= 0x40000 || ext == ".glb" || ext == ".mp4" || ext == ".webm";
            string etag = "\"" + bam + "\"";
            string[] extra = big ? new[] { "Cache-Control", "no-store" }
                : new[] { "ETag", etag, "Cache-Control", "no-cache" };
            // Adds the page's Document-Policy header for js-profiling.
            if (rel == "play.html") extra = extra.Concat(new[] { "Document-Policy", "js-profiling" }).ToArray();
            if (ext == ".html" || ext == ".htm")
                extra = extra.Concat(new[] { "X-Frame-Options", "SAMEORIGIN", "Content-Security-Policy", "frame-ancestors 'self'" }).ToArray();

            // Each comma-separated tag is compared exactly, quotes included, so a weak tag such as
            // W/"x" never matches.
            if (!big && (q.Header("If-None-Match") ?? "").Split(',').Select(t => t.Trim()).Contains(etag)) {
                var hd = new List<KeyValuePair<string, string>>();
                for (int i = 0; i + 1 < extra.Length; i += 2) hd.Add(new KeyValuePair<string, string>(extra[i], extra[i + 1]));
                // A 304 repeats the cache headers but has no body.
                r.Start(304, hd); AppS.Bump("304", 1); return;
            }

            // Fetches on demand only when the pack has lazy groups and this file is missing. HEAD
            // skips the fetch and reports the size from Info without downloading.
            if (data == null && R.Lazy.Count > 0 && !r.IsHead && R.MissingLazy(rel)) {
                try { data = R.Read(rel); AppS.Bump("gv_tep", 1); }
                catch (Thieu vl) {
                    // giải thích thay vì 404
                    AppS.Bump("gv_503", 1);
                    // Thieu means the data is still on its way, so the client gets 503 with
                    // Retry-After 3 instead of a 404.
                    r.Send(503, Encoding.UTF8.GetBytes("Đang tải dữ liệu Gia Viên (" + vl.Message + ")"), "text/plain; charset=utf-8",
                        "Retry-After", "3", "Cache-Control", "no-store"); return;
                }
                catch (IOException ex) {
                    // An IOException is logged and becomes a plain 404.
                    Env.Log("🪑 " + rel + ": thiếu tập nhóm tải khi cần, không có địa chỉ tải (" + ex.Message + ")");
                    r.Send(404, null, "text/plain; charset=utf-8"); return;
                }
            }

            // Only one "bytes=a-b" range is honoured. Multiple ranges, other units or a bad header
            // fall through to a full 200, and "bytes=-" fails the length test.
            var m = RangeRe.Match((q.Header("Range") ?? "").Trim());
            if (m.Success && (m.Groups[1].Value.Length > 0 || m.Groups[2].Value.Length > 0) && size > 0) {
                long from, to;
                // Worked with size 1000: "bytes=100-" → 100–999, "bytes=100-5000" → end clamped to
                // 999, "bytes=-300" → 700–999, "bytes=-5000" → from clamps to 0.
                if (m.Groups[1].Value.Length > 0) { from = long.Parse(m.Groups[1].Value); to = m.Groups[2].Value.Length > 0 ? Math.Min(long.Parse(m.Groups[2].Value), size - 1) : size - 1; }
                else { from = Math.Max(0, size - long.Parse(m.Groups[2].Value)); to = size - 1; }
                if (from > to || from >= size) { r.Send(416, null, "text/plain; charset=utf-8", "Content-Range", $"bytes */{size}"); return; }
                long len = to - from + 1;
                var hd = new List<KeyValuePair<string, string>> {
                    new KeyValuePair<string, string>("Content-Type", ct), new KeyValuePair<string, string>("Content-Length", len.ToString()),
                    new KeyValuePair<string, string>("Content-Range", $"bytes {from}-{to}/{size}"), new KeyValuePair<string, string>("Accept-Ranges", "bytes") };
                for (int i = 0; i + 1 < extra.Length; i += 2) hd.Add(new KeyValuePair<string, string>(extra[i], extra[i + 1]));
                r.Start(206, hd); AppS.Bump("goi", 1); AppS.Bump("goi_byte", len);
                if (r.IsHead) return;
                // An in-memory body is sliced directly; the int casts rely on such bodies being
                // below 2 GB.
                if (data != null) { r.Body.Write(data, (int)from, (int)len); return; }
                // pos is each part's start offset, and only the overlap [s,e) is written. Parts
                // 400 and 600 with range 300–699: 100 bytes from offset 300 of the first part,
                // then 300 bytes from offset 0 of the second, then the loop stops.
                long pos = 0; var buf = Buf();
                foreach (Part p in R.Parts(rel)) {
                    long s = Math.Max(from, pos), e = Math.Min(to + 1, pos + p.Len);
                    if (s < e) p.WriteTo(r.Body, buf, s - pos, e - s);
                    pos += p.Len; if (pos > to) break;
                }
                return;
            }
            var all = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("Content-Type", ct),
                new KeyValuePair<string, string>("Content-Length", size.ToString()), new KeyValuePair<string, string>("Accept-Ranges", "bytes") };
            for (int i = 0; i + 1 < extra.Length; i += 2) all.Add(new KeyValuePair<string, string>(extra[i], extra[i + 1]));
            r.Start(200, all); AppS.Bump("goi", 1); AppS.Bump("goi_byte", size);
            if (r.IsHead) return;
            // In-memory bodies go out in one write, and pack files are streamed through the
            // per-thread buffer.
            if (data != null) { r.Body.Write(data, 0, data.Length); return; }
            var whole = Buf();
            foreach (Part p in R.Parts(rel)) p.WriteTo(r.Body, whole);
        }

        /// <summary>
        /// ThreadStatic gives each thread its own buffer, allocated on first use through Buf() and
        /// reused for later requests on that thread. A field initializer would run on only one
        /// thread.
        /// </summary>
        [ThreadStatic] static byte[] tbuf;
        static byte[] Buf() => tbuf ?? (tbuf = new byte[65536]);   // 64 KB/luồng

        /// <summary>
        /// Scans backwards so the last occurrence wins; a pattern longer than the array skips the
        /// loop and returns -1.
        /// </summary>
        static int LastIndexOf(byte[] a, byte[] pat) {
            for (int i = a.Length - pat.Length; i >= 0; i--) {
                int k = 0; while (k < pat.Length && a[i + k] == pat[k]) k++;
                if (k == pat.Length) return i;
            }
            return -1;
        }

        /// <summary>
        /// Builds a[aOff..aOff+aLen) + mid + b[bOff..]. At the injection call a and b are the same
        /// array, so mid lands at the split point; bOff = b.Length leaves the tail empty.
        /// </summary>
        static byte[] Concat(byte[] a, int aOff, int aLen, byte[] mid, byte[] b, int bOff) {
            var o = new byte[aLen + mid.Length + (b.Length - bOff)];
            Buffer.BlockCopy(a, aOff, o, 0, aLen);
            Buffer.BlockCopy(mid, 0, o, aLen, mid.Length);
            Buffer.BlockCopy(b, bOff, o, aLen + mid.Length, b.Length - bOff);
            return o;
        }

        // ---------- forward API / index lạ ----------

        static string OpTen(byte[] body) {
            // Used only for logging: the "op" string of a JSON object body, up to 60 chars, or ""
            // when parsing fails or the body is not an object.
            try { var o = Json.Parse(Encoding.UTF8.GetString(body)) as JObj; return Cut(o != null ? (o.Str("op") ?? "") : "", 60); }
            catch { return ""; }
        }

        /// <summary>
        /// Matches text that looks like a Windows drive path, a doubled backslash, a Python file or
        /// traceback, an /api/ path, or a few fixed words.
        /// </summary>
        static readonly Regex NOI_BO = new Regex(@"[A-Za-z]:[\\/]|serve_?forge|\.py\b|Traceback|\bop l[aạ]|/api/|\bLAB\b|_ROOT\b|\\\\", RegexOptions.Compiled);

        // giấu manh mối nội bộ (đường dẫn, traceback) trong thông báo lỗi API
        static byte[] AnLoi(byte[] data, out string goc, out string ct) {
            // goc returns the original text for the log. ct returns a new Content-Type, or null to
            // keep the upstream one.
            goc = Encoding.UTF8.GetString(data); ct = null;
            var j = Json.TryParse(goc) as JObj;
            if (j != null) {
                // Only these six keys are checked, and only when their value is a string; other
                // fields pass through untouched.
                var chat = new[] { "err", "error", "msg", "message", "detail", "trace" }
                    .Where(k => j[k] is string && NOI_BO.IsMatch((string)j[k])).ToList();
                // With nothing to hide the bytes go back unchanged and goc is emptied, so the log
                // adds no "original error" note.
                if (chat.Count == 0) { goc = ""; return data; }
                // Only the matching keys change. For example {"err":"Traceback …","code":7}
                // becomes {"err":LOI_CHUNG,"code":7}, and a matching detail or trace is removed.
                foreach (var k in chat) { if (k == "detail" || k == "trace") j.Remove(k); else j[k] = LOI_CHUNG; }
                ct = "application/json; charset=utf-8"; return Encoding.UTF8.GetBytes(Json.Dump(j, false));
            }
            // A body that is not a JSON object is replaced whole by a generic error object, while
            // goc keeps the original for the log.
            ct = "application/json; charset=utf-8";
            return Encoding.UTF8.GetBytes(Json.Dump(new JObj { ["ok"] = false, ["err"] = LOI_CHUNG }, false));
        }

        // Ghi nhớ 404 của GET/HEAD ngoài /api trong RAM, hết hạn sau 60 s.
        const double TTL_404 = 60;
        /// <summary>
        /// Keyed by the raw target, query included, with the UTC expiry as value; guarded by
        /// lock(MISS).
        /// </summary>
        static readonly Dictionary<string, DateTime> MISS = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        /// <summary>
        /// Relays one request to the game server and streams the status, selected headers and body
        /// back. Headers go out before the body is copied, so a failure after that point can only
        /// close the connection.
        /// </summary>
        static void Forward(HttpReq q, HttpRes r) {
            string method = q.Method; byte[] body = q.Body;
            // Targets matching Env.Never get 404 at once, with no upstream call.
            if (Env.Never.IsMatch(q.Target)) { AppS.Bump("404", 1); r.Send(404, Encoding.UTF8.GetBytes("không có trong client"), "text/plain; charset=utf-8"); return; }
            bool dem404 = (method == "GET" || method == "HEAD") && !q.Target.StartsWith("/api", StringComparison.Ordinal);
            if (dem404) lock (MISS) {
                // An unexpired miss answers 404 locally; expired entries stay until they are
                // overwritten or the map is cleared.
                if (MISS.TryGetValue(q.Target, out var het) && het > DateTime.UtcNow) { AppS.Bump("404", 1); r.Send(404, null, "text/plain; charset=utf-8"); return; }
            }
            string op = body != null && q.Target.StartsWith("/api", StringComparison.Ordinal) ? OpTen(body) : "";
            var t0 = DateTime.UtcNow;
            HttpWebResponse resp = null; byte[] sau = null; long biet = -1;
            int code = 0; bool giauLoi = false;
            try {

                    // The target carries its query string. Both timeouts are 600000 ms, that is
                    // ten minutes.
                    var req = (HttpWebRequest)WebRequest.Create(Env.Srv + q.Target);
                    req.Method = method; req.Timeout = 600000; req.ReadWriteTimeout = 600000;
                    // Redirects are followed upstream, so the client only sees the final response.
                    req.KeepAlive = true; req.AllowAutoRedirect = true;
                    string ctReq = q.Header("Content-Type"); if (ctReq != null) req.ContentType = ctReq;
                    // Conditional headers are passed on only for cacheable GET/HEAD.
                    // If-Modified-Since must be set through the property on HttpWebRequest and is
                    // dropped unless it parses as RFC 1123 ("r").
                    if (dem404) {
                        string inm = q.Header("If-None-Match");
                        if (!string.IsNullOrEmpty(inm)) req.Headers["If-None-Match"] = inm;
                        DateTime ims;
                        if (DateTime.TryParseExact(q.Header("If-Modified-Since") ?? "", "r", CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out ims)) req.IfModifiedSince = ims;
                    }
                    // A POST without a body still sends Content-Length 0.
                    if (body != null && body.Length > 0) { req.ContentLength = body.Length; using (var o = req.GetRequestStream()) o.Write(body, 0, body.Length); }
                    else if (method == "POST") req.ContentLength = 0;
                    // HTTP error statuses come back as a WebException carrying the response and
                    // are relayed as-is. Failures without a response, such as timeouts, reach the
                    // outer catch and become 502.
                    try { resp = (HttpWebResponse)req.GetResponse(); }
                    catch (WebException we) when (we.Response is HttpWebResponse) { resp = (HttpWebResponse)we.Response; }

                // biet is -1 when the server sends no length, as with chunked replies.
                code = (int)resp.StatusCode; biet = resp.ContentLength;
                // Outside dev, an API error body is buffered so it can be masked before sending.
                giauLoi = code >= 400 && q.Target.StartsWith("/api", StringComparison.Ordinal) && !Env.Dev;
                if (method == "HEAD" || code == 304) sau = new byte[0];
                else if (giauLoi || biet < 0) {
                    using (Stream src = resp.GetResponseStream()) {
                        // Presized when the length is known and fits in an int, and growable
                        // otherwise.
                        var mem = biet > 0 && biet < int.MaxValue ? new MemoryStream((int)biet) : new MemoryStream();
                        src.CopyTo(mem); sau = mem.ToArray();
                    }
                }
            } catch (Exception ex) { AppS.Bump("chuyen_loi", 1);
                // A detailed line is logged under LogDu; otherwise the failure is only counted
                // through GomLoi.
                if (Env.LogDu) Env.Log(method + " " + Cut(q.Target, 160) + " → không nối được máy chủ game: " + ex.Message);
                else Env.GomLoi("không nối được");
                if (resp != null) resp.Close();
                // Any failure before headers are relayed becomes a 502 JSON error.
                r.Send(502, Encoding.UTF8.GetBytes(Json.Dump(new JObj { ["ok"] = false, ["err"] = "không nối được máy chủ game" }, false)), "application/json; charset=utf-8");
                return;
            }
            using (resp) {
                string tt = ""; string ctSau = null;
                // Masking is skipped for empty bodies.
                if (giauLoi && sau.Length > 0) sau = AnLoi(sau, out tt, out ctSau);
                var hd = new List<KeyValuePair<string, string>>();
                // Only these four headers are copied; Content-Type is replaced when AnLoi rewrote
                // the body.
                foreach (string h in new[] { "Content-Type", "Last-Modified", "ETag", "Cache-Control" }) {
                    if (h == "Content-Type" && ctSau != null) { hd.Add(new KeyValuePair<string, string>(h, ctSau)); continue; }
                    string v = resp.Headers[h]; if (!string.IsNullOrEmpty(v)) hd.Add(new KeyValuePair<string, string>(h, v)); }
                // 304 không mang thân → bỏ Content-Length; HEAD giữ nguyên độ dài gốc
                if (code != 304) hd.Add(new KeyValuePair<string, string>("Content-Length", method == "HEAD" ? (resp.Headers["Content-Length"] ?? "0") : sau != null ? sau.Length.ToString() : biet.ToString()));
                r.Start(code, hd);
                long daGui = 0;
                // A buffered body is written whole; otherwise the copy below moves exactly biet
                // bytes.
                if (sau != null) { if (sau.Length > 0) r.Body.Write(sau, 0, sau.Length); daGui = sau.Length; }
                else {
                    using (Stream src = resp.GetResponseStream()) {
                        var buf = Buf(); int n;
                        while (daGui < biet && (n = src.Read(buf, 0, (int)Math.Min(buf.Length, biet - daGui))) > 0) { r.Body.Write(buf, 0, n); daGui += n; }
                    }
                    // A short read throws after the headers are out; Handle catches the
                    // IOException and closes the connection, so the client sees a truncated
                    // transfer instead of an apparently complete one.
                    if (daGui != biet) throw new IOException($"máy chủ game đóng kết nối khi mới gửi {daGui}/{biet} byte");
                }
                AppS.Bump("chuyen", 1); if (code == 304) AppS.Bump("chuyen_304", 1);
                if (code == 404) { AppS.Bump("404", 1);
                    // Records the miss for 60 s; above 4000 entries the whole map is cleared
                    // instead of evicting single entries.
                    if (dem404) lock (MISS) { if (MISS.Count > 4000) MISS.Clear(); MISS[q.Target] = DateTime.UtcNow.AddSeconds(TTL_404); }
                }
                if (Env.LogDu) {
                    // Under LogDu, GET requests and every error are logged with size, time, API op
                    // and any masked original; otherwise only error status codes are counted.
                    if (method == "GET" || code >= 400) Env.Log("máy chủ game: " + method + " " + Cut(q.Target, 160) + " → " + code + " · " + daGui + " byte · " + (DateTime.UtcNow - t0).TotalSeconds.ToString("0.0") + " s" + (op.Length > 0 ? " · op " + op : "") + (tt.Length > 0 ? " · lỗi gốc (đã giấu với trang): " + Cut(tt, 300) : ""));
                } else if (code >= 400) Env.GomLoi(code.ToString());
            }
        }
    }
}
