using System;
using System.Windows.Forms;

namespace Evrivik.Controls
{
    /// <summary>
    /// Text cell that stores the icon index as a string and edits it with IconEditorCellControl.
    /// New rows start at -1.
    /// </summary>
    public class IconEditorCell : DataGridViewTextBoxCell
    {
        public IconEditorCell()
        {
            
        }
        public override object Clone()
        {
            return base.Clone() as IconEditorCell;
        }

        public override void InitializeEditingControl(int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
        {
            // Mono's DataGridViewTextBoxCell puts its own text box in place of EditType's control
            // and hands the grid to the control only after this method.
            if (Type.GetType("Mono.Runtime") == null)
                base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);

            IconEditorCellControl control = DataGridView.EditingControl as IconEditorCellControl;
            control.EditingControlDataGridView = DataGridView;
            // The ImageList must reach the popup before the value does, because its setter sizes
            // the icon grid that Value uses to select a cell. The owning column must be an
            // IconEditorColumn.
            control.Editor.ImageList = (DataGridView.Columns[ColumnIndex] as IconEditorColumn).ImageList;
            int value;
            // A null or non-numeric cell value gives -1 (no icon), so no earlier cell's value stays.
            if (Value != null && int.TryParse(Value.ToString(), out value))
            {
                control.Value = value;
            }
            else
                control.Value = -1;
        }

        public override Type EditType
        {
            get
            {
                return typeof(IconEditorCellControl);
            }
        }

        public override Type ValueType
        {
            get
            {
                return typeof(string);
            }
        }

        public override object DefaultNewRowValue
        {
            get
            {
                // -1 means no icon. IconEditor shifts indexes by one, so -1 selects its first
                // cell.
                return -1;
            }
        }
    }
}
