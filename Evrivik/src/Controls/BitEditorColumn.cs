/*
 * Grid column whose cells are BitEditorCell instances. Its Enum and ImageList properties read and
 * write the template cell, so a change reaches only cells cloned from the template afterwards.
 */
using System;
using System.Windows.Forms;

namespace Evrivik.Controls
{
    public class BitEditorColumn : DataGridViewColumn
    {
        public BitEditorColumn()
            : base(new BitEditorCell())
        {
        }

        public override DataGridViewCell CellTemplate
        {
            get
            {
                return base.CellTemplate;
            }
            set
            {
                // Ensure that the cell used for the template is a BitEditorCell.
                if (value != null &&
                    !typeof(BitEditorCell).IsAssignableFrom(value.GetType()))
                {
                    throw new InvalidCastException("Must be a BitEditorCell");
                }
                base.CellTemplate = value;
            }
        }


        /// <summary>
        /// The template holds the column's enumeration, and rows added later receive it through
        /// BitEditorCell.Clone.
        /// </summary>
        public Evrivik.Classes.Enum Enum
        {
            get
            {
                return ((CellTemplate as BitEditorCell).Enum);
            }
            set
            {
                (CellTemplate as BitEditorCell).Enum = value;
            }
        }

        public ImageList ImageList
        {
            get
            {
                return ((CellTemplate as BitEditorCell).ImageList);
            }
            set
            {
                (CellTemplate as BitEditorCell).ImageList = value;
            }
        }
    }
}
