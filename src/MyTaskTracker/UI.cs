/*
 * Helpers for building flat Windows Forms controls and sizing them for DPI. S scales a design-time
 * pixel value by Sc, the factory methods build borderless buttons with a hand cursor and
 * fixed-size labels, and MeasureHeight returns the height of wrapped text; the two subclasses only
 * suppress focus rectangles.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MyTaskTracker
{
    public static class UI
    {
        [DllImport("user32.dll")] public static extern bool ReleaseCapture();
        [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr h, int msg, int wp, int lp);
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
        public static float Sc = 1f;
        /// <summary>
        /// Math.Round rounds halves to the even number: with Sc at 1.5, S(7) gives 10 and S(5)
        /// gives 8.
        /// </summary>
        public static int S(int v) { return (int)Math.Round(v * Sc); }

        public class FlatBtn : Button { protected override bool ShowFocusCues { get { return false; } } }

        public static Button Btn(string text, Font font, Color fore, Color back, int x, int y, int w, int h)
        {
            Button b = new FlatBtn();
            b.Text = text; b.Font = font; b.ForeColor = fore; b.BackColor = back;
            b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
            // Hover and press colours are copied from the palette that is current when the button
            // is created, and they do not change after a later Theme.Apply.
            b.FlatAppearance.MouseOverBackColor = Theme.Hover; b.FlatAppearance.MouseDownBackColor = Theme.Hover;
            b.SetBounds(x, y, w, h); b.TabStop = false; b.Cursor = Cursors.Hand;
            b.TextAlign = ContentAlignment.MiddleCenter; b.Padding = new Padding(0); b.UseCompatibleTextRendering = false;
            return b;
        }
        public static Button RoundBtn(string text, Font font, Color fore, Color back, int x, int y, int d)
        {
            Button b = Btn(text, font, fore, back, x, y, d, d);
            using (GraphicsPath gp = new GraphicsPath())
            {
                // The ellipse spans 0 to d-1 so that it fits inside the d by d bounds; the region
                // clips both drawing and clicks to that circle.
                gp.AddEllipse(0, 0, d - 1, d - 1);
                b.Region = new Region(gp);
            }
            return b;
        }
        public static Label Lbl(string text, Font font, Color fore, Color back, int x, int y, int w, int h)
        {
            Label l = new Label(); l.Text = text; l.Font = font; l.ForeColor = fore; l.BackColor = back;
            l.SetBounds(x, y, w, h); l.AutoSize = false; l.TextAlign = ContentAlignment.MiddleLeft;
            return l;
        }
        public static int MeasureHeight(string text, Font f, int width)
        {
            // Width is fixed and height is unbounded, so the result is the height of the text
            // wrapped at that width.
            return TextRenderer.MeasureText(text, f, new Size(width, int.MaxValue),
                TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height;
        }

        /// <summary>
        /// Uses the same format as the ids that Store creates: the first 12 hex digits of a GUID.
        /// </summary>
        public static string NewId() { return Guid.NewGuid().ToString("N").Substring(0, 12); }
    }

    public class FlatCheck : CheckBox { protected override bool ShowFocusCues { get { return false; } } }
}
