using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Evrivik.Classes;
using Evrivik.Controls;
using Xunit;

namespace Evrivik.Tests
{
    /// <summary>
    /// Each control edits or shows a value in a shown window (under Xvfb).
    /// </summary>
    public class ControlTests : IDisposable
    {
        /// <summary>
        /// A text cell edited with T, as a program using IPv4Control or MacControl writes it.
        /// </summary>
        private class AddressCell<T> : DataGridViewTextBoxCell
        {
            public override Type EditType { get { return typeof(T); } }

            public override void InitializeEditingControl(int rowIndex, object value, DataGridViewCellStyle style)
            {
                // Mono's text box cell would put its own text box in place of T.
                if (Type.GetType("Mono.Runtime") == null)
                    base.InitializeEditingControl(rowIndex, value, style);
            }
        }

        private readonly Form form = new Form();
        private readonly DataGridView grid = new DataGridView();

        public ControlTests()
        {
            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            form.Controls.Add(grid);
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
        }

        private static void Raise(Form popup, string method)
        {
            typeof(Form).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(popup, new object[] { EventArgs.Empty });
        }

        private T BeginEdit<T>(DataGridViewColumn column, object value) where T : Control
        {
            grid.Columns.Add(column);
            grid.Rows.Add();
            grid[column.Index, 0].Value = value;
            grid.CurrentCell = grid[column.Index, 0];
            Assert.True(grid.BeginEdit(false));
            return Assert.IsAssignableFrom<T>(grid.EditingControl);
        }

        [Fact]
        public void BitEditorColumnEditsFlagsThroughTextAndPopup()
        {
            BitEditorColumn column = new BitEditorColumn();
            column.Enum = JobTests.Flags();
            BitEditorCellControl editor = BeginEdit<BitEditorCellControl>(column, "Battery");
            Assert.Equal(2u, editor.Value);
            Assert.Equal("Battery", editor.TextBox.Text);

            editor.Button.PerformClick();
            Evrivik.Controls.ListView list = editor.BitEditor.ItemsListView;
            Assert.Equal(new[] { false, true, false, true }, new[] { list.Items[0].Checked, list.Items[1].Checked, list.Items[2].Checked, list.Items[3].Checked });
            list.Items[0].Checked = true;
            Raise(editor.BitEditor, "OnDeactivate");
            Assert.Equal(3u, editor.Value);
            Assert.True(grid.EndEdit());
            Assert.Equal("Alarm, Battery", grid[0, 0].Value);
        }

        [Fact]
        public void IconEditorColumnEditsIndexThroughPopup()
        {
            IconEditorColumn column = new IconEditorColumn();
            column.ImageList = new ImageList();
            for (int i = 0; i < 12; i++)
                column.ImageList.Images.Add(Utils.CreateColorImage(16, 16, Color.FromArgb(i * 20, 0, 0)));
            IconEditorCellControl editor = BeginEdit<IconEditorCellControl>(column, "4");
            Assert.Equal(4, editor.Value);

            editor.Button.PerformClick();
            editor.Editor.Value = 11;
            Raise(editor.Editor, "OnDeactivate");
            Assert.Equal("11", editor.TextBox.Text);
            Assert.True(grid.EndEdit());
            Assert.Equal("11", grid[0, 0].Value);
        }

        [Theory]
        [InlineData("ip", "10.0.0.1", "3232235796", "192.168.1.20")]
        [InlineData("mac", "00-00-00-00-00-00", "001a2b-3c4d5e", "00-1A-2B-3C-4D-5E")]
        [InlineData("ip", null, "10.0.0.1", "10.0.0.1")]
        [InlineData("mac", null, "001a2b3c4d5e", "00-1A-2B-3C-4D-5E")]
        public void AddressControlsNormalizeTheEditedAddress(string kind, string start, string typed, string stored)
        {
            DataGridViewColumn column = new DataGridViewColumn(kind == "ip" ? (DataGridViewCell)new AddressCell<IPv4Control>() : new AddressCell<MacControl>());
            IPTextBox editor = BeginEdit<IPTextBox>(column, start);
            editor.TextBox.Text = typed;
            // The commit context as .NET's grid passes it; Mono's grid asks with Formatting only.
            Assert.Equal(stored, ((IDataGridViewEditingControl)editor).GetEditingControlFormattedValue(
                DataGridViewDataErrorContexts.Parsing | DataGridViewDataErrorContexts.Commit));
            Assert.True(grid.EndEdit());
            Assert.Equal(stored, grid[0, 0].Value);
        }

        [Fact]
        public void ProgressBarColumnDrawsValueAsBarImage()
        {
            grid.Columns.Add(new DataGridViewProgressBarColumn() { Width = 101 });
            grid.Rows.Add((object)60);
            grid.Rows.Add((object)-5);
            Bitmap bar = Assert.IsType<Bitmap>(grid[0, 0].FormattedValue);
            Assert.Equal(new Size(100, grid.Rows[0].Height - 1), bar.Size);
            // Formatting again releases the earlier bitmap.
            Assert.NotSame(bar, grid[0, 0].FormattedValue);
            Assert.Throws<ArgumentException>(() => bar.Width);
            Assert.Equal(new Size(1, 1), ((Image)grid[0, 1].FormattedValue).Size);

            // PBS_VERTICAL in the window style.
            CreateParams p = (CreateParams)typeof(Control).GetProperty("CreateParams", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(new VerticalProgressBar());
            Assert.Equal(4, p.Style & 4);
        }

        [Fact]
        public void DatabaseSettingsControlShowsAndReturnsSettings()
        {
            DatabaseCommSettingsControl control = new DatabaseCommSettingsControl();
            form.Controls.Add(control);
            Assert.Equal("Server:", control.LabelServer.Text);
            Assert.True(control.TextBoxServer.Top > control.TextBoxName.Top);
            control.SetData(new DatabaseCommSettings() { Name = "n", Server = "localhost", Database = "d", Login = "l", Password = "p" });
            control.TextBoxDatabase.Text = "other";
            DatabaseCommSettings read = new DatabaseCommSettings();
            control.GetData(read);
            Assert.Equal("n|localhost|other|l|p", string.Join("|", read.Name, read.Server, read.Database, read.Login, read.Password));
            control.SetData(null);
            Assert.Equal(string.Empty, control.TextBoxLogin.Text);
        }
    }
}
