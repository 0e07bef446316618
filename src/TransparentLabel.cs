using System.Drawing;
using System.Windows.Forms;

namespace Wave
{
    /// <summary>
    /// A label with a transparent background, so it can be laid over another control such as a
    /// progress bar.
    /// </summary>
    public class TransparentLabel : Label
    {
        public TransparentLabel()
        {
            this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            this.BackColor = Color.Transparent;
        }
    }
}
