/*
 * Editing control for the bit-mask cell: a text box showing the mask as produced by
 * Utils.BitsToString, plus a button that opens a BitEditor popup below the control. The text is
 * the single source of the mask. The Value setter only writes text, and the TextChanged handler
 * parses it back into the value field and marks the grid's current cell dirty. When the popup
 * loses activation, its mask is written back through Value and flows into the text the same way.
 * The grid reads the result through EditingControlFormattedValue.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using Evrivik.Classes;
using System.Drawing;
using Enum = Evrivik.Classes.Enum;

namespace Evrivik.Controls
{
    public class BitEditorCellControl : TextBoxButton, IDataGridViewEditingControl, IDisposable
    {
        DataGridView dataGridView;
        private bool valueChanged = false;
        int rowIndex;
        Enum evrivikEnum;
        /// <summary>
        /// The popup form is owned by this control and disposed with it.
        /// </summary>
        BitEditor bitEditor = new BitEditor();
        /// <summary>
        /// Updated only by TextBox_TextChanged, so it always holds the last parsed text.
        /// </summary>
        uint value;
        private IContainer components = null;

        public BitEditorCellControl()
        {
            InitializeComponent();
            bitEditor.Deactivate += new EventHandler(BitEditor_Deactivate);
        }

        /// <summary>
        /// The popup's Value decides the outcome: the mask it opened with after a cancel, otherwise
        /// the checked rows.
        /// </summary>
        private void BitEditor_Deactivate(object sender, EventArgs e)
        {
            Value = bitEditor.Value;
            bitEditor.Hide();
        }

        public Enum Enum
        {
            get
            {
                return evrivikEnum; 
            }
            set
            {
                // A different enumeration resets the mask to 0, so set Enum before Value.
                if (evrivikEnum != value)
                {
                    evrivikEnum = value;
                    Value = 0;
                }
            }
        }

        public uint Value
        {
            get
            {
                return value;
            }
            set
            {
                this.TextBox.Text = Utils.BitsToString(Enum, value);
            }
        }

        public BitEditor BitEditor
        {
            get
            {
                return bitEditor;
            }
        }

        private void Button_Click(object sender, EventArgs e)
        {
            bitEditor.Size = System.Drawing.Size.Empty;
            // The popup starts from the current text, so anything typed in the box shows in its
            // checkboxes. It opens just below the control and at least as large as the control.
            bitEditor.Set(Enum, Utils.StringToBits(Enum, TextBox.Text));
            Point p = PointToScreen(Point.Empty);
            p.Y += Height;
            bitEditor.Location = p;
            bitEditor.MinimumSize = new Size(Width, Height);
            bitEditor.Show();
        }

        #region IDataGridViewEditingControl Members

        public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
        {
            TextBox.Font = dataGridViewCellStyle.Font;
            TextBox.ForeColor = dataGridViewCellStyle.ForeColor;
            TextBox.BackColor = dataGridViewCellStyle.BackColor;
        }

        public DataGridView EditingControlDataGridView
        {
            get
            {
                return dataGridView;
            }
            set
            {
                dataGridView = value;
            }
        }

        public object EditingControlFormattedValue
        {
            get
            {
                return Utils.BitsToString(Enum, Value);
            }
            set
            {
                // Values that are not strings are ignored.
                if (value is string)
                {
                    Value = Utils.StringToBits(Enum, (string)value);
                }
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

        public bool EditingControlWantsInputKey(Keys keyData,
            bool dataGridViewWantsInputKey)
        {
            // The keys listed here stay with the text box; every other key goes to the grid
            // whenever the grid wants it.
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Tab:
                case Keys.Space:
                case Keys.End:
                case Keys.Home:
                case Keys.Left:
                case Keys.Right:
                case Keys.Shift:
                    return true;
                default:
                    return !dataGridViewWantsInputKey;
            }
        }

        public Cursor EditingPanelCursor
        {
            get
            {
                return Cursor;
            }
        }

        public object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
        {
            return EditingControlFormattedValue;
        }

        public void PrepareEditingControlForEdit(bool selectAll)
        {
        }

        public bool RepositionEditingControlOnValueChange
        {
            get
            {
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Runs on every text change, including those made by the Value setter, so
        /// EditingControlDataGridView must already be assigned.
        /// </summary>
        private void TextBox_TextChanged(object sender, EventArgs e)
        {
            value = Utils.StringToBits(Enum, TextBox.Text);
            valueChanged = true;
            EditingControlDataGridView.NotifyCurrentCellDirty(true);
        }

        void IDisposable.Dispose()
        {
            Dispose();
        }

        #region Component Designer generated code
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The popup is a separate top-level form outside components, so it is detached and
                // disposed here explicitly.
                bitEditor.Deactivate -= BitEditor_Deactivate;
                bitEditor.Dispose();
            }
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // TextBox
            // 
            this.TextBox.TextChanged += new System.EventHandler(this.TextBox_TextChanged);
            // 
            // Button
            // 
            this.Button.Click += new System.EventHandler(this.Button_Click);
            // 
            // BitEditorCellControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "BitEditorCellControl";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
