using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace TaldeVan {
  /// <summary>Nguồn tải.
  ///   Nguồn trong máy hoặc trên ổ đĩa mạng dạng \\may\thu-muc: đọc thẳng như đường dẫn thường (SMB).
  ///   Nguồn web: HTTP hoặc HTTPS. Có thể ghi nhiều nguồn theo thứ tự ưu tiên; nguồn lỗi thì thử nguồn
  ///   kế tiếp, và lần sau bắt đầu từ nguồn vừa dùng được.</summary>
  sealed class Src {
    /// <summary>Các nguồn tải theo thứ tự ưu tiên.</summary>
    public readonly List<string> Bases = new List<string>();
    public Src(object cdn) {
      // A single source may be passed instead of a list. It is then wrapped into a one-item list.
      var ds = cdn as List<object> ?? new List<object> { cdn };
      foreach (var o in ds) {
        // Trailing slashes are cut so that joining adds exactly one separator. Blank entries are
        // dropped, so Ok is false when none remain.
        var b = (Convert.ToString(o) ?? "").Trim().TrimEnd('/', '\\');
        if (b.Length > 0) Bases.Add(b);
      }
    }
    public static string UA { get => "TaldeVan/" + Program.VERSION; }
    public const int CHAM_GIAY = 60;                 // độ dài một phút đo tốc độ
    public const int CHAM_BYTE = 256 * 1024;         // số byte tối thiểu phải tải được trong phút đó

    private static readonly Regex Http = new Regex("^https?://", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    public bool Ok { get => Bases.Count > 0; }
    public static bool IsHttp(string b) => Http.IsMatch(b);
    private int i;
    private List<string> Order() {
      var ds = new List<string>();
      // This is a rotated copy that starts at the last source that worked. With three sources and
      // i = 1, the order is 1, 2, 0.
      for (int k = Bases.Count, j = 0; j < k; j++) ds.Add(Bases[(i + j) % k]);
      return ds;
    }

    // Cấu hình chung cho bộ tải của .NET (WebRequest).
    static Src() {
      // .NET Framework allows two connections per host by default, which is too few for parallel
      // downloads from one source.
      ServicePointManager.DefaultConnectionLimit = 16;
      ServicePointManager.Expect100Continue = false;   // một vòng chờ thừa mỗi yêu cầu
      try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
    }
    private static HttpWebRequest Req(string url, int timeoutMs) {
      var q = (HttpWebRequest)WebRequest.Create(url);
      q.UserAgent = UA;
      q.Timeout = timeoutMs;
      // Reads get at least 30 s, so a shorter timeout passed in only bounds the wait for the
      // response.
      q.ReadWriteTimeout = Math.Max(timeoutMs, 30000);
      q.KeepAlive = true;
      q.AutomaticDecompression = DecompressionMethods.None;  // tệp đã nén; nén lại thừa
      q.AllowAutoRedirect = true;
      return q;
    }
    /// <summary>Đường dẫn tới tệp ở nguồn: URL với nguồn web, đường dẫn hệ thống tệp với nguồn ổ đĩa.</summary>
    private static string Join(string b, string rel) =>
      IsHttp(b) ? b + "/" + rel : Path.Combine(b, rel.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>Đọc một tệp nhỏ vào bộ nhớ. Thử lần lượt các nguồn; nguồn đọc được sẽ là nguồn
    ///   bắt đầu ở lần sau.</summary>
    public byte[] Small(string rel, int limit = 4 << 20) {
      Exception last = null;
      var ds = Order();
      for (int k = 0; k < ds.Count; k++) {
        var b = ds[k];
        try {
          byte[] data;
          if (IsHttp(b)) {
            // The timestamp makes each URL unique, so caches along the way cannot answer with an
            // old copy.
            var q = Req(b + "/" + rel + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 20000);
            q.Headers[HttpRequestHeader.CacheControl] = "no-cache";   // không lấy bản cũ trong bộ đệm
            using (var resp = (HttpWebResponse)q.GetResponse())
            using (var st = resp.GetResponseStream()) {
              var m = new MemoryStream();
              var b2 = new byte[65536]; int n;
              while ((n = st.Read(b2, 0, b2.Length)) > 0) {
                m.Write(b2, 0, n);
                // The size is checked while reading, so an oversized body is abandoned after at
                // most limit plus one buffer.
                if (m.Length > limit) throw new NetErr(rel + " lớn bất thường");
              }
              data = m.ToArray();
            }
          } else data = File.ReadAllBytes(Join(b, rel));
          // k counts from the rotated start, so the absolute index is i + k. With three sources, i
          // = 2 and k = 2, the next call starts at 1.
          i = (i + k) % Bases.Count; return data;
        } catch (Exception e) { last = e; Env.Log("đọc " + rel + " ở " + Cut(b) + ": " + Ten(e) + ": " + e.Message); }
      }
      throw new NetErr(LoiMang(last), last);
    }

    static string Cut(string b) => b.Length > 80 ? b.Substring(0, 80) : b;

    /// <summary>Tên ngắn của lỗi để ghi nhật ký.</summary>
    public static string Ten(Exception e) => e is WebException ? "HTTPError" : e.GetType().Name;

    /// <summary>Tải tiếp một tệp về `dst`, nối từ phần đã có. Thử tối đa 8 lần, luân phiên các nguồn.
    ///   rate: giới hạn tốc độ (byte/giây), 0 là không giới hạn.
    ///   stop: cờ dừng; được kiểm tra giữa các lượt đọc và trong lúc chờ. Phần đã tải được giữ
    ///   lại để lần sau tải tiếp.</summary>
    public void Fetch(string rel, string dst, long size, Action<long> tick, double rate = 0, ManualResetEvent stop = null) {
      long have = File.Exists(dst) ? new FileInfo(dst).Length : 0;
      if (have > size) { File.Delete(dst); have = 0; }              // lớn hơn bảng kê: tải lại từ đầu
      if (have > 0) tick(have);                                     // báo phần đã có
      if (have == size) return;                                     // đã xong
      Exception last = null;
      for (int tries = 0; tries < 8; tries++) {
        if (stop != null && stop.WaitOne(0)) throw new NetErr("đã dừng");
        // i does not change inside the loop, so every try walks the same rotation. With two
        // sources, the tries alternate.
        var b = Order()[tries % Bases.Count];                       // lần đầu nguồn ưu tiên, lần sau khác
        try {
          if (!IsHttp(b)) {                                         // máy chủ ổ đĩa mạng đọc thẳng
            using (var r = new FileStream(Join(b, rel), FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var w = new FileStream(dst, FileMode.Append, FileAccess.Write, FileShare.Read)) {
              // Reading starts at the local length and the bytes are appended, so data already on
              // disk is not read again.
              r.Seek(have, SeekOrigin.Begin);
              var buf = new byte[65536]; int n;
              while ((n = r.Read(buf, 0, buf.Length)) > 0) {
                if (stop != null && stop.WaitOne(0)) throw new NetErr("đã dừng");
                w.Write(buf, 0, n); have += n; tick(n);
              }
            }
            if (have == size) return;
            throw new NetErr("tệp nguồn " + rel + " ngắn hơn bảng kê");
          }
          var q = Req(b + "/" + rel, 30000);
          if (have > 0) q.AddRange(have);
          using (var resp = (HttpWebResponse)q.GetResponse()) {
            // A 200 instead of 206 means the range was ignored and the whole file follows.
            // Progress is taken back and have is set to 0 before the file mode is chosen, so the
            // file gets truncated.
            if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent) { tick(-have); have = 0; }
            long cl = resp.ContentLength;
            // ContentLength is -1 when unknown, and then it is not checked. For example, size 1000
            // with 400 bytes on disk expects 600.
            if (cl >= 0 && cl + have != size)                        // khớp bảng kê
              throw new NetErr(string.Format("máy chủ trả {0} byte cho {1}, bảng kê ghi {2}", cl + have, rel, size));
            using (var stm = resp.GetResponseStream())
            using (var f = new FileStream(dst, have > 0 ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.Read)) {
              var buf = new byte[65536]; int n;
              var t0 = DateTime.UtcNow;                       // bắt đầu nhịp đo thông lượng
              var win = t0;                                   // đầu phút đang cân tốc độ
              long got = 0, winGot = 0;                       // byte kể từ t0: byte trong phút này
              while (true) {
                // kiểm tra cờ dừng giữa mỗi lượt đọc
                if (stop != null && stop.WaitOne(0)) throw new NetErr("đã dừng");
                int n2 = stm.Read(buf, 0, buf.Length);
                if (n2 <= 0) break;
                f.Write(buf, 0, n2);
                have += n2; tick(n2);
                var now0 = DateTime.UtcNow;
                winGot += n2; got += n2;
                // Less than 256 KiB in one minute aborts this attempt. The partial file stays, and
                // the next try moves to another source. Under a rate cap that allows less, half of
                // what the cap allows in a minute is enough.
                if ((now0 - win).TotalSeconds >= CHAM_GIAY) {          // hết một phút: xét tốc độ
                  if (winGot < (rate > 0 ? Math.Min(CHAM_BYTE, rate * CHAM_GIAY / 2) : CHAM_BYTE)) throw new NetErr("Tải quá chậm, đang nối lại");   // nguồn nghẽn: đi nối lại nguồn khác
                  win = now0; winGot = 0;                              // phút sau tính lại từ đầu
                }
                if (rate > 0) {                                      // giới hạn tốc độ tải
                  // This is the time still owed under the cap. At 1,000,000 B/s, 3,000,000 bytes
                  // after 2 s gives 1 s of waiting. Each wait lasts at most 2 s.
                  var due = got / rate - (now0 - t0).TotalSeconds;
                  if (due > 0) {
                    int ms = (int)(Math.Min(due, 2) * 1000);
                    if (stop != null) { if (stop.WaitOne(ms)) throw new NetErr("đã dừng"); }
                    else Thread.Sleep(ms);
                  }
                }
              }
            }
          }
          // tries indexes the same rotation, so i + tries is the source that finished.
          if (have >= size) { if (tries > 0) i = (i + tries) % Bases.Count; return; }   // lần sau bắt đầu từ nguồn này
          last = new NetErr("Kết nối đóng khi chưa tải xong");
        } catch (WebException e) {
          last = e;
          var r = e.Response as HttpWebResponse;
          // máy chủ trả 416: phần tải dở không khớp tệp trên máy chủ: xóa để tải lại từ đầu
          if (r != null && r.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            { try { File.Delete(dst); } catch { } }
          if (e.Response != null) e.Response.Close();
        } catch (Exception e) { last = e; }
        // A stop is passed on at once, with no log entry and no further tries.
        if (last is NetErr && last.Message == "đã dừng") throw last;
        Env.Log(string.Format("tải {0} ({1}) lần {2}: {3}: {4}", rel, Cut(b), tries + 1, Ten(last), last.Message));
        // The waits are 1, 2, 4, 8, 16 and then 20 s. A wait also runs after the last try, before
        // the error is thrown.
        int waitMs = (int)Math.Min(Math.Pow(2, tries), 20) * 1000;
        if (stop != null) { if (stop.WaitOne(waitMs)) throw new NetErr("đã dừng"); }
        else Thread.Sleep(waitMs);
        // have can differ from the disk, for example after a 416 deletes the file, or after a size
        // mismatch is thrown once have was reset but before the file was truncated.
        long now = File.Exists(dst) ? new FileInfo(dst).Length : 0;    // đồng bộ với phần đã ghi trên đĩa
        if (now != have) tick(now - have);
        have = now;
      }
      throw new NetErr(LoiMang(last), last);
    }

    /// <summary>Đọc một đoạn dài `ln` byte từ vị trí `off` của tệp ở nguồn.</summary>
    public byte[] Range(string rel, long off, int ln, int timeoutMs = 20000) {
      Exception last = null;
      var ds = Order();
      for (int tries = 0; tries < 4; tries++) {
        var b = ds[tries % ds.Count];
        try {
          if (!IsHttp(b)) {                                          // máy chủ ổ đĩa mạng: Seek thẳng
            using (var r = new FileStream(Join(b, rel), FileMode.Open, FileAccess.Read, FileShare.Read)) {
              r.Seek(off, SeekOrigin.Begin);
              var box = new byte[ln]; int got = 0, n;
              while (got < ln && (n = r.Read(box, got, ln - got)) > 0) got += n;
              if (got != ln) throw new NetErr("tệp nguồn ngắn hơn bảng kê");
              return box;
            }
          }
          var q = Req(b + "/" + rel, timeoutMs);
          // The range end is inclusive: off = 100 and ln = 10 ask for bytes 100 to 109.
          q.AddRange(off, off + ln - 1L);
          using (var resp = (HttpWebResponse)q.GetResponse()) {
            // Any other status means the whole file would follow, so the request is aborted
            // instead of read.
            if (resp.StatusCode != HttpStatusCode.PartialContent) { q.Abort(); throw new NetErr(string.Format("máy chủ tải trả mã {0} cho yêu cầu một đoạn", (int)resp.StatusCode)); }
            using (var st = resp.GetResponseStream()) {
              var box = new byte[ln]; int got = 0, n;
              while (got < ln && (n = st.Read(box, got, ln - got)) > 0) got += n;
              if (got != ln) throw new NetErr(string.Format("nhận {0} byte, cần {1}", got, ln));
              return box;
            }
          }
        } catch (WebException e) {
          last = e;
          if (e.Response != null) e.Response.Close();
        } catch (Exception e) { last = e; }
        Thread.Sleep(250 * (tries + 1));                             // nghỉ ngắn giữa các nguồn
      }
      throw new NetErr(LoiMang(last), last);
    }

    /// <summary>Quy lỗi kỹ thuật ra câu cho người dùng: mã HTTP, lỗi kết nối, TLS/chứng chỉ, proxy.
    ///   Không trả về thông báo lỗi thô.</summary>
    public static string LoiMang(Exception e) {
      if (e == null) return "Không nối được máy chủ tải.";
      if (e is NetErr) return e.Message;                  // lời đã viết sẵn cho người dùng
      var we = e as WebException;
      if (we != null) {
        var r = we.Response as HttpWebResponse;
        if (r != null) {
          int code = (int)r.StatusCode;
          if (code == 404 || code == 403)
            return "Máy chủ tải chưa có dữ liệu này (mã " + code + "). Có thể bản mới đang được đưa lên, thử lại sau ít phút.";
          if (code >= 500) return "Máy chủ tải đang bận (mã " + code + ").";
          return "Máy chủ tải trả lỗi (mã " + code + ").";
        }
        switch (we.Status) {
          case WebExceptionStatus.NameResolutionFailure: return "Không tìm thấy máy chủ tải. Kiểm tra kết nối Internet.";
          case WebExceptionStatus.TrustFailure:
          case WebExceptionStatus.SecureChannelFailure: return "Kết nối an toàn tới máy chủ tải bị lỗi. Kiểm tra ngày giờ của máy, phần mềm diệt virus hoặc proxy.";
          case WebExceptionStatus.Timeout: return "Máy chủ tải không trả lời (hết thời gian chờ).";
          case WebExceptionStatus.ReceiveFailure:
          case WebExceptionStatus.SendFailure:
          case WebExceptionStatus.ConnectionClosed:
          case WebExceptionStatus.KeepAliveFailure: return "Kết nối bị ngắt giữa chừng.";
          case WebExceptionStatus.ConnectFailure: return "Máy chủ tải từ chối kết nối.";
          default:
            if (we.InnerException is IOException) return "Kết nối bị ngắt giữa chừng.";
            return "Không nối được máy chủ tải (" + we.Status + ").";
        }
      }
      // A timeout while reading the response stream arrives as an IOException and is told apart
      // only by its message text.
      if (e is IOException && e.Message.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0)   // ReadTimeout
        return "Máy chủ tải không trả lời (hết thời gian chờ).";
      if (e is IOException) return "Kết nối bị ngắt giữa chừng.";
      return "Không nối được máy chủ tải (" + e.GetType().Name + ").";  // an toàn: không bao giờ hiện message thô
    }
  }

  /// <summary>Báo lỗi đã viết hoàn chỉnh cho người dùng: thông báo hiện nguyên văn, không thêm tiền tố.</summary>
  sealed class UserErr : Exception { public UserErr(string m) : base(m) { } }
}
