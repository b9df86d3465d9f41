/*
 * A small HTTP/1.1 server that listens only on loopback and is built on raw sockets.
 * HttpServer.Start binds the first free port from a fixed list of candidates and runs an accept
 * loop on a background thread, and each connection then gets its own thread. Serve reads the
 * request line, the headers and a Content-Length body through Reader into an HttpReq. It then
 * calls the shared Handler with an HttpRes, whose output passes through a BufferedStream that is
 * flushed after every request. Res loads embedded assembly resources once and caches the results,
 * including misses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace TaldeVan
{
    // HTTP/1.1 rút gọn cho 127.0.0.1: nghe vòng lặp thuần .NET.

    internal sealed class HttpReq
    {
        /// <summary>
        /// Serve splits Path and Query from Target at the first '?', and it always overwrites
        /// Version with the value from the request line.
        /// </summary>
        public string Method = "", Target = "", Path = "", Query = "", Version = "HTTP/1.1";
        /// <summary>
        /// Header names match case-insensitively, and Serve assigns by key, so a repeated header
        /// keeps only its last value.
        /// </summary>
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body;

        /// <summary>
        /// Returns null when the header is absent, so callers can supply a default with ??, as
        /// Serve does for Content-Length and Connection.
        /// </summary>
        public string Header(string k) { string v; return Headers.TryGetValue(k, out v) ? v : null; }

        // Trả null nếu không có tham số.
        public string Q(string key)
        {
            // Pairs are scanned in order and the first one whose decoded name equals key wins. '+'
            // becomes a space before percent-decoding, so "a+b=x%20y" matches key "a b" and gives
            // "x y". Empty segments from "&&" are skipped.
            foreach (var seg in Query.Split('&'))
            {
                if (seg.Length == 0) continue;
                int i = seg.IndexOf('=');
                if (Uri.UnescapeDataString((i < 0 ? seg : seg.Substring(0, i)).Replace('+', ' ')) != key) continue;
                // A bare name with no '=' yields "", so "?flag" can be told apart from an absent
                // key, which yields null.
                return i < 0 ? "" : Uri.UnescapeDataString(seg.Substring(i + 1).Replace('+', ' '));
            }
            return null;
        }
    }

    internal sealed class HttpRes
    {
        /// <summary>
        /// This is the stream Serve buffers; a HEAD response still writes its headers to it.
        /// </summary>
        readonly Stream s;
        readonly bool head;
        /// <summary>
        /// Serve sets this before calling the handler. Start reads it to emit Connection: close,
        /// and Serve reads it again to end the connection loop.
        /// </summary>
        public bool Close;
        /// <summary>
        /// Set once headers are written. If the handler never starts a response, Serve ends the
        /// connection instead of reading the next request.
        /// </summary>
        public bool Started;

        public HttpRes(Stream s, bool head) { this.s = s; this.head = head; }
        public Stream Body { get { return s; } }
        public bool IsHead { get { return head; } }

        static string Reason(int c)
        {
            switch (c) {
                case 200: return "OK";
                case 206: return "Partial Content";
                case 302: return "Found";
                case 304: return "Not Modified";
                case 400: return "Bad Request";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 416: return "Requested Range Not Satisfiable";
                case 500: return "Internal Server Error";
                case 502: return "Bad Gateway";
                case 503: return "Service Unavailable";
                // A code with no listed phrase falls back to its HttpStatusCode name, so 201 gives
                // "Created"; a number with no enum member prints as its digits.
                default: return ((HttpStatusCode)c).ToString();
            }
        }

        /// <summary>
        /// Writes the status line, fixed Server and Date headers, the caller's headers verbatim,
        /// then the defaults. It must run exactly once per response and before any body bytes.
        /// </summary>
        public void Start(int code, IList<KeyValuePair<string, string>> headers)
        {
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(code).Append(' ').Append(Reason(code)).Append("\r\n");
            sb.Append("Server: FennetiaClient\r\n");
            sb.Append("Date: ").Append(DateTime.UtcNow.ToString("r")).Append("\r\n");
            bool isDoc = false, isJson = false, hasFrame = false, hasMime = false;
            foreach (var kv in headers)
            {
                sb.Append(kv.Key).Append(": ").Append(kv.Value).Append("\r\n");
                if (string.Equals(kv.Key, "Content-Type", StringComparison.OrdinalIgnoreCase) && kv.Value != null)
                {
                    // When several Content-Type headers are given, only the last one decides isDoc
                    // and isJson.
                    isDoc = kv.Value.StartsWith("text/html", StringComparison.OrdinalIgnoreCase);
                    isJson = kv.Value.StartsWith("application/json", StringComparison.OrdinalIgnoreCase);
                }
                else if (string.Equals(kv.Key, "X-Frame-Options", StringComparison.OrdinalIgnoreCase)) hasFrame = true;
                else if (string.Equals(kv.Key, "X-Content-Type-Options", StringComparison.OrdinalIgnoreCase)) hasMime = true;
            }
            // The framing headers are added only to HTML responses that did not set
            // X-Frame-Options. nosniff goes on HTML and JSON unless the caller already set
            // X-Content-Type-Options.
            if (isDoc && !hasFrame) sb.Append(KHUNG);
            if ((isDoc || isJson) && !hasMime) sb.Append("X-Content-Type-Options: nosniff\r\n");
            if (Close) sb.Append("Connection: close\r\n");
            sb.Append("\r\n");
            byte[] h = Encoding.UTF8.GetBytes(sb.ToString());
            // This only fills the buffered stream; nothing reaches the socket until Serve flushes.
            s.Write(h, 0, h.Length);
            Started = true;
        }

        // Hàng phòng thủ cho giao diện: chặn bọc iframe.
        public const string KHUNG =
            "X-Frame-Options: SAMEORIGIN\r\n" +
            "Content-Security-Policy: frame-ancestors 'self'\r\n";

        /// <summary>
        /// extra is a flat name/value list: ("Cache-Control", "no-cache") adds one header, and an
        /// odd trailing element is dropped. For HEAD, Content-Length still states the full body
        /// length, but the body is not written.
        /// </summary>
        public void Send(int code, byte[] body, string ct = "text/plain; charset=utf-8", params string[] extra)
        {
            if (body == null) body = new byte[0];
            var hs = new List<KeyValuePair<string, string>>();
            hs.Add(new KeyValuePair<string, string>("Content-Type", ct));
            hs.Add(new KeyValuePair<string, string>("Content-Length", body.Length.ToString()));
            for (int i = 0; i + 1 < extra.Length; i += 2) hs.Add(new KeyValuePair<string, string>(extra[i], extra[i + 1]));
            Start(code, hs);
            if (!head && body.Length != 0) s.Write(body, 0, body.Length);
        }

        public void SendJson(object o, params string[] extra)
        {
            // The status is always 200, whatever the object contains.
            Send(200, Encoding.UTF8.GetBytes(Json.Dump(o, false)), "application/json", extra);
        }
    }

    internal sealed class HttpServer
    {
        TcpListener l;
        public int Port;
        public Action<HttpReq, HttpRes> Handler;

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool SetHandleInformation(IntPtr h, uint mask, uint flags);

        // Nếu ứng dụng con bị bỏ rơi giữ một bản sao của socket (chính nó cũng là tiến trình
        // không tin cậy), một cổng nội bộ sẽ bị kẹt sống sau khi SOLVONO đã tắt.
        static void KhongTruyen(Socket s)
        {
            // Any failure of the native call is swallowed, so the socket still works unchanged
            // when the call is unavailable.
            try { SetHandleInformation(s.Handle, 0x1, 0); } catch {}
        }

        /// <summary>
        /// Candidates are basePort, then basePort+10 through basePort+29. For 8000 that is 8000 and
        /// 8010–8029, 21 ports in all. A failed bind closes its listener and tries the next port,
        /// and the method throws once every port fails.
        /// </summary>
        public static HttpServer Start(int basePort, Action<HttpReq, HttpRes> handler)
        {
            var tried = new List<int> { basePort };
            for (int p = basePort + 10; p < basePort + 30; p++) tried.Add(p);
            foreach (int p in tried)
            {
                TcpListener l = null;
                try
                {
                    l = new TcpListener(IPAddress.Loopback, p);
                    l.Server.SetSocketOption(SocketOptionLevel.Socket,
                                             SocketOptionName.ExclusiveAddressUse, true);
                    l.Start(256);
                    KhongTruyen(l.Server);
                    var h = new HttpServer { l = l, Port = p, Handler = handler };
                    new Thread(h.Loop) { IsBackground = true, Name = "may-chu-noi-bo" }.Start();
                    return h;
                }
                catch (SocketException) { if (l != null) l.Server.Close(); }
            }
            throw new InvalidOperationException("không mở được cổng nội bộ");
        }

        void Loop()
        {
            while (true)
            {
                TcpClient c;
                // The loop ends only when the listener is disposed; any other socket error during
                // accept is skipped and accepting continues.
                try { c = l.AcceptTcpClient(); }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { continue; }
                KhongTruyen(c.Client);
                // One background thread per connection, so open connections never keep the process
                // alive.
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Line and body reads share one 16 KB buffer, so body bytes already pulled in while
        /// reading the headers are not lost. Every read on a connection must therefore go through
        /// the same Reader.
        /// </summary>
        sealed class Reader
        {
            private readonly Stream s;
            private readonly byte[] buf = new byte[16384];
            private int pos, len;
            public Reader(Stream s) { this.s = s; }
            int Fill() { pos = 0; len = s.Read(buf, 0, buf.Length); return len; }
            public string Line()
            {
                var b = new List<byte>(128);
                while (true)
                {
                    // At end of stream, returns the partial line if any bytes were read, or null
                    // if none were.
                    if (pos >= len && Fill() <= 0) return b.Count == 0 ? null : Encoding.UTF8.GetString(b.ToArray());
                    byte c = buf[pos++];
                    if (c == (byte)'\n')
                    {
                        // Accepts both LF and CRLF endings, and strips only one trailing CR.
                        if (b.Count > 0 && b[b.Count - 1] == (byte)'\r') b.RemoveAt(b.Count - 1);
                        return Encoding.UTF8.GetString(b.ToArray());
                    }
                    b.Add(c);
                    // Caps a single line at 65536 bytes, so a peer cannot grow the list without
                    // limit.
                    if (b.Count > 65536) throw new IOException("dòng đầu quá dài");
                }
            }
            public byte[] Bytes(int n)
            {
                var o = new byte[n];
                int got = 0;
                while (got < n)
                {
                    // Throws if the stream ends before n bytes arrive.
                    if (pos >= len && Fill() <= 0) throw new IOException("thân yêu cầu cụt");
                    int take = Math.Min(n - got, len - pos);
                    Buffer.BlockCopy(buf, pos, o, got, take);
                    pos += take; got += take;
                }
                return o;
            }
        }

        void Serve(TcpClient c)
        {
            try
            {
                c.NoDelay = true;
                // These 60-second limits surface as IOException, which is caught silently below,
                // so an idle connection just closes.
                c.ReceiveTimeout = 60000;
                c.SendTimeout = 60000;
                using (c)
                using (var ns = c.GetStream())
                {
                    var r = new Reader(ns);
                    // Responses go through a 64 KB buffer, while reads go through Reader directly
                    // on ns.
                    var bs = new BufferedStream(ns, 65536);
                    while (true)
                    {
                        string line = r.Line();
                        if (line == null) return;              // đóng kết nối
                        if (line.Length == 0) continue;        // bỏ dòng CRLF thừa
                        var p = line.Split(new char[] { ' ' });
                        // A request line with fewer than three space-separated parts drops the
                        // connection without a response.
                        if (p.Length < 3) return;
                        var req = new HttpReq { Method = p[0].ToUpperInvariant(), Target = p[1], Version = p[2] };
                        int qi = req.Target.IndexOf('?');
                        req.Path = qi < 0 ? req.Target : req.Target.Substring(0, qi);
                        req.Query = qi < 0 ? "" : req.Target.Substring(qi + 1);
                        // A header line with no colon, or with a colon at position 0, is ignored;
                        // the loop stops at the blank line.
                        string h; while ((h = r.Line()) != null && h.Length > 0) { int i = h.IndexOf(':'); if (i > 0) req.Headers[h.Substring(0, i).Trim()] = h.Substring(i + 1).Trim(); }
                        // The stream ended before the blank line, so there is no complete request
                        // to answer.
                        if (h == null) return;
                        // A missing or unparseable Content-Length means no body. A value above 64
                        // << 20 (67,108,864) closes the connection without a response.
                        long cl; if (long.TryParse(req.Header("Content-Length") ?? "0", out cl) && cl > 0) { if (cl > (64 << 20)) return; req.Body = r.Bytes((int)cl); }
                        string conn = (req.Header("Connection") ?? "").ToLowerInvariant();
                        var res = new HttpRes(bs, req.Method == "HEAD");
                        // An HTTP/1.0 request closes unless it says exactly "keep-alive"; HTTP/1.1
                        // closes only on exactly "close". A list value such as "keep-alive,
                        // Upgrade" matches neither.
                        res.Close = conn == "close" || (req.Version == "HTTP/1.0" && conn != "keep-alive");
                        Handler(req, res);
                        // Flushing after every handler means each response is fully sent before
                        // the next request on the connection is read.
                        bs.Flush();
                        if (res.Close || !res.Started) break;
                    }
                }
            }
            catch (IOException) {}
            catch (SocketException) {}
            catch (ObjectDisposedException) {}
            catch (Exception e) { Env.Log("máy chủ nội bộ: " + e.GetType().Name + ": " + e.Message); }
        }

    }

    internal static class Res
    {
        /// <summary>
        /// Lookups are serialized by the lock. A null is stored for a missing name, so later calls
        /// skip the assembly search, and every caller receives the same array instance.
        /// </summary>
        static readonly Dictionary<string, byte[]> cache = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        public static byte[] Get(string name)
        {
            lock (cache)
            {
                byte[] d;
                if (cache.TryGetValue(name, out d)) return d;
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    if (s == null) { cache[name] = null; return null; }
                    d = new byte[s.Length]; int off = 0;
                    // Stream.Read may return fewer bytes than asked for, hence the loop. If the
                    // stream ends early, the loop stops and the remaining bytes stay zero.
                    while (off < d.Length) { int k = s.Read(d, off, d.Length - off); if (k <= 0) break; off += k; }
                }
                cache[name] = d;
                return d;
            }
        }
    }
}
