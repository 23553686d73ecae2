/*
 * A grid column that edits icon indexes through IconEditorCell and holds the ImageList that the
 * cell hands to its popup editor.
 */
using System;
using System.Windows.Forms;

namespace Evrivik.Controls
{
    public class IconEditorColumn : DataGridViewColumn
    {
        private ImageList imageList;
        public IconEditorColumn()
            : base(new IconEditorCell())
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
                // Rejects any template that is not an IconEditorCell or a subclass of it. Null is
                // passed on to the base class.
                if (value != null && !typeof(IconEditorCell).IsAssignableFrom(value.GetType()))
                {
                    throw new InvalidCastException("Must be a IconEditorCell");
                }
                base.CellTemplate = value;
            }
        }

        /// <summary>
        /// Should be set before editing starts, because the cell reads it each time an edit begins.
        /// </summary>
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
