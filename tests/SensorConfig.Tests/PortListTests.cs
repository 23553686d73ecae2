using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace SensorConfig.Tests
{
    public class PortListTests
    {
        [Fact]
        public void ClickingPortComboListsThisMachinesPortsByDeviceName()
        {
            using (SensorConfigForm form = new SensorConfigForm())
            {
                form.Show();
                ComboBox combo = (ComboBox)form.Controls.Find("CommPort_combo", true)[0];
                // MouseDown and Click as a click raises them, through the handlers the form wires.
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(combo, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(combo, new object[] { EventArgs.Empty });

                string[] ports = SerialPort.GetPortNames();
                string[] items = combo.Items.Cast<object>().Select(i => i.ToString()).ToArray();
                Assert.Equal(ports.Length, items.Length);
                for (int i = 0; i < ports.Length; i++)
                {
                    // A port backed by a device (a UART present) is shown as "<description> (<port>)",
                    // any other (a pty linked as /dev/ttyUSB0) keeps its bare name.
                    string tty = "/sys/class/tty/" + Path.GetFileName(ports[i]);
                    bool device = Directory.Exists(tty + "/device") && !(File.Exists(tty + "/type") && File.ReadAllText(tty + "/type").Trim() == "0");
                    if (device)
                        Assert.Matches(@"^\S.* \(" + Regex.Escape(ports[i]) + @"\)$", items[i]);
                    else
                        Assert.Equal(ports[i], items[i]);
                }
            }
        }
    }
}
