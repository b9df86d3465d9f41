/*
 * Keeps the list of games the launcher offers: one installed game with a fixed id, followed by the
 * web games from the games block of latest.json. NhanLatest swaps in a freshly built list under a
 * lock, and DanhSach and Web read it under the same lock, so readers never see a half-built list.
 * Vao records the id and origin of the game being entered. KiemMayChu probes a game's server with
 * a plain TCP connect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;

namespace TaldeVan
{
    // Các game mở từ launcher: game cài trên máy ("hutt-ttg") và game web của khối games trong latest.json.
    internal static class Games
    {
        public const string CAI = "hutt-ttg";
        private static readonly object lk = new object();
        /// <summary>
        /// The list is built outside the lock and then replaced whole; it is never modified in
        /// place.
        /// </summary>
        private static List<JObj> web = new List<JObj>();
        /// <summary>
        /// volatile, so other threads read the most recent values written by Vao.
        /// </summary>
        public static volatile string VaoId;
        public static volatile string VaoOrigin;

        // Nhận khối games của latest.json (danh sách game web); thiếu khối thì giữ danh sách cũ.
        public static void NhanLatest(JObj latest)
        {
            // A missing or non-array games key returns early and keeps the old list. An empty
            // array clears the list.
            var ds = latest.Arr("games");
            if (ds == null) return;
            var moi = new List<JObj>();
            foreach (object o in ds)
            {
                // A non-object element throws InvalidCastException here, before web is reassigned,
                // so the old list stays.
                var g = (JObj)o;
                string id = g.Str("id");
                // Entries with no id, or with the installed game's id, are dropped, so that id
                // always refers to the installed game.
                if (string.IsNullOrEmpty(id) || id == CAI) continue;
                moi.Add(g);
            }
            lock (lk) web = moi;
        }

        public static List<object> DanhSach()
        {
            // The installed game is always first, always shown and never locked.
            var ds = new List<object>
            {
                new JObj { ["id"] = CAI, ["ten"] = "Hồi Ức Thiên Tuyệt - Tân Thế Giới", ["web"] = false, ["da_cai"] = Env.DaCai, ["hien"] = true, ["khoa"] = false }
            };
            lock (lk)
                foreach (var g in web)
                {
                    // Web games whose hien is falsy or missing are left out. khoa is reduced to a
                    // strict boolean, and ten falls back to the id.
                    if (!g.Truthy("hien")) continue;
                    ds.Add(new JObj { ["id"] = g.Str("id"), ["ten"] = g.Str("ten") ?? g.Str("id"), ["web"] = true,
                                      ["url"] = g.Str("url"), ["hien"] = true, ["khoa"] = g.Truthy("khoa") });
                }
            return ds;
        }

        public static JObj Web(string id)
        {
            lock (lk) foreach (var g in web) if (g.Str("id") == id) return g;
            return null;
        }

        public static void Vao(JObj game)
        {
            VaoId = game.Str("id");
            string o = Origin(game.Str("url"));
            // An empty origin (missing, relative or non-http url) is stored as null.
            VaoOrigin = o.Length > 0 ? o : null;
        }

        // "scheme://host[:port]" của địa chỉ http(s) tuyệt đối; còn lại "".
        public static string Origin(string url)
        {
            Uri u;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out u)) return "";
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return "";
            return u.Scheme + "://" + u.Authority;
        }

        // Soát máy chủ của một game: nối TCP tới máy chủ game (game cài) hoặc địa chỉ của game web, chờ tối đa 3 s.
        public static JObj KiemMayChu(string id)
        {
            var o = new JObj { ["game"] = id };
            string dia;
            // An empty id and the installed game's id both probe Env.Srv.
            if (id.Length == 0 || id == CAI) dia = Env.Srv;
            else
            {
                var g = Web(id);
                if (g == null) { o["ok"] = false; o["loi"] = "không có game này"; return o; }
                dia = g.Str("url");
            }
            Uri u;
            if (string.IsNullOrEmpty(dia) || !Uri.TryCreate(dia, UriKind.Absolute, out u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
            { o["ok"] = false; o["loi"] = "chưa có địa chỉ máy chủ"; return o; }
            try
            {
                using (var c = new TcpClient())
                {
                    var w = Stopwatch.StartNew();
                    // u.Port is the explicit port or the scheme default, 80 or 443. Only the TCP
                    // connection is tried; no HTTP request is sent.
                    var ar = c.BeginConnect(u.DnsSafeHost, u.Port, null, null);
                    // On timeout, the TimeoutException goes to the catch below and the using block
                    // disposes the client.
                    if (!ar.AsyncWaitHandle.WaitOne(3000)) throw new TimeoutException();
                    c.EndConnect(ar);
                    o["ok"] = true;
                    // ms is the time since just before the connect started, rounded to whole
                    // milliseconds.
                    o["ms"] = (long)Math.Round(w.Elapsed.TotalMilliseconds);
                }
            }
            catch (Exception e) { o["ok"] = false; o["loi"] = "máy chủ không trả lời (" + e.GetType().Name + ")"; }
            return o;
        }
    }
}
