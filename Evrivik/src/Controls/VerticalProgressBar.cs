/*
 * Progress bar that fills vertically, by adding the vertical style bit to the window creation
 * parameters when its handle is created.
 */
using System.Windows.Forms;

namespace Evrivik.Controls
{
    public class VerticalProgressBar : ProgressBar
    {
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                p.Style |= 0x0004; //PBS_VERTICAL
                return p;
            }
        }
    }
}
