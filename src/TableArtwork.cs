/*
 * Paints a small picture of a table kind in a fixed 240 by 110 drawing space, scaled uniformly and
 * centred in the control. The constructor normalises the kind once through TableKinds.Key. OnPaint
 * compares it by index with TableKinds.Names entries, paints the matching figure and returns. Any
 * other kind gets a green disc with a white plus.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace billiard
{
    internal sealed class TableArtwork : Control
    {
        /// <summary>
        /// Assigning Kind does not trigger a repaint; the new figure appears at the next paint.
        /// </summary>
        internal string Kind;
        internal TableArtwork(string type, string name)
        {
            Kind = TableKinds.Key(type, name);
            // ResizeRedraw repaints on every resize, which matters because the scale depends on
            // both dimensions.
            DoubleBuffered = true; ResizeRedraw = true; BackColor = Color.White;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            // The smaller ratio keeps the aspect: a 480 by 110 control gives s = 1 and a 120-pixel
            // left offset.
            var s = Math.Min(Width / 240f, Height / 110f);
            g.TranslateTransform((Width - 240 * s) / 2, (Height - 110 * s) / 2);
            g.ScaleTransform(s, s);
            using (var shadow = new SolidBrush(Color.FromArgb(225, 232, 238))) g.FillEllipse(shadow, 40, 91, 165, 12);
            using (var dark = new SolidBrush(Color.FromArgb(32, 48, 61)))
            using (var felt = new SolidBrush(Color.FromArgb(16, 119, 87)))
            using (var wood = new SolidBrush(Color.FromArgb(110, 67, 43)))
            using (var white = new SolidBrush(Color.White))
            using (var chrome = new Pen(Color.FromArgb(32, 48, 61), 4))
            {
                // These four kinds share the wooden frame and felt, and two of them then paint
                // over it and return early.
                if (Kind == TableKinds.Names[0] || Kind == TableKinds.Names[1] || Kind == TableKinds.Names[5] || Kind == TableKinds.Names[7])
                {
                    g.FillRectangle(wood, 26, 12, 188, 80);
                    g.FillRectangle(felt, 34, 20, 172, 64);
                    if (Kind == TableKinds.Names[7])
                    {
                        using (var blue = new SolidBrush(Color.FromArgb(29, 113, 175))) g.FillRectangle(blue, 34, 20, 172, 64);
                        g.DrawRectangle(Pens.White, 40, 25, 160, 53);
                        g.DrawLine(Pens.White, 120, 20, 120, 84);
                        g.DrawLine(chrome, 120, 14, 120, 88);
                        g.FillEllipse(white, 166, 41, 8, 8);
                        return;
                    }
                    if (Kind == TableKinds.Names[5])
                    {
                        // Rods stand at x = 62, 100, 138 and 176, with figures at y = 34 and 61.
                        // Only 138 is divisible by 3, so its figures are orange-red and the rest
                        // are blue.
                        for (int x = 62; x < 205; x += 38)
                        {
                            g.DrawLine(chrome, x, 12, x, 92);
                            for (int y = 34; y < 75; y += 27)
                                using (var wall = new SolidBrush(x % 3 == 0 ? Color.OrangeRed : Color.CornflowerBlue))
                                    g.FillRectangle(wall, x - 7, y, 14, 16);
                        }
                        return;
                    }
                    // Pockets sit at the four corners and at the middle of each long side.
                    foreach (var p in new[] { new Point(30, 16), new Point(116, 16), new Point(202, 16), new Point(30, 78), new Point(116, 78), new Point(202, 78) }) g.FillEllipse(dark, p.X, p.Y, 9, 9);
                    g.FillEllipse(white, 63, 49, 10, 10);
                    if (Kind == TableKinds.Names[0])
                    {
                        // Row r holds r + 1 balls, so four rows make a 10-ball triangle that
                        // widens to the right.
                        for (int row = 0; row < 4; row++)
                            for (int i = 0; i <= row; i++)
                                using (var red = new SolidBrush(Color.FromArgb(228, 47, 63))) g.FillEllipse(red, 133 + row * 9, 48 - row * 5 + i * 10, 8, 8);
                        g.FillEllipse(Brushes.Gold, 105, 34, 9, 9); g.FillEllipse(Brushes.DodgerBlue, 112, 65, 9, 9);
                    }
                    else
                    {
                        g.FillEllipse(dark, 132, 35, 36, 36); g.FillEllipse(white, 141, 44, 18, 18);
                        using (var f = new Font("Arial", 12, FontStyle.Bold)) g.DrawString("8", f, dark, 144, 43);
                        g.FillEllipse(Brushes.Gold, 166, 62, 13, 13);
                    }
                    // Both pocketed kinds end with the same diagonal cue.
                    using (var cue = new Pen(Color.FromArgb(223, 188, 127), 4)) g.DrawLine(cue, 31, 100, 204, 4);
                    return;
                }
                if (Kind == TableKinds.Names[2] || Kind == TableKinds.Names[3])
                {
                    // Two ovals joined by a rectangle form a controller body with a cross pad and
                    // four coloured buttons. The two kinds differ only in the text drawn on it.
                    g.FillEllipse(dark, 47, 25, 65, 68); g.FillEllipse(dark, 129, 25, 65, 68);
                    g.FillRectangle(dark, 78, 27, 86, 45);
                    g.FillEllipse(white, 72, 41, 28, 28);
                    g.FillRectangle(dark, 83, 44, 6, 22); g.FillRectangle(dark, 75, 52, 22, 6);
                    g.FillEllipse(Brushes.LimeGreen, 158, 36, 10, 10); g.FillEllipse(Brushes.DeepSkyBlue, 145, 49, 10, 10);
                    g.FillEllipse(Brushes.OrangeRed, 171, 49, 10, 10); g.FillEllipse(Brushes.Gold, 158, 62, 10, 10);
                    using (var f = new Font("Arial", 11, FontStyle.Bold)) g.DrawString(Kind == TableKinds.Names[2] ? "PS" : "X", f, white, 111, 35);
                    return;
                }
                if (Kind == TableKinds.Names[6])
                {
                    // Diameters shrink by 16, from 90 to 26, around (120, 52). Drawing the largest
                    // first lets each smaller ring sit on top, alternating between two colours.
                    for (int i = 0; i < 5; i++) { int d = 90 - i * 16; g.FillEllipse(i % 2 == 0 ? Brushes.Firebrick : Brushes.AntiqueWhite, 120 - d / 2, 52 - d / 2, d, d); }
                    g.DrawLine(chrome, 122, 53, 195, 10); g.FillPolygon(Brushes.DodgerBlue, new[] { new Point(178, 13), new Point(204, 3), new Point(193, 28) });
                    return;
                }
                if (Kind == TableKinds.Names[4] || Kind == TableKinds.Names[8])
                {
                    g.FillRectangle(wood, 40, 10, 160, 86);
                    if (Kind == TableKinds.Names[4])
                    {
                        // Twelve triangles point inward from each long edge, with the colours
                        // swapped between top and bottom.
                        for (int i = 0; i < 12; i++) { int x = 45 + i * 12; g.FillPolygon(i % 2 == 0 ? Brushes.Bisque : Brushes.Sienna, new[] { new Point(x, 16), new Point(x + 11, 16), new Point(x + 5, 50) }); g.FillPolygon(i % 2 == 0 ? Brushes.Sienna : Brushes.Bisque, new[] { new Point(x, 90), new Point(x + 11, 90), new Point(x + 5, 56) }); }
                        g.FillEllipse(white, 60, 23, 12, 12); g.FillEllipse(dark, 151, 72, 12, 12);
                        return;
                    }
                    // An 8 by 6 board of 19 by 13 cells is coloured by the parity of x + y. A
                    // white piece is then built from a disc, a trapezoid and a base.
                    for (int y = 0; y < 6; y++) for (int x = 0; x < 8; x++) g.FillRectangle((x + y) % 2 == 0 ? Brushes.Bisque : Brushes.Sienna, 44 + x * 19, 14 + y * 13, 19, 13);
                    g.FillEllipse(white, 103, 26, 24, 24); g.FillPolygon(white, new[] { new Point(110, 43), new Point(121, 43), new Point(132, 76), new Point(97, 76) });
                    g.FillRectangle(white, 93, 77, 44, 8);
                    return;
                }
                // Fallback for any kind that none of the branches above matched.
                g.FillEllipse(felt, 78, 12, 84, 84);
                using (var plus = new Pen(Color.White, 6)) { g.DrawLine(plus, 103, 53, 137, 53); g.DrawLine(plus, 120, 36, 120, 70); }
            }
        }
    }
}
