using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace Wave
{
    /// <summary>
    /// A custom control inherited from Standard Progressbar and allows us write 
    /// text above the progressbar.
    /// </summary>
    public class CustomProgressBar : ProgressBar
    {
        //Text drawn centred over the progress bar
        public String CustomText{get;set;}

        //Constructor
        public CustomProgressBar()
            : base()
        {
            try
            {
                // UserPaint makes Windows Forms call OnPaint for this control, and
                // AllPaintingInWmPaint skips the separate background erase, which reduces flicker.
                this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            }
            catch
            {
                //ignored as Inherited ProgressBar is still functional
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle rect = this.ClientRectangle;
            Graphics g = e.Graphics;

            try
            {
                //draws a progress bar
                ProgressBarRenderer.DrawHorizontalBar(g, rect);
                // Shrinks the area by 3 pixels on every side so the chunks sit inside the drawn
                // border.
                rect.Inflate(-3, -3);
                
                // At zero no chunks are drawn, leaving only the empty bar.
                if (this.Value > 0)
                {
                    // Fill width is Value/Maximum of the inner width, so Value 30 with Maximum 100
                    // over a 200-pixel inner area gives 60 pixels.
                    Rectangle clip = new Rectangle(rect.X, rect.Y, (int)Math.Round(((float)this.Value / this.Maximum) * rect.Width), rect.Height);
                    ProgressBarRenderer.DrawHorizontalChunks(g, clip);
                }

                //Writes text above progress bar at the centre
                String text = CustomText;
                SizeF textSize = g.MeasureString(text, this.Font);
                // Centres the caption, e.g. 100 wide text on a 300 wide bar starts at x 100.
                Point loc = new Point(Convert.ToInt32(((Width / 2) - textSize.Width / 2)), Convert.ToInt32((Height / 2) - textSize.Height / 2));
                g.DrawString(text, this.Font, Brushes.Black, loc);
            }
            catch
            {
                //ignored
            }
        }
    }
}
