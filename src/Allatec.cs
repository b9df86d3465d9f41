/*
 * Connects the launcher's local web pages to a remote account server. Route accepts only
 * same-origin requests that carry a random per-run key. It dispatches them to handlers for config,
 * login, ticket, session, logout, the remember choice and opening web pages. Login and Ticket post
 * JSON through Goi, turn failures into replies through Dich, and keep the returned device token in
 * memory; a remembered token is also kept in a DPAPI-protected file. Sign-in is on or off
 * according to client.json first, then a remote switch saved from latest.json, then whether the
 * game server address is internal. The lock lk serialises network calls that use the token, maLk
 * guards the token and the remember flag, phLk guards the short-lived session cache, and xaLk
 * guards the remote switch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TaldeVan
{
    static class Allatec
    {
        /// <summary>
        /// Default base for account calls, which Api() may replace from client.json; paths such as
        /// "login" are appended to it, so it ends with a slash.
        /// </summary>
        const string API = "https://id.allatec.vn/api/launcher/";
        const string TRANG = "https://id.allatec.vn";
        const string GAME = "hutt";
        /// <summary>
        /// Whitelist mapping a page id to a path under TRANG; Web rejects any id not listed here,
        /// and the ordinal comparer makes the ids case-sensitive.
        /// </summary>
        static readonly Dictionary<string, string> WEB = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "dang-ky", "/#/dang-ky" }, { "quen-mat-khau", "/#/quen-mat-khau" },
            { "tai-khoan", "/#/tai-khoan" }, { "rules", "/rules" }, { "privacy", "/privacy" },
        };
        /// <summary>
        /// Accepted shape of a device token, whether it comes from the server or from the token
        /// file: 30 to 64 letters, digits, underscores or hyphens. Anything else is treated as
        /// missing or corrupt.
        /// </summary>
        static readonly Regex MaRe = new Regex("^[A-Za-z0-9_\\-]{30,64}$", RegexOptions.Compiled);
        /// <summary>
        /// Accepted shape of a game ticket: 8 to 64 letters or digits. Ok replaces a non-matching
        /// ticket with null.
        /// </summary>
        static readonly Regex VeRe = new Regex("^[A-Za-z0-9]{8,64}$", RegexOptions.Compiled);

        /// <summary>
        /// Held across every network call that reads or replaces the device token, so two calls
        /// never use or rotate the token at the same time.
        /// </summary>
        static readonly object lk = new object();

        /// <summary>
        /// Result of one server call. Ma is the HTTP status, or 0 when no connection was made or
        /// Api() allowed no base. J is the parsed JSON body, or null.
        /// </summary>
        sealed class Kq { public int Ma; public JObj J; }
        /// <summary>
        /// Device token record: U is the username and T the token. Tam is true when the user chose
        /// not to be remembered, so the token lives only in memory.
        /// </summary>
        sealed class Ma { public string U; public string T; public bool Tam; }
        static readonly object maLk = new object();
        static readonly object xaLk = new object();
        public static string Dir;
        /// <summary>
        /// Remote switch, null until first read from disk; tatLuc holds the "luc" stamp of the
        /// announcement that set it and is used to ignore older ones.
        /// </summary>
        static bool? tatXa;
        static long tatLuc;
        /// <summary>
        /// Message keys already logged by BaoMotLan.
        /// </summary>
        static readonly HashSet<string> daBao = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Time Web last opened a browser, used to drop repeated clicks.
        /// </summary>
        static DateTime webT = DateTime.MinValue;

        /// <summary>
        /// How long a cached ticket or password is handed out again without a new server call: 60
        /// seconds.
        /// </summary>
        const int VE_TUOI_MS = 60000;
        static readonly object phLk = new object();
        /// <summary>
        /// Session cache: the user it belongs to, the password typed at login when no ticket came
        /// back, the last ticket, and the times of that ticket and of the last success.
        /// </summary>
        static string phU, phMk, phVe;
        static DateTime phVeT, phOkT;

        /// <summary>
        /// Created once when the type initialises. Every /__nh/id request must echo it in X-NH-K,
        /// and KhoaJs exposes it only to two pages.
        /// </summary>
        public static readonly string Khoa = TaoKhoa();

        /// <summary>
        /// maDaDoc set to true means DocMa never reads the disk again, so maNho is the single
        /// source of the token from then on.
        /// </summary>
        static Ma maNho;
        static bool maDaDoc;
        /// <summary>
        /// Remember-me choice, defaulting to on until NhoF has been read, which nhoDaDoc records.
        /// </summary>
        static bool nhoGiu = true;
        static bool nhoDaDoc;
        static readonly object pingLk = new object();
        /// <summary>
        /// One-entry DNS cache for Ping.
        /// </summary>
        static string pingHost;
        static IPAddress pingIp;
        static DateTime pingT;

        /// <summary>
        /// Process-wide HttpWebRequest settings: skip the Expect: 100-continue round trip and add
        /// TLS 1.2 to the enabled protocols, ignoring platforms where setting it throws.
        /// </summary>
        static Allatec()
        {
            ServicePointManager.Expect100Continue = false;
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        /// <summary>
        /// Logs s only the first time key k is seen. Bat builds its key from the result and its
        /// source, so its message repeats only when the decision changes.
        /// </summary>
        static void BaoMotLan(string k, string s)
        {
            lock (daBao) if (!daBao.Add(k)) return;
            Env.Log(s);
        }

        /// <summary>
        /// Holds the remote switch as {tat, luc}.
        /// </summary>
        static string XaF { get { return Path.Combine(Env.Goc, "allatec.json"); } }

        /// <summary>
        /// Reads the saved switch once; a missing or unreadable file means not switched off, with
        /// stamp 0.
        /// </summary>
        static bool TatTuXa()
        {
            lock (xaLk)
            {
                if (tatXa == null)
                {
                    JObj c = Env.JLoad(XaF, null) as JObj;
                    tatXa = c != null && c.Truthy("tat");
                    tatLuc = c != null ? c.Long("luc", 0) : 0;
                }
                return tatXa.Value;
            }
        }

        public static void NhanLatest(JObj latest)
        {
            try
            {
                JObj g = latest["allatec"] as JObj;
                // Only an explicit false in allatec.bat turns sign-in off. A missing block or any
                // other value clears the remote switch.
                bool muon = g != null && g["bat"] is bool && !(bool)g["bat"];
                long luc = latest.Long("luc", 0);
                lock (xaLk)
                {
                    // Loads the stored state before comparing; the lock on xaLk is re-entrant for
                    // this thread.
                    TatTuXa();
                    // A stamp older than the stored one is ignored, so a stale latest.json cannot
                    // undo a newer switch, while a missing or zero stamp is always applied.
                    // Example: stored 500, incoming 400 returns here; incoming 0 goes on.
                    if (luc > 0 && luc < tatLuc) return;
                    bool doi = muon != tatXa.Value;
                    tatXa = muon;
                    // The stamp only moves forward, even when an unstamped announcement flips the
                    // switch.
                    tatLuc = Math.Max(tatLuc, luc);
                    if (!doi) return;
                    JObj j = new JObj();
                    j["tat"] = muon;
                    j["luc"] = luc;
                    try { Env.JSave(XaF, j); }
                    catch (Exception e) { Env.Log("🪪 không ghi được allatec.json: " + e.GetType().Name); }
                }
                // Reached only when the switch actually flipped.
                Env.Log("🪪 ALLATEC ID: latest.json " + (muon ? "TẮT từ xa (trang game dùng màn đăng nhập cũ)" : "bỏ tắt từ xa (theo luật mặc định)"));
            }
            catch (Exception e) { Env.Log("🪪 khối allatec của latest.json: " + e.GetType().Name + ": " + e.Message); }
        }

        public static bool NoiBo(string url)
        {
            Uri u;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out u)) return true;
            string host = u.DnsSafeHost.ToLowerInvariant();
            if (host == "localhost" || host.EndsWith(".localhost", StringComparison.Ordinal)) return true;
            IPAddress ip;
            if (!IPAddress.TryParse(host, out ip)) return false;
            if (IPAddress.IsLoopback(ip)) return true;        // 127.0.0.0/8 và ::1
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal) return true;   // fe80::/10 và fec0::/10
                if ((ip.GetAddressBytes()[0] & 0xFE) == 0xFC) return true;   // fc00::/7 nội bộ
                if (!ip.IsIPv4MappedToIPv6) return false;
                ip = ip.MapToIPv4();
            }
            // Here the address is IPv4, either originally or mapped down from IPv6, so b has four
            // bytes.
            byte[] b = ip.GetAddressBytes();
            if (b[0] == 10 || b[0] == 127 || b[0] == 0) return true;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
            if (b[0] == 192 && b[1] == 168) return true;
            if (b[0] == 169 && b[1] == 254) return true;          // 169.254/16 liên kết cục bộ / đám mây
            return false;
        }

        public static bool Bat()
        {
            object cfg = Env.Cfg["allatec"];
            bool bat;
            string nguon;
            if (cfg is bool) { bat = (bool)cfg; nguon = "client.json"; }
            else if (TatTuXa()) { bat = false; nguon = "latest.json tắt từ xa"; }
            else { bat = !NoiBo(Env.Srv); nguon = bat ? "máy chủ game công khai" : "máy chủ game nội bộ"; }
            BaoMotLan("bat" + bat + nguon, "🪪 ALLATEC ID: " + (bat ? "BẬT" : "tắt") + " (" + nguon + ")");
            return bat;
        }

        /// <summary>
        /// Returns the base URL for account calls, or null when client.json names one that is not
        /// allowed; callers treat null as making no call at all. An accepted override has no query,
        /// fragment or user info, and is https to a host accepted by MayAllatec, or http or https
        /// to 127.0.0.1.
        /// </summary>
        static string Api()
        {
            string goc = (Env.Cfg.Str("allatec_api") ?? "").Trim();
            if (goc.Length == 0) return API;
            Uri u;
            if (Uri.TryCreate(goc, UriKind.Absolute, out u) && u.Query.Length == 0 && u.Fragment.Length == 0 && u.UserInfo.Length == 0
                && ((u.Scheme == Uri.UriSchemeHttps && (MayAllatec(u.Host) || u.Host == "127.0.0.1")) || (u.Scheme == Uri.UriSchemeHttp && u.Host == "127.0.0.1")))
                return goc.EndsWith("/", StringComparison.Ordinal) ? goc : goc + "/";
            BaoMotLan("api", "🪪 client.json allatec_api không nhận (chỉ https://allatec.vn hoặc máy con *.allatec.vn, máy thử 127.0.0.1): không gọi máy chủ tài khoản");
            return null;
        }

        static bool MayAllatec(string host)
        {
            string h = (host ?? "").ToLowerInvariant().TrimEnd('.');
            // The length check requires a label before ".allatec.vn", so the bare suffix alone is
            // rejected.
            return h == "allatec.vn" || (h.EndsWith(".allatec.vn", StringComparison.Ordinal) && h.Length > ".allatec.vn".Length);
        }

        public static bool CungNguon(HttpReq q)
        {
            string host = q.Header("Host");
            if (host != null && host != "127.0.0.1:" + AppS.Port) return false;
            string origin = q.Header("Origin");
            if (origin != null && origin != "http://127.0.0.1:" + AppS.Port) return false;
            string sf = q.Header("Sec-Fetch-Site");
            if (sf != null && sf != "same-origin" && sf != "none") return false;
            return true;
        }

        /// <summary>
        /// Both checks run before any path test, so even an unknown path from another origin gets
        /// 403. cfg answers any method, and every other endpoint needs POST. login, ticket, web and
        /// phien require Bat(), while logout and nho work even when sign-in is off.
        /// </summary>
        public static void Route(HttpReq q, HttpRes r, string p)
        {
            if (!CungNguon(q))
            {
                r.Send(403, null, "text/plain; charset=utf-8", "Cache-Control", "no-store");
                return;
            }
            if (q.Header("X-NH-K") != Khoa)
            {
                BaoMotLan("khoa_id", "🛡 /__nh/id/*: yêu cầu thiếu khoá của trang launcher, từ chối (chỉ ghi lần đầu)");
                r.Send(403, null, "text/plain; charset=utf-8", "Cache-Control", "no-store");
                return;
            }
            JObj at;
            if (p == "/__nh/id/cfg") at = Cfg();
            else if (q.Method != "POST") { r.Send(404, null, "text/plain; charset=utf-8", "Cache-Control", "no-store"); return; }
            else if (p == "/__nh/id/logout")
            {
                JObj b = DocThan(q);
                at = Logout();
                // When the body asks for ve_launcher, the reply also carries the result of
                // SelfUpdate.MoLaiVeLauncher.
                if (b != null && b.Truthy("ve_launcher")) at["mo_lai"] = SelfUpdate.MoLaiVeLauncher();
            }
            else if (p == "/__nh/id/nho")
            {
                JObj b = DocThan(q);
                // A body without "nho" is rejected; otherwise the setter of nhoChon stores the
                // choice and writes it to disk.
                if (b == null || !b.Has("nho")) at = Loi("Yêu cầu không hợp lệ.");
                else { nhoChon = b.Truthy("nho"); at = new JObj { { "ok", true }, { "nho", nhoChon } }; }
            }
            else if (p != "/__nh/id/login" && p != "/__nh/id/ticket" && p != "/__nh/id/web" && p != "/__nh/id/phien")
            { r.Send(404, null, "text/plain; charset=utf-8", "Cache-Control", "no-store"); return; }
            else if (!Bat()) { at = Loi("Đăng nhập bằng ALLATEC ID đang tắt."); at["tat"] = true; }
            else if (p == "/__nh/id/login") at = Login(q);
            else if (p == "/__nh/id/ticket") at = Ticket();
            else if (p == "/__nh/id/phien") at = Phien(q);
            else at = Web(q);
            r.SendJson(at, "Cache-Control", "no-store");
        }

        /// <summary>
        /// 24 random bytes written as 48 lowercase hex characters.
        /// </summary>
        static string TaoKhoa()
        {
            byte[] b = new byte[24];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
            StringBuilder s = new StringBuilder(48);
            foreach (byte v in b) s.Append(v.ToString("x2"));
            return s.ToString();
        }

        // Chỉ trao khoá cho /__nh/l/launcher.html và /play.html trên đúng nguồn.
        public static string KhoaJs(string nguon)
        {
            // The key is defined as a read-only property on window, and a second definition is
            // silently ignored by the try.
            return "(()=>{if(location.origin!=='" + nguon + "')return;"
                 + "const p=location.pathname.toLowerCase();"
                 + "if(p!=='/__nh/l/launcher.html'&&p!=='/play.html')return;"
                 + "try{Object.defineProperty(window,'__nhK',{value:'" + Khoa + "'});}catch(e){}})();";
        }

        /// <summary>
        /// Records a successful login or ticket call. A change of user first clears the old
        /// password and ticket. A ticket replaces any cached password; with no ticket, the old
        /// ticket is dropped and the password is kept or replaced. Example: same user with ve and
        /// mk both null keeps the earlier password and clears the ticket.
        /// </summary>
        static void PhDat(string u, string ve, string mk)
        {
            lock (phLk)
            {
                if (!(phU != null && string.Equals(phU, u, StringComparison.OrdinalIgnoreCase))) { phMk = null; phVe = null; }
                phU = u;
                phOkT = DateTime.UtcNow;
                if (ve != null) { phVe = ve; phVeT = DateTime.UtcNow; phMk = null; }
                else { phVe = null; if (mk != null) phMk = mk; }
            }
        }

        static void PhXoa() { lock (phLk) { phU = null; phMk = null; phVe = null; } }

        /// <summary>
        /// Success reply for Phien: ve tells whether s is a ticket (true) or the login password
        /// (false), and kiem leaves s out.
        /// </summary>
        static JObj PhOk(string u, string s, bool ve, bool kiem)
        {
            JObj j = new JObj();
            j["ok"] = true;
            j["username"] = u;
            j["ve"] = ve;
            if (!kiem) j["s"] = s;   // không trả bí mật lên trang, trang chỉ cần biết có hay không
            return j;
        }

        /// <summary>
        /// Hands a launcher page a credential for starting the game. Unless moi forces a refresh, a
        /// ticket under 60 s old is reused, or else, when there is no ticket, a password cached
        /// within 60 s of the last success. Otherwise the server is asked through Ticket(). With no
        /// ticket and no password, the page is told to ask for the password (can = "mk").
        /// </summary>
        static JObj Phien(HttpReq q)
        {
            JObj b = DocThan(q);
            if (b == null) return Loi("Yêu cầu không hợp lệ.");
            bool kiem = b.Truthy("kiem");
            bool moi = b.Truthy("moi");
            if (q.Header("X-NH-K") != Khoa)
            {
                BaoMotLan("khoa", "🪪 /__nh/id/phien: thiếu khoá của trang launcher, không trả bí mật");
                return Loi("Yêu cầu không hợp lệ.");
            }
            lock (lk)
            {
                Ma m = DocMa();
                if (m == null) { PhXoa(); JObj no = Loi("Mời đăng nhập ALLATEC ID."); no["can"] = "login"; return no; }
                string ve, mk; DateTime vt, ot;
                lock (phLk)
                {
                    bool cung = phU != null && string.Equals(phU, m.U, StringComparison.OrdinalIgnoreCase);
                    ve = cung ? phVe : null; mk = cung ? phMk : null;
                    vt = phVeT; ot = phOkT;
                }
                if (!moi && ve != null && (DateTime.UtcNow - vt).TotalMilliseconds < VE_TUOI_MS)
                    return PhOk(m.U, ve, true, kiem);
                if (!moi && ve == null && mk != null && (DateTime.UtcNow - ot).TotalMilliseconds < VE_TUOI_MS)
                    return PhOk(m.U, mk, false, kiem);
                // Ticket takes lk again, which Monitor allows on the same thread, and it refreshes
                // the session cache through PhDat.
                JObj t = Ticket();
                string u = t.Str("username") ?? m.U;
                if (t.Truthy("ok"))
                {
                    string ve2 = t.Str("ticket");
                    if (ve2 != null) return PhOk(u, ve2, true, kiem);
                    if (mk != null) return PhOk(u, mk, false, kiem);
                    JObj can = Loi("Mời nhập mật khẩu ALLATEC ID."); can["can"] = "mk"; can["username"] = u; return can;
                }
                // On a network failure, the password typed earlier in this run still lets the game
                // start.
                if (t.Truthy("mang") && mk != null)
                {
                    Env.Log("🪪 phiên: chưa nối được trang ID, dùng mật khẩu đã đăng nhập ở lượt chạy này");
                    return PhOk(m.U, mk, false, kiem);
                }
                // Relogin and locked results send the page back to the login form.
                if (t.Truthy("relogin") || t.Truthy("locked")) t["can"] = "login";
                t["username"] = m.U;
                return t;
            }
        }

        /// <summary>
        /// Failure reply shape shared by all handlers; field names the input to highlight.
        /// </summary>
        static JObj Loi(string msg, string field = null)
        {
            JObj j = new JObj();
            j["ok"] = false;
            j["msg"] = msg;
            if (field != null) j["field"] = field;
            return j;
        }

        /// <summary>
        /// Parses a small JSON object body. An empty body gives an empty object. A body over 4096
        /// bytes, bad JSON, a non-object, more than 16 keys, or any value other than null, a bool
        /// or a string of at most 512 characters gives null. Callers report null as an invalid
        /// request, so numeric values are rejected.
        /// </summary>
        static JObj DocThan(HttpReq q)
        {
            byte[] body = q.Body;
            if (body == null || body.Length == 0) return new JObj();
            if (body.Length > 4096) return null;
            JObj j;
            try { j = Json.Parse(Encoding.UTF8.GetString(body)) as JObj; } catch { return null; }
            if (j == null || j.Count > 16) return null;
            foreach (KeyValuePair<string, object> e in j)
            {
                object v = e.Value;
                if (v != null && !(v is bool))
                {
                    string s = v as string;
                    if (s == null || s.Length > 512) return null;     // 128 ký tự cũng thừa, nới để dư dả
                }
            }
            return j;
        }

        /// <summary>
        /// Device name sent with login: the machine name reduced to ASCII letters, digits, dot,
        /// underscore, hyphen and space, trimmed and cut to 40 characters. A name of only non-ASCII
        /// letters becomes "PC".
        /// </summary>
        static string TenMay()
        {
            string raw;
            try { raw = Environment.MachineName ?? ""; } catch { raw = ""; }
            StringBuilder b = new StringBuilder();
            foreach (char c in raw)
            {
                if (c < 128 && char.IsLetterOrDigit(c)) { b.Append(c); continue; }
                if (c == '.' || c == '_' || c == '-' || c == ' ') b.Append(c);
            }
            string ten = b.ToString().Trim();
            if (ten.Length > 40) ten = ten.Substring(0, 40).Trim();
            return ten.Length > 0 ? ten : "PC";
        }

        /// <summary>
        /// POSTs than as JSON to the base from Api() plus duong, with redirects off and one timeout
        /// for both connecting and reading. The body is read until the first chunk that takes it
        /// past 64 KB; a truncated body fails to parse and leaves J null. Any exception gives Ma 0.
        /// The request bytes, which may hold a password, are cleared afterwards.
        /// </summary>
        static Kq Goi(string duong, JObj than, int hanMs = 20000)
        {
            Kq kq = new Kq();
            string goc = Api();
            if (goc == null) return kq;
            HttpWebResponse resp = null;
            byte[] data = null;
            try
            {
                HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(goc + duong);
                rq.Method = "POST";
                rq.ContentType = "application/json";
                rq.Accept = "application/json";
                rq.UserAgent = "ALLATECLauncher/" + Program.VERSION + " (Windows NT 10.0)";
                rq.Headers["X-ALLATEC-Client"] = "FennetiaGame/" + Program.VERSION;
                rq.Timeout = hanMs;
                rq.ReadWriteTimeout = hanMs;
                rq.KeepAlive = false;
                rq.AllowAutoRedirect = false;
                data = Encoding.UTF8.GetBytes(Json.Dump(than));
                rq.ContentLength = data.Length;
                using (Stream gui = rq.GetRequestStream()) gui.Write(data, 0, data.Length);
                try { resp = (HttpWebResponse)rq.GetResponse(); }
                catch (WebException ex) when (ex.Response is HttpWebResponse) { resp = (HttpWebResponse)ex.Response; }
                kq.Ma = (int)resp.StatusCode;
                using (Stream nhan = resp.GetResponseStream())
                {
                    MemoryStream ms = new MemoryStream();
                    byte[] buf = new byte[8192];
                    int n;
                    while ((n = nhan.Read(buf, 0, buf.Length)) > 0) { ms.Write(buf, 0, n); if (ms.Length > 65536) break; }
                    kq.J = Json.TryParse(Encoding.UTF8.GetString(ms.ToArray())) as JObj;
                }
            }
            catch (Exception ex)
            {
                kq.Ma = 0;
                kq.J = null;
                Env.Log("🪪 ALLATEC ID " + duong + ": không nối được (" + Src.Ten(ex) + ")");
            }
            finally
            {
                if (data != null) Array.Clear(data, 0, data.Length);
                if (resp != null) { try { resp.Close(); } catch { } }
            }
            // The log records the status, the mode and whether a ticket came back, never the
            // ticket itself.
            if (kq.Ma != 0) Env.Log("🪪 ALLATEC ID " + duong + ": " + kq.Ma + (kq.J == null ? " (không phải JSON)" : (kq.Ma == 200 ? " · mode " + kq.J.Str("mode") + " · " + (kq.J.Str("ticket") != null ? "có vé" : "không vé") : "")));
            return kq;
        }

        /// <summary>
        /// Turns a failed call into a reply for the page, setting xoaMa when the caller must delete
        /// the stored token. No connection, a 5xx or a non-JSON body gives a network error flagged
        /// "mang", which Phien answers with a cached password. Any other status not matched below,
        /// including 200 with ok false, ends at the generic update message.
        /// </summary>
        static JObj Dich(Kq k, string duong, out bool xoaMa)
        {
            xoaMa = false;
            JObj j = k.J;
            string ct = j != null ? (j.Str("msg") ?? "") : "";
            if (k.Ma == 0 || k.Ma >= 500 || j == null)
            {
                JObj tr = Loi("Không nối được máy chủ tài khoản. Kiểm tra mạng rồi thử lại.");
                tr["mang"] = true;
                return tr;
            }
            if (k.Ma == 401 && j.Truthy("relogin"))
            {
                // The server says this token is no longer valid, so it is dropped.
                xoaMa = true;
                JObj tr = Loi("Phiên đăng nhập trên máy này đã hết, bạn hãy đăng nhập lại.");
                tr["relogin"] = true;
                return tr;
            }
            if (k.Ma == 401)
            {
                JObj tr = Loi(ct.Length > 0 ? ct : "Sai Username hoặc mật khẩu", j.Str("field"));
                if (j.Truthy("need_2fa")) tr["need_2fa"] = true;
                return tr;
            }
            if (k.Ma == 423)
            {
                JObj tr = Loi(ct.Length > 0 ? ct : "Tài khoản đang bị khoá.");
                // Only a full account lock drops the token; a game lock or a timed pause keeps it
                // and just flags the reply.
                if (j.Truthy("locked")) { xoaMa = true; tr["locked"] = true; }
                else if (j.Truthy("play_lock")) tr["khoa_game"] = true;
                else if (j["pause_until"] != null) tr["tam_nghi"] = true;
                return tr;
            }
            if (k.Ma == 429) return Loi(ct.Length > 0 ? ct : "Bạn thao tác quá nhanh, hãy thử lại sau ít phút.");
            // 400: launcher gửi sai dạng, chỉ báo thẳng.
            Env.Log("🪪 ALLATEC ID " + duong + ": " + k.Ma + " field " + (j.Str("field") ?? "-") + " (launcher gửi chưa đúng)");
            return Loi("Launcher gửi yêu cầu chưa đúng. Hãy cập nhật TaldeVan rồi thử lại.");
        }

        /// <summary>
        /// Builds the success reply from the server values, falling back to the typed username,
        /// "password" mode, GAME and a ticket_ttl of 0.
        /// </summary>
        static JObj Ok(JObj j, string u)
        {
            JObj at = new JObj { { "ok", true } };
            at["username"] = j.Str("username") ?? u;
            at["mode"] = j.Str("mode") ?? "password";
            string t = j.Str("ticket");
            at["ticket"] = (t != null && VeRe.IsMatch(t)) ? t : null;
            at["ticket_ttl"] = j.Long("ticket_ttl", 0);
            at["game"] = j.Str("game") ?? GAME;
            return at;
        }

        /// <summary>
        /// The token is read only when sign-in is on, so co_ma is false while it is off. nho
        /// reports the stored token's own choice when there is one, and otherwise the saved
        /// preference.
        /// </summary>
        static JObj Cfg()
        {
            JObj j = new JObj();
            bool bat = Bat();
            j["ok"] = true;
            j["bat"] = bat;
            Ma m = bat ? DocMa() : null;
            j["co_ma"] = m != null;
            j["username"] = m != null ? m.U : "";
            j["nho"] = m != null ? !m.Tam : nhoChon;
            j["launcher"] = true;
            return j;
        }

        /// <summary>
        /// Checks its inputs before any network call. On success it saves the remember choice and
        /// stores the new token, in memory only when not remembered. The session cache gets the
        /// ticket, or the password when no ticket came back.
        /// </summary>
        static JObj Login(HttpReq q)
        {
            JObj at = DocThan(q);
            if (at == null) return Loi("Yêu cầu không hợp lệ.");
            string u = (at.Str("username") ?? "").Trim();
            string mk = at.Str("password") ?? "";
            string m = (at.Str("code") ?? "").Trim();
            // A body without "nho" uses the saved preference.
            bool nho = at.Has("nho") ? at.Truthy("nho") : nhoChon;
            if (u.Length == 0) return Loi("Bạn chưa nhập Username.", "username");
            if (mk.Length == 0) return Loi("Bạn chưa nhập mật khẩu.", "password");
            JObj goi = new JObj();
            goi["username"] = u;
            goi["password"] = mk;
            if (m.Length > 0) goi["code"] = m;
            goi["device"] = TenMay();
            goi["game"] = GAME;
            lock (lk)
            {
                // Gửi mã thiết bị đang có kèm login khi cùng tài khoản.
                Ma cu = DocMa();
                // The old token is sent only for the same user, matched case-insensitively; for
                // another user it is replaced and later logged out.
                if (cu != null && string.Equals(cu.U, u, StringComparison.OrdinalIgnoreCase)) goi["device_token"] = cu.T;
                Kq k = Goi("login", goi);
                // The password and token are blanked in the request object as soon as the call
                // returns.
                goi["password"] = "";
                goi["device_token"] = null;
                if (k.Ma == 200 && k.J != null && k.J.Truthy("ok"))
                {
                    string t = k.J.Str("device_token");
                    nhoChon = nho;
                    if (t != null && MaRe.IsMatch(t))
                    {
                        // Ghi đĩa lỗi thì chỉ báo: lượt chạy này vẫn dùng được mã trong bộ nhớ.
                        if (!GhiMa(k.J.Str("username") ?? u, t, nho))
                            Env.Log("🪪 chưa lưu được mã thiết bị xuống đĩa: lượt chạy này vẫn dùng được, lần mở sau phải đăng nhập lại");
                    }
                    else Env.Log("🪪 ALLATEC ID login: câu trả lời thiếu mã thiết bị");
                    if (!nho) Env.Log("🪪 đăng nhập không ghi nhớ (máy dùng chung): mã thiết bị chỉ trong bộ nhớ, không ghi đĩa, tắt launcher là gỡ");
                    // Mã cũ bị thay thì gỡ ở server.
                    if (cu != null && cu.T != t) BoMaCu(cu.T);
                    JObj ok = Ok(k.J, u);
                    string ok_ve = ok.Str("ticket");
                    PhDat(ok.Str("username") ?? u, ok_ve, ok_ve == null ? mk : null);
                    return ok;
                }
                bool xoa;
                JObj tr = Dich(k, "login", out xoa);
                if (xoa) { XoaMa(); PhXoa(); }
                return tr;
            }
        }

        /// <summary>
        /// Exchanges the stored token for a game ticket. The reply also rotates the token, and
        /// GhiMa stores the new one while keeping the current remember choice. A reply without a
        /// valid new token clears the stored one, so the next request asks for a login.
        /// </summary>
        static JObj Ticket()
        {
            lock (lk)
            {
                Ma m = DocMa();
                if (m == null) { JObj no = Loi("Bạn hãy đăng nhập."); no["relogin"] = true; return no; }
                JObj goi = new JObj();
                goi["device_token"] = m.T;
                goi["game"] = GAME;
                Kq k = Goi("ticket", goi);
                goi["device_token"] = null;
                if (k.Ma == 200 && k.J != null && k.J.Truthy("ok"))
                {
                    string t = k.J.Str("device_token");
                    if (t != null && MaRe.IsMatch(t))
                    {
                        if (!GhiMa(k.J.Str("username") ?? m.U, t))
                            Env.Log("🪪 chưa lưu được mã thiết bị mới xuống đĩa: lần mở sau phải đăng nhập lại");
                    }
                    else { Env.Log("🪪 ALLATEC ID ticket: câu trả lời thiếu mã thiết bị mới"); XoaMa(); }
                    JObj ok = Ok(k.J, m.U);
                    PhDat(ok.Str("username") ?? m.U, ok.Str("ticket"), null);
                    return ok;
                }
                bool xoa;
                JObj tr = Dich(k, "ticket", out xoa);
                if (xoa) { XoaMa(); PhXoa(); }
                return tr;
            }
        }

        /// <summary>
        /// Tells the server only when a token and an allowed base exist, and clears the local token
        /// and session cache whatever the server answers.
        /// </summary>
        static JObj Logout()
        {
            lock (lk)
            {
                Ma m = DocMa();
                if (m != null && Api() != null)
                {
                    JObj goi = new JObj();
                    goi["device_token"] = m.T;
                    Goi("logout", goi);
                }
                XoaMa();
                PhXoa();
            }
            return new JObj { { "ok", true } };
        }

        // Gỡ mã thiết bị bị thay (đổi tài khoản) trên luồng nền, không để luồng gọi chờ lệnh mạng.
        static void BoMaCu(string t)
        {
            new Thread(delegate ()
            {
                // Waiting on lk holds this logout back until the login that started it has
                // returned, and keeps it from overlapping any other token call.
                lock (lk)
                {
                    JObj goi = new JObj();
                    goi["device_token"] = t;
                    Goi("logout", goi);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// On launcher exit, logs out a token that was never written to disk; remembered tokens
        /// stay. It waits at most 3 s for lk and uses a 4 s call timeout. maNho is cleared only if
        /// it still holds the same record, so a token stored in the meantime survives.
        /// </summary>
        public static void KetThuc()
        {
            Ma m;
            lock (maLk) m = maNho;
            if (m == null || !m.Tam || Api() == null) return;
            if (!Monitor.TryEnter(lk, 3000)) return;    // có lệnh mạng đang chạy, thôi tự dọn, kẻo launcher đơ ở cửa sổ
            try
            {
                JObj goi = new JObj();
                goi["device_token"] = m.T;
                Kq k = Goi("logout", goi, 4000);        // tắt launcher không được để cửa sổ chết treo thêm 20 giây
                lock (maLk) { if (maNho == m) maNho = null; }
                PhXoa();
                Env.Log("🪪 tắt launcher: gỡ mã thiết bị không ghi nhớ" + (k.Ma == 200 ? "" : " (chưa nối được trang ID, mã không nằm trên đĩa)"));
            }
            finally { Monitor.Exit(lk); }
        }

        /// <summary>
        /// Opens one of the whitelisted account pages in the default browser through the shell.
        /// With the --tu-kiem flag, or within 1.2 s of the last opening, it returns the URL with mo
        /// false and opens nothing. If the browser fails to start, the reply is ok false with a
        /// message.
        /// </summary>
        static JObj Web(HttpReq q)
        {
            JObj at = DocThan(q);
            string id = at != null ? (at.Str("trang") ?? "") : "";
            string duong;
            if (!WEB.TryGetValue(id, out duong)) return Loi("Trang không hợp lệ.");
            string url = TRANG + duong;
            JObj j = new JObj();
            j["ok"] = true;
            j["url"] = url;
            if (Env.Flag("--tu-kiem")) { j["mo"] = false; Env.Log("🪪 (tự thử) không mở trình duyệt: " + id); return j; }
            if ((DateTime.UtcNow - webT).TotalMilliseconds < 1200) { j["mo"] = false; return j; }
            webT = DateTime.UtcNow;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(url);
                psi.UseShellExecute = true;
                using (Process.Start(psi)) { }
                j["mo"] = true;
            }
            catch (Exception e)
            {
                Env.Log("🪪 không mở được trình duyệt (" + e.GetType().Name + ")");
                j["ok"] = false;
                j["msg"] = "Không mở được trình duyệt. Bạn hãy vào id.allatec.vn bằng trình duyệt.";
            }
            return j;
        }

        /// <summary>
        /// Token and remember files go under Dir when it is set, otherwise under client_pc in
        /// Env.Goc.
        /// </summary>
        static string TokF { get { return Path.Combine(Dir ?? Path.Combine(Env.Goc, "client_pc"), "allatec_id.bin"); } }
        static string NhoF { get { return Path.Combine(Dir ?? Path.Combine(Env.Goc, "client_pc"), "allatec_nho.txt"); } }

        /// <summary>
        /// Remember-me preference backed by NhoF: only a file whose trimmed text is "0" means off,
        /// and a missing or unreadable file means on.
        /// </summary>
        static bool nhoChon
        {
            get
            {
                lock (maLk)
                {
                    if (!nhoDaDoc)
                    {
                        nhoDaDoc = true;
                        try { nhoGiu = !File.Exists(NhoF) || File.ReadAllText(NhoF).Trim() != "0"; } catch { }
                    }
                    return nhoGiu;
                }
            }
            set
            {
                lock (maLk)
                {
                    bool cu = nhoDaDoc ? nhoGiu : (!File.Exists(NhoF) || SafeRead(NhoF) != "0");
                    nhoGiu = value;
                    nhoDaDoc = true;
                    // The write is skipped only when the value is unchanged and the disk already
                    // shows it. On needs no file, but off needs the file. Example: a first choice
                    // of off with no file has cu true, so "0" is written.
                    if (cu == value && (value || File.Exists(NhoF))) return;
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(NhoF));
                        File.WriteAllText(NhoF, value ? "1" : "0");
                    }
                    catch (Exception e) { Env.Log("🪪 không ghi được lựa chọn «Ghi nhớ đăng nhập» (" + e.GetType().Name + ")"); }
                }
            }
        }

        static string SafeRead(string f)
        {
            try { return File.ReadAllText(f).Trim(); } catch { return ""; }
        }

        /// <summary>
        /// Loads the token file once per run, and later calls return the cached record, null
        /// included. The file is decrypted with DPAPI and must hold a token matching MaRe; any
        /// failure deletes it so the user logs in again. Loaded records have Tam false, since only
        /// remembered tokens are ever written.
        /// </summary>
        static Ma DocMa()
        {
            lock (maLk)
            {
                if (maDaDoc) return maNho;
                maDaDoc = true;
                maNho = null;
                try
                {
                    if (!File.Exists(TokF)) return null;
                    byte[] data = Dpapi(File.ReadAllBytes(TokF), false);
                    JObj j = Json.TryParse(Encoding.UTF8.GetString(data)) as JObj;
                    // The decrypted plaintext is cleared right after parsing.
                    Array.Clear(data, 0, data.Length);
                    string t = j != null ? j.Str("t") : null;
                    if (t == null || !MaRe.IsMatch(t)) { Env.Log("🪪 tệp mã thiết bị hỏng: xoá, đăng nhập lại"); XoaTep(); return null; }
                    maNho = new Ma { U = j.Str("u") ?? "", T = t };
                    return maNho;
                }
                catch (Exception e)
                {
                    Env.Log("🪪 không đọc được mã thiết bị (" + e.GetType().Name + "): xoá, đăng nhập lại");
                    XoaTep();
                    return null;
                }
            }
        }

        /// <summary>
        /// Replaces the in-memory token. With nho null, the current record's Tam is kept, so a
        /// rotation from Ticket stays memory-only. A token that is not remembered deletes any file
        /// and still reports success. Otherwise the token is encrypted and written to a .tmp file,
        /// then moved into place by Env.Replace.
        /// </summary>
        static bool GhiMa(string u, string t, bool? nho = null)
        {
            lock (maLk)
            {
                bool tam = nho != null ? !nho.Value : (maNho != null && maNho.Tam);
                maNho = new Ma { U = u ?? "", T = t, Tam = tam };
                maDaDoc = true;
                if (tam) { XoaTep(); return true; }
                try
                {
                    JObj o = new JObj();
                    o["u"] = u ?? "";
                    o["t"] = t;
                    byte[] data = Encoding.UTF8.GetBytes(Json.Dump(o));
                    byte[] enc = Dpapi(data, true);
                    Array.Clear(data, 0, data.Length);
                    Directory.CreateDirectory(Path.GetDirectoryName(TokF));
                    string tmp = TokF + ".tmp";
                    File.WriteAllBytes(tmp, enc);
                    Env.Replace(tmp, TokF);
                    return true;
                }
                catch (Exception e)
                {
                    Env.Log("🪪 không ghi được mã thiết bị (" + e.GetType().Name + ")");
                    return false;
                }
            }
        }

        /// <summary>
        /// maDaDoc stays true, so DocMa does not bring a deleted token back from disk.
        /// </summary>
        static void XoaMa()
        {
            lock (maLk) { maNho = null; maDaDoc = true; XoaTep(); }
        }

        /// <summary>
        /// Also removes a leftover temp file; delete errors are ignored.
        /// </summary>
        static void XoaTep()
        {
            foreach (string f in new string[] { TokF, TokF + ".tmp" })
                try { if (File.Exists(f)) File.Delete(f); } catch { }
        }

        /// <summary>
        /// Layout of the Win32 DATA_BLOB: byte count, then pointer.
        /// </summary>
        struct Blob { public int Cb; public IntPtr Pb; }
        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CryptProtectData(ref Blob dataIn, string descr, IntPtr entropy,
            IntPtr reserved, IntPtr prompt, int flags, ref Blob dataOut);
        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CryptUnprotectData(ref Blob dataIn, IntPtr descr, IntPtr entropy,
            IntPtr reserved, IntPtr prompt, int flags, ref Blob dataOut);
        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr h);

        /// <summary>
        /// Encrypts or decrypts with Windows DPAPI for the current user; 0x1 is
        /// CRYPTPROTECT_UI_FORBIDDEN, so no prompt can appear. The input is pinned during the call.
        /// The system-allocated output is copied to a managed array and released with LocalFree. A
        /// failure throws IOException carrying the Win32 error.
        /// </summary>
        static byte[] Dpapi(byte[] data, bool protect)
        {
            Blob hi = new Blob();
            Blob ho = new Blob();
            GCHandle g = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                hi.Cb = data.Length;
                hi.Pb = g.AddrOfPinnedObject();
                bool ok = protect
                    ? CryptProtectData(ref hi, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x1, ref ho)
                    : CryptUnprotectData(ref hi, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x1, ref ho);
                if (!ok) throw new IOException("DPAPI lỗi " + Marshal.GetLastWin32Error());
                byte[] at = new byte[ho.Cb];
                Marshal.Copy(ho.Pb, at, 0, ho.Cb);
                return at;
            }
            finally
            {
                g.Free();
                if (ho.Pb != IntPtr.Zero) LocalFree(ho.Pb);
            }
        }

        /// <summary>
        /// Resolves the game server host for Ping and caches the answer for five minutes for the
        /// same host. A literal IP is used as it is; otherwise the first IPv4 address is preferred,
        /// then the first address of any family.
        /// </summary>
        static IPAddress PhanGiai(string host)
        {
            lock (pingLk)
            {
                if (pingIp != null && pingHost == host && (DateTime.UtcNow - pingT).TotalMinutes < 5) return pingIp;
            }
            IPAddress ip;
            if (!IPAddress.TryParse(host, out ip))
            {
                ip = null;
                foreach (IPAddress a in Dns.GetHostAddresses(host))
                    if (a.AddressFamily == AddressFamily.InterNetwork) { ip = a; break; }
                    else if (ip == null) ip = a;
                if (ip == null) throw new SocketException((int)SocketError.HostNotFound);
            }
            lock (pingLk) { pingHost = host; pingIp = ip; pingT = DateTime.UtcNow; }
            return ip;
        }

        // Đo thời gian bắt tay TCP tới máy chủ game, chờ tối đa 3 giây.
        public static void Ping(HttpReq q, HttpRes r)
        {
            if (!CungNguon(q)) { r.Send(403, null, "text/plain; charset=utf-8", "Cache-Control", "no-store"); return; }
            JObj j = new JObj();
            try
            {
                Uri u;
                // Only http and https server addresses are timed; u.Port supplies the scheme
                // default (80 or 443) when none is given.
                if (!Uri.TryCreate(Env.Srv ?? "", UriKind.Absolute, out u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
                    throw new FormatException();
                IPAddress ip = PhanGiai(u.DnsSafeHost);
                using (Socket s = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                {
                    s.NoDelay = true;
                    // The stopwatch starts after name resolution, so the figure covers only the
                    // TCP connect.
                    Stopwatch w = Stopwatch.StartNew();
                    IAsyncResult ar = s.BeginConnect(ip, u.Port, null, null);
                    // After 3 s the using block disposes the socket and abandons the pending
                    // connect.
                    if (!ar.AsyncWaitHandle.WaitOne(3000)) throw new TimeoutException();
                    s.EndConnect(ar);
                    w.Stop();
                    j["ok"] = true;
                    j["ms"] = (long)Math.Round(w.Elapsed.TotalMilliseconds);
                }
            }
            catch { j = new JObj(); j["ok"] = false; }
            r.SendJson(j, "Cache-Control", "no-store");
        }
    }
}
