/*
 * Restyles a control's vertical scrollbar through Win32 calls. SetWindowTheme with empty strings
 * drops the visual-style theme, and SetScrollInfo sets a range and page size estimated from the
 * content. A MouseWheel handler then scrolls by sending WM_VSCROLL with a new thumb position, and
 * the other helpers overwrite the window class's background brush. Each call reads Handle, which
 * creates the control's window if it does not yet exist, and each SetSlimScrollbars call adds one
 * more wheel handler.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FendaNo.Helper
{
    using Control = System.Windows.Forms.Control;

    public static class SlimScroll
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct SCROLLINFO
        {
            public int cbSize;
            public int fMask;
            public int nMin;
            public int nMax;
            public int nPage;
            public int nPos;
            public int nTrackPos;
        }

        private const int SB_VERT = 1;
        private const int WM_VSCROLL = 0x115;
        private const int SB_THUMBPOSITION = 4;
        private const int GCL_HBRBACKGROUND = -10;

        [DllImport("user32.dll")]
        private static extern int SetScrollInfo(IntPtr hWnd, int nBar, ref SCROLLINFO lpsi, bool bRedraw);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int GetScrollInfo(IntPtr hWnd, int nBar, ref SCROLLINFO lpsi);

        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hWnd, string pszSubAppName, string pszSubIdList);

        /// <summary>
        /// This changes data of the window class, so every window of that class is affected, not
        /// only the control passed in.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetClassLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public static void DisableScrollbarTheme(Control control)
        {
            SetWindowTheme(control.Handle, "", "");
        }

        public static void SetScrollbarColor(Control control)
        {
            // Clear the class background brush
            SetClassLong(control.Handle, GCL_HBRBACKGROUND, 0);
            control.Invalidate();
        }

        public static void SetSlimScrollbars(RichTextBox textBox)
        {
            SetWindowTheme(textBox.Handle, "", "");
            // The mask 0x1 | 0x2 sets only the range and the page and leaves the position alone;
            // with 40 lines, a 300 pixel client area and a 20 pixel font, nMax is 39 and nPage is
            // 15.
            SCROLLINFO si = new SCROLLINFO
            {
                cbSize = Marshal.SizeOf(typeof(SCROLLINFO)),
                fMask = 0x1 | 0x2,
                nMin = 0,
                nMax = textBox.Lines.Length > 0 ? textBox.Lines.Length - 1 : 0,
                nPage = textBox.ClientSize.Height / textBox.Font.Height
            };

            SetScrollInfo(textBox.Handle, SB_VERT, ref si, true);
            textBox.MouseWheel += (sender, e) => HandleMouseWheel(textBox, e);
        }

        public static void SetSlimScrollbars(FlowLayoutPanel flowPanel)
        {
            SetWindowTheme(flowPanel.Handle, "", "");
            // Child heights plus vertical margins are summed as if the children were stacked in
            // one column; three 100 pixel controls with 3 pixel margins give 318, so nMax becomes
            // 317, with nPage also in pixels.
            int totalHeight = flowPanel.Controls.Cast<Control>().Sum(control => control.Height + control.Margin.Vertical);
            SCROLLINFO si = new SCROLLINFO
            {
                cbSize = Marshal.SizeOf(typeof(SCROLLINFO)),
                fMask = 0x1 | 0x2,
                nMin = 0,
                nMax = totalHeight > 0 ? totalHeight - 1 : 0,
                nPage = flowPanel.ClientSize.Height
            };

            SetScrollInfo(flowPanel.Handle, SB_VERT, ref si, true);
            flowPanel.MouseWheel += (sender, e) => HandleMouseWheel(flowPanel, e);
        }

        private static void HandleMouseWheel(Control control, MouseEventArgs e)
        {
            SCROLLINFO si = new SCROLLINFO
            {
                cbSize = Marshal.SizeOf(typeof(SCROLLINFO)),
                fMask = 0x10
            };

            if (GetScrollInfo(control.Handle, SB_VERT, ref si) != 0)
            {
                // A notch of +120 moves the position up 3 units, and integer division turns a
                // delta of 60 into 0, so partial notches do not scroll.
                int newPos = si.nTrackPos - (e.Delta / 120 * 3);
                // The new position goes in the high word of wParam next to SB_THUMBPOSITION, so
                // only its low 16 bits are carried.
                SendMessage(control.Handle, WM_VSCROLL, SB_THUMBPOSITION | (newPos << 16), 0);
            }
        }

        public static void SetScrollbarColor(Control control, int color)
        {
            SetClassLong(control.Handle, GCL_HBRBACKGROUND, color);
            control.Invalidate();
        }
    }
}
