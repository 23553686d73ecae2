/*
 * A grid editing control for MAC address cells, built on IPTextBox and following the same pattern
 * as IPv4Control. The grid assigns EditingControlDataGridView before editing, and the
 * formatted-value members work through its CurrentCell. On a commit, the text is normalized and
 * stored back in the cell. Any other context, or a malformed address after a message box, falls
 * back to the getter, which reloads the cell's current value into the text box.
 */
using System;
using System.Windows.Forms;



namespace Evrivik.Controls
{
    public class MacControl : IPTextBox, IDataGridViewEditingControl
    {
        /// <summary>
        /// Assigned by the grid. It must be set before either formatted-value member runs, because
        /// both dereference it.
        /// </summary>
        private DataGridView dataGridView;
        private bool valueChanged;
        private int rowIndex;
        public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
        {
            this.TextBox.Font = dataGridViewCellStyle.Font;
            this.TextBox.ForeColor = dataGridViewCellStyle.ForeColor;
            this.TextBox.BackColor = dataGridViewCellStyle.BackColor;
        }
        public DataGridView EditingControlDataGridView
        {
            get { return dataGridView; }
            set 
            { 
                dataGridView = value;
            }
        }
        public object EditingControlFormattedValue
        {
            get
            {
                // Each read reloads the text box from the cell being edited, so typed text that
                // was not committed is replaced; a null value gives empty text. The setter ignores
                // what it is given.
                this.textbox.Text = Convert.ToString(this.dataGridView.CurrentCell.Value);
                return this.textbox.Text;
            }
            set
            {
            }
        }
        public int EditingControlRowIndex
        {
            get
            {
                return rowIndex;
            }
            set
            {
                rowIndex = value;
            }
        }
        public bool EditingControlValueChanged
        {
            get
            {
                return valueChanged;
            }
            set
            {
                valueChanged = value;
            }
        }
        /// <summary>
        /// Navigation keys are raised as this control's KeyDown, and returning true keeps the grid
        /// from changing cells. Other keys go to the control only when the grid does not want them.
        /// </summary>
        public bool EditingControlWantsInputKey(Keys keyData, bool dataGridViewWantsInputKey)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.Left:
                case Keys.Right:
                case Keys.Home:
                case Keys.Next:
                case Keys.Prior:
                case Keys.End:
                        OnKeyDown(new KeyEventArgs(keyData));
                    return true;
                default:
                    return !dataGridViewWantsInputKey;
            }
        }

        public Cursor EditingPanelCursor
        {
            get { return Cursor; }
        }
        public object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
        {
            try
            {
                if ((context & DataGridViewDataErrorContexts.Commit) != 0)
                {
                    // Removes dashes only. For example, "00-1a-2B-3c-4D-5e" becomes
                    // "001a2B3c4D5e".
                    string newMAC = textbox.Text.Replace("-", "");
                    int macLenght = newMAC.Length;
                    // Any length other than 12 is rejected. Colon-separated input stays 17
                    // characters long and fails here.
                    if (macLenght != 12)
                    {
                        throw new Exception();
                    }
                    byte[] macBytes = new byte[macLenght / 2];
                    for (int i = 0; i < macLenght; i = i + 2)
                    {
                       // Each pair must be valid hex. A pair such as "0G" makes Convert.ToByte
                       // throw, and the catch below handles it.
                       macBytes[i/2]= Convert.ToByte(newMAC.Substring(i, 2), 16);
                    }
                    // BitConverter writes uppercase dash-separated pairs, so the example above is
                    // stored as "00-1A-2B-3C-4D-5E". It goes into the cell as well as being
                    // returned, so both hold the same form.
                    this.dataGridView.CurrentCell.Value = BitConverter.ToString(macBytes);
                    return BitConverter.ToString(macBytes);
                }
            }
            catch (Exception)
            {
                // After the message, control falls through to the getter, which replaces the typed
                // text with the cell's previous value.
                MessageBox.Show(this, "Mac address is not correct!");
            }
            return EditingControlFormattedValue;

        }
        public void PrepareEditingControlForEdit(bool selectAll)
        {

        }
        public bool RepositionEditingControlOnValueChange
        {
            get { return false; }
        }
    }
}
