/*
 * Declares the data shapes and small types the frmRecord window uses: struct copies of the Win32
 * low-level keyboard and mouse hook records, point and rectangle shapes, a keyboard hook callback
 * signature, and two enums.
 */
using System.Windows;

namespace FendaNo
{
    public partial class frmRecord : Window
    {
        /// <summary>
        /// Keep the field order and widths in this struct and the mouse struct below as declared,
        /// because C# structs use sequential layout by default and these must match the Win32 hook
        /// records.
        /// </summary>
        private struct KBDLLHOOKSTRUCT
        {
            public int vkCode;
            public int scanCode;
            public int flags;
            public int time;
            public nint dwExtraInfo;
        }

        private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

        private struct MSLLHOOKSTRUCT
        {
            public POINT pt;
            public uint mouseData;
            public uint flags;
            public uint time;
            public nint dwExtraInfo;
        }

        private struct POINT
        {
            public int x;
            public int y;
        }

        private struct RECT_DIAG
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private enum WsErrorClass
        {
            AuthExpired,
            Permanent,
            Transient,
            SubscriptionExhausted
        }

        /// <summary>
        /// What the overlay returns to when a session ends.
        /// </summary>
        private enum OverlayIdleDest
        {
            MicOnly
        }
    }
}
