using System.Windows.Forms;

namespace Evrivik.Controls
{
    /// <summary>
    /// Base of the address editing controls: a user control filled by one text box.
    /// </summary>
    public class IPTextBox : UserControl
    {
        protected TextBox textbox;

        public IPTextBox()
        {
            this.textbox = new TextBox();
            this.textbox.BorderStyle = BorderStyle.None;
            this.textbox.Dock = DockStyle.Fill;
            this.textbox.Name = "textbox";
            this.Controls.Add(this.textbox);
        }

        public TextBox TextBox
        {
            get { return textbox; }
        }
    }
}
