/*
 * Restyles an existing context menu with right-to-left layout, a larger font and padding, a flat
 * white color table, and a small drawn icon per item chosen by keywords in the item text. Style
 * must run after the items are added, because it changes only the items present at that moment. It
 * also hooks Opening to set a DPI-scaled minimum width, and Disposed to release the generated
 * images and the font.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace billiard
{
    internal static class ContextMenus
    {
        internal static void Style(ContextMenuStrip menu)
        {
            menu.RightToLeft = RightToLeft.Yes;
            menu.ShowImageMargin = true;
            menu.ShowCheckMargin = false;
            menu.ImageScalingSize = new Size(22, 22);
            menu.Font = new Font("Tahoma", 11);
            menu.Padding = new Padding(6);
            menu.BackColor = Color.White;
            menu.Renderer = new ToolStripProfessionalRenderer(new Colors()) { RoundedEdges = true };
            foreach (ToolStripItem item in menu.Items)
            {
                // Strips the listed emoji, since each item gets a drawn icon instead; Trim removes
                // the space left behind.
                item.Text = item.Text.Replace("💵", "").Replace("👤", "")
                    .Replace("🎁", "").Replace("ℹ", "").Trim();
                item.AutoSize = true;
                item.Padding = new Padding(12, 8, 12, 8);
                item.Margin = new Padding(2);
                // Items whose text contains "حذف" (delete) are drawn in red and all others in dark
                // blue; the same test picks the icon.
                item.ForeColor = item.Text.Contains("حذف") ? Color.Firebrick : Color.FromArgb(25, 45, 64);
                item.TextAlign = ContentAlignment.MiddleRight;
                item.Image = Icon(item.Text);
            }
            // Inserts a separator before the first delete item. Starting at 1 means a delete item
            // in first place gets no separator above it. The break stops the loop from finding the
            // same item again after the insert shifts it to i + 1.
            for (int i = 1; i < menu.Items.Count; i++)
                if (menu.Items[i].Text.Contains("حذف"))
                {
                    menu.Items.Insert(i, new ToolStripSeparator());
                    break;
                }
            menu.Opening += (s, e) =>
            {
                // The minimum width is 270 pixels at 96 DPI, scaled to the screen; at 144 DPI this
                // gives 405.
                using (Graphics g = menu.CreateGraphics())
                    menu.MinimumSize = new Size((int)(270 * g.DpiX / 96.0), 0);
            };
            menu.Disposed += (s, e) =>
            {
                // The images come from Icon and the font from Style, so the menu owns them and
                // disposes them here.
                foreach (ToolStripItem item in menu.Items)
                    if (item.Image != null) item.Image.Dispose();
                menu.Font.Dispose();
            };
        }

        /// <summary>
        /// Draws a 24x24 line icon for the first keyword that matches: delete gives a trash can,
        /// discount (تخفیف) a percent sign, account (حساب) a person, cash (نقد) a banknote, and
        /// anything else an information circle. The caller owns the bitmap.
        /// </summary>
        private static Bitmap Icon(string text)
        {
            Bitmap bmp = new Bitmap(24, 24);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Pen p = new Pen(text.Contains("حذف") ? Color.Firebrick : Color.FromArgb(33, 115, 107), 1.8f))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (text.Contains("حذف"))
                {
                    g.DrawRectangle(p, 6, 7, 12, 14); g.DrawLine(p, 4, 6, 20, 6);
                    g.DrawLine(p, 9, 3, 15, 3); g.DrawLine(p, 10, 10, 10, 18); g.DrawLine(p, 14, 10, 14, 18);
                }
                else if (text.Contains("تخفیف"))
                {
                    g.DrawEllipse(p, 3, 3, 6, 6); g.DrawEllipse(p, 15, 15, 6, 6); g.DrawLine(p, 5, 20, 19, 4);
                }
                else if (text.Contains("حساب"))
                {
                    g.DrawEllipse(p, 8, 2, 8, 8); g.DrawArc(p, 3, 12, 18, 15, 180, 180);
                }
                else if (text.Contains("نقد"))
                {
                    g.DrawRectangle(p, 2, 5, 20, 14); g.DrawEllipse(p, 9, 8, 6, 8);
                    g.DrawLine(p, 5, 12, 6, 12); g.DrawLine(p, 18, 12, 19, 12);
                }
                else
                {
                    g.DrawEllipse(p, 3, 3, 18, 18); g.DrawLine(p, 12, 10, 12, 17); g.DrawEllipse(p, 11, 6, 2, 2);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Color table for the professional renderer; setting all three image-margin gradient stops
        /// to white removes the default gradient.
        /// </summary>
        private sealed class Colors : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground { get { return Color.White; } }
            public override Color MenuItemSelected { get { return Color.FromArgb(226, 240, 247); } }
            public override Color MenuItemBorder { get { return Color.FromArgb(182, 210, 225); } }
            public override Color MenuBorder { get { return Color.FromArgb(205, 218, 227); } }
            public override Color ImageMarginGradientBegin { get { return Color.White; } }
            public override Color ImageMarginGradientMiddle { get { return Color.White; } }
            public override Color ImageMarginGradientEnd { get { return Color.White; } }
        }
    }
}
