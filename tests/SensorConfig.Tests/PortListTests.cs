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
        public void ClickingPortComboNamesThisMachinesDevicesAndTheSensorPtyStillConnects()
        {
            using (SensorLine line = new SensorLine())
            using (FormDriver ui = new FormDriver())
            {
                // MouseDown and Click as a click on the combo raises them, through the handlers the form wires.
                ComboBox combo = ui.Combo("CommPort_combo");
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(combo, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(combo, new object[] { EventArgs.Empty });

                string[] ports = SerialPort.GetPortNames();
                string[] items = combo.Items.Cast<object>().Select(i => i.ToString()).ToArray();
                Assert.Contains(line.Port, ports);
                Assert.Equal(ports.Length, items.Length);
                for (int i = 0; i < ports.Length; i++)
                {
                    // A port backed by a device (a UART present) is shown as "<description> (<port>)",
                    // any other (the sensor's pty) keeps its bare name.
                    string tty = "/sys/class/tty/" + Path.GetFileName(ports[i]);
                    bool device = Directory.Exists(tty + "/device") && !(File.Exists(tty + "/type") && File.ReadAllText(tty + "/type").Trim() == "0");
                    if (device)
                        Assert.Matches(@"^\S.* \(" + Regex.Escape(ports[i]) + @"\)$", items[i]);
                    else
                        Assert.Equal(ports[i], items[i]);
                }
                ui.Connect(line);
            }
        }
    }
}
