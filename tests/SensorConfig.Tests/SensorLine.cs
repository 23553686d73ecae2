using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The serial tests share one port name and SensorConfig.cfg: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SensorConfig.Tests
{
    /// <summary>
    /// A serial line with the sensor stand-in on it: socat makes the pty pair, the program's end
    /// is linked as a free /dev/ttyUSBn (so SerialPort.GetPortNames lists it) and
    /// stubs/SensorStub answers on the other end. The test host must run with stubs/ptyshim
    /// preloaded (the project's run settings do it).
    /// </summary>
    internal sealed class SensorLine : IDisposable
    {
        public readonly string Port;
        private readonly string dir;
        private readonly Process socat;
        private Process stub;

        public SensorLine(params string[] stubArgs)
        {
            Assert.True((Environment.GetEnvironmentVariable("LD_PRELOAD") ?? "").Contains("ptyshim"),
                "run with stubs/ptyshim in LD_PRELOAD (see the project's run settings)");
            Port = Enumerable.Range(0, 32).Select(i => "/dev/ttyUSB" + i).First(p => !File.Exists(p));
            dir = Path.Combine(Path.GetTempPath(), "sensorline-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            socat = Start("socat", "pty,rawer,link=" + Port + " pty,rawer,link=" + dir + "/sensor");
            Assert.True(Wait(() => File.Exists(Port) && File.Exists(dir + "/sensor"), 5000), "socat made no pty pair");
            StartStub(stubArgs);
        }

        /// <summary>
        /// What the stand-in logged (what it received and answered).
        /// </summary>
        public readonly List<string> StubLog = new List<string>();

        public void StartStub(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SensorStub.exe");
            stub = Start("mono", "\"" + exe + "\" --port " + dir + "/sensor --line " + Port + " " + string.Join(" ", args));
            stub.ErrorDataReceived += (s, e) => { lock (StubLog) if (e.Data != null) StubLog.Add(e.Data); };
            stub.BeginErrorReadLine();
            Assert.True(Wait(() => { lock (StubLog) return StubLog.Count > 0; }, 10000), "the stand-in did not start");
        }

        public void StopStub()
        {
            Stop(stub);
            stub = null;
        }

        public void Dispose()
        {
            StopStub();
            Stop(socat);
            if (File.Exists(Port))
                File.Delete(Port);
            Directory.Delete(dir, true);
        }

        private static Process Start(string file, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardError = true };
            // The stand-in and socat need no shim.
            info.EnvironmentVariables.Remove("LD_PRELOAD");
            return Process.Start(info);
        }

        [DllImport("libc")]
        private static extern int kill(int pid, int signal);

        private static void Stop(Process p)
        {
            if (p == null || p.HasExited)
                return;
            kill(p.Id, 15);
            if (!p.WaitForExit(3000))
                p.Kill();
            p.WaitForExit();
        }

        private static bool Wait(Func<bool> condition, int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < ms)
                Thread.Sleep(20);
            return condition();
        }
    }

    /// <summary>
    /// SensorConfigForm driven as a user does: its own controls, its message boxes and file
    /// dialogs answered from a timer on the form's thread.
    /// </summary>
    internal sealed class FormDriver : IDisposable
    {
        public readonly SensorConfigForm Form;
        public readonly List<string> Messages = new List<string>();
        private readonly System.Windows.Forms.Timer dialogTimer = new System.Windows.Forms.Timer { Interval = 50 };
        private string fileToSave;

        /// <summary>
        /// Starts the form as on a first start (no SensorConfig.cfg, a 0.3 s timeout chosen), or
        /// with the settings kept from the last start.
        /// </summary>
        public FormDriver(bool keepSettings = false)
        {
            if (!keepSettings)
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + "SensorConfig.cfg");
            Form = new SensorConfigForm();
            Form.Show();
            dialogTimer.Tick += AnswerDialogs;
            dialogTimer.Start();
            Pump(100);
            if (!keepSettings)
                Combo("CommTimeOut_combo").SelectedIndex = 9;
        }

        public T Get<T>(string name)
        {
            return (T)typeof(SensorConfigForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public object Call(string method, params object[] args)
        {
            return typeof(SensorConfigForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, args);
        }

        public ComboBox Combo(string name) { return Get<ComboBox>(name); }

        public CheckBox Check(string name) { return Get<CheckBox>(name); }

        public string Text(string name) { return Get<Control>(name).Text; }

        public string Log { get { return Get<RichTextBox>("LogTextBox").Text; } }

        public DataGridView Grid { get { return Get<DataGridView>("ReadData_dataGridView"); } }

        /// <summary>
        /// Shows the tab the button is on and clicks it (a hidden or disabled button does nothing).
        /// </summary>
        public void Click(string button)
        {
            Button b = Get<Button>(button);
            for (Control c = b; c != null; c = c.Parent)
                if (c is TabPage)
                    ((TabControl)c.Parent).SelectedTab = (TabPage)c;
            Pump(20);
            b.PerformClick();
        }

        /// <summary>
        /// Clicks a button that opens a save dialog, and saves to file through the dialog.
        /// </summary>
        public void ClickAndSave(string button, string file)
        {
            fileToSave = file;
            Click(button);
            fileToSave = null;
        }

        public void Connect(SensorLine line)
        {
            string port = line.Port;
            ComboBox ports = Combo("CommPort_combo");
            ports.SelectedIndex = ports.Items.Cast<object>().Select(o => o.ToString()).ToList().IndexOf(port);
            Assert.True(ports.SelectedIndex >= 0, port + " is not listed");
            Click("Connect_button");
            Assert.True(Until(() => Log.Contains("I: Connected...")), Log + string.Join("\n", line.StubLog));
        }

        public bool Until(Func<bool> condition, int ms = 10000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < ms)
                Pump(20);
            Pump(50);
            return condition();
        }

        public void Pump(int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            do
            {
                Application.DoEvents();
                Thread.Sleep(5);
            } while (sw.ElapsedMilliseconds < ms);
        }

        private void AnswerDialogs(object sender, EventArgs e)
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (f.GetType().Name == "MessageBoxForm" && f.Visible)
                {
                    Messages.Add((string)Field(f, "msgbox_text"));
                    ((Button[])Field(f, "buttons"))[0].PerformClick();
                }
            }

            foreach (string name in new[] { "saveTableDataDialog", "saveFileDialog1" })
            {
                FileDialog dialog = Get<FileDialog>(name);
                Form shown = (Form)Field(dialog, "form");
                if (fileToSave != null && shown != null && shown.Visible)
                {
                    ((ComboBox)Field(dialog, "fileNameComboBox")).Text = fileToSave;
                    ((Button)Field(dialog, "openSaveButton")).PerformClick();
                }
            }
        }

        private static object Field(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null)
                    return f.GetValue(o);
            }

            return null;
        }

        public void Dispose()
        {
            if (Get<Button>("Disconnect_button").Enabled)
                Click("Disconnect_button");
            dialogTimer.Dispose();
            Form.Close();
            Form.Dispose();
            Pump(50);
        }
    }
}
