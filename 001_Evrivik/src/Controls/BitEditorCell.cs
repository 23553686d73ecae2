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

        public override object Clone()
        {
            return base.Clone();
        }

        public override void InitializeEditingControl(int rowIndex, object
            initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
        {
            base.InitializeEditingControl(rowIndex, initialFormattedValue,
                dataGridViewCellStyle);
            BitEditorCellControl ctl = this.DataGridView.EditingControl as BitEditorCellControl;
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
