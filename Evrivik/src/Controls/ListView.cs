using System;
using System.Windows.Forms;

namespace Evrivik.Controls
{
    /// <summary>
    /// ListView with double buffering to cut flicker.
    /// </summary>
    public class ListView : System.Windows.Forms.ListView
    {
        #region Constructors
        public ListView() : base()
        {
            // Special listview styles for listview
            SetStyle(ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer,
                     true);

            // On versions prior to Windows XP the listview flickers if
            // the ControlStyles.UserPaint bit is not set
            if (!WinApi.IsWinXP)
                SetStyle(ControlStyles.UserPaint, true);
        }
        #endregion

        protected override void OnPaint(PaintEventArgs e)
        {
            // On older OS paint the background through
            // a manual call to WM_PRINTCLIENT if the UserPaint
            // style is set
            if (GetStyle(ControlStyles.UserPaint))
            {
                // Paint background
                Message m = new Message();
                m.HWnd = Handle;
                m.Msg = (int)Msgs.WM_PRINTCLIENT;
                m.WParam = e.Graphics.GetHdc();
                m.LParam = (IntPtr)WinApi.PRF_CLIENT;
                DefWndProc(ref m);
                // The HDC must be released before base.OnPaint draws with the same Graphics, which
                // cannot be used while its HDC is held.
                e.Graphics.ReleaseHdc(m.WParam);
            }

            // Always paint the rest of the listview
            base.OnPaint(e);
        }
        
    }
}
