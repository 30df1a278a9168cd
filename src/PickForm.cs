/*
 * Shows a frozen screenshot as a borderless, topmost form that covers the capture area, and lets
 * the user drag out a rectangle on it. The whole image is drawn darkened, and the dragged
 * rectangle is redrawn at full brightness with an outline. Releasing the mouse on a rectangle
 * larger than 6 px on both sides stores it in Result and closes with OK. A right click or Esc
 * closes without OK. Result is in form client coordinates, which match bitmap pixels because the
 * caller gives the form the same bounds as the capture.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BravoRia
{
    // それまで写っていた画面の上で、読みたい所だけを指でなぞる
    internal class PickForm : Form
    {
        /// <summary>
        /// shot belongs to the caller and is only read here; dim is this form's own darkened copy
        /// and is freed in Dispose.
        /// </summary>
        private readonly Bitmap shot, dim;
        private Point p0;
        private Rectangle sel;
        private bool drag;
        public Rectangle Result;

        public PickForm(Bitmap shot, Rectangle bounds)
        {
            this.shot = shot;
            // Drawing black at alpha 110 over the copy darkens every pixel by about 43 percent
            // (110/255).
            dim = new Bitmap(shot);
            using (Graphics g = Graphics.FromImage(dim))
                using (var b = new SolidBrush(Color.FromArgb(110, 0, 0, 0)))
                    g.FillRectangle(b, 0, 0, dim.Width, dim.Height);

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            Cursor = Cursors.Cross;
            KeyPreview = true;

            // A right click cancels at once; a left or middle press starts a new drag from the
            // press point.
            MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Right) { Close(); return; }
                p0 = e.Location; drag = true;
            };
            MouseMove += (s, e) =>
            {
                if (!drag) return;
                // Normalizes the corners so dragging in any direction works: a press at (100,50)
                // and a move to (40,80) give left 40, top 50, right 100, bottom 80, which is
                // 60×30.
                sel = Rectangle.FromLTRB(Math.Min(p0.X, e.X), Math.Min(p0.Y, e.Y),
                                       Math.Max(p0.X, e.X), Math.Max(p0.Y, e.Y));
                Invalidate();
            };
            MouseUp += (s, e) =>
            {
                drag = false;
                // A smaller drag leaves the form open so the user can drag again; Result stays
                // empty and DialogResult is unchanged.
                if (sel.Width > 6 && sel.Height > 6)
                {
                    Result = sel;
                    DialogResult = DialogResult.OK;
                    Close();
                }
            };
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            // Brings the form forward so it gets keyboard focus and Esc works, even when the read
            // was started while another app was in front.
            Shown += (s, e) => { Activate(); Native.SetForegroundWindow(Handle); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Paints the dimmed copy everywhere, then uses the clip so that the original pixels
            // show only inside the selection.
            g.DrawImageUnscaled(dim, 0, 0);
            if (sel.Width > 0)
            {
                g.SetClip(sel);
                g.DrawImageUnscaled(shot, 0, 0);
                g.ResetClip();
                using (var pen = new Pen(Color.FromArgb(245, 158, 11), 2))
                    g.DrawRectangle(pen, sel);
            }
            // 今の画面の真ん中に、まず何をすればいいかを出す
            Rectangle cur = Screen.FromPoint(Cursor.Position).Bounds;
            // Screen bounds are in virtual-screen coordinates; subtracting the form's origin turns
            // them into client coordinates. With the virtual screen starting at (-1920,0), a
            // primary screen at (0,0) becomes client x 1920.
            cur.Offset(-Bounds.X, -Bounds.Y);
            using (var f = new Font("Yu Gothic UI", 13, GraphicsUnit.Pixel))
            {
                string msg = "文字のある所をなぞってください（Esc でやめる）";
                Size z = TextRenderer.MeasureText(msg, f);
                // Centers the hint box on the current screen, 16 px below its top, with 10 px of
                // padding on each side and 5 px above and below the text.
                var hint = new Rectangle(cur.X + (cur.Width - z.Width) / 2 - 10,
                                         cur.Y + 16, z.Width + 20, z.Height + 10);
                using (var bg = new SolidBrush(Color.FromArgb(220, 18, 18, 18)))
                    g.FillRectangle(bg, hint);
                TextRenderer.DrawText(g, msg, f, hint, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        protected override void Dispose(bool d)
        {
            // Only dim is freed here; shot is disposed by the caller's using block after the
            // dialog closes.
            if (d) dim.Dispose();
            base.Dispose(d);
        }
    }
}
