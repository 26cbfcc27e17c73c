/*
 * Draws a progress bar by hand instead of using the native one. The background is white, with a
 * one-pixel border in BackColor and a ForeColor bar inset two pixels. The bar's width follows
 * Value divided by Maximum, so Minimum plays no part. The constructor turns on user painting, and
 * from then on OnPaint does all the drawing.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.ComponentModel;

namespace AutoUpdate
{
    public class MEXProgressBar : ProgressBar
    {
        private IContainer components = null;

        public MEXProgressBar()
        {
            InitializeComponent();

            // UserPaint sends all drawing to OnPaint. ResizeRedraw repaints the whole bar after a
            // resize. AllPaintingInWmPaint with OptimizedDoubleBuffer draws each frame in one
            // buffered pass.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle rect = new Rectangle(0, 0, this.Width, this.Height);
            e.Graphics.FillRectangle(Brushes.White, rect);
            Pen pen = new Pen(this.BackColor);
            e.Graphics.DrawLine(pen, rect.Left, rect.Top, rect.Right - 1, rect.Top);
            e.Graphics.DrawLine(pen, rect.Left, rect.Top, rect.Left, rect.Bottom - 1);
            e.Graphics.DrawLine(pen, rect.Right - 1, rect.Top, rect.Right - 1, rect.Bottom - 1);
            e.Graphics.DrawLine(pen, rect.Left, rect.Bottom - 1, rect.Right - 1, rect.Bottom - 1);
            pen.Dispose();
            rect.Height -= 4;
            // Example: Width 204, Value 50 and Maximum 100 give 204 × 0.5 − 4 = 98 pixels, filled
            // from x = 2. A height of 20 becomes 16, filled from y = 2.
            rect.Width = (int)(rect.Width * ((double)base.Value / this.Maximum)) - 4;
            SolidBrush brush = new SolidBrush(this.ForeColor);
            e.Graphics.FillRectangle(brush, 2, 2, rect.Width, rect.Height);
            brush.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
