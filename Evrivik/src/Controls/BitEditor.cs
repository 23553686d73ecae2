/*
 * Borderless popup form that lists each value of an enumeration as a checkbox row and turns the
 * checked rows into a bit mask. Set fills the list from a starting mask and sizes the form to fit.
 * Value ORs the checked values back together. The key and activation handlers decide, through
 * DialogResult, whether Value returns the edited mask or the original one.
 */
using System;
using System.Windows.Forms;
using Evrivik.Classes;
using System.Drawing;
using System.ComponentModel;
using Enum = Evrivik.Classes.Enum;

namespace Evrivik.Controls
{
    public class BitEditor : Form
    {
        /// <summary>
        /// Mask given to Set; Value returns it unchanged after a cancel.
        /// </summary>
        uint value = 0;
        private ColumnHeader ColumnCaption;
        private ListView listview;
        private IContainer components;

        public BitEditor()
        {
            InitializeComponent();
        }

        public void Set(Enum Enum, uint value)
        {
            this.value = value;
            listview.Items.Clear();

            if (Enum == null)
                return;

            int itemHeight = 0;

            foreach (EnumValue e in Enum.Values)
            {
                ListViewItem i = new ListViewItem(e.Caption);
                if (e.BackColor != Color.Empty)
                    i.BackColor = e.BackColor;
                if (e.ForeColor != Color.Empty)
                    i.ForeColor = e.ForeColor;
                i.ImageIndex = e.IconId;
                i.Tag = e;
                // A row starts checked only when all of its bits are set in the mask, so an
                // enumeration value of 0 is always checked.
                i.Checked = (value & e.Value) == e.Value;
                listview.Items.Add(i);

                // Row height is measured once, from the first row, and applied to all rows.
                if (listview.Items.Count == 1)
                    itemHeight = listview.GetItemRect(0, ItemBoundsPortion.Entire).Height;
            }

            ColumnCaption.AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
            // Height fits at most 32 rows of at least 16 pixels each plus borders, capped at 480.
            // With 1-pixel borders, 5 rows of 17 pixels give 5*17+2 = 87; 40 such rows give
            // 32*17+2 = 546, capped to 480.
            this.Height = Math.Min(480, Math.Min(32, 
                Math.Max(listview.Items.Count, 1))
                * Math.Max(16, itemHeight) + SystemInformation.BorderSize.Height * 2);
            this.Width = ColumnCaption.Width + SystemInformation.VerticalScrollBarWidth + SystemInformation.BorderSize.Width * 2;

            // Width first reserves room for a vertical scroll bar and gives it back when the
            // list's window style shows none.
            IntPtr iptr = WinApi.GetWindowLongPtr(listview.Handle, WinApi.GWL_STYLE);
            if ((iptr.ToInt64() & WinApi.WS_VSCROLL) == 0)
                this.Width -= SystemInformation.VerticalScrollBarWidth;
        }

        public uint Value
        {
            get
            {
                // Escape leaves Cancel, which keeps the original mask; OK or None rebuilds the
                // mask from the checked rows.
                if (this.DialogResult == DialogResult.Cancel)
                    return value;

                uint v = 0;

                foreach (ListViewItem i in listview.Items)
                    if (i.Checked)
                    {
                        EnumValue e = (EnumValue)i.Tag;
                        v |= (uint)e.Value;
                    }

                return v;
            }
        }

        private void BitEditor_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Enter:
                    this.DialogResult = DialogResult.OK;
                    this.Hide();
                    e.Handled = true;
                    break;

                case Keys.Escape:
                    this.DialogResult = DialogResult.Cancel;
                    this.Hide();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Activation resets DialogResult so a Cancel from an earlier showing does not discard
        /// later edits.
        /// </summary>
        private void BitEditor_Activated(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.None;
        }

        public ListView ItemsListView
        {
            get
            {
                return listview;
            }
        }

        #region Windows Form Designer generated code
        protected override void Dispose( bool disposing )
        {
            if( disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            this.listview = new ListView();
            this.ColumnCaption = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // listview
            // 
            this.listview.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.listview.CheckBoxes = true;
            this.listview.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.ColumnCaption});
            this.listview.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listview.FullRowSelect = true;
            this.listview.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listview.Location = new System.Drawing.Point(0, 0);
            this.listview.Name = "listview";
            this.listview.Size = new System.Drawing.Size(210, 240);
            this.listview.TabIndex = 1;
            this.listview.UseCompatibleStateImageBehavior = false;
            this.listview.View = System.Windows.Forms.View.Details;
            // 
            // ColumnCaption
            // 
            this.ColumnCaption.Width = 80;
            // 
            // BitEditor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(210, 240);
            this.Controls.Add(this.listview);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "BitEditor";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "BitEditor";
            this.Activated += new System.EventHandler(this.BitEditor_Activated);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.BitEditor_KeyDown);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
