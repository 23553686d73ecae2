/*
 * Checks start-up and the program-wide helpers. A SensorConfig.cfg written beside the tests is
 * applied when the form opens. The help menu items and the unhandled-exception handler open
 * dialogs that Shown reads and closes. The culture and decimal helpers are tried with the thread
 * culture put back afterwards, and Dispose removes the cfg file after each test.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
            // File.Delete does nothing when the file is absent, so tests that write no cfg still
            // dispose without error.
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
                // Pairing each count with its combo's name makes a failing comparison name the
                // combo that differs.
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
        public void HelpShowsTheChangeLogAndAbout()
        {
            // The program's folder: under the test host the files are beside the tests.
            typeof(Globals).GetField("AppPath").SetValue(null, AppDomain.CurrentDomain.BaseDirectory);
            using (FormDriver ui = new FormDriver())
            {
                string[] log = Shown<HtmlViewerForm>(() => ui.Get<ToolStripMenuItem>("menuitemHelp_ChangeLog").PerformClick());
                Assert.Equal("Change log", log[0]);
                Assert.Contains(log, t => t.Contains("1.0.0.0 RC1"));
                Assert.Equal("About SensorConfig", Shown<AboutForm>(() => ui.Get<ToolStripMenuItem>("menuitemHelp_About").PerformClick())[0]);
            }
        }

        [Theory]
        [InlineData("de", "de")]
        [InlineData("xx", "en")]
        public void LangPicksTheUICultureAndAnUnknownOneFallsBackToEn(string lang, string applied)
        {
            // The UI culture is saved and put back in finally, so later tests on this thread do
            // not see the culture SetUICulture applied.
            CultureInfo before = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Globals.SetUICulture(lang);
                Assert.Equal(applied, Thread.CurrentThread.CurrentUICulture.Name);
                Assert.Equal(applied, Globals.CurrentLanguage);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = before;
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
                // Each text uses the separator its culture does not, so 0.05 under de-DE and 0,05
                // under en-US both read as 0.05.
                Assert.Equal(0.05, Framework.DoubleStringToDoubleTrans(text));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = before;
            }
        }

        // What is thrown need not be an Exception: ExceptionForm then gets null.
        [Theory]
        [InlineData(true, "boom")]
        [InlineData(false, "No exception information is available.")]
        public void AnUnhandledExceptionIsShownInExceptionForm(bool isException, string message)
        {
            object thrown = isException ? (object)new InvalidOperationException("boom") : "boom";
            // The handler is private and static, so it is invoked with a null target and a null
            // sender.
            string[] shown = Shown<ExceptionForm>(() => typeof(Program).GetMethod("CurrentDomain_UnhandledException", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { null, new UnhandledExceptionEventArgs(thrown, true) }));
            Assert.Equal("Unhandled AppDomain Exception", shown[0]);
            Assert.Contains(message, shown);
        }

        // Opens a dialog and closes it once shown: its title, then its controls' texts.
        private static string[] Shown<T>(Action open) where T : Form
        {
            string[] texts = null;
            // A WinForms timer ticks on this thread only while a message loop runs, such as a
            // modal dialog's loop inside open(). The timer is disposed once open returns, so a
            // dialog not found by then leaves texts null and the assertion fails.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // Only a visible form of type T counts; closing it ends the dialog so that
                    // open() returns.
                    Form shown = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                    if (shown == null)
                        return;
                    texts = new[] { shown.Text }.Concat(shown.Controls.Cast<Control>().Select(c => c.Text)).ToArray();
                    shown.Close();
                };
                timer.Start();
                open();
            }

            Assert.NotNull(texts);
            return texts;
        }
    }
}
