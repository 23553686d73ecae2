/*
 * Checks the sensor program's rules from two sides. The Probe builds a Connection whose callbacks
 * do nothing but record log lines and measured rows, then calls its private reply handlers by
 * reflection with hand-made frames. FormDriver and SensorLine drive the real form over a line
 * whose answering stub can be stopped and restarted. Frames are written as spaced hex and turned
 * into bytes by Hex. The form tests click a button, then wait with Until for the rows or messages
 * it produces, and pass the log as the failure text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SensorConfig.Source.Base;
using Xunit;

namespace SensorConfig.Tests
{
    /// <summary>
    /// The rules the jobs rest on: CRC, measured-data decoding and colours, identification,
    /// config byte packing and its read-back, time rounding to TimeStep, the burst.
    /// </summary>
    public class SensorRuleTests
    {
        /// <summary>
        /// Spaces are removed first, then each pair of digits becomes one byte, so "01 03" gives {
        /// 0x01, 0x03 }; an odd last digit is dropped by the integer halving.
        /// </summary>
        private static byte[] Hex(string hex)
        {
            hex = hex.Replace(" ", "");
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        }

        /// <summary>
        /// A Connection as the form makes it, its callbacks recorded.
        /// </summary>
        private sealed class Probe
        {
            public readonly AppConfig Config = new AppConfig();
            public readonly Connection Connection;
            public readonly List<string> Log = new List<string>();
            public readonly List<object[]> Rows = new List<object[]>();

            public Probe()
            {
                // Only the log and the row callback are observed; every other callback the
                // Connection takes gets an empty body.
                SensorConfigForm.VoidParametersDelegare none = () => { };
                SensorConfigForm.ActivateReadDataDelegte state = s => { };
                Connection = new Connection(Config, Log.Add, state, none, i => { }, none, t => { }, state,
                    (t, d) => { }, (t, s) => { }, none, none,
                    (t1, t2, h, d, e1, e2, m2, c1, c2) => Rows.Add(new object[] { t1, t2, h, d, e1, e2, m2, c1, c2 }));
            }

            /// <summary>
            /// The reply is copied to the start of a zero-filled 100-byte buffer and its length is
            /// passed separately; a reply longer than 100 bytes makes Array.Copy throw before the
            /// handler is reached.
            /// </summary>
            public bool Call(string method, byte[] data)
            {
                byte[] buffer = new byte[100];
                Array.Copy(data, buffer, data.Length);
                return (bool)typeof(Connection).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(Connection, new object[] { buffer, data.Length });
            }
        }

        [Theory]
        [InlineData("01 03 00 00 00 04", 0x0944)] // read data from address 1
        [InlineData("31 32 33 34 35 36 37 38 39", 0x4B37)] // CRC-16/MODBUS check value
        public void Crc16IsModbusCrcSentLowByteFirst(string frame, int crc)
        {
            // Two zero bytes stand where the CRC goes, and the count passed is the length less
            // two, so only the frame is summed from the seed 0xFFFF. For 01 03 00 00 00 04 the sum
            // is 0x0944, sent as 44 09.
            byte[] data = Hex(frame + " 00 00");
            Assert.Equal((uint)crc, new Probe().Connection.CRC16(data, (uint)(data.Length - 2), 0xFFFF));
        }

        [Theory]
        // T1 raw, RH raw, SHT T raw, status -> T1, RH, T2, dew point, colour T1 / T2 / RH
        [InlineData("0158 04B0 1815 6C5A", 21.5, 40.25, 22.0, 7.88, 1, 3, 2)]
        [InlineData("1FF0 04B0 1941 0000", -1.0, 40.57, 25.0, 10.68, 0, 0, 0)] // 13-bit negative T1
        [InlineData("0190 0FFF 1941 FC00", 25.0, 100.0, 25.0, 25.0, 3, 3, 3)] // RH clamped to 100
        [InlineData("0000 0000 1941 8400", 0.0, 0.1, 25.0, -55.42, 2, 1, 0)] // RH clamped to 0.1
        public void MeasuredDataIsDecodedIntoARow(string words, double t1, double rh, double t2, double dew, int eT1, int eT2, int m2)
        {
            Probe probe = new Probe();
            // The reply is address 1, function 3, byte count 8, the four words and a zeroed CRC.
            // Worked case: T1 raw 0x0158 is 344, and 344 / 16 = 21.5; 0x1FF0 is 8176, which as a
            // 13-bit signed value is 8176 - 8192 = -16, giving -1.0.
            Assert.True(probe.Call("SpracovanieDat", Hex("01 03 08 " + words + " 00 00")));

            object[] row = Assert.Single(probe.Rows);
            Assert.Equal(t1, (float)row[0], 2);
            Assert.Equal(t2, (float)row[1], 2);
            Assert.Equal(rh, (float)row[2], 2);
            Assert.Equal(dew, (float)row[3], 1);
            // The colour levels are fields of the status high byte: 0x6C >> 6 = 1, (0x6C >> 2) & 3
            // = 3 and (0x6C >> 4) & 3 = 2.
            Assert.Equal(new[] { eT1, eT2, m2 }, new[] { (int)row[4], (int)row[5], (int)row[6] });
            // The last two row values are the raw status bytes, for example 0x6C and 0x5A.
            Assert.Equal(Convert.ToInt32(words.Substring(15, 2), 16), (int)row[7]);
            Assert.Equal(Convert.ToInt32(words.Substring(17, 2), 16), (int)row[8]);
        }

        [Theory]
        [InlineData("01 83 02 C0 F1", false)] // not a data reply: counted as an error
        [InlineData("01 03 02 00 05 78 47", true)] // a data reply too short for a row
        public void RepliesNotDataOrTooShortAddNoRow(string reply, bool accepted)
        {
            Probe probe = new Probe();
            // A function byte other than 3 returns false. A data reply with byte count 2 returns
            // true but adds no row, because it is too short for the four words.
            Assert.Equal(accepted, probe.Call("SpracovanieDat", Hex(reply)));
            Assert.Empty(probe.Rows);
        }

        [Theory]
        [InlineData(0x00, null, null)]
        [InlineData(0x54, "Silver", null)]
        [InlineData(0xA8, "Yellow", null)]
        [InlineData(0xFC, "Red", "White")]
        public void StatusBitsColourTheThreeColumns(int statusH, string back, string fore)
        {
            using (FormDriver ui = new FormDriver())
            {
                // Each case puts the same level in all three fields; 0xA8, for example, gives 2, 2
                // and 2. Level 0 leaves the default colours, 1 gives Silver, 2 gives Yellow, and 3
                // gives Red with White text.
                ui.Call("AddRow", 20f, 21f, 50f, 9f, statusH >> 6, (statusH >> 2) & 3, (statusH >> 4) & 3, statusH, 7);
                DataGridViewCellCollection row = ui.Grid.Rows[0].Cells;
                foreach (string column in new[] { "teplota1", "teplota2", "vlhkost" })
                {
                    Assert.Equal(back == null ? Color.Empty : Color.FromName(back), row[column].Style.BackColor);
                    Assert.Equal(fore == null ? Color.Empty : Color.FromName(fore), row[column].Style.ForeColor);
                }

                Assert.Equal(string.Format("x{0:X2}, x07", statusH), row["stav"].Value);
                Assert.True(ui.Get<Button>("SaveTableData_button").Enabled);
            }
        }

        [Fact]
        public void ReadDataWithoutAReplyAddsARedTimeoutRowAndCountsAnError()
        {
            using (SensorLine line = new SensorLine())
            using (FormDriver ui = new FormDriver())
            {
                ui.Connect(line);
                // With the stub stopped nothing answers, so the single command sent ends in a red
                // TimeOut row and an error count of 1.
                line.StopStub();
                ui.Click("ReadData_button");
                Assert.True(ui.Until(() => ui.Grid.Rows.Count == 1 && ui.Get<Button>("ReadData_button").Enabled), ui.Log);
                Assert.Equal("TimeOut", ui.Grid.Rows[0].Cells["stav"].Value);
                Assert.Equal(Color.Red, ui.Grid.Rows[0].Cells["teplota1"].Style.BackColor);
                Assert.Equal("1", ui.Text("ReciveErrorTextCount"));
                Assert.Equal("1", ui.Text("SendCommandCountText"));
            }
        }

        [Fact]
        public void WriteConfigurationWithoutAReplyFailsAndLeavesNoFrameForTheNextSequence()
        {
            using (SensorLine line = new SensorLine())
            using (FormDriver ui = new FormDriver())
            {
                ui.Connect(line);
                line.StopStub();
                ui.Click("ZapisParametrov_button");
                Assert.True(ui.Until(() => ui.Messages.Count == 1), ui.Log);
                Assert.Equal("Nastala chyba pri zápise konfigurácie.", ui.Messages[0]);

                // The read must succeed after the stub restarts, so the failed write must leave no
                // frame behind that disturbs this sequence.
                line.StartStub();
                ui.Click("ReadConfig_button");
                Assert.True(ui.Until(() => ui.Messages.Count == 2), ui.Log);
                Assert.Equal("Konfigurácia vyčítaná.", ui.Messages[1]);
            }
        }

        [Theory]
        // sensors byte, HW/SW byte -> TimeStep, temperature, RH, pressure, log
        [InlineData(0x10, 0x21, 50u, true, true, true, "HwVer=2, SwVer=1, Hw=TMP75, SHT75, MPL115, 32kHz")]
        [InlineData(0x2B, 0x05, 125u, true, true, true, "HwVer=0, SwVer=5, Hw=MCP9804, SHT75, BMP085, 7.3MHz")]
        [InlineData(0xF4, 0x1A, 125u, false, false, false, "HwVer=1, SwVer=A, Hw=NoTMP, NoRH, NoPRES, 32kHz")]
        [InlineData(0x02, 0x73, 100u, true, true, false, "HwVer=7, SwVer=3, Hw=TMP275, SHT75, NoPRES, 32kHz")]
        public void IdentificationSetsTimeStepAndTheFittedSensors(int sensors, int hwsw, uint timeStep, bool temp, bool rh, bool press, string log)
        {
            Probe probe = new Probe();
            // The frame is address 9, function 3, byte count 4, the sensors byte, the HW/SW byte,
            // two bytes logged as (ABCD) and a zeroed CRC. The high nibble of the HW/SW byte is
            // HwVer and the low nibble is SwVer, so 0x1A gives HwVer=1, SwVer=A.
            Assert.True(probe.Call("SpracovanieDatHwSw", new byte[] { 9, 3, 4, (byte)sensors, (byte)hwsw, 0xAB, 0xCD, 0, 0 }));
            Assert.Equal(timeStep, probe.Config.TimeStep);
            Assert.Equal(new[] { temp, rh, press }, new[] { probe.Config.ActiveTemp, probe.Config.ActiveRH, probe.Config.ActivePress });
            Assert.Contains("I: " + log + ", (ABCD)", probe.Log);
            Assert.Equal(9, probe.Config.AdresaZariadenia);
        }

        [Theory]
        [InlineData("05 83 02 C0 F1")] // another function
        [InlineData("05 03 04 10 21 01 02 2E A8 00")] // not 9 bytes
        public void IdentificationRejectsOtherRepliesButTakesTheirAddress(string reply)
        {
            Probe probe = new Probe();
            // One reply fails on function 0x83 and the other on having ten bytes instead of nine;
            // in both cases the address byte 5 is still stored.
            Assert.False(probe.Call("SpracovanieDatHwSw", Hex(reply)));
            Assert.Equal(5, probe.Config.AdresaZariadenia);
        }

        [Theory]
        // CPU mode, CPU bit 0/6/7, sensors enabled (temp, RH, RH temp, pressure, pressure temp),
        // temp resolution, shutdown, RH resolution, heater -> frames for 0x0A, 0x0B, 0x10
        [InlineData(5, "100", "10001", 1, true, 1, true, "29 11", "11 00", "00 05")]
        [InlineData(2, "011", "01110", 2, false, 0, false, "D0 0E", "20 00", "00 00")]
        [InlineData(7, "111", "11111", 3, true, 1, false, "F9 1F", "31 00", "00 01")]
        public void WriteConfigurationPacksTheControlsIntoRegisterBytes(int mode, string cpuBits, string sensorBits, int tempRes,
            bool shutdown, int rhRes, bool heater, string reg0A, string reg0B, string reg10)
        {
            using (SensorLine line = new SensorLine())
            using (FormDriver ui = new FormDriver())
            {
                ui.Connect(line);
                ui.Combo("ConfigCPU_comboBox").SelectedIndex = mode;
                string[] cpu = { "CPUcheckBox1", "CPUcheckBox2", "CPUcheckBox3" };
                string[] enabled = { "TempEenabled_checkBox", "RHEnabled_checkBox", "RHTempEnabled_checkBox", "PressEnabled_checkBox", "PressTempEnabled_checkBox" };
                for (int i = 0; i < cpu.Length; i++)
                    ui.Check(cpu[i]).Checked = cpuBits[i] == '1';
                for (int i = 0; i < enabled.Length; i++)
                    ui.Check(enabled[i]).Checked = sensorBits[i] == '1';
                ui.Combo("TempSensorResolution_comboBox").SelectedIndex = tempRes;
                ui.Check("TempUseShutDown_checkBox").Checked = shutdown;
                ui.Combo("RHResolution_comboBox").SelectedIndex = rhRes;
                ui.Check("Heater_checkBox").Checked = heater;
                ui.Get<TextBox>("TempTimeToRead_textBox").Text = "1000";
                ui.Get<TextBox>("RHTimeToRead_textBox").Text = "550";
                ui.Get<TextBox>("PressTimeToRead_textBox").Text = "12750";

                ui.Click("ZapisParametrov_button");
                Assert.True(ui.Until(() => ui.Messages.Count == 1), ui.Log);
                Assert.Equal("Konfigurácia zapísaná.", ui.Messages[0]);
                // Frames are address 1, function 0x10, register, count 1, byte count 2, then the
                // value. In register 0x0A the high byte holds the mode in bits 3 to 5 and the CPU
                // boxes in bits 0, 6 and 7, so mode 2 with boxes 2 and 3 gives 2 << 3 | 0xC0 =
                // 0xD0. The low byte holds the five sensor boxes from bit 4 down to bit 0, so
                // 10001 gives 0x11.
                Assert.Contains("S: 01 10 00 0A 00 01 02 " + reg0A, ui.Log);
                // The high byte of register 0x0B has the resolution in its upper nibble and
                // shutdown in bit 0, so resolution 3 with shutdown gives 0x31.
                Assert.Contains("S: 01 10 00 0B 00 01 02 " + reg0B, ui.Log);
                Assert.Contains("S: 01 10 00 0C 00 01 02 00 14", ui.Log); // 1000 / 50
                // The low byte of register 0x10 has the RH resolution in bit 0 and the heater in
                // bit 2, so resolution 1 with the heater on gives 0x05.
                Assert.Contains("S: 01 10 00 10 00 01 02 " + reg10, ui.Log);
                // Times go out as counts of TimeStep: 550 / 50 = 11 = 0x0B, and 12750 / 50 = 255 =
                // 0xFF.
                Assert.Contains("S: 01 10 00 11 00 01 02 00 0B", ui.Log);
                Assert.Contains("S: 01 10 00 12 00 01 02 00 FF", ui.Log);
            }
        }

        [Theory]
        // what was read, its byte -> the controls it sets
        [InlineData(1, 0x29, "ConfigCPU_comboBox=5 CPUcheckBox1=1 CPUcheckBox2=0 CPUcheckBox3=0")]
        [InlineData(1, 0xD6, "ConfigCPU_comboBox=2 CPUcheckBox1=0 CPUcheckBox2=1 CPUcheckBox3=1")]
        [InlineData(2, 0x15, "TempEenabled_checkBox=1 RHEnabled_checkBox=0 RHTempEnabled_checkBox=1 PressEnabled_checkBox=0 PressTempEnabled_checkBox=1")]
        [InlineData(3, 0x21, "TempSensorResolution_comboBox=2 TempUseShutDown_checkBox=1")]
        [InlineData(5, 0x05, "RHResolution_comboBox=1 Heater_checkBox=1")]
        [InlineData(4, 24, "TempTimeToRead_textBox=1200")]
        [InlineData(6, 255, "RHTimeToRead_textBox=12750")]
        [InlineData(7, 3, "PressTimeToRead_textBox=150")]
        public void ReadConfigurationBytesSetTheControls(int type, int data, string expected)
        {
            using (FormDriver ui = new FormDriver())
            {
                // Read times are multiplied by TimeStep, so a byte of 24 shows 1200. The bits
                // unpack the same way they are packed for writing: 0xD6 gives mode (0xD6 >> 3) & 7
                // = 2, with bit 0 clear and bits 6 and 7 set.
                ui.Get<AppConfig>("AppParameters").TimeStep = 50;
                ui.Call("ConfigReadForm", type, (byte)data);
                foreach (string pair in expected.Split(' '))
                {
                    string name = pair.Split('=')[0], value = pair.Split('=')[1];
                    Control c = ui.Get<Control>(name);
                    // Combo boxes are compared by index, check boxes as 1 or 0, and other controls
                    // by their text.
                    string actual = c is ComboBox ? ((ComboBox)c).SelectedIndex.ToString()
                        : c is CheckBox ? (((CheckBox)c).Checked ? "1" : "0") : c.Text;
                    Assert.True(value == actual, name + ": " + actual);
                }
            }
        }

        [Theory]
        [InlineData(50u, "1237", "1200")]
        [InlineData(100u, "30000", "25500")] // at most 255 steps
        [InlineData(50u, "abc", "0")]
        public void TimesAreRoundedDownToTheTimeStepWhenLeft(uint timeStep, string entered, string shown)
        {
            using (FormDriver ui = new FormDriver())
            {
                ui.Get<AppConfig>("AppParameters").TimeStep = timeStep;
                foreach (string name in new[] { "TempTimeToRead_textBox", "RHTimeToRead_textBox", "PressTimeToRead_textBox" })
                {
                    TextBox box = ui.Get<TextBox>(name);
                    box.Text = entered;
                    // Invoking the protected OnValidating raises Validating as leaving the box
                    // would. 1237 with a step of 50 rounds down to 1200; 30000 with a step of 100
                    // is 300 steps, cut to 255 and shown as 25500; a non-number becomes 0.
                    typeof(Control).GetMethod("OnValidating", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(box, new object[] { new CancelEventArgs() });
                    Assert.True(shown == box.Text, name + ": " + box.Text);
                }
            }
        }

        [Fact]
        public void BurstTextKeepsUpperCaseHexDigits()
        {
            using (FormDriver ui = new FormDriver())
            {
                TextBox box = ui.Get<TextBox>("BurstCharakter_textBox");
                // Setting the text alone is enough: 'a' becomes upper-case and '-' and 'Z' are not
                // kept.
                box.Text = "1a-Z";
                Assert.Equal("1A", box.Text);
            }
        }

        [Theory]
        [InlineData("5A", 3, "5A 5A 5A")]
        [InlineData("5a", 2, "F0 F0")] // only upper-case hex is read
        [InlineData("ABC", 2, "F0 F0")] // not two characters
        public void BurstIsTheCharacterRepeated(string text, int repeat, string burst)
        {
            Probe probe = new Probe();
            probe.Connection.SetBurstArray(text, repeat);
            // The result is read from the private field. Two upper-case hex digits repeat as that
            // byte; a lower-case digit or a text that is not two characters long gives 0xF0, still
            // repeated.
            byte[] bytes = (byte[])typeof(Connection).GetField("burstArray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(probe.Connection);
            Assert.Equal(Hex(burst), bytes);
        }
    }
}
