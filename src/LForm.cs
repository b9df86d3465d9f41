using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TaldeVan
{
    // Cửa sổ WinForms có thêm kiểu WS_MINIMIZEBOX (0x00020000).
    //
    // Đồng thời trả lời WM_DPICHANGED: cửa sổ đổi DPI thì báo DPI mới (word thấp
    // của wParam) cùng khung gợi ý (lParam) qua DoiTiLe.
    internal sealed class LForm : Form
    {
        public Action<int, Rectangle> DoiTiLe;
        protected override CreateParams CreateParams
        {
            get { var cp = base.CreateParams; cp.Style |= 0x00020000; return cp; }
        }
        protected override void WndProc(ref Message m)
        {
            // 0x2E0 is WM_DPICHANGED; for example, 144 as the new DPI means 150% scaling against
            // 96.
            if (m.Msg == 0x2E0)
            {
                // lParam points to a RECT with the suggested new window bounds in screen
                // coordinates.
                var r = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
                try { DoiTiLe?.Invoke((int)((long)m.WParam & 0xFFFF),
                                      Rectangle.FromLTRB(r.L, r.T, r.R, r.B)); }
                catch (Exception e) { Env.Log("đổi tỉ lệ phóng: " + e.GetType().Name + ": " + e.Message); }
                // Zero marks the message handled, and base.WndProc is skipped so default handling
                // does not also run.
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }
    }
}
