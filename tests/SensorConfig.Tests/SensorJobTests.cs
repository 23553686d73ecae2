using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace SensorConfig.Tests
{
    /// <summary>
    /// Each job of SensorConfigForm, through its own controls, against the sensor stand-in.
    /// </summary>
    public class SensorJobTests
    {
        [Fact]
        public void ConnectLogsHardwareEnablesControlsPerSensorAndDisconnectLocksThemAgain()
        {
            // Identification: no temperature sensor, SHT75, no pressure sensor; HW 3, SW 4.
            using (SensorLine line = new SensorLine("--ident", "04", "34", "BEEF"))
            using (FormDriver ui = new FormDriver())
            {
                ui.Connect(line);

                Assert.Contains("I: HwVer=3, SwVer=4, Hw=NoTMP, SHT75, NoPRES, 32kHz, (BEEF)", ui.Log);
                Assert.True(ui.Get<Button>("Disconnect_button").Enabled);
                Assert.False(ui.Get<Button>("Connect_button").Enabled);
                Assert.True(ui.Get<Button>("Disconnect2_button").Enabled);
                Assert.False(ui.Get<Button>("Connect2_button").Enabled);
                Assert.True(ui.Get<Button>("ReadData_button").Enabled);
                Assert.True(ui.Get<GroupBox>("RHSensors_groupBox").Enabled);
                Assert.False(ui.Get<GroupBox>("TempSensors_groupBox").Enabled);
                Assert.False(ui.Get<GroupBox>("Press_groupBox").Enabled);

                // Disconnecting through the second button alone must also restore the first
                // Connect button, so both button pairs follow one connection state.
                ui.Click("Disconnect2_button");
                Assert.True(ui.Get<Button>("Connect_button").Enabled);
                Assert.True(ui.Get<Button>("Connect2_button").Enabled);
                Assert.False(ui.Get<Button>("Disconnect_button").Enabled);
                Assert.False(ui.Get<Button>("ReadData_button").Enabled);
                Assert.False(ui.Get<GroupBox>("RHSensors_groupBox").Enabled);
            }
        }

        [Fact]
        public void ScanFindsTheSpeedTheDeviceAnswersAtAndSetsTheSpeedCombo()
        {
            using (SensorLine line = new SensorLine("--speed", "9600"))
            using (FormDriver ui = new FormDriver())
            {
                ComboBox ports = ui.Combo("CommPort_combo");
                ports.SelectedItem = line.Port;
                ui.Combo("Speed_combo").SelectedIndex = 1;
                ui.Combo("SimpleRepeat_comboBox").SelectedIndex = 0;
                ui.Combo("BurstRepeat_comboBox").SelectedIndex = 0;
                ui.Click("Scan_button");

                // Scanning tries speeds in turn and can take many seconds, hence the 30 s limit
                // instead of the default 10 s; the log is the failure message, so a timeout shows
                // how far the scan got.
                Assert.True(ui.Until(() => ui.Log.Contains("I: Stop Scanning..."), 30000), ui.Log);
                Assert.Contains("I: Device found on the speed: 9600", ui.Log);
                Assert.Equal(5, ui.Combo("Speed_combo").SelectedIndex);
                Assert.True(ui.Get<Button>("Connect_button").Enabled);

                // The found speed connects.
                ui.Connect(line);
            }
        }

        /// <summary>
        /// One read fills one grid row; waiting for the button to be enabled again as well means
        /// the read has finished, so the counters checked below are final.
        /// </summary>
        [Fact]
        public void ReadDataAddsAColouredRowAndCountsTheRequest()
        {
            using (SensorLine line = new SensorLine())
            using (FormDriver ui = new FormDriver())
            {
                ui.Connect(line);
                ui.Click("ReadData_button");
                Assert.True(ui.Until(() => ui.Grid.Rows.Count == 1 && ui.Get<Button>("ReadData_button").Enabled), ui.Log);

                DataGridViewCellCollection row = ui.Grid.Rows[0].Cells;
                // Cells hold floats compared to two decimals: 21.5 and 40.25 are exact, while 7.88
                // passes for any value that rounds to it.
                Assert.Equal(21.5, (float)row["teplota1"].Value, 2);
                Assert.Equal(40.25, (float)row["vlhkost"].Value, 2);
                Assert.Equal(22.0, (float)row["teplota2"].Value, 2);
                Assert.Equal(7.88, (float)row["rosnybod"].Value, 2);
                Assert.Equal("x6C, x5A", row["stav"].Value);
                // Each column gets its own background; the red teplota2 cell also switches its
                // text to white.
                Assert.Equal(Color.Silver, row["teplota1"].Style.BackColor);
                Assert.Equal(Color.Yellow, row["vlhkost"].Style.BackColor);
                Assert.Equal(Color.Red, row["teplota2"].Style.BackColor);
                Assert.Equal(Color.White, row["teplota2"].Style.ForeColor);
                // The count fields are text boxes, so they are compared as strings.
                Assert.Equal("1", ui.Text("SendCommandCountText"));
                Assert.Equal("0", ui.Text("ReciveErrorTextCount"));
            }
        }

        /// <summary>
        /// With a 1 s period at least two rows must arrive within 8 s, and the period combo stays
        /// locked while reading runs.
        /// </summary>
        [Fact]
        public void AutomaticReadingReadsEachPeriodUntilToggledOff()
        {
            using (SensorLine line = new SensorLine())
            using (FormDriver ui = new FormDriver())
            {
                ui.Connect(line);
                ui.Combo("ReadTimerSet_comboBox").SelectedIndex = 0; // 1s
                ui.Click("ActivateAutomaticRead_button");
                Assert.True(ui.Until(() => ui.Grid.Rows.Count >= 2, 8000), ui.Log);
                Assert.False(ui.Combo("ReadTimerSet_comboBox").Enabled);
                Assert.Equal("00:01", ui.Text("TimeCountDownText"));

                // The second click turns reading off and unlocks the period combo.
                ui.Click("ActivateAutomaticRead_button");
                Assert.True(ui.Combo("ReadTimerSet_comboBox").Enabled);
                // The 500 ms pump lets a read already under way land before rows are counted; over
                // the next 2.5 s, more than two periods, the count must not move.
                ui.Pump(500);
                int rows = ui.Grid.Rows.Count;
                ui.Pump(2500);
                Assert.Equal(rows, ui.Grid.Rows.Count);
                // The request counter equalling the rows shows that every request produced exactly
                // one row.
                Assert.Equal(rows.ToString(), ui.Text("SendCommandCountText"));
            }
        }

        [Fact]
        public void ReadConfigurationShowsTheDevicesRegisters()
        {
            // CPU 0x29 / sensors 0x13, temp config 0x31, temp time 24, RH config 0x05, RH time 10,
            // pressure time 3; HW 2 gives a TimeStep of 50.
            using (SensorLine line = new SensorLine("--reg", "0A", "2913", "--reg", "0B", "3100", "--reg", "0C", "0018",
                "--reg", "10", "0005", "--reg", "11", "000A", "--reg", "12", "0003"))
            using (FormDriver ui = new FormDriver())
            {
                ui.Connect(line);
                ui.Click("ReadConfig_button");
                // Finishing the read shows one message box; the dialog timer records its text and
                // closes it, so the count reaching 1 marks completion.
                Assert.True(ui.Until(() => ui.Messages.Count == 1), ui.Log);
                Assert.Equal("Konfigurácia vyčítaná.", ui.Messages[0]);

                Assert.Equal(5, ui.Combo("ConfigCPU_comboBox").SelectedIndex);
                Assert.True(ui.Check("CPUcheckBox1").Checked);
                Assert.False(ui.Check("CPUcheckBox2").Checked);
                Assert.True(ui.Check("TempEenabled_checkBox").Checked);
                Assert.True(ui.Check("RHEnabled_checkBox").Checked);
                Assert.False(ui.Check("RHTempEnabled_checkBox").Checked);
                Assert.True(ui.Check("PressTempEnabled_checkBox").Checked);
                Assert.Equal(3, ui.Combo("TempSensorResolution_comboBox").SelectedIndex);
                Assert.True(ui.Check("TempUseShutDown_checkBox").Checked);
                // The times are register value times TimeStep 50: 24 gives 1200, 10 gives 500 and
                // 3 gives 150.
                Assert.Equal("1200", ui.Text("TempTimeToRead_textBox"));
                Assert.Equal(1, ui.Combo("RHResolution_comboBox").SelectedIndex);
                Assert.True(ui.Check("Heater_checkBox").Checked);
                Assert.Equal("500", ui.Text("RHTimeToRead_textBox"));
                Assert.Equal("150", ui.Text("PressTimeToRead_textBox"));
                Assert.True(ui.Get<Button>("ZapisParametrov_button").Enabled);
            }
        }

        [Fact]
        public void ChangeAddressMovesTheDeviceAndReadingFollowsIt()
        {
            using (SensorLine line = new SensorLine("--address", "3"))
            using (FormDriver ui = new FormDriver())
            {
                ui.Connect(line);
                ui.Combo("NewAddress_comboBox").SelectedIndex = 41; // address 42
                ui.Click("NewAddress_button");
                Assert.True(ui.Until(() => ui.Text("ActualAddressChangeState_label") == "Changed OK"), ui.Log);
                Assert.Contains("R: 2A 10 00 08 00 01", ui.Log);
                Assert.True(ui.Get<Button>("NewAddress_button").Enabled);

                ui.Click("ReadData_button");
                Assert.True(ui.Until(() => ui.Grid.Rows.Count == 1), ui.Log);
                Assert.Equal("x6C, x5A", ui.Grid.Rows[0].Cells["stav"].Value);
                // The next read is sent to 2A as well and still gets an answer, so the form moved
                // its own target address along with the device.
                Assert.Contains("S: 2A 03 00 00 00 04", ui.Log);
            }
        }

        [Fact]
        public void SaveTableWritesTheRowsSeparatedBySemicolons()
        {
            // A unique temp name keeps runs apart; the file is read only after the form is
            // disposed, and it is removed in finally even if an assert fails.
            string file = Path.Combine(Path.GetTempPath(), "table-" + Guid.NewGuid().ToString("N") + ".csv");
            using (SensorLine line = new SensorLine())
            using (FormDriver ui = new FormDriver())
            {
                ui.Connect(line);
                // Each read waits for its own row and the re-enabled button before the next click,
                // so the two requests never overlap.
                for (int i = 1; i <= 2; i++)
                {
                    ui.Click("ReadData_button");
                    Assert.True(ui.Until(() => ui.Grid.Rows.Count == i && ui.Get<Button>("ReadData_button").Enabled), ui.Log);
                }

                // The save dialog is answered by FormDriver's timer with this file name while the
                // click is in progress.
                ui.ClickAndSave("SaveTableData_button", file);
            }

            try
            {
                string[] lines = File.ReadAllLines(file);
                // One header line plus one line per row gives 3 lines for two reads.
                Assert.Equal(3, lines.Length);
                Assert.Equal("Data;temperature;R Huminity; RH / Temp;DewPoint;State", lines[0]);
                string[] cells = lines[2].Split(';');
                Assert.Equal(6, cells.Length);
                // The first cell is the read's timestamp, year first and with milliseconds.
                Assert.Matches(@"^\d{4}\.\d\d\.\d\d \d\d:\d\d:\d\d\.\d{3}$", cells[0]);
                // Numbers are written with the current culture's decimal separator, so they are
                // parsed with the same culture.
                Assert.Equal(21.5, double.Parse(cells[1], CultureInfo.CurrentCulture));
                Assert.Equal(40.25, double.Parse(cells[2], CultureInfo.CurrentCulture), 2);
                Assert.Equal("x6C, x5A", cells[5]);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SaveLogWritesTheLogAndClearLogEmptiesIt()
        {
            string file = Path.Combine(Path.GetTempPath(), "log-" + Guid.NewGuid().ToString("N") + ".log");
            using (SensorLine line = new SensorLine())
            using (FormDriver ui = new FormDriver())
            {
                ui.Connect(line);
                // The saved text must already hold the connect line, so saving writes the whole
                // log as it stands.
                ui.ClickAndSave("SaveLog_button", file);
                Assert.True(File.Exists(file));
                string saved = File.ReadAllText(file);
                Assert.Contains("I: Connected...", saved);

                ui.Click("ClearLog_button");
                // Clearing leaves the log box empty, not just blank lines.
                Assert.Equal("", ui.Log);
            }

            File.Delete(file);
        }

        /// <summary>
        /// The line outlives both forms, so its port still exists when the second form restores the
        /// saved port name.
        /// </summary>
        [Fact]
        public void SettingsAreKeptInSensorConfigCfgAcrossStarts()
        {
            using (SensorLine line = new SensorLine())
            {
                using (FormDriver ui = new FormDriver())
                {
                    ui.Get<TextBox>("BurstCharakter_textBox").Text = "5A";
                    ui.Combo("BurstCharRepeat_comboBox").SelectedIndex = 4;
                    ui.Combo("BurstDelay_comboBox").SelectedIndex = 7;
                    ui.Combo("SimpleRepeat_comboBox").SelectedIndex = 2;
                    ui.Combo("BurstRepeat_comboBox").SelectedIndex = 3;
                    ui.Combo("CommTimeOut_combo").SelectedIndex = 8;
                    ui.Combo("AdresaZariadenia_ComboBox").SelectedIndex = 1;
                    ui.Combo("Speed_combo").SelectedIndex = 3;
                    ui.Get<RadioButton>("RTSInvert_radioButton").Checked = true;
                    ui.Combo("RTSTimeout_comboBox").SelectedIndex = 21; // 20 ms
                    // Moving the form saves the settings file, which the next assert checks before
                    // any connect.
                    ui.Form.Location = new Point(37, 41);
                    ui.Pump(100);
                    // Saved on the move already, then again on connecting.
                    Assert.Contains("5A", File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "SensorConfig.cfg"));
                    ui.Connect(line);
                    // Connecting sends the burst character: the log holds one send with at least
                    // five 5A bytes.
                    Assert.Contains("S: 5A 5A 5A 5A 5A", ui.Log);
                }

                // keepSettings true skips deleting SensorConfig.cfg and the default timeout
                // choice, so every value below comes from the file the first form saved.
                using (FormDriver ui = new FormDriver(true))
                {
                    Assert.Equal("5A", ui.Text("BurstCharakter_textBox"));
                    Assert.Equal(4, ui.Combo("BurstCharRepeat_comboBox").SelectedIndex);
                    Assert.Equal(7, ui.Combo("BurstDelay_comboBox").SelectedIndex);
                    Assert.Equal(2, ui.Combo("SimpleRepeat_comboBox").SelectedIndex);
                    Assert.Equal(3, ui.Combo("BurstRepeat_comboBox").SelectedIndex);
                    Assert.Equal(8, ui.Combo("CommTimeOut_combo").SelectedIndex);
                    Assert.Equal(1, ui.Combo("AdresaZariadenia_ComboBox").SelectedIndex);
                    Assert.Equal(3, ui.Combo("Speed_combo").SelectedIndex);
                    Assert.True(ui.Get<RadioButton>("RTSInvert_radioButton").Checked);
                    Assert.Equal(21, ui.Combo("RTSTimeout_comboBox").SelectedIndex);
                    Assert.Equal(line.Port, ui.Combo("CommPort_combo").Text);
                    // The window position is restored from the same file.
                    Assert.Equal(new Point(37, 41), ui.Form.Location);
                }
            }
        }
    }
}
