// A window of the library's controls: a grid with bit flag, icon, progress and IPv4 columns,
// beside a vertical progress bar, the flicker-free ListView and a database settings control.
// Start: dotnet build examples/EvrivikControls && xvfb-run -a mono examples/EvrivikControls/bin/Debug/net48/EvrivikControls.exe
using System;
using System.Drawing;
using System.Windows.Forms;
using Evrivik;
using Evrivik.Classes;
using Evrivik.Controls;
using Enum = Evrivik.Classes.Enum;

namespace EvrivikControls
{
    /// <summary>
    /// Text cell whose address is edited with IPv4Control.
    /// </summary>
    public class IPv4Cell : DataGridViewTextBoxCell
    {
        /// <summary>
        /// Makes the grid create an IPv4Control, not a plain text box, when a cell of this type
        /// enters edit mode.
        /// </summary>
        public override Type EditType
        {
            get { return typeof(IPv4Control); }
        }

        /// <summary>
        /// Type.GetType("Mono.Runtime") is non-null only when running under Mono, so the base
        /// preparation runs on .NET alone.
        /// </summary>
        public override void InitializeEditingControl(int rowIndex, object value, DataGridViewCellStyle style)
        {
            // Mono's text box cell would put its own text box in place of IPv4Control.
            if (Type.GetType("Mono.Runtime") == null)
                base.InitializeEditingControl(rowIndex, value, style);
        }
    }

    public class MainForm : Form
    {
        /// <summary>
        /// The three flag values shared by the State column and the flag list; ShowRow relies on
        /// the list items being in the same order as these values.
        /// </summary>
        private readonly Enum states = new Enum();
        private readonly DataGridView grid = new DataGridView();
        private readonly VerticalProgressBar progress = new VerticalProgressBar();
        private readonly Evrivik.Controls.ListView flags = new Evrivik.Controls.ListView();

        public MainForm()
        {
            Text = "Evrivik controls";
            ClientSize = new Size(900, 420);

            // Each value is its own bit, so a combined state such as Alarm and Door open is 1 | 4
            // = 5; IconId is an index into the icons list built below.
            states.Values.Add(new EnumValue(1, "Alarm") { ForeColor = Color.Red, IconId = 0 });
            states.Values.Add(new EnumValue(2, "Battery low") { IconId = 1 });
            states.Values.Add(new EnumValue(4, "Door open") { BackColor = Color.LightYellow, IconId = 2 });
            ImageList icons = new ImageList();
            // One image per colour, so valid icon indexes run from 0 to 5.
            foreach (Color c in new[] { Color.Red, Color.Orange, Color.Yellow, Color.Green, Color.Blue, Color.Purple })
                icons.Images.Add(Utils.CreateColorImage(16, 16, c));

            BitEditorColumn stateColumn = new BitEditorColumn() { HeaderText = "State", Width = 200, Enum = states, ImageList = icons };
            IconEditorColumn iconColumn = new IconEditorColumn() { HeaderText = "Icon", ImageList = icons };
            DataGridViewProgressBarColumn progressColumn = new DataGridViewProgressBarColumn() { HeaderText = "Progress", Width = 120 };
            // The IPv4Cell is the column's cell template, which the grid copies for every row
            // added.
            DataGridViewColumn addressColumn = new DataGridViewColumn(new IPv4Cell()) { HeaderText = "Address", Width = 120 };
            grid.Columns.AddRange(stateColumn, iconColumn, progressColumn, addressColumn);
            // Without this the grid would add an empty new-row line after the three rows below.
            grid.AllowUserToAddRows = false;
            // Values are given in column order: state text, icon index as text, progress percent
            // and address. The third row has an empty state and the icon "-1", which is outside
            // the image list's 0 to 5.
            grid.Rows.Add("Alarm, Door open", "2", 35, "192.168.1.20");
            grid.Rows.Add("Battery low", "4", 80, "127.0.0.1");
            grid.Rows.Add("", "-1", 5, "10.0.0.7");
            grid.Dock = DockStyle.Fill;
            // Both events refresh the side panel, so it follows the selected row and any edit made
            // in it.
            grid.SelectionChanged += (s, e) => ShowRow();
            grid.CellValueChanged += (s, e) => ShowRow();

            progress.Dock = DockStyle.Left;
            progress.Width = 24;
            flags.View = View.Details;
            flags.CheckBoxes = true;
            flags.SmallImageList = icons;
            flags.Columns.Add("Flag", 150);
            flags.Dock = DockStyle.Fill;
            // Items are added in states.Values order, so item i belongs to value i in ShowRow. A
            // value with no ForeColor set falls back to the list's own colour.
            foreach (EnumValue v in states.Values)
                flags.Items.Add(new ListViewItem(v.Caption, v.IconId) { ForeColor = v.ForeColor.IsEmpty ? flags.ForeColor : v.ForeColor });

            DatabaseCommSettingsControl database = new DatabaseCommSettingsControl() { Dock = DockStyle.Bottom };
            database.SetData(new DatabaseCommSettings() { Name = "Archive", Server = "localhost", Database = "evrivik", Login = "reader" });

            Panel side = new Panel() { Dock = DockStyle.Right, Width = 300 };
            // Docking runs from the last added control to the first. The settings control
            // therefore takes the bottom first, then the bar takes the left, and the list fills
            // the rest. In the same way, the side panel takes its 300 pixels on the right before
            // the grid fills the remainder.
            side.Controls.Add(flags);
            side.Controls.Add(progress);
            side.Controls.Add(database);
            Controls.Add(grid);
            Controls.Add(side);
            // This first call shows the first row before any selection event has fired.
            ShowRow();
        }

        /// <summary>
        /// The current row's progress on the vertical bar and its flags in the list.
        /// </summary>
        private void ShowRow()
        {
            // CurrentRow can be null before the grid has a current cell, so the first row is used
            // instead; with no rows there is nothing to show.
            DataGridViewRow row = grid.CurrentRow ?? (grid.Rows.Count > 0 ? grid.Rows[0] : null);
            if (row == null)
                return;
            // The cell value is clamped into the bar's 0 to 100 range: 35 stays 35, 120 becomes
            // 100 and -5 becomes 0. A null value converts to 0.
            progress.Value = Math.Max(0, Math.Min(100, Convert.ToInt32(row.Cells[2].Value)));
            uint bits = Utils.StringToBits(states, row.Cells[0].Value as string);
            // Each item is checked when its value's bit is set. For example, if the text gives
            // bits = 5, Alarm (1) and Door open (4) are checked and Battery low (2) is not.
            for (int i = 0; i < states.Values.Count; i++)
                flags.Items[i].Checked = (bits & states.Values[i].Value) != 0;
        }

        /// <summary>
        /// WinForms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // This must run before any control is created, or the controls keep the classic look.
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
