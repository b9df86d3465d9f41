using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TaldeVan
{
    internal sealed class MainUi : IUi
    {
        private readonly LForm form;
        private readonly WebView2 wv;
        private readonly string prof, loaderDir, url;
        private readonly bool test;
        private readonly double testSecs;
        private CoreWebView2Environment env;
        private readonly Icon gameIco;
        private int gameMuc = -1;                 // mức đang ở (-1 = launcher)
        private bool toan;                        // đang toàn màn hình
        private JObj vaoGame;                     // game đang vào (tên + icon cửa sổ)
        // Vùng kéo cửa sổ: CSS app-region cho lớp .pywebview-drag-region (nút, liên kết, ô nhập thì không kéo)
        private const string KEO_JS =
            "(()=>{const add=()=>{if(document.getElementById('nh-keo'))return;" +
            "const s=document.createElement('style');s.id='nh-keo';" +
            "s.textContent='.pywebview-drag-region{app-region:drag;-webkit-app-region:drag}" +
            ".pywebview-drag-region button,.pywebview-drag-region a,.pywebview-drag-region input" +
            "{app-region:no-drag;-webkit-app-region:no-drag}';" +
            "(document.head||document.documentElement).appendChild(s);};" +
            "if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',add);else add();})();";

        // Alt + Enter trong trang chơi: báo máy chủ nội bộ đổi toàn màn hình
        private const string TOAN_JS =
            "(()=>{if(!location.pathname.endsWith('/play.html'))return;" +
            "addEventListener('keydown',e=>{" +
            "if(e.altKey&&!e.ctrlKey&&!e.shiftKey&&!e.metaKey&&(e.key==='Enter'||e.code==='Enter'||e.code==='NumpadEnter')){" +
            "e.preventDefault();e.stopImmediatePropagation();" +
            "if(!e.repeat)fetch('/__nh/cua?lam=toan_doi',{method:'POST',cache:'no-store'}).catch(()=>{});}},true);})();";

        // Card đồ hoạ của MÁY (WMI) và card vẽ thực tế của GAME (renderer WebGL)
        private static volatile string cardVe;
        private static volatile List<object> cardMay;
        public static string CardVe { get { return cardVe; } }
        public static List<object> CardMay { get { return cardMay; } }

        private static Icon IconRes(string name)
        {
            byte[] b = Res.Get(name);
            if (b == null) return null;
            try { return new Icon(new MemoryStream(b)); } catch { return null; }
        }

        [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(Point pt, uint flags);
        [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(IntPtr mon, int type, out uint dx, out uint dy);
        [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool AdjustWindowRectExForDpi(ref RECT r, uint style, bool menu, uint exStyle, uint dpi);

        private static double Scale(Rectangle wa)
        {
            try
            {
                uint dx, dy;
                // Flag 2 picks the nearest monitor, and type 0 asks for effective DPI. The call
                // returns an HRESULT, where 0 means success. Any failure, including a missing
                // shcore.dll, falls back to system DPI.
                if (GetDpiForMonitor(MonitorFromPoint(new Point(wa.X + wa.Width / 2, wa.Y + wa.Height / 2), 2), 0, out dx, out dy) == 0 && dx > 0)
                    return dx / 96.0;
            }
            catch { }
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 96.0;
        }

        private static Size LauncherSize(Rectangle wa)
        {
            double s = Scale(wa);
            double lw = wa.Width / s, lh = wa.Height / s;
            // Width is the larger of 92 % of the screen capped at 1200 and the screen minus 16
            // capped at 960. At 1920 wide this gives 1200; at 1024 wide it gives 960 (942 vs 960).
            double w = Math.Max(Math.Min(1200, lw * 0.92), Math.Min(960, lw - 16));
            double h = Math.Max(Math.Min(720, lh * 0.92), Math.Min(580, lh - 16));
            // The sizes are computed in logical units and converted back to pixels here.
            return new Size((int)(w * s), (int)(h * s));
        }

        // Tỉ lệ hiện tại của CỬA SỔ (máy không có GetDpiForWindow: theo màn chứa cửa sổ)
        private double WinScale()
        {
            // On systems without GetDpiForWindow, the scale is taken from the monitor that holds
            // the form.
            try { uint d = GetDpiForWindow(form.Handle); if (d > 0) return d / 96.0; } catch (EntryPointNotFoundException) { }
            return Scale(Screen.FromControl(form).WorkingArea);
        }

        // Khung ngoài của cửa sổ game ở tỉ lệ này, đo bằng AdjustWindowRectExForDpi;
        // máy không có hàm đó: đoán (6, 29) nhân tỉ lệ
        private static Size KhungGame(double s)
        {
            try
            {
                RECT r = new RECT();                                 // (0,0,0,0)
                // Starting from an all-zero rect, the result is the frame alone, with negative
                // left/top and positive right/bottom. The DPI is the scale rounded: s = 1.25 gives
                // 120.
                if (AdjustWindowRectExForDpi(ref r, 0x00CA0000u /* WS_CAPTION | WS_SYSMENU | WS_MINIMIZEBOX */, false, 0, (uint)Math.Round(s * 96.0)))
                    return new Size(r.R - r.L, r.B - r.T);
            }
            catch (EntryPointNotFoundException) { }
            // This is the fallback when the function is not exported. At s = 1.5 it gives 9 × 44.
            return new Size((int)Math.Round(6 * s), (int)Math.Round(29 * s));
        }

        // Vùng game rút gọn để khung ngoài của cửa sổ VỪA màn hình ở tỉ lệ này
        private static Size VungGame(int muc, double s, Rectangle wa)
        {
            Size k = KhungGame(s);
            double w = Env.MUC[muc][0] * s, h = Env.MUC[muc][1] * s;
            // f is at most 1, so a level is only ever shrunk to fit, keeping its aspect ratio. For
            // a 1600 × 900 level at s = 1.25 (2000 × 1125) in a 1920 × 1040 work area with an 8 ×
            // 31 frame, f = min(0.956, 0.897) = 0.897, giving 1794 × 1009.
            double f = Math.Min(1.0, Math.Min((wa.Width - k.Width) / w, (wa.Height - k.Height) / h));
            // When the work area is no bigger than the frame, f is zero or negative, and the full
            // unscaled size is used instead.
            if (f <= 0) f = 1;
            return new Size((int)Math.Round(w * f), (int)Math.Round(h * f));
        }

        // Tham số của chế độ toàn màn hình
        internal struct Toan
        {
            /// <summary>
            /// Nen is the base level, Lon the largest fitting level, and W × H its logical size. Wp
            /// × Hp is the screen in pixels.
            /// </summary>
            public int Nen, Lon, W, H, Wp, Hp;
            public double Z, Pr, Phong;
        }
        // Chọn nền: mức chuẩn to nhất vừa vùng làm việc ở tỉ lệ hiện tại (hoặc mức muốn nếu nhỏ hơn);
        // Z = trang phóng để khung chuẩn phủ màn, Pr = tỉ lệ vẽ (tỉ lệ màn, trần 1.5, bù theo diện tích)
        private int toanNen = -1;   // mức chuẩn nhớ trong cấu hình, -1 = theo màn
        private static Toan ToanMan(Screen scr, double s, int nenMuon = -1)
        {
            Rectangle wa = scr.WorkingArea;
            Size k = KhungGame(s);
            int n = 0;
            var cac = Env.MUC;
            for (int m = 0; m < cac.Length; m++)
                if (Math.Round(cac[m][0] * s) + k.Width <= wa.Width && Math.Round(cac[m][1] * s) + k.Height <= wa.Height) n = m;
            // A requested base level is capped at the largest one that fits at this scale.
            int nen = nenMuon >= 0 ? Math.Min(nenMuon, n) : n;
            int lon = n;
            Rectangle sb = scr.Bounds;
            double sw = sb.Width / s, sh = sb.Height / s;
            // Z is never below 1, so the page is only ever enlarged. In the example above,
            // min(1706.67 / 1280, 960 / 720) gives 1.333.
            double z = Math.Max(1.0, Math.Min(sw / cac[nen][0], sh / cac[nen][1]));
            // Render-scale cap: at most 1.5, multiplied by the square root of the base level's
            // area over the screen's logical area after zoom. For a 1280 × 720 level on a 2560 ×
            // 1440 screen at s = 1.5, the logical screen is 1706.67 × 960, Z = 1.333, and the page
            // sees 1280 × 720, so Pr = 1.5 × 1 = 1.5.
            double pr = Math.Min(s, 1.5) * Math.Sqrt((double)cac[nen][0] * cac[nen][1] / (sw / z * (sh / z)));
            // This is how much the 3D image is stretched on screen: Z × s / Pr, which is 1.333 ×
            // 1.5 / 1.5 = 1.333 in the example.
            double phong = z * s / pr;
            return new Toan { Nen = nen, Lon = lon, W = cac[nen][0], H = cac[nen][1], Wp = sb.Width, Hp = sb.Height, Z = z, Pr = pr, Phong = phong };
        }

        private int NenNho()
        {
            if (toanNen >= 0) return toanNen;
            JObj cs = Env.Cfg.Obj("cua_so");
            if (cs == null) return -1; // -1 = chưa lưu → theo màn
            // A value set in this session overrides the config file. A missing key gives -1.
            return (int)Json.ToLong(cs.Has("nen") ? cs["nen"] : (object)-1, -1L);
        }

        // Đặt vùng ruột của form đúng kích thước yêu cầu: đặt rồi đo lại, lệch (khung viền theo DPI) thì bù vào Size
        private void DatVung(Size want)
        {
            form.ClientSize = want;
            // Setting ClientSize can land off by the DPI-dependent border. The difference is
            // measured and added to the outer Size.
            Size got = form.ClientSize;
            if (got != want) form.Size = new Size(form.Width + (want.Width - got.Width), form.Height + (want.Height - got.Height));
        }

        private void DoiTiLe(int dpi, Rectangle goiY)
        {
            Screen scr = Screen.FromRectangle(goiY);
            Rectangle wa = scr.WorkingArea;
            double s = dpi / 96.0;

            // While the page holds fullscreen, a DPI change only re-covers the new screen.
            if (fsOn) { form.Bounds = scr.Bounds; return; }

            if (toan) // toàn màn hình: tính lại theo tỉ lệ mới
            {
                // The remembered base level is kept, but capped at the largest level the new scale
                // allows.
                Toan t = ToanMan(scr, s, NenNho()); // giữ mức chuẩn người chơi chọn, bị giới hạn ở mức tối đa của tỉ lệ mới
                // Cửa sổ phủ cả màn, trang phóng theo Z
                form.Bounds = scr.Bounds;
                toanZ = t.Z;
                try { wv.ZoomFactor = t.Z; } catch { }
                try
                {
                    // báo trang trần tỉ lệ vẽ mới
                    if (wv.CoreWebView2 != null)
                        wv.CoreWebView2.ExecuteScriptAsync("window.nhPrMax&&nhPrMax(" +
                            t.Pr.ToString("0.###", CultureInfo.InvariantCulture) + ")");
                }
                catch { }
                Env.Log(string.Format("tỉ lệ phóng đổi sang {0} %: toàn màn hình, trang phóng ×{1:0.##}, tỉ lệ vẽ {2:0.###}",
                    Math.Round(s * 100), t.Z, t.Pr));
                return;
            }
            Size vung = gameMuc >= 0 ? VungGame(gameMuc, s, wa) : LauncherSize(wa); // giữ MỨC GAME đang ở
            form.Location = goiY.Location;
            DatVung(vung);
            // Kẹp để mép phải/dưới CỬA SỔ (khung viền tính lại theo DPI mới nên lớn hơn lúc trước) luôn nằm trong vùng làm việc
            Rectangle b = form.Bounds;
            // The new DPI enlarges the frame, so the window is pulled back so its right and bottom
            // edges stay in the work area.
            int x = Math.Max(wa.Left, Math.Min(b.Left, wa.Right - b.Width));
            int y = Math.Max(wa.Top, Math.Min(b.Top, wa.Bottom - b.Height));
            // Self-test windows stay off screen.
            if (test) form.Location = new Point(-32000, -32000);
            else if (x != b.Left || y != b.Top) form.Location = new Point(x, y);
            Env.Log(string.Format("tỉ lệ phóng đổi sang {0} %: ", Math.Round(s * 100)) +
                (gameMuc >= 0 ? string.Format("vùng game mức {0} = {1} × {2}", gameMuc + 1, form.ClientSize.Width, form.ClientSize.Height)
                               : string.Format("launcher {0} × {1}", form.ClientSize.Width, form.ClientSize.Height)));
        }

        // Card đồ hoạ của máy qua WMI
        private static List<object> CardCuaMay()
        {
            var ds = new List<object>();
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                    foreach (ManagementObject o in s.Get())
                    {
                        string n = (Convert.ToString(o["Name"]) ?? "").Trim();
                        // List.Contains on strings compares by value, so identical adapter names
                        // are listed once.
                        if (n.Length > 0 && !ds.Contains(n)) ds.Add(n);
                    }
            }
            catch { }
            return ds;
        }

        private double toanZ = 1; // tỉ lệ phóng trang khi toàn màn hình
        private int truocToan = -1;          // mức trước khi chạm Alt + Enter — bỏ toàn màn hình về lại
        /// <summary>
        /// Keyed by id, with null stored as "". A missing icon is cached as null, so its file is
        /// not read again.
        /// </summary>
        private readonly Dictionary<string, Icon> icoGame = new Dictionary<string, Icon>(StringComparer.Ordinal);

        public MainUi(string prof, string loaderDir, string url, string title, bool test, double testSecs)
        {
            this.prof = prof; this.loaderDir = loaderDir; this.url = url;
            this.test = test; this.testSecs = testSecs;
            gameIco = IconRes("ico/game.ico");

            form = new LForm
            {
                AutoScaleMode = AutoScaleMode.None,
                StartPosition = FormStartPosition.Manual,
                BackColor = Color.FromArgb(6, 8, 12),
                Text = title,
                FormBorderStyle = AppS.Khung ? FormBorderStyle.FixedSingle : FormBorderStyle.None,  // không khung: thanh tiêu đề tự vẽ
                MaximizeBox = false,
                ShowInTaskbar = !test,
            };
            Icon ico = IconRes("ico/app.ico");
            if (ico != null) form.Icon = ico;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // The size is set before the position, so centring uses the final outer size.
            form.ClientSize = LauncherSize(wa);
            form.Location = test ? new Point(-32000, -32000)
                : new Point(wa.X + Math.Max(0, (wa.Width - form.Width) / 2),
                            wa.Y + Math.Max(0, (wa.Height - form.Height) / 2));

            wv = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(6, 8, 12) };
            form.Controls.Add(wv);

            form.Shown += async (s, e) => await Init();
            form.FormClosed += (s, e) => { AppS.Dong = true; };
            form.DoiTiLe = DoiTiLe;
        }

        public void Run()
        {
            Application.Run(form);
        }

        // Cờ khởi chạy trình duyệt: bộ đệm đĩa, tắt mạng nền, cờ đồ hoạ theo client.json «gpu»,
        // cờ thêm từ client.json «co_them» và biến môi trường NH_CO_THEM (máy người chơi chỉ nhận cờ đồ hoạ)
        private static List<string> BrowserArgs()
        {
            JObj gr = Env.Cfg.Obj("gpu") ?? new JObj();
            var oz = new List<string>
            {
                "--disk-cache-size=1073741824",
                "--disable-background-networking", "--disable-component-update", "--disable-sync",
                "--disable-domain-reliability", "--no-pings",
            };
            if (gr.Long("cache_shader_mb", 0) > 0)
            {
                // The config value is in MB and the flags take KB, so 512 becomes 524288.
                oz.Add("--gpu-program-cache-size-kb=" + gr.Long("cache_shader_mb", 0) * 1024);
                oz.Add("--gpu-disk-cache-size-kb=" + gr.Long("cache_shader_mb", 0) * 1024);
            }
            if (gr.Truthy("tat_hop_cat")) oz.Add("--disable-gpu-sandbox");
            if (gr.Truthy("card_roi")) oz.Add("--force_high_performance_gpu");
            // Dọn rác JS (client.json «don_rac», mặc định bật): mở window.gc cho trang
            if (!Env.Cfg.Has("don_rac") || Env.Cfg.Truthy("don_rac")) oz.Add("--js-flags=--expose-gc");
            // Trang được phát âm thanh không cần người chơi bấm trước
            oz.Add("--autoplay-policy=no-user-gesture-required");
            if (Env.Cfg.Truthy("do"))
            {
                // Cổng gỡ lỗi cho máy dò (client.json «do»): mỗi cửa sổ một cổng theo số thứ tự
                oz.Add("--remote-debugging-port=" + (9611 + AppS.Slot - 1));
                Env.Log("bật cổng đo " + (9611 + AppS.Slot - 1) + " (client.json «do»)");
            }
            string coThem = gr.Str("co_them", null) ?? "";
            List<string> nguon = new List<string>(coThem.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            nguon.AddRange((Environment.GetEnvironmentVariable("NH_CO_THEM") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            // Bản dev và máy bật «do» nhận mọi cờ; máy người chơi chỉ nhận cờ đồ hoạ
            bool chidan = Env.Dev || Env.Cfg.Truthy("do");
            int gioi = 5;
            foreach (string thi in nguon)
            {
                // The post-decrement logs at most 5 rejected flags.
                if (chidan || CoDoHoa(thi)) oz.Add(thi);
                else if (gioi-- > 0) Env.Log("🛡 bỏ cờ trình duyệt «" + (thi.Length > 60 ? thi.Substring(0, 60) + "…" : thi) + "»: máy người chơi chỉ nhận cờ đồ hoạ (cờ khác: bản --dev hoặc client.json «do»)");
            }
            return oz;
        }

        // Tiền tố cờ đồ hoạ nhận trên máy người chơi; cờ chứa từ cấm thì luôn bỏ
        private static readonly string[] CO_DO_HOA = {
            "use-angle", "use-gl", "use-vulkan", "use-cmd-decoder",
            "ignore-gpu-blocklist", "ignore-gpu-blacklist",
            "disable-gpu", "enable-gpu", "gpu-", "force-gpu", "force_high_performance_gpu", "enable-zero-copy",
            "disable-zero-copy", "disable-direct-composition", "num-raster-threads", "enable-oop-rasterization",
            "disable-oop-rasterization", "max-active-webgl-contexts", "disable-frame-rate-limit",
            "disable-software-rasterizer", "enable-webgl", "disable-webgl", "webgl-", "enable-accelerated-",
            "disable-accelerated-", "force-device-scale-factor", "disable-renderer-backgrounding",
            "disable-background-timer-throttling", "disable-backgrounding-occluded-windows", "enable-features",
            "disable-features", "force-color-profile",
        };
        private static readonly string[] CO_CAM = { "launcher", "cmd-prefix", "remote-debugging", "benchmarking", "sandbox" };
        private static bool CoDoHoa(string x)
        {
            // Leading dashes or slashes and case are ignored, and only the name before '=' is
            // tested.
            string t = (x ?? "").TrimStart('-', '/').ToLowerInvariant();
            int v = t.IndexOf('=');
            if (v >= 0) t = t.Substring(0, v);
            if (t.Length == 0) return false;
            // Forbidden words are checked before the allowed prefixes. For example,
            // "disable-gpu-sandbox" is rejected even though it starts with "disable-gpu".
            foreach (string c in CO_CAM) if (t.IndexOf(c, StringComparison.Ordinal) >= 0) return false;
            foreach (string c in CO_DO_HOA) if (t.StartsWith(c, StringComparison.Ordinal)) return true;
            return false;
        }

        private async Task Init()
        {
            try
            {
                // This must be set before any environment is created.
                CoreWebView2Environment.SetLoaderDllFolderPath(loaderDir);
                // Máy người chơi: bỏ các biến môi trường có thể đổi cách WebView2 khởi động
                // (cờ trình duyệt thêm, thư mục trình duyệt, thư mục dữ liệu, cổng gỡ lỗi script).
                if (!Env.Dev && !Env.Cfg.Truthy("do"))
                    foreach (string b in new[] {
                        "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER",
                        "WEBVIEW2_USER_DATA_FOLDER", "WEBVIEW2_PIPE_FOR_SCRIPT_DEBUGGER" })
                        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(b)))
                        { Env.Log("🛡 bỏ biến môi trường " + b + " (máy người chơi)"); Environment.SetEnvironmentVariable(b, null); }
                // A null browser folder means the installed runtime is used, and prof is the user
                // data folder. The flags are passed as one space-joined string.
                env = await CoreWebView2Environment.CreateAsync(null, prof,
                    new CoreWebView2EnvironmentOptions(string.Join(" ", BrowserArgs()), null, null, false, null));
                await wv.EnsureCoreWebView2Async(env);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                Env.Log("máy chưa có Microsoft Edge WebView2");
                MessageBox.Show("Máy chưa có Microsoft Edge WebView2 Runtime.\nCài bản Evergreen của Microsoft " +
                    "(go.microsoft.com/fwlink/p/?LinkId=2124703) rồi mở lại launcher.",
                    "TaldeVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                form.Close();
                return;
            }
            catch (Exception ex)
            {
                Env.Log("WebView2 không mở được: " + ex.GetType().Name + ": " + ex.Message);
                MessageBox.Show("Không mở được cửa sổ trình duyệt của launcher (" + ex.GetType().Name + ").",
                    "TaldeVan", MessageBoxButtons.OK, MessageBoxIcon.Error);
                form.Close();
                return;
            }
            May.DocNen();
            // Đọc card đồ hoạ của máy ở luồng nền
            new Thread(() =>
            {
                List<object> ds = CardCuaMay();
                // The list is built completely before being published through the volatile field,
                // so readers see either null or the full list.
                cardMay = ds; Env.Log("card đồ hoạ của máy: " + (ds.Count > 0 ? string.Join(" · ", ds) : "không đọc được"));
            }) { IsBackground = true, Name = "card-may" }.Start();
            var core = wv.CoreWebView2;
            var ws = core.Settings;
            bool daDoCard = false;

            // Nạp xong trang: giữ tỉ lệ phóng toàn màn hình; lần đầu thành công thì đọc card vẽ của game
            core.NavigationCompleted += async (s, e) =>
            {
                // Each navigation can reset the zoom, so fullscreen zoom is reapplied when it
                // drifts by more than 0.001.
                if (toan && Math.Abs(wv.ZoomFactor - toanZ) > 0.001)
                {
                    try { wv.ZoomFactor = toanZ; }
                    catch (Exception ex) { Env.Log("toàn màn hình: không đặt được hệ số phóng (" + ex.GetType().Name + ")"); }
                }
                if (daDoCard || !e.IsSuccess) return;
                // The flag is set before the await, so a second completion during the script does
                // not read the card again.
                daDoCard = true;
                try
                {
                    // The result is JSON. A JSON string unwraps to the card name; anything else
                    // becomes null.
                    string r = Json.TryParse(await core.ExecuteScriptAsync(CARD_JS)) as string;
                    cardVe = r;
                    JObj g = Env.Cfg.Obj("gpu");
                    Env.Log("card vẽ game: " + (r ?? "không đọc được") + (g != null && g.Truthy("card_roi") ? "" : " (client.json tắt ép card rời)"));
                }
                catch (Exception ex) { Env.Log("không đọc được card vẽ game: " + ex.GetType().Name); }
            };

            ws.AreDefaultContextMenusEnabled = false;
            ws.AreDevToolsEnabled = Env.Dev;                   // công cụ F12 chỉ ở bản dev
            ws.IsZoomControlEnabled = false;
            ws.IsStatusBarEnabled = false;
            try { ws.IsNonClientRegionSupportEnabled = true; }    // kéo cửa sổ bằng CSS app-region
            catch (Exception e) { Env.Log("kéo cửa sổ bằng app-region: " + e.GetType().Name); }
            try { ws.IsPinchZoomEnabled = false; }                // không phóng to bằng 2 ngón
            catch (Exception e) { Env.Log("tắt phóng to 2 ngón: " + e.GetType().Name); }
            try { ws.IsSwipeNavigationEnabled = false; }      // vuốt lùi trang mất launcher
            catch (Exception e) { Env.Log("tắt vuốt lùi trang: " + e.GetType().Name); }
            try { ws.IsPasswordAutosaveEnabled = false; }     // launcher không có form nào cần lưu
            catch (Exception e) { Env.Log("tắt lưu mật khẩu của WebView2: " + e.GetType().Name); }
            core.DownloadStarting += (s, e) => e.Cancel = true;
            // Marking the request handled without supplying a window drops popups.
            core.NewWindowRequested += (s, e) => e.Handled = true;
            if (test)
            {
                try { core.IsMuted = true; } catch (Exception e) { Env.Log("tắt tiếng cửa sổ tự thử: " + e.GetType().Name); }
            }

            string nguonL = "http://127.0.0.1:" + AppS.Port;
            core.NavigationStarting += (s, e) =>
            {
                string dich = Games.Origin(e.Uri);
                // Only the launcher's own origin, about:blank and the game currently entered are
                // allowed. Blocked navigations are logged at most 20 times.
                if (dich == nguonL || e.Uri == "about:blank") return;
                string vao = Games.VaoOrigin;
                if (vao != null && dich == vao) return; // game đang vào: được ở mọi trang của nó
                e.Cancel = true;
                if (chanLa++ < 20) Env.Log("🎮 chặn điều hướng tới " + (dich.Length > 0 ? dich : "địa chỉ lạ") + " (chỉ cho trang launcher và game đang vào)");
            };

            core.WebMessageReceived += (s, e) =>
            {
                string src = null, js = null;
                // If either property throws, both stay null and the message is handled below as
                // unknown.
                try { src = e.Source; js = e.WebMessageAsJson; } catch { }
                NhanTin(src, js);
            };
            // Scripts registered before Navigate also run on the first page.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(KEO_JS);
            await core.AddScriptToExecuteOnDocumentCreatedAsync(TOAN_JS);
            await core.AddScriptToExecuteOnDocumentCreatedAsync(Allatec.KhoaJs(nguonL));
            // Toàn màn hình theo requestFullscreen của trang (client.json «cua_so».«cho_toan_man_hinh»)
            JObj csToan = Env.Cfg.Obj("cua_so");
            if (csToan != null && csToan.Truthy("cho_toan_man_hinh")) HookFullscreen(core);

            core.Navigate("http://127.0.0.1:" + AppS.Port + url);

            if (test) new Thread(() => SelfTest(testSecs)) { IsBackground = true, Name = "tu-kiem" }.Start();
        }

        // Tin nhắn từ trang (window.chrome.webview.postMessage)
        private void NhanTin(string src, string js)
        {
            // Chỉ nhận từ trang game đang vào (nguồn do WebView2 báo) và đúng việc đã biết: Alt + Enter
            JObj m = Json.TryParse(js ?? "") as JObj;
            string tu = Games.Origin(src), vao = Games.VaoOrigin;
            // Only a message from the entered game's origin with allatec = "cua" and lam = "toan_doi"
            // is acted on. Logs are capped at 20, and each message is cut to 120 characters.
            if (vao == null || tu != vao || m == null || m.Str("allatec", null) != "cua" || m.Str("lam", null) != "toan_doi")
            { if (tinLa++ < 20) Env.Log("🎮 bỏ qua tin từ trang " + (tu.Length > 0 ? tu : "?") + ": " + ((js ?? "").Length > 120 ? js.Substring(0, 120) + "…" : js)); return; }
            DateTime now = DateTime.UtcNow; // mỗi lần chạm chỉ đổi cửa sổ MỘT lần
            if ((now - toanLuc).TotalMilliseconds < 350) return;
            toanLuc = now;
            // Alt + Enter is debounced to 350 ms, and the flag lets only one toggle run at a time.
            // The toggle runs on the thread pool because ToanDoi uses Invoke and waits on script
            // results, which it cannot do on the UI thread that raised this message.
            if (Interlocked.Exchange(ref toanDang, 1) == 1) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { ToanDoi(); }
                catch (Exception e) { Env.Log("Alt + Enter (trang " + Games.VaoId + "): " + e.GetType().Name + ": " + e.Message); }
                finally { Interlocked.Exchange(ref toanDang, 0); }
            });
        }

        private int tinLa, chanLa, toanDang;   // số tin/số điều hướng bị bỏ + cờ chặn kép
        private DateTime toanLuc;

        private Icon IcoGame(string id)
        {
            Icon i; if (!icoGame.TryGetValue(id ?? "", out i)) icoGame[id ?? ""] = i = IconRes("ico/" + id + ".ico");
            return i;
        }

        // Trang xin toàn màn hình (requestFullscreen): bỏ khung, phủ màn; trang thôi thì trả khung và chỗ cũ
        private void HookFullscreen(CoreWebView2 c)
        {
            c.ContainsFullScreenElementChanged += (s, e) =>
            {
                // Border and bounds are saved only on entry. fsOn ignores repeated events in the
                // same state.
                if (c.ContainsFullScreenElement && !fsOn)
                { fsBorder = form.FormBorderStyle; fsBounds = form.Bounds; fsOn = true;
                  form.FormBorderStyle = FormBorderStyle.None; form.Bounds = Screen.FromControl(form).Bounds; }
                else if (!c.ContainsFullScreenElement && fsOn)
                { fsOn = false; form.FormBorderStyle = fsBorder; form.Bounds = fsBounds; }
            };
        }
        private FormBorderStyle fsBorder; private Rectangle fsBounds; private bool fsOn;

        // ---------- IUi: gọi từ luồng khác ----------
        private T OnUi<T>(Func<T> f)
        {
            // Without a live handle this returns default(T): null, 0, false or an empty Toan.
            if (!form.IsHandleCreated || form.IsDisposed) return default(T);
            if (!form.InvokeRequired) return f();
            return (T)form.Invoke(f);
        }

        public void Minimize()
        {
            if (form.IsHandleCreated) form.BeginInvoke((Action)(() => { form.WindowState = FormWindowState.Minimized; }));
        }
        public void CloseFromAnyThread()
        {
            if (form.IsHandleCreated && !form.IsDisposed) form.BeginInvoke((Action)(() => form.Close()));
        }

        // Thông tin cho trang chọn cỡ: vùng làm việc, tỉ lệ, các mức và mức nào vừa màn, mức nhớ, tham số toàn màn hình
        public JObj WinInfo()
        {
            double[] khoi = null;
            try
            {
                khoi = OnUi(() =>
                {
                    Rectangle a = Screen.FromControl(form).WorkingArea;
                    double s = WinScale();
                    Size k = KhungGame(s);
                    return new[] { (double)a.Width, (double)a.Height, (double)k.Width, (double)k.Height, s };
                });
            }
            catch { }
            var cac = Env.MUC;
            // Operator precedence gives khoi == null || (fits width && fits height). If the
            // measurement failed, every level counts as fitting.
            bool[] vua = cac.Select(m => khoi == null || Math.Round(m[0] * khoi[4]) + khoi[2] <= khoi[0] && Math.Round(m[1] * khoi[4]) + khoi[3] <= khoi[1]).ToArray(); // vừa vùng làm việc ở tỉ lệ hiện tại
            if (!vua.Any(x => x)) vua[0] = true; // màn quá nhỏ: vẫn coi mức nhỏ nhất là vừa
            JObj cs0 = Env.Cfg.Obj("cua_so");
            object luu = cs0 != null ? cs0["muc"] : null;
            // The value is a JNum when it was read from the file, and a plain int after WinApply
            // has written it into the in-memory config.
            int nho = luu is JNum && ((JNum)luu).IsInt ? (int)((JNum)luu).AsLong() : (luu is int ? (int)luu : -1);
            // A remembered fullscreen (nho == number of levels) is kept. Anything out of range or
            // not fitting drops to the last fitting level. For example, vua = [T, T, F, F] with
            // nho = 3 gives 1.
            if (nho != cac.Length && (nho < 0 || nho >= cac.Length || !vua[nho])) nho = Array.LastIndexOf(vua, true); // mức nhớ không vừa màn → mức lớn nhất vừa màn
            string ep = Env.Arg("--muc"); int em = -1;
            // The override accepts 0 up to the number of levels inclusive, so it can force
            // fullscreen.
            bool coEp = !String.IsNullOrEmpty(ep) && Int32.TryParse(ep, out em) && em >= 0 && em <= cac.Length;
            if (coEp) nho = em; // kiểm thử: ÉP mức game dù màn hiện tại không vừa
            JObj o = new JObj();
            o["muc"] = nho; o["muc_ep"] = coEp;
            var macs = new List<object>();
            for (int m = 0; m < cac.Length; m++) { JObj it = new JObj(); it["w"] = cac[m][0]; it["h"] = cac[m][1]; it["vua"] = vua[m]; macs.Add(it); }
            o["cac_muc"] = macs;
            o["tu_vao"] = Env.Flag("--tu-kiem") && !Env.Flag("--o-launcher");
            o["man"] = khoi != null ? new List<object> { (int)Math.Round(khoi[0] / khoi[4]), (int)Math.Round(khoi[1] / khoi[4]) } : null;
            o["ti_le"] = khoi != null ? (object)Math.Round(khoi[4], 3) : null;
            o["play"] = Env.Play;
            o["dev"] = Env.Dev;
            try
            {
                int nn = NenNho();
                Toan t = OnUi(() => ToanMan(Screen.FromControl(form), WinScale(), nn));
                // W is 0 only for the default Toan that OnUi returns when the form has no handle.
                if (t.W > 0)
                {
                    JObj tj = new JObj();
                    tj["nen"] = t.Nen; tj["lon"] = t.Lon; tj["w"] = t.W; tj["h"] = t.H;
                    tj["z"] = Math.Round(t.Z, 3); tj["pr"] = Math.Round(t.Pr, 3); tj["phong"] = Math.Round(t.Phong, 2);
                    tj["man_that"] = new List<object> { t.Wp, t.Hp };
                    o["toan"] = tj;
                }
            }
            catch { }
            return o;
        }

        // Đổi cỡ cửa sổ NGAY theo mức game (Env.MUC); mức = số mức là toàn màn hình
        public object WinApply(string mucS, string nenS = null, JObj game = null)
        {
            int muc, nenMuon;
            if (!Int32.TryParse(mucS, out muc)) muc = 0;
            if (!Int32.TryParse(nenS, out nenMuon)) nenMuon = -1; // mức chuẩn muốn ở toàn màn hình
            // Unparsable input becomes 0. Values are clamped to 0 up to the number of levels, and
            // the top value means fullscreen.
            muc = Math.Max(0, Math.Min(Env.MUC.Length, muc));
            bool fs = muc == Env.MUC.Length;
            Toan tToan = default(Toan);
            int gw = fs ? 0 : Env.MUC[muc][0];
            int gh = fs ? 0 : Env.MUC[muc][1];
            List<object> da = null;
            double tl = 0;

            try
            {
                da = OnUi(() =>
                {
                    if (form.WindowState != FormWindowState.Normal) form.WindowState = FormWindowState.Normal;
                    form.MaximizeBox = false; form.MinimumSize = Size.Empty;                 // bỏ khung cũ trước để đo mức mới
                    tl = WinScale();
                    if (fs)
                    {
                        Screen scr = Screen.FromControl(form);
                        tToan = ToanMan(scr, tl, nenMuon >= 0 ? nenMuon : NenNho());
                        // Remembered so DPI changes and Alt + Enter reuse the same base level.
                        toanNen = tToan.Nen;
                        form.FormBorderStyle = FormBorderStyle.None;
                        toan = true; toanZ = tToan.Z; gameMuc = -1;
                        form.Bounds = test ? new Rectangle(-32000, -32000, scr.Bounds.Width, scr.Bounds.Height) : scr.Bounds;
                        try { wv.ZoomFactor = tToan.Z; }
                        catch (Exception e) { Env.Log("toàn màn hình: không đặt được hệ số phóng (" + e.GetType().Name + ")"); }
                    }
                    else
                    {
                        form.FormBorderStyle = FormBorderStyle.FixedSingle;
                        toan = false; gameMuc = muc;
                        try { if (Math.Abs(wv.ZoomFactor - 1.0) > 0.001) wv.ZoomFactor = 1.0; } catch { } // ra toàn màn hình phóng khác 1 có thể còn lại
                        DatVung(VungGame(muc, tl, Screen.FromControl(form).WorkingArea));
                        // Canh giữa vùng làm việc của màn chứa cửa sổ
                        Rectangle wa = Screen.FromControl(form).WorkingArea;
                        form.Location = test ? new Point(-32000, -32000)
                            : new Point(wa.X + Math.Max(0, (wa.Width - form.Width) / 2),
                                        wa.Y + Math.Max(0, (wa.Height - form.Height) / 2));
                    }
                    // Tên + icon cửa sổ theo GAME đang vào (chưa có → mặc định)
                    if (game != null) vaoGame = game;
                    JObj dang = vaoGame;
                    if (dang == null) { form.Text = "Hồi Ức Thiên Tuyệt - Tân Thế Giới"; if (gameIco != null) form.Icon = gameIco; }
                    else
                    {
                        string ten = dang.Str("ten_cua_so", null);
                        form.Text = !String.IsNullOrEmpty(ten) ? ten : (dang.Str("ten", null) ?? "");
                        Icon ic = IcoGame(dang.Str("id", null));
                        if (ic != null) form.Icon = ic;
                    }
                    // This is the measured client size, which can be smaller than the level after
                    // VungGame shrinks it.
                    return new List<object> { form.ClientSize.Width, form.ClientSize.Height };
                });
            }
            catch (Exception e) { Env.Log("cửa sổ: " + e.GetType().Name + ": " + e.Message); }

            // Nhớ mức cho lần sau; phiên tự kiểm không ghi đè cấu hình người chơi
            if (!Env.Flag("--tu-kiem"))
            {
                try
                {
                    string cfgPath = Path.Combine(Env.Home, "client.json");
                    JObj cfg = Env.JLoad(cfgPath, null) as JObj ?? new JObj();
                    JObj cs = cfg.Obj("cua_so") ?? new JObj();
                    // A sentinel of -99 makes a missing key always count as changed, so the file
                    // is rewritten only on a real change.
                    if (Json.ToLong(cs.Has("muc") ? cs["muc"] : (object)-99L, -99L) != muc || (fs && Json.ToLong(cs.Has("nen") ? cs["nen"] : (object)-99L, -99L) != tToan.Nen))
                    {
                        cs["muc"] = muc;
                        if (fs) cs["nen"] = tToan.Nen; // mức chuẩn cuối cùng ở toàn màn hình
                        cfg["cua_so"] = cs;
                        // Written with CRLF line ends and UTF-8 without a BOM.
                        File.WriteAllText(cfgPath, Json.DumpPretty(cfg, 1).Replace("\n", "\r\n"), new UTF8Encoding(false));
                    }
                    JObj cache = Env.Cfg.Obj("cua_so");
                    if (cache == null) Env.Cfg["cua_so"] = cache = new JObj();
                    // The in-memory config is updated too, so NenNho and WinInfo see the new level
                    // without reloading.
                    cache["muc"] = muc; if (fs) cache["nen"] = tToan.Nen;
                }
                catch (Exception e) { Env.Log("không ghi được cỡ cửa sổ vào client.json: " + e.Message); }
            }

            string gu = vaoGame != null ? " · game " + vaoGame.Str("id", null) : "";
            if (fs)
                Env.Log(string.Format("cỡ cửa sổ: toàn màn hình · khung chuẩn mức {0} ({1} × {2}) · tỉ lệ phóng {3} % · trang phóng ×{4:0.##} · tỉ lệ vẽ {5:0.###}",
                    tToan.Nen + 1, tToan.W, tToan.H, Math.Round(tl * 100), tToan.Z, tToan.Pr) +
                    string.Format(" (bộ đệm 3D ≈ {0} × {1}, như cửa sổ {2} × {3}) · hình 3D phóng ×{4:0.#}",
                    Math.Round(tToan.Wp / tl / tToan.Z * tToan.Pr), Math.Round(tToan.Hp / tl / tToan.Z * tToan.Pr), tToan.W, tToan.H, tToan.Phong) +
                    (da != null ? string.Format(" · vùng game thật {0} × {1} điểm ảnh", da[0], da[1]) : " · CHƯA đặt được") + gu);
            else
                Env.Log(string.Format("cỡ cửa sổ: mức {0} · {1} × {2} · tỉ lệ phóng {3} %", muc + 1, gw, gh, Math.Round(tl * 100)) +
                    (da != null ? string.Format(" · vùng game thật {0} × {1} điểm ảnh", da[0], da[1]) : " · CHƯA đặt được") + gu);
            return da;
        }

        // Alt + Enter: đang toàn màn hình thì về mức trước đó, đang ở mức game thì lên toàn màn hình
        public void ToanDoi()
        {
            bool dangToan = OnUi(() => toan);
            int dangLa = OnUi(() => gameMuc);
            // Alt + Enter is ignored on the launcher page.
            if (!dangToan && dangLa < 0) return;

            if (dangToan)
            {
                // The return level is the one before fullscreen, else the remembered base, else
                // the largest level that fits.
                int muc = truocToan >= 0 ? truocToan
                    : (toanNen >= 0 ? toanNen : OnUi(() => ToanMan(Screen.FromControl(form), WinScale(), -1).Nen));
                WinApply(muc.ToString());
                // Zero lifts the render-scale cap.
                try { EvalJs("window.nhPrMax&&nhPrMax(0)", 5000); }   // bỏ trần tỉ lệ vẽ
                catch (Exception e) { Env.Log("Alt + Enter: trang chưa nhận trần tỉ lệ vẽ (" + e.GetType().Name + ")"); }
            }
            else
            {
                truocToan = dangLa;
                // The current level is passed as the wanted base, and ToanMan caps it to what
                // fits.
                WinApply(Env.MUC.Length.ToString(), dangLa.ToString());
                int nenDat = toanNen; // mức chuẩn vừa đặt khi lên toàn màn hình
                Toan tz = OnUi(() => ToanMan(Screen.FromControl(form), WinScale(), nenDat));
                try { EvalJs("window.nhPrMax&&nhPrMax(" + tz.Pr.ToString("0.###", CultureInfo.InvariantCulture) + ")", 5000); }
                catch (Exception e) { Env.Log("Alt + Enter: trang chưa nhận trần tỉ lệ vẽ (" + e.GetType().Name + ")"); }
            }
        }

        // Chạy mã JS trong trang hiện tại, chờ kết quả (chuỗi JSON thì gỡ vỏ)
        public string EvalJs(string js, int timeoutMs)
        {
            // The script is started on the UI thread but waited on by the caller. Call this only
            // off the UI thread: waiting on the UI thread blocks the message loop that delivers
            // the result, and the call ends in TimeoutException.
            Task<string> job = OnUi<Task<string>>(() => wv.CoreWebView2 != null ? wv.CoreWebView2.ExecuteScriptAsync(js) : null);
            if (job == null) throw new InvalidOperationException("trang chưa sẵn sàng");
            if (!job.Wait(timeoutMs)) throw new TimeoutException("hết giờ chờ trang trả lời");
            string r = job.Result; // JSON của CHUỖI thì gỡ vỏ, còn lại giữ nguyên
            // Non-string results, including "null", come back as raw JSON text.
            return Json.TryParse(r) as string ?? r;
        }

        // Tiến trình của WebView2: trang / gpu / khác
        public List<KeyValuePair<int, string>> Procs()
        {
            var ds = new List<KeyValuePair<int, string>>();
            OnUi(() =>
            {
                if (env == null) return 0;
                foreach (var p in env.GetProcessInfos())
                    ds.Add(new KeyValuePair<int, string>(p.ProcessId,
                        p.Kind == CoreWebView2ProcessKind.Renderer ? "trang"
                        : p.Kind == CoreWebView2ProcessKind.Gpu ? "gpu"
                        : "khac"));
                return 0;
            });
            return ds;
        }

        // ---------- kiểm thử tự động ----------
        // Dòng lệnh của mọi tiến trình con cháu của tiến trình hiện tại (Win32_Process)
        public static List<string> ChildCmdlines()
        {
            int now = Process.GetCurrentProcess().Id;
            var parent = new Dictionary<int, int>(); var cls = new Dictionary<int, string>();
            using (var s = new ManagementObjectSearcher("SELECT ProcessId, ParentProcessId, CommandLine FROM Win32_Process"))
                foreach (ManagementObject o in s.Get())
                {
                    int pid = Convert.ToInt32(o["ProcessId"]);
                    parent[pid] = Convert.ToInt32(o["ParentProcessId"]);
                    cls[pid] = Convert.ToString(o["CommandLine"]) ?? "";
                }
            List<string> con = new List<string>();
            // Breadth-first walk over parent IDs. The seen set stops loops caused by reused
            // process IDs.
            HashSet<int> thay = new HashSet<int> { now }; Queue<int> dang = new Queue<int>(); dang.Enqueue(now);
            while (dang.Count > 0)
            {
                int k = dang.Dequeue();
                foreach (var kv in parent)
                    if (kv.Value == k && !thay.Contains(kv.Key)) { thay.Add(kv.Key); dang.Enqueue(kv.Key); con.Add(cls[kv.Key]); }
            }
            return con;
        }

        // Chờ (tối đa giay giây) các tiến trình WebView2 còn dùng profile này của phiên cũ tự thoát
        public static void ChoWebviewCu(string prof, int giay = 15)
        {
            // Matches the profile path case-insensitively in each command line, polling every 300
            // ms. A WMI failure stops waiting at once.
            string m = prof.ToLowerInvariant();
            DateTime dau = DateTime.UtcNow;
            while ((DateTime.UtcNow - dau).TotalSeconds < giay)
            {
                bool con = false;
                try
                {
                    using (var s = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE Name='msedgewebview2.exe'"))
                        foreach (ManagementObject o in s.Get())
                            if ((Convert.ToString(o["CommandLine"]) ?? "").ToLowerInvariant().Contains(m)) { con = true; break; }
                }
                catch { return; }
                if (!con) return;
                Thread.Sleep(300);
            }
            Env.Log("🔄 WebView2 của bản cũ chưa tắt hẳn sau " + giay + " giây, vẫn mở tiếp");
        }

        private void SelfTest(double secs)
        {
            JObj ket = new JObj();
            ket["pb"] = Program.VERSION; ket["luc"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); ket["cong"] = AppS.Port; ket["ok"] = false;
            try
            {
                DateTime dau = DateTime.UtcNow;
                while ((DateTime.UtcNow - dau).TotalSeconds < 3600 && St.Buoc != "san_sang" && St.Buoc != "loi" && !AppS.Dong) Thread.Sleep(500);
                ket["cap_nhat_giay"] = Math.Round((DateTime.UtcNow - dau).TotalSeconds, 1);
                ket["trang_thai"] = St.Get();
                if (St.Buoc == "san_sang" && !AppS.Dong)
                {
                    DateTime sanSang = DateTime.UtcNow;
                    long truoc = -1; int yen = 0;
                    while ((DateTime.UtcNow - sanSang).TotalSeconds < secs)
                    {
                        Thread.Sleep(1000);
                        if (AppS.Dong) break; // bấm Đóng — thôi chờ
                        long n = AppS.StatOf("goi") + AppS.StatOf("chuyen");
                        yen = (n == truoc) ? yen + 1 : 0; truoc = n;
                        // Stops once goi + chuyen has stayed unchanged for 6 one-second samples,
                        // at least 12 s after ready. --giu waits the full time.
                        if (yen >= 6 && (DateTime.UtcNow - sanSang).TotalSeconds > 12 && !Env.Flag("--giu")) break; // game đã tải xong & hết tải
                    }
                    try
                    {
                        if (AppS.Dong) throw new InvalidOperationException("cửa sổ đã đóng bằng nút Đóng");
                        ket["trang"] = EvalJs(TRANG_JS, 30000);
                    }
                    catch (Exception exJs) { ket["trang"] = "lỗi đọc trang: " + exJs.Message; }
                    ket["nap_giay"] = Math.Round((DateTime.UtcNow - sanSang).TotalSeconds, 1);
                }
                ket["may_chu_noi_bo"] = AppS.Stat();
                // Cờ trình duyệt các tiến trình con thật sự nhận
                try
                {
                    List<string> cmd = ChildCmdlines();
                    ket["tien_trinh_con"] = cmd.Count;
                    ket["co_cache_shader"] = cmd.Any(x => x.Contains("--gpu-program-cache-size-kb"));
                    ket["co_cache_shader_dia"] = cmd.Any(x => x.Contains("--gpu-disk-cache-size-kb"));
                    ket["co_tat_hop_cat"] = cmd.Any(x => x.Contains("--disable-gpu-sandbox"));
                    // The high-performance flag counts only when a GPU process received it.
                    ket["co_card_roi"] = cmd.Any(x => x.Contains("--type=gpu-process") && x.Contains("--force_high_performance_gpu"));
                }
                catch (Exception exP) { ket["tien_trinh_con"] = "không đọc được: " + exP.Message; }
                ket["card_may"] = cardMay;
                ket["card_ve"] = cardVe;
                // A pass needs the ready state and at least one goi.
                ket["ok"] = (St.Buoc == "san_sang" && AppS.StatOf("goi") > 0);
            }
            catch (Exception ex) { ket["loi"] = ex.GetType().Name + ": " + ex.Message; }
            try { Env.JSave(Path.Combine(Env.Home, "tu_kiem.json"), ket); } catch { }
            // The result is saved first, and the window closes whether or not saving worked.
            CloseFromAnyThread(); // tự thử xong thì đóng
        }

        private const string TRANG_JS =
            @"JSON.stringify({url:location.pathname+location.search,ready:document.readyState,body:document.body&&document.body.className,three:typeof THREE!=='undefined'&&THREE.REVISION,core:typeof JX1CORE!=='undefined',play:typeof PJX1!=='undefined',ua:navigator.userAgent,dpr:devicePixelRatio,vung:[Math.round(innerWidth*devicePixelRatio),Math.round(innerHeight*devicePixelRatio)],gc:typeof window.gc,gl:(()=>{try{const c=document.querySelector('canvas'),g=c&&(c.getContext('webgl2')),x=g&&g.getExtension('WEBGL_debug_renderer_info');return x?g.getParameter(x.UNMASKED_RENDERER_WEBGL):!!g;}catch(e){return String(e);}})(),res:performance.getEntriesByType('resource').length})";

        /// <summary>
        /// Reads the renderer name on a throwaway canvas, preferring WebGL2 and using RENDERER when
        /// the debug extension is missing, then releases the context.
        /// </summary>
        private const string CARD_JS =
            @"(()=>{try{const c=document.createElement('canvas'),g=c.getContext('webgl2')||c.getContext('webgl');if(!g)return 'không mở được WebGL';const x=g.getExtension('WEBGL_debug_renderer_info'),r=x?g.getParameter(x.UNMASKED_RENDERER_WEBGL):g.getParameter(g.RENDERER);const l=g.getExtension('WEBGL_lose_context');if(l)l.loseContext();return String(r);}catch(e){return 'lỗi: '+e.message;}})()";
    }
}
