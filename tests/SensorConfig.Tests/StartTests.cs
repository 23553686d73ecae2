using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SensorConfig.Tests
{
    public class StartTests : IDisposable
    {
        // The program keeps SensorConfig.cfg beside itself; none is left for the next test.
        public void Dispose()
        {
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + "SensorConfig.cfg");
        }

        [Fact]
        public void StartFillsTheCombosAndAppliesSensorConfigCfg()
        {
            // Speed, parity, stop bits, data bits, timeout [ms], port, height, width, X, Y, burst
            // character, burst repeat index, burst delay, simple repeat, burst repeat, address.
            // The program's own path: under the test host BaseDirectory has no trailing separator.
            File.WriteAllLines(AppDomain.CurrentDomain.BaseDirectory + "SensorConfig.cfg", new[] {
                "# Communication Speed #", "5", "2", "1", "1", "200", "", "600", "650", "30", "40", "5A", "4", "0.05", "3", "2", "7" });
            using (FormDriver ui = new FormDriver(true))
            {
                var counts = new[] { ("Speed_combo", 9), ("Parity_combo", 5), ("StopBits_combo", 3), ("DataBits_combo", 3),
                    ("CommTimeOut_combo", 16), ("BurstDelay_comboBox", 16), ("BurstCharRepeat_comboBox", 15), ("SimpleRepeat_comboBox", 10),
                    ("BurstRepeat_comboBox", 10), ("ReadTimerSet_comboBox", 16), ("ConfigCPU_comboBox", 8), ("TempSensorResolution_comboBox", 4),
                    ("RHResolution_comboBox", 2), ("SensorType_comboBox", 1), ("AdresaZariadenia_ComboBox", 256), ("RTSTimeout_comboBox", 301) };
                Assert.Equal(counts, counts.Select(c => (c.Item1, ui.Combo(c.Item1).Items.Count)).ToArray());

                string[] shown = { "Speed_combo", "Parity_combo", "StopBits_combo", "DataBits_combo", "CommTimeOut_combo", "BurstCharakter_textBox",
                    "BurstCharRepeat_comboBox", "BurstDelay_comboBox", "SimpleRepeat_comboBox", "BurstRepeat_comboBox", "AdresaZariadenia_ComboBox" };
                Assert.Equal(new[] { "9600", "Even", "2", "7", "0.2", "5A", "5", "0.05", "3", "2", "7" }, shown.Select(ui.Text).ToArray());
                Assert.Equal(new Point(30, 40), ui.Form.Location);
                Assert.Equal(String.Format("SensorConfig {0} RC1", Globals.AppVersion), ui.Form.Text);
            }
        }

        [Fact]
        public void ASettingChangedInTheFormIsSavedWhenItMovesAndReadBackAtTheNextStart()
        {
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + "SensorConfig.cfg");
            using (FormDriver ui = new FormDriver())
            {
                ui.Combo("Parity_combo").SelectedIndex = 2;
                ui.Combo("BurstDelay_comboBox").SelectedIndex = 10;
                ui.Form.Location = new Point(50, 60);
                ui.Pump(100);
            }

            using (FormDriver ui = new FormDriver(true))
            {
                Assert.Equal(2, ui.Combo("Parity_combo").SelectedIndex);
                Assert.Equal(10, ui.Combo("BurstDelay_comboBox").SelectedIndex);
                Assert.Equal(new Point(50, 60), ui.Form.Location);
            }
        }

        [Theory]
        [InlineData("0.05", "de-DE")]
        [InlineData("0,05", "en-US")]
        public void FrameworkReadsEitherDecimalSeparatorInAnyCulture(string text, string culture)
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
            try
            {
                Assert.Equal(0.05, Framework.DoubleStringToDoubleTrans(text));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = before;
            }
        }

        [Fact]
        public void ExceptionFormShowsANullException()
        {
            string title = null, message = null;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    Form shown = Application.OpenForms.OfType<ExceptionForm>().FirstOrDefault(f => f.Visible);
                    if (shown == null)
                        return;
                    title = shown.Text;
                    message = shown.Controls["message"].Text;
                    shown.Close();
                };
                timer.Start();
                ExceptionForm.Show(null, "Unhandled AppDomain Exception", null, true);
            }

            Assert.Equal("Unhandled AppDomain Exception", title);
            Assert.Equal("No exception information is available.", message);
        }
    }
}
