/*
 * A DataGridView editing control for IPv4 cells, built on IPTextBox. The grid assigns
 * EditingControlDataGridView before editing. Both formatted-value members work through that grid's
 * CurrentCell, not through the row index the grid also sets. When parsing fails, or the context is
 * not a commit, the control falls back to reloading the cell's stored value.
 */
using System;
using System.Windows.Forms;
using System.Net;


namespace Evrivik.Controls
{
    /// <summary>
    /// Grid editing control for an IPv4 address. On commit the text is parsed and the normalized
    /// address is written to the cell being edited.
    /// </summary>
    public class IPv4Control : IPTextBox, IDataGridViewEditingControl
    {
        /// <summary>
        /// Assigned by the grid through EditingControlDataGridView. It must be set before the
        /// formatted-value members are used, because they dereference it.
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
        /// Navigation keys are kept by this control. Each one is raised as this control's KeyDown,
        /// and returning true stops the grid from moving to another cell. Other keys go to the
        /// control only when the grid does not want them.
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
                // Only a commit context parses. The normalized string is stored in the cell before
                // it is returned, so the cell and the grid's formatted value agree.
                if ((context & DataGridViewDataErrorContexts.Commit) != 0)
                {
                    IPAddress address = IPAddress.Parse(this.textbox.Text);
                    this.dataGridView.CurrentCell.Value = address.ToString();
                    return address.ToString();
                }
            }
            catch (Exception)
            {
                // After the message, control falls through to the getter, which replaces the typed
                // text with the cell's previous value.
                MessageBox.Show(this, "IP addres is not correct!");
            }
            // Non-commit contexts also end here and return the cell's current value as text.
            return EditingControlFormattedValue;

        }
        public void PrepareEditingControlForEdit(bool selectAll)
        {

        }
        /// <summary>
        /// False means the grid keeps the editing control in place when the value changes.
        /// </summary>
        public bool RepositionEditingControlOnValueChange
        {
            get { return false; }
        }
    }
}
