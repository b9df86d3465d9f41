// Bản thay thế Microsoft.Web.WebView2.Core (Edge WebView2 chỉ có trên Windows): chỉ những thành viên
// launcher gọi. Navigate báo NavigationStarting (Cancel thì dừng), tải địa chỉ qua HTTP, đưa chữ nhận
// được cho điều khiển hiện, rồi báo NavigationCompleted theo mã trả về. Không chạy script.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// In this stub, the language, target browser version, single sign-on and custom scheme
    /// arguments are dropped and only AdditionalBrowserArguments is kept, whereas the real class
    /// exposes each of them as a property.
    /// </summary>
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string m) : base(m) { }
    }

    public class CoreWebView2CustomSchemeRegistration { }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
            string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false,
            List<CoreWebView2CustomSchemeRegistration> customSchemeRegistrations = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }
        public string AdditionalBrowserArguments { get; set; }
    }

    public enum CoreWebView2ProcessKind { Browser, Renderer, Utility, SpareRenderer, Gpu }

    public class CoreWebView2ProcessInfo
    {
        public int ProcessId { get; internal set; }
        public CoreWebView2ProcessKind Kind { get; internal set; }
    }

    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }
        // Bản thay thế không nạp WebView2Loader.dll nào.
        public static void SetLoaderDllFolderPath(string folderPath) { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null,
            CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }

        // Bản thay thế không sinh tiến trình trình duyệt nào.
        public IReadOnlyList<CoreWebView2ProcessInfo> GetProcessInfos() { return new List<CoreWebView2ProcessInfo>(); }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsNonClientRegionSupportEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, int code) { IsSuccess = ok; HttpStatusCode = code; }
        public bool IsSuccess { get; private set; }
        public int HttpStatusCode { get; private set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } public bool Handled { get; set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        readonly Action<Action> onUi;
        readonly Action<string> show;
        int soScript;

        // onUi: chạy việc trên luồng giao diện; show: hiện chữ của trang.
        public CoreWebView2(Action<Action> onUi, Action<string> show) { this.onUi = onUi; this.show = show; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public bool IsMuted { get; set; }
        /// <summary>
        /// This is always false here, whereas the real control reports whether the page currently
        /// shows an element in fullscreen.
        /// </summary>
        public bool ContainsFullScreenElement { get { return false; } }
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        /// <summary>
        /// None of these four events is ever raised in this stub, whereas the real control raises
        /// them on downloads, new-window requests, posted web messages and fullscreen changes.
        /// </summary>
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<object> ContainsFullScreenElementChanged;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            // This hands back a fresh id ("nh1", "nh2", …), but the script is never injected,
            // whereas the real control runs it in every new document.
            return Task.FromResult("nh" + Interlocked.Increment(ref soScript));
        }

        // Không có máy chạy script: mọi kết quả là null của JSON.
        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }

        public void Navigate(string uri)
        {
            var a = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, a);
            if (a.Cancel) return;
            Source = uri;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string text; int code = 0;
                try
                {
                    var q = (HttpWebRequest)WebRequest.Create(uri);
                    HttpWebResponse r;
                    try { r = (HttpWebResponse)q.GetResponse(); }
                    catch (WebException we) when (we.Response is HttpWebResponse) { r = (HttpWebResponse)we.Response; }
                    using (r)
                    using (var rd = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                    {
                        code = (int)r.StatusCode;
                        text = rd.ReadToEnd();
                    }
                }
                catch (Exception e) { text = uri + "\r\n" + e.GetType().Name + ": " + e.Message; }
                onUi(() =>
                {
                    show(text);
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(code >= 200 && code < 300, code));
                });
            });
        }
    }
}
