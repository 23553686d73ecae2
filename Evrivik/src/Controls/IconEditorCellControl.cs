/*
 * A grid editing control for an icon index: a text box with a button that opens an IconEditor
 * popup below the control. The integer lives in a private field that only TextBox_TextChanged
 * updates. The Value setter only writes text, so parsing that text is the single way into the
 * field, and each successful parse marks the grid's cell dirty. When the popup loses activation,
 * its selection is copied back through Value and the popup is hidden. The control owns the popup
 * and disposes it in Dispose(bool).
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

namespace Evrivik.Controls
{
    public class IconEditorCellControl : TextBoxButton, IDataGridViewEditingControl, IDisposable
    {
        /// <summary>
        /// One popup per control, created with it and disposed with it.
        /// </summary>
        private IconEditor editor = new IconEditor();
        private DataGridView dataGridView;
        private bool valueChanged;
        private int rowIndex;
        /// <summary>
        /// The last integer parsed from the text box. It keeps its old value while the text is not
        /// a number.
        /// </summary>
        private int value;

        private IContainer components = null;

        public IconEditorCellControl()
        {
            InitializeComponent();
            editor.Deactivate += new EventHandler(Editor_Deactivate);
        }

        /// <summary>
        /// Runs for OK, Cancel and a plain click elsewhere alike. On Cancel, IconEditor.Value
        /// returns the index it was given, so the old number is written back.
        /// </summary>
        private void Editor_Deactivate(object sender, EventArgs e)
        {
            Value = editor.Value;
            editor.Hide();
        }

        public int Value
        {
            get
            {
                return value;
            }
            set
            {
                TextBox.Text = value.ToString();
            }
        }

        public IconEditor Editor
        {
            get
            {
                return editor;
            }
        }
        

        private void Button_Click(object sender, EventArgs e)
        {
            // The screen position of the control's bottom-left corner, so the popup opens just
            // below the cell.
            Point pt = this.PointToScreen(Point.Empty);
            pt.Y += this.Height;
            
            editor.Location = pt;
            // Preselects the current icon. The cell's InitializeEditingControl has already
            // assigned Editor.ImageList, which this step needs.
            editor.Value = value;
            editor.Show();
        }

        #region IDataGridViewEditingControl Members

        public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
        {
            this.TextBox.Font = dataGridViewCellStyle.Font;
            this.TextBox.ForeColor = dataGridViewCellStyle.ForeColor;
            this.TextBox.BackColor = dataGridViewCellStyle.BackColor;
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
                // Reports the field, not the text box, so text that does not parse is not
                // committed.
                return Value.ToString();
            }
            set
            {
                // Null or non-numeric input is ignored and the current value is kept.
                int number;
                if (value != null && int.TryParse(value.ToString(), out number))
                {
                    Value = number;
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

        /// <summary>
        /// Space, Tab, End, Home, Left and Right stay with this control, so Tab does not move to
        /// the next cell while editing. Other keys go to the control only when the grid does not
        /// want them.
        /// </summary>
        public bool EditingControlWantsInputKey(Keys keyData, bool dataGridViewWantsInputKey)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Space:
                case Keys.Tab:
                case Keys.End:
                case Keys.Home:
                case Keys.Left:
                case Keys.Right:
                case Keys.Shift:
                    return true;
            }
            return !dataGridViewWantsInputKey;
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

        private void TextBox_TextChanged(object sender, EventArgs e)
        {
            int value;
            // Empty or partly typed text fails to parse and leaves both the value and the dirty
            // flag unchanged.
            if (int.TryParse(TextBox.Text, out value))
            {
                this.value = value;

                valueChanged = true;
                // Needs the grid to have been assigned. This tells the grid the current cell has
                // pending changes.
                EditingControlDataGridView.NotifyCurrentCellDirty(true);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Reached only through an IDisposable reference. It disposes the control like
        /// Control.Dispose, whose Dispose(bool) unhooks the Deactivate handler and disposes the
        /// popup form.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose();
        }

        #endregion
        
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unhooks the handler before disposing the popup, so the popup keeps no reference
                // to this control.
                editor.Deactivate -= new EventHandler(Editor_Deactivate);
                editor.Dispose();
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // BitEditorCellControl
            // 
            this.TextBox.TextChanged += new System.EventHandler(this.TextBox_TextChanged);
            this.Button.Click += new System.EventHandler(this.Button_Click);
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "BitEditorCellControl";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
