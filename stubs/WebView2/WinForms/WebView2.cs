// Bản thay thế Microsoft.Web.WebView2.WinForms (Edge WebView2 chỉ có trên Windows): điều khiển hiện
// chữ của trang đã tải thay cho trình duyệt. Chỉ những thành viên launcher gọi.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly TextBox chu = new TextBox { Multiline = true, AutoSize = false, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical };

        public WebView2() { Controls.Add(chu); }
        protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); chu.Bounds = ClientRectangle; }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public double ZoomFactor { get; set; } = 1.0;
        public Color DefaultBackgroundColor { get { return chu.BackColor; } set { chu.BackColor = value; chu.ForeColor = Color.Gainsboro; } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
                CoreWebView2 = new CoreWebView2(
                    a => { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); },
                    t => chu.Text = t.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            return Task.FromResult(0);
        }
    }
}
