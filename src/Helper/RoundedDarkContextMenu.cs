/*
 * Builds a dark context menu whose window is clipped to a rounded rectangle and whose painting is
 * done by a custom renderer. The constructor installs FlatDarkRenderer and the dark colours.
 * ApplyRoundedRegion rebuilds the Win32 window region from the current size whenever the handle is
 * created or the menu resizes. LeftPaddedRenderer is a second renderer with shifted text and a
 * full-width separator, and the constructor does not install it.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using FendaNo.Helper;

namespace FendaNo.Helper
{
    public class RoundedDarkContextMenu : ContextMenuStrip
    {
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateRoundRectRgn(int nLeftRect, int nTopRect,
                                                      int nRightRect, int nBottomRect,
                                                      int nWidthEllipse, int nHeightEllipse);

        [DllImport("user32.dll")]
        public static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

        /// <summary>
        /// Passed as both the width and the height of the corner ellipse, so 20 cuts each corner
        /// along a 20 by 20 pixel ellipse; a new value takes effect only at the next handle
        /// creation or resize.
        /// </summary>
        public int CornerRadius { get; set; } = 20;

        public RoundedDarkContextMenu()
        {
            // The renderer, not BackColor, paints the strip and item backgrounds, so its
            // hard-coded RGB 30,30,30 and 50,50,50 have to be changed along with BackColor.
            this.Renderer = new FlatDarkRenderer();

            this.BackColor = Color.FromArgb(30, 30, 30);
            this.ForeColor = Color.White;
            this.ShowImageMargin = false;
            this.DropShadowEnabled = false;

            // Smaller, Poppins font
            this.Font = new Font("Poppins", 10, FontStyle.Regular);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyRoundedRegion();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The region has a fixed size, so it must be rebuilt on every resize or the menu would
            // stay clipped to its old bounds.
            ApplyRoundedRegion();
        }

        private void ApplyRoundedRegion()
        {
            // Reading Handle before the window exists would force it to be created, so a resize
            // that arrives earlier is skipped and OnHandleCreated applies the region instead.
            if (IsHandleCreated)
            {
                IntPtr rgn = CreateRoundRectRgn(0, 0,
                                                this.Width, this.Height,
                                                this.CornerRadius, this.CornerRadius);
                // Once SetWindowRgn succeeds, Windows owns the region handle, so it is not deleted
                // here; passing true asks for an immediate redraw.
                SetWindowRgn(this.Handle, rgn, true);
            }
        }

        public class LeftPaddedRenderer : ToolStripProfessionalRenderer
        {
            private int leftPadding = 12; // Left padding for item text

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                // Text moves 12 pixels right and 8 down and is narrowed by 12, so a text rectangle
                // at left 5 with width 100 becomes left 17 with width 88, with its height
                // unchanged.
                Rectangle textRect = new Rectangle(
                    e.TextRectangle.Left + leftPadding,
                    e.TextRectangle.Top + 8,
                    e.TextRectangle.Width - leftPadding,
                    e.TextRectangle.Height
                );
                TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, textRect, e.TextColor, TextFormatFlags.Default);
            }

            protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
            {
                int mid = e.Item.ContentRectangle.Height / 2;
                e.Graphics.DrawLine(new Pen(Color.FromArgb(80, 255, 255, 255)), 0, mid, e.Item.Width, mid);
            }

            protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
            {
                using SolidBrush brush = new SolidBrush(e.Item.Selected ?
                    Color.FromArgb(50, 50, 50) :
                    Color.FromArgb(30, 30, 30));
                e.Graphics.FillRectangle(brush, e.Item.ContentRectangle);
            }
        }

        public class FlatDarkRenderer : ToolStripProfessionalRenderer
        {
            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
            {
                using SolidBrush brush = new SolidBrush(Color.FromArgb(30, 30, 30));
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
            }

            protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
            {
                using SolidBrush brush = new SolidBrush(e.Item.Selected ?
                    Color.FromArgb(50, 50, 50) :
                    Color.FromArgb(30, 30, 30));
                e.Graphics.FillRectangle(brush, e.Item.ContentRectangle);
            }

            protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
            {
                int mid = e.Item.ContentRectangle.Height / 2;
                // The line sits at half the item's content height, inset 10 pixels from each side,
                // and is fainter than LeftPaddedRenderer's full-width line.
                e.Graphics.DrawLine(new Pen(Color.FromArgb(50, 255, 255, 255)), 10, mid, e.Item.Width - 10, mid);
            }

            protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
            {
                // The colour must be set before the base call, which draws the submenu arrow with
                // it.
                e.ArrowColor = Color.White;
                base.OnRenderArrow(e);
            }

            protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
            {
                // Skip default check box rendering
            }

            protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
            {
                // Skip default image margin rendering
            }

            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
            {
                // Skip the default border
            }
        }
    }
}
