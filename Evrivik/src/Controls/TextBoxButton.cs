/*
 * Lays out a text box with a 24-pixel "..." button docked to its right. Both child controls are
 * exposed, so callers set the text and handle the button's Click themselves.
 */
using System.Windows.Forms;

namespace Evrivik.Controls
{
    /// <summary>
    /// Text box with a "..." button at its right.
    /// </summary>
    public class TextBoxButton : UserControl
    {
        private TextBox textBox;
        private Button button;

        public TextBoxButton()
        {
            this.textBox = new TextBox();
            this.button = new Button();
            // Layout is suspended while both children are docked and added, so the control is
            // arranged once, when ResumeLayout runs.
            this.SuspendLayout();
            this.textBox.BorderStyle = BorderStyle.None;
            this.textBox.Dock = DockStyle.Fill;
            this.textBox.Name = "TextBox";
            this.button.Dock = DockStyle.Right;
            this.button.Name = "Button";
            this.button.Text = "...";
            this.button.Width = 24;
            this.Controls.Add(this.textBox);
            // Docking is done from the last added control back, so the button takes its right
            // strip first and the text box fills what is left.
            this.Controls.Add(this.button);
            this.ResumeLayout(false);
        }

        public TextBox TextBox
        {
            get { return textBox; }
        }

        public Button Button
        {
            get { return button; }
        }
    }
}
