/*
 * Grid cell that stores an enumeration bit mask as text and edits it with BitEditorCellControl. It
 * carries the enumeration and image list that the editing control needs and copies them into each
 * clone. When editing starts, it converts its text into a mask for the control.
 */
using System;
using System.Windows.Forms;
using Evrivik.Classes;
using Enum = Evrivik.Classes.Enum;

namespace Evrivik.Controls
{
    public class BitEditorCell : DataGridViewTextBoxCell
    {
        Enum evrivikEnum;
        ImageList imageList;

        public BitEditorCell()
        {
        }

        /// <summary>
        /// The grid makes cells by cloning the column's template, so the enumeration and image list
        /// must be copied here or new cells would lose them.
        /// </summary>
        public override object Clone()
        {
            BitEditorCell cell = (BitEditorCell)base.Clone();
            cell.Enum = evrivikEnum;
            cell.ImageList = imageList;
            return cell;
        }

        public override void InitializeEditingControl(int rowIndex, object
            initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
        {
            // Mono's DataGridViewTextBoxCell puts its own text box in place of EditType's control
            // and hands the grid to the control only after this method.
            if (Type.GetType("Mono.Runtime") == null)
                base.InitializeEditingControl(rowIndex, initialFormattedValue,
                    dataGridViewCellStyle);
            BitEditorCellControl ctl = this.DataGridView.EditingControl as BitEditorCellControl;
            // The grid is assigned first because setting Enum or Value changes the text, and the
            // text handler notifies the grid. Enum comes before Value because a new enumeration
            // resets the control's value to 0.
            ctl.EditingControlDataGridView = this.DataGridView;
            ctl.BitEditor.ItemsListView.SmallImageList = ImageList;
            ctl.Enum = evrivikEnum;
            ctl.Value = Utils.StringToBits(evrivikEnum, this.Value as string);
        }

        public override Type EditType
        {
            get
            {
                return typeof(BitEditorCellControl);
            }
        }

        public override Type ValueType
        {
            get
            {
                return typeof(String);
            }
        }

        public override object DefaultNewRowValue
        {
            get
            {
                return 0;
            }
        }

        public Enum Enum
        {
            get
            {
                return evrivikEnum;
            }
            set
            {
                evrivikEnum = value;
            }
        }

        public ImageList ImageList
        {
            get
            {
                return imageList;
            }
            set
            {
                imageList = value;
            }
        }
    }
}
