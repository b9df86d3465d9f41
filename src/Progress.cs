/*
 * Adds up byte counts from any thread under one lock, recomputes a smoothed speed at most every
 * half second, and passes percent, totals, speed and remaining seconds to St.Set on every Tick.
 */
using System;

namespace TaldeVan {
  /// <summary>Thanh tiến độ tổng: cộng byte từ mọi luồng, nhịp tốc độ giãn 0.5s.</summary>
  sealed class Progress {
    private readonly long total;
    private long done;
    private readonly string label;
    private double speed;
    private DateTime markT;
    private long markN;
    private readonly object lk = new object();
    public Progress(long total, string label) {
      // A total of at least 1 keeps the percent division from dividing by zero.
      this.total = Math.Max(total, 1);
      this.label = label;
      markT = DateTime.UtcNow;
    }
    public void Tick(long n) {
      lock (lk) {
        done += n;
        var now = DateTime.UtcNow;
        var dt = (now - markT).TotalSeconds;
        if (dt >= 0.5) {
          double inst = (done - markN) / dt;
          // The first sample is taken as is, then blended: 1000 before and 2000 now gives 1400.
          speed = speed > 0 ? 0.6 * speed + 0.4 * inst : inst;
          markT = now; markN = done;
        }
        St.Set("chu", label, "pt", Math.Min(100.0, 100.0 * done / total), "da", done, "tong", total,
          "toc", (long)speed, "con", speed > 1 ? (long)((total - done) / speed) : 0L);
      }
    }
  }
}
