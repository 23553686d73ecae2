/*
 * A borderless popup form that lays out an ImageList's icons in a grid of 20-pixel cells and lets
 * the user pick one by index. The cell at (row, column) shows image row*ColumnCount+column-1, so
 * the first cell is blank and stands for -1. ImageList must be assigned before Value is set,
 * because both rely on the column and row counts it computes. Enter or a double-click hides the
 * form with OK, and Escape hides it with Cancel. Activated resets DialogResult on each showing.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Evrivik.Controls
{
    public class IconEditor : Form
    {
        private int value;
        private ImageList imageList;

        public IconEditor()
        {
            InitializeComponent();
        }

        public int Value
        {
            get
            {
                if (DialogResult == DialogResult.Cancel)
                {
                    return value;
                }
                // This inverts the painting formula. With 10 columns, row 1 and column 3 give
                // 1*10+3-1 = 12.
                return gridIcon.CurrentCellAddress.Y * gridIcon.Columns.Count + gridIcon.CurrentCellAddress.X - 1;
            }
            set
            {
                this.value = value;
                // The value shifts by one to skip the blank first cell. With 10 columns, 12
                // selects row 1, column 3, and -1 selects cell (0,0). A value past the last row
                // leaves the selection unchanged.
                value++;
                if (value / gridIcon.ColumnCount < gridIcon.RowCount)
                {
                    gridIcon.CurrentCell = gridIcon.Rows[value / gridIcon.ColumnCount].Cells[value % gridIcon.ColumnCount];
                }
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

                // The column count comes from the grid width. The designer's width of 220 gives
                // 220/20-1 = 10 columns of 20 pixels.
                gridIcon.ColumnCount = gridIcon.Width / 20 - 1;
                foreach (DataGridViewColumn column in gridIcon.Columns)
                {
                    column.Width = 20;
                }
                // Adds one slot for the blank cell, then one extra row. For example, 25 images in
                // 10 columns gives 26/10+1 = 3 rows.
                gridIcon.RowCount = (imageList.Images.Count + 1) / gridIcon.ColumnCount + 1;
            }
        }

        private void IconEditor_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                // Hide is used instead of Close so the same form can be shown again. KeyPreview
                // sends these keys here before the grid sees them.
                case Keys.Return:
                    DialogResult = DialogResult.OK;
                    Hide();
                    e.Handled = true;
                    break;
                case Keys.Escape:
                    DialogResult = DialogResult.Cancel;
                    Hide();
                    e.Handled = true;
                    break;
                default:
                    break;
            }
        }

        private void IconEditor_Activated(object sender, EventArgs e)
        {
            // Without this reset, an earlier OK or Cancel would still decide what Value reports.
            DialogResult = DialogResult.None;
        }

        private void gridIcon_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // Draws the standard background, then the icon 2 pixels in from the corner. Setting
            // Handled stops the default painting from drawing over it.
            e.PaintBackground(e.CellBounds, ((int)e.State & (int)DataGridViewElementStates.Selected) > 0);
            e.PaintContent(e.CellBounds);
            Point pt = e.CellBounds.Location;
            pt.X += 2;
            pt.Y += 2;
            int index = e.RowIndex * gridIcon.ColumnCount + e.ColumnIndex - 1;
            if (index >= 0 && index < imageList.Images.Count)
            {
                imageList.Draw(e.Graphics, pt, index);
            }
            e.Handled = true;
        }

        private void gridIcon_DoubleClick(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Hide();
        }

        #region WinForm Designer

        private System.Windows.Forms.DataGridView gridIcon;
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.gridIcon = new System.Windows.Forms.DataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.gridIcon)).BeginInit();
            this.SuspendLayout();
            // 
            // gridIcon
            // 
            this.gridIcon.AllowUserToAddRows = false;
            this.gridIcon.AllowUserToDeleteRows = false;
            this.gridIcon.AllowUserToResizeColumns = false;
            this.gridIcon.AllowUserToResizeRows = false;
            this.gridIcon.BackgroundColor = System.Drawing.SystemColors.Window;
            this.gridIcon.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.gridIcon.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
            this.gridIcon.ClipboardCopyMode = System.Windows.Forms.DataGridViewClipboardCopyMode.Disable;
            this.gridIcon.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.gridIcon.ColumnHeadersVisible = false;
            this.gridIcon.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridIcon.Location = new System.Drawing.Point(0, 0);
            this.gridIcon.MultiSelect = false;
            this.gridIcon.Name = "gridIcon";
            this.gridIcon.ReadOnly = true;
            this.gridIcon.RowHeadersVisible = false;
            this.gridIcon.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this.gridIcon.ShowCellErrors = false;
            this.gridIcon.ShowCellToolTips = false;
            this.gridIcon.ShowEditingIcon = false;
            this.gridIcon.ShowRowErrors = false;
            this.gridIcon.Size = new System.Drawing.Size(220, 200);
            this.gridIcon.StandardTab = true;
            this.gridIcon.TabIndex = 8;
            this.gridIcon.DoubleClick += new System.EventHandler(this.gridIcon_DoubleClick);
            this.gridIcon.CellPainting += new System.Windows.Forms.DataGridViewCellPaintingEventHandler(this.gridIcon_CellPainting);
            // 
            // IconEditor
            // 
            this.ClientSize = new System.Drawing.Size(220, 200);
            this.Controls.Add(this.gridIcon);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(200, 200);
            this.Name = "IconEditor";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "IconEditor";
            this.Activated += new System.EventHandler(this.IconEditor_Activated);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.IconEditor_KeyDown);
            ((System.ComponentModel.ISupportInitialize)(this.gridIcon)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
