/*
 * Drives the main window of a serial sensor configuration tool. It copies serial, scan and RTS
 * settings between the form controls and AppParameters, saves them through ConfigFile, and starts
 * connect, scan, read, address-change and config read/write requests on a Connection object.
 * Connection receives twelve form methods as delegates at construction and calls back through
 * them. The callback methods check InvokeRequired and re-post work to the UI thread with
 * BeginInvoke. Device config travels as single bytes: ZapisParametrov_button_Click packs controls
 * into bytes for WriteConfig, and ConfigReadForm unpacks received bytes into the same controls. A
 * one-second timer counts down AutoreadTime and starts a read thread whenever the count reaches
 * zero.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using SensorConfig.Source.Base;
using System.IO.Ports;
using System.Diagnostics;
using System.Management;

namespace SensorConfig
{
    public partial class SensorConfigForm : Form
    {
        #region Delegates

        /// <summary>
        /// Signatures of the callbacks handed to Connection. Each delegate below matches one or
        /// more form methods that marshal to the UI thread before touching controls.
        /// </summary>
        public delegate void VoidParametersDelegare();
        public delegate void ChangeSpeedDelegate(int index);
        public delegate void ActivateReadDataDelegte(bool state);
        public delegate void SetLogDelegate(string Data);
        /// <summary>
        /// Type selects which config byte Data carries, using the numbering listed above
        /// ConfigReadForm (1 CPU through 7 pressure time).
        /// </summary>
        public delegate void ConfigFormDelegate(int Type, byte Data);
        public delegate void ChangeAddessTextDelegate(string text);
        /// <summary>
        /// Carries two temperatures, humidity and dew point, plus state codes eT1, eT2 and m2,
        /// where 1, 2 or 3 pick a silver, yellow or red cell in AddRowData. cnt1 and cnt2 are two
        /// counters shown in hex in the state column.
        /// </summary>
        public delegate void SetRowDelegate(float T1, float T2, float Humi, float DewPoint,int eT1, int eT2, int m2, int cnt1, int cnt2);
        /// <summary>
        /// Type 0 reports a config read and 1 a config write. A state of true selects the error
        /// message box, false the information box.
        /// </summary>
        public delegate void ConfigMessageBoxDelegate(int Type, bool state);

        #endregion

        #region PrivateVariable

        private System.Threading.AutoResetEvent ConnectActive = new AutoResetEvent(false);
        private object oKey2 = new object();
        private object oKey3 = new object();
        /// <summary>
        /// Lock taken by Addtext, AddRow and ClearLog_button_Click. It is held only while the call
        /// is posted or run, so a posted BeginInvoke runs after the lock is released.
        /// </summary>
        private object oKey = new object();
        /// <summary>
        /// Countdown reload value in seconds, because ChangeTime runs once per timer tick of 1000
        /// ms. ActivateAutomaticRead_button_Click replaces it from the combo text, so "30s" gives
        /// 30 before any automatic read uses it.
        /// </summary>
        private int AutoreadTime = 1500;
        private object ConfigFormKey = new object();
        /// <summary>
        /// Lock around the enable/disable block in ActivateReadData.
        /// </summary>
        private object ActKey = new object();

        
        

        /// <summary>
        /// Settings object created first because Connection and ConfigFile both receive it in the
        /// constructor. The form writes control values into it before Connect and Scan.
        /// </summary>
        private AppConfig AppParameters;
        private Connection ConnectionObj;
        private ConfigFile ConfigFileObj;
        /// <summary>
        /// Seconds left until the next automatic read. Setting it to 0 makes the next tick start a
        /// read at once.
        /// </summary>
        private int PrebiehajuciCas=0;
        /// <summary>
        /// Holds the most recently started RunRead thread. Each manual or automatic read replaces
        /// it with a new thread and does not wait for the old one.
        /// </summary>
        private Thread komunikacneVlakno;
        #endregion

        /// <summary>
        /// Points at ChnageDelegateFunc itself, so that a call from another thread can be re-posted
        /// to the UI thread as the same method.
        /// </summary>
        private SensorConfig.SensorConfigForm.ChangeSpeedDelegate ChangeDelegate;
        private static SensorConfigForm instance;

        /// <summary>
        /// Lazy accessor. A disposed instance counts as missing, so asking again after the window
        /// was closed yields a new form, with CreateControl run before it is returned.
        /// </summary>
        public static SensorConfigForm Instance
        {
            get
            {
                if (instance == null || instance.IsDisposed)
                {
                    instance = new SensorConfigForm();
                    instance.CreateControl();
                }
                return instance;
            }
        }

        #region Konstruktor
        public SensorConfigForm()
        {
            // AppParameters must exist before Connection and ConfigFile, because both take it as a
            // constructor argument.
            AppParameters = new AppConfig();

            // The twelve callbacks are positional. Their order must match Connection's
            // constructor, and each one here already handles calls from non-UI threads.
            ConnectionObj = new Connection(
                AppParameters,
                new SetLogDelegate(Addtext),
                new ActivateReadDataDelegte(ActivateReadData_InvokeTest),            /* Enable ReadData Active */
                new VoidParametersDelegare(DisconnectDelegateFunction),
                new ChangeSpeedDelegate(ChnageDelegateFunc),
                new VoidParametersDelegare(EndScan_InvokeTest),                  /* Scan End */
                new ChangeAddessTextDelegate(ChangeAddressText_TestInvoke),      /* Change Address State */
                new ActivateReadDataDelegte(ConfigBlock_InvokeTest),             /* Config From Enable/Disable */
                new ConfigFormDelegate(ConfigReadForm_InvokeTest),               /* Config read Read */
                new ConfigMessageBoxDelegate(ConfigMessageBox),       /* Config read/Write OK*/
                new VoidParametersDelegare(ChangeErrorCount_InvokeTest),        /* Update Error Count */
                new VoidParametersDelegare(AddTimeoutRow),                      /* Update Timeout Count */
                new SetRowDelegate(AddRow)                                      /* Update Data Row */
                );


            ConfigFileObj=new ConfigFile(AppParameters);
            InitializeComponent();

            // The title is built from Globals after InitializeComponent, which would otherwise
            // apply the resource title last.
            this.Text = String.Format("{0} {1}{2}", Globals.AppName, Globals.AppVersion,Globals.AppVersionPostfix);
            ChangeDelegate = new ChangeSpeedDelegate(ChnageDelegateFunc);

            // Index 0 is the unrestricted entry and index n holds address n for n from 1 to 255.
            // SetConfigFileParameter therefore stores SelectedIndex directly as AdresaZariadenia,
            // and Form1_Load writes it straight back.
            AdresaZariadenia_ComboBox.Items.Clear();
            AdresaZariadenia_ComboBox.Items.Add("Bez obmedzenia");
            for (int i = 1; i < 256; i++)
                AdresaZariadenia_ComboBox.Items.Add(i.ToString());
            AdresaZariadenia_ComboBox.SelectedIndex = 0;
        }
        #endregion

        /// <summary>
        /// Copies every serial, scan, RTS and window value from the form into obj. Most combo
        /// indexes are stored raw; the two repeat counts are stored plus 1 and the RTS timeout
        /// minus 1. Any exception ends the copy and is swallowed, so the fields assigned before it
        /// keep their new values and the later ones keep their old values.
        /// </summary>
        private void SetConfigFileParameter(AppConfig obj)
        {
            try
            {
                // Uloztenie parametra konfiguracie do parametra konfiguracneho suboru
                obj.Speed = Speed_combo.SelectedIndex;
                obj.Parity = Parity_combo.SelectedIndex;
                obj.StopBits = StopBits_combo.SelectedIndex;
                obj.DataBits = DataBits_combo.SelectedIndex;
                // The timeout combo shows seconds and is stored in milliseconds: the parsed text
                // is multiplied by 1000 and truncated to int, so "0.5" gives 500.
                obj.CommTimeOut = (int)(Framework.DoubleStringToDoubleTrans(CommTimeOut_combo.Text) * 1000);
                
             
                // Turns a name produced by ChangeCommPortList back into the bare port name: "USB
                // Serial Port (COM5)" gives "COM5". LastIndexOf picks the last "(" if there is
                // more than one. Text without "(" is already a bare name.
                int zaciatok = CommPort_combo.Text.LastIndexOf("(");
                // Without "(" the text is taken as the port name unchanged. This is the case when
                // the list still comes straight from SerialPort.GetPortNames.
                if(zaciatok!=-1)
                {
                    int koniec = CommPort_combo.Text.IndexOf(")",zaciatok);
                    obj.CommPort = CommPort_combo.Text.Substring(zaciatok+1, koniec-zaciatok-1);
                }
                else
                {
                    obj.CommPort = CommPort_combo.Text;
                }

            
                // Window size and position are stored so that the end of Form1_Load can restore
                // them.
                obj.WindowHeight = this.Height;
                obj.WindowWidth = this.Width;
                obj.PositionX = this.Location.X;
                obj.PositionY = this.Location.Y;
                // Vyznam jednotlivych dat v bloku SendBurstData nastavenych parametrov scanovania

                obj.BurstCharakter = this.BurstCharakter_textBox.Text;
                obj.BurstCharRepeat = this.BurstCharRepeat_comboBox.SelectedIndex;
                obj.BurstDelay = this.BurstDelay_comboBox.Text;
                // Both repeat counts are stored 1-based: index 0 becomes 1. Form1_Load subtracts 1
                // when restoring them.
                obj.SimpleRepeat = this.SimpleRepeat_comboBox.SelectedIndex +1;
                obj.BurstRepeat=this.BurstRepeat_comboBox.SelectedIndex+1;
                obj.AdresaZariadenia = this.AdresaZariadenia_ComboBox.SelectedIndex;
                // RTSType 2 means invert, 1 normal and 0 automatic. The final else covers
                // RTSAutomatic, which the designer checks by default.
                if (RTSInvert_radioButton.Checked)
                    obj.RTSType = 2;
                else if (RTSNormal_radioButton.Checked)
                    obj.RTSType = 1;
                else
                    obj.RTSType = 0;
                // Index 0 is the "System Defined" entry added in Form1_Load and is stored as -1.
                // Index k+1 holds the number k and is stored as k.
                obj.RTSTimeout = RTSTimeout_comboBox.SelectedIndex - 1;

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Performs the same copy as SetConfigFileParameter, except that CommPort takes the combo
        /// text as it stands, including any description around the port name.
        /// </summary>
        private void LoadConfigFileParameter(AppConfig obj)
        {
            try
            {
                // Uloztenie parametra konfiguracie do parametra konfiguracneho suboru
                obj.Speed = Speed_combo.SelectedIndex;
                obj.Parity = Parity_combo.SelectedIndex;
                obj.StopBits = StopBits_combo.SelectedIndex;
                obj.DataBits = DataBits_combo.SelectedIndex;
                obj.CommTimeOut = (int)(Framework.DoubleStringToDoubleTrans(CommTimeOut_combo.Text) * 1000);

            
                obj.CommPort = CommPort_combo.Text;
            
                obj.WindowHeight = this.Height;
                obj.WindowWidth = this.Width;
                obj.PositionX = this.Location.X;
                obj.PositionY = this.Location.Y;
                // Vyznam jednotlivych dat v bloku SendBurstData nastavenych parametrov scanovania

                obj.BurstCharakter = this.BurstCharakter_textBox.Text;
                obj.BurstCharRepeat = this.BurstCharRepeat_comboBox.SelectedIndex;
                obj.BurstDelay = this.BurstDelay_comboBox.Text;
                obj.SimpleRepeat = this.SimpleRepeat_comboBox.SelectedIndex + 1;
                obj.BurstRepeat = this.BurstRepeat_comboBox.SelectedIndex + 1;
                obj.AdresaZariadenia = this.AdresaZariadenia_ComboBox.SelectedIndex;
                if (RTSInvert_radioButton.Checked)
                    obj.RTSType = 2;
                else if (RTSNormal_radioButton.Checked)
                    obj.RTSType = 1;
                else
                    obj.RTSType = 0;
                obj.RTSTimeout = RTSTimeout_comboBox.SelectedIndex - 1;

            }
            catch (Exception)
            {
            }
        }

        /* Udalosti pri nacitani*/
        private void Form1_Load(object sender, EventArgs e)
        {
            // The method first sets fixed defaults and fills the lists, then overrides them from
            // AppParameters. Window geometry is applied last.
            this.BurstCharRepeat_comboBox.SelectedIndex = 2;
            this.SimpleRepeat_comboBox.SelectedIndex = 0;
            this.BurstRepeat_comboBox.SelectedIndex = 0;
            this.AdresaZariadenia_ComboBox.SelectedIndex = 0;

            //Povodne defaultne nastavenie spravnej konfiguracie*/
            this.Speed_combo.SelectedIndex = 1;
            // The Parity and DataBits defaults use NSerial enum values as indexes, so the order of
            // the combo items must follow those enums.
            this.Parity_combo.SelectedIndex = (int)NSerial.Parity.none;
            this.StopBits_combo.SelectedIndex = 1;
            this.DataBits_combo.SelectedIndex = (int)NSerial.DataBits.Bit8;
            this.BurstCharRepeat_comboBox.SelectedIndex = 2;
            this.CommTimeOut_combo.SelectedIndex = 5;
            this.BurstDelay_comboBox.SelectedIndex = 4;

            // Shows bare port names here. ChangeCommPortList adds descriptions later, when the
            // user clicks the list.
            CommPort_combo.DataSource = SerialPort.GetPortNames();

            this.ReadTimerSet_comboBox.SelectedIndex = 3;
            this.ConfigCPU_comboBox.SelectedIndex = 1;
            this.TempSensorResolution_comboBox.SelectedIndex = 0;
            TempTimeToRead_textBox.Text = "0";
            RHTimeToRead_textBox.Text = "0";
            PressTimeToRead_textBox.Text = "0";

            this.RHResolution_comboBox.SelectedIndex = 0;
            this.SensorType_comboBox.SelectedIndex = 0;

            // New addresses run from 1 to 254. NewAddress_button_Click sends SelectedIndex + 1, so
            // index 0 sends address 1.
            NewAddress_comboBox.Items.Clear();
            for (int i = 1; i <= 254; i++)
                NewAddress_comboBox.Items.Add(i.ToString());

            // With no serial ports, selecting index 0 throws and the catch leaves the buttons as
            // they are.
            try
            {
                CommPort_combo.SelectedIndex = 0;
                Connect_button.Enabled = true;
                Connect2_button.Enabled = true;
            }
            catch
            {
            }

            NewAddress_comboBox.SelectedIndex = 0;

            #region Nacitanie konfigurcneho suboru
            // Stored indexes replace the defaults above.
            Speed_combo.SelectedIndex = AppParameters.Speed;
            Parity_combo.SelectedIndex = AppParameters.Parity;
            StopBits_combo.SelectedIndex = AppParameters.StopBits;
            DataBits_combo.SelectedIndex = AppParameters.DataBits;
            // Looks for the timeout entry whose seconds times 1000 equal the stored milliseconds.
            // With no match, the default index 5 set above stays selected.
            for (int i = 0; i < this.BurstDelay_comboBox.Items.Count; i++)
            {
                if ((Framework.DoubleStringToDoubleTrans(CommTimeOut_combo.Items[i].ToString())*1000) == AppParameters.CommTimeOut)
                {
                    CommTimeOut_combo.SelectedIndex = i;
                    break;
                }
            }


            // Get a list of serial port names.
            CommPort_combo.DataSource = SerialPort.GetPortNames();

            // Select the first one in list (usually COM0) if exist.
            try
            {
                // The first port is preselected. The loop then moves the selection to the stored
                // bare name if it matches an entry exactly.
                CommPort_combo.SelectedIndex = 0;
                Connect_button.Enabled = true;
                Connect2_button.Enabled = true;

                for (int i = 0; i < CommPort_combo.Items.Count; i++)
                {
                    if (CommPort_combo.Items[i].ToString() == AppParameters.CommPort)
                    {
                        CommPort_combo.SelectedIndex = i;
                        Connect_button.Enabled = true;
                        Connect2_button.Enabled = true;
                        break;
                    }
                }


            }
            catch
            {
                // Reached when the port list is empty or a selection throws. A second attempt at
                // index 0 is swallowed if it fails too.
                try
                {
                    CommPort_combo.SelectedIndex = 0;
                    Connect_button.Enabled = true;
                    Connect2_button.Enabled = true;
                }
                catch
                {
                }
            }



            // Assigning the text raises BurstCharakter_textBox_TextChanged, so a stored value is
            // filtered to uppercase hex digits as it is loaded.
            this.BurstCharakter_textBox.Text=AppParameters.BurstCharakter;
            this.BurstCharRepeat_comboBox.SelectedIndex = AppParameters.BurstCharRepeat;
            // Burst delay is stored as text, not as an index, so it is matched by comparing item
            // strings. With no match, the default index 4 stays.
            for (int i = 0; i < this.BurstDelay_comboBox.Items.Count; i++)
            {
                if (BurstDelay_comboBox.Items[i].ToString() == AppParameters.BurstDelay)
                {
                    BurstDelay_comboBox.SelectedIndex = i;
                    break;
                }
            }
            // Undoes the +1 applied when these counts were saved: a stored 1 selects index 0.
            this.SimpleRepeat_comboBox.SelectedIndex = AppParameters.SimpleRepeat - 1;
            this.BurstRepeat_comboBox.SelectedIndex = AppParameters.BurstRepeat - 1;
            this.AdresaZariadenia_ComboBox.SelectedIndex = AppParameters.AdresaZariadenia;

            #endregion

            // Nastaveni timeoutu RTS
            this.RTSTimeout_comboBox.Items.Add("System Defined");
            // Builds index 0 as "System Defined" followed by the numbers 0 to 299 at indexes 1 to
            // 300. A stored -1 selects index 0, and a stored 20 selects index 21.
            for (int i = 0; i < 300; i++)
                this.RTSTimeout_comboBox.Items.Add(i);
            this.RTSTimeout_comboBox.SelectedIndex = AppParameters.RTSTimeout + 1;
            // The three radio buttons share RTSGroupBox, so checking Normal or Invert clears
            // Automatic. RTSType 0 sets both to false, which leaves the designer's Automatic
            // choice in place.
            this.RTSNormal_radioButton.Checked = AppParameters.RTSType == 1;
            this.RTSInvert_radioButton.Checked = AppParameters.RTSType == 2;

            // Last: moving the window saves every setting from the form (Form1_Move).
            this.Height = AppParameters.WindowHeight;
            this.Width = AppParameters.WindowWidth;
            this.Location = new Point(AppParameters.PositionX, AppParameters.PositionY);
        }

        

        #region Pridavanie Riadkov a Stlpcov Textoveho pola
        /// <summary>
        /// May be called from any thread. Off the UI thread, it posts AddItem with BeginInvoke, so
        /// the caller does not wait for the text box to update.
        /// </summary>
        private void Addtext(String data)
        {
            lock (oKey)
            {
                try
                {
                    if (this.InvokeRequired)
                        this.BeginInvoke(new SetLogDelegate(AddItem), data);
                    else
                        AddItem(data);
                }
                finally
                {
                }
            }
        }

        /// <summary>
        /// Each log line is prefixed with year.month.day hour:minute:second.millisecond. All parts
        /// are zero-padded, milliseconds to three digits.
        /// </summary>
        private void AddItem(String data)  /* Pridanie 1 riadku do textboxu */
        {

            try
            {
                LogTextBox.AppendText(DateTime.Now.Year.ToString() +
                    "." + DateTime.Now.Month.ToString().PadLeft(2, '0') +
                    "." + DateTime.Now.Day.ToString().PadLeft(2, '0') + " " +
                    DateTime.Now.Hour.ToString().PadLeft(2, '0') + ":" +
                    DateTime.Now.Minute.ToString().PadLeft(2, '0') + ":" +
                    DateTime.Now.Second.ToString().PadLeft(2, '0') + "." +
                    DateTime.Now.Millisecond.ToString().PadLeft(3, '0') + "   " +
                    data);
                LogTextBox.AppendText("\n");
                // Moves the caret to the end and scrolls to it, so the newest line stays visible.
                LogTextBox.SelectionStart = LogTextBox.Text.Length;
                LogTextBox.ScrollToCaret();


            
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region WinEvent
        void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            ConnectionObj.pokracovat = false;
        }

        private void ClearLog_button_Click(object sender, EventArgs e)
        {
            // Uses the same lock as Addtext, so clearing and posting a new line do not overlap.
            lock (oKey)
            {
                LogTextBox.Clear();
            }
        }

        private void SaveLog_button_Click(object sender, EventArgs e)
        {
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                // RichTextBox.SaveFile with only a path writes rich text format, whatever
                // extension the dialog returns.
                LogTextBox.SaveFile(saveFileDialog1.FileName);
            }
        }

        /// <summary>
        /// MouseDown and Click both refresh the list, so the descriptions are current when the
        /// drop-down opens.
        /// </summary>
        private void CommPort_combo_MouseDown(object sender, MouseEventArgs e)
        {
            ChangeCommPortList();
        }


        private void CommPort_combo_Click(object sender, EventArgs e)
        {
            ChangeCommPortList();
        }

        /// <summary>
        /// Replaces each bare port name with the full name of the Plug and Play device whose Name
        /// contains that port in parentheses. For example, "COM5" becomes "USB Serial Port (COM5)".
        /// SetConfigFileParameter and LoadFormDataInStart cut the bare name back out of that text.
        /// </summary>
        private void ChangeCommPortList()
        {
            /* List out the available com ports with a short description from the USB PnP Entity */
            /* and let the user pick the right port. */

            string[] ports = SerialPort.GetPortNames();

            // we need to account for the 'com' part of the MS entity : COM3 vs 3
            ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT  * FROM  Win32_PnPEntity");

            ManagementObjectCollection ManObjReturn = s.Get();
            foreach (ManagementObject ManObj in ManObjReturn)
            {
                string pEntity = (string)ManObj.GetPropertyValue("Name");
                // Devices with no name are skipped before IndexOf is called.
                if (pEntity == null)
                    continue; // a device with no name names no port

                // now try to locate our 'com' port in question
                for (int j = 0; j < ports.Length; j++)
                {
                    // The parentheses are part of the search, so "COM1" does not match a device
                    // named "... (COM10)".
                    int i = pEntity.IndexOf("(" + ports[j] + ")");
                    if (i != -1)
                    {
                        // we found it, replace it in the original
                        ports[j] = pEntity;
                    }
                }
            }



            // Replacing DataSource resets the selection. The old index is reapplied and falls back
            // to 0 when the new list is shorter; with an empty list both attempts fail silently.
            int idx = CommPort_combo.SelectedIndex;
            CommPort_combo.DataSource = ports;

            // try to restore the selected item after updating the combo box
            try
            {
                CommPort_combo.SelectedIndex = idx;
                Connect_button.Enabled = true;
                Connect2_button.Enabled = true;
            }
            catch
            {
                try
                {
                    // select the first one
                    CommPort_combo.SelectedIndex = 0;
                    Connect_button.Enabled = true;
                    Connect2_button.Enabled = true;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reloads the config file, overwrites it with the current form values and saves it again.
        /// Because Form1_Load sets Location last, the restored position also triggers one save.
        /// </summary>
        private void Form1_Move(object sender, EventArgs e)
        {
            ConfigFileObj.LoadConfigFile();
            // Speed_combo has no selection until Form1_Load sets one, so moves that happen before
            // that point save nothing.
            if (Speed_combo.SelectedIndex == -1)
                return; // form nie je inicializovany
            SetConfigFileParameter(AppParameters);
            ConfigFileObj.SaveConfigFile();
        }

        #endregion

        #region Validating

        #region TestValidationBurstCharekter
        /// <summary>
        /// Keeps only hex digits and turns a to f into uppercase, so "1a-G9" becomes "1A9". Writing
        /// the filtered text back raises this handler once more, and that pass finds nothing to
        /// change.
        /// </summary>
        private void BurstCharakter_textBox_TextChanged(object sender, EventArgs e)
        {
            string Text = BurstCharakter_textBox.Text;
            string validText = "";
            for (int i = 0; i < Text.Length; i++)
            {
                if (Text[i] >= 'A' && Text[i] <= 'F' || Text[i] >= '0' && Text[i] <= '9')
                    validText = validText + Text[i];
                else if (Text[i] >= 'a' && Text[i] <= 'f')
                    validText = validText + (char)(Text[i] + 'A' - 'a');

            }
            BurstCharakter_textBox.Text = validText;
        }
        #endregion

        #region TimeToReadValidate
        /// <summary>
        /// Rounds the entered value down to a multiple of TimeStep, capped at 255 steps so that
        /// WriteConfig can send it as a single byte. With TimeStep 10, "125" becomes 120 and "3000"
        /// becomes 2550. Text that does not parse as uint, including negative numbers, becomes 0.
        /// </summary>
        private void TempTimeToRead_textBox_Validating(object sender, CancelEventArgs e)
        {
            uint convertedValue = 0;
            try
            {
                uint enteredValue = uint.Parse(TempTimeToRead_textBox.Text);
                if (enteredValue != 0)
                {
                    if (enteredValue  / AppParameters.TimeStep > 255)
                        convertedValue = AppParameters.TimeStep * 255;
                    else
                        convertedValue = AppParameters.TimeStep * (enteredValue / AppParameters.TimeStep);
                }
                
            }
            catch (Exception) { }
            finally
            {
                TempTimeToRead_textBox.Text = convertedValue.ToString();
            }
        }

        /// <summary>
        /// Same rounding and 255-step cap as the temperature field, applied to the RH read time.
        /// </summary>
        private void RHTimeToRead_textBox_Validating(object sender, CancelEventArgs e)
        {
            uint convertedValue = 0;
            try
            {
                uint enteredValue = uint.Parse(RHTimeToRead_textBox.Text);
                if (enteredValue != 0)
                {
                    if (enteredValue / AppParameters.TimeStep > 255)
                        convertedValue = AppParameters.TimeStep * 255;
                    else
                        convertedValue = AppParameters.TimeStep * (enteredValue / AppParameters.TimeStep);
                }
                
            }
            catch (Exception) { }
            finally
            {
                RHTimeToRead_textBox.Text = convertedValue.ToString();
            }
        }

        /// <summary>
        /// Same rounding and 255-step cap as the temperature field, applied to the pressure read
        /// time.
        /// </summary>
        private void PressTmeToRead_textBox_Validating(object sender, CancelEventArgs e)
        {
            uint convertedValue = 0;
            try
            {
                uint enteredValue = uint.Parse(PressTimeToRead_textBox.Text);
                if (enteredValue != 0)
                {
                    if (enteredValue / AppParameters.TimeStep > 255)
                        convertedValue = AppParameters.TimeStep * 255;
                    else
                        convertedValue = AppParameters.TimeStep * (enteredValue / AppParameters.TimeStep);
                }
                
            }
            catch (Exception) { }
            finally
            {
                PressTimeToRead_textBox.Text = convertedValue.ToString();
            }
        }

        #endregion

        #endregion

        #region ButtonsEvent
        private void menuitemHelp_About_Click(object sender, EventArgs e)
        {
            AboutForm form = new AboutForm();
            form.ShowDialog();
        }

        private void menuitemHelp_ChangeLog_Click(object sender, EventArgs e)
        {
            // Tries the change log for the current language first, then the default file.
            string htmlFileName = System.IO.Path.Combine(Globals.AppPath,
                String.Format(Globals.ChangeLogFileName_Format, Globals.CurrentLanguage));

            if (!File.Exists(htmlFileName))
                htmlFileName = System.IO.Path.Combine(Globals.AppPath, Globals.ChangeLogFileNameDefault);

            HtmlViewerForm.Show(this, Strings.ChangeLog, htmlFileName);
        }

        private void menuitemHelp_UserManual_Click(object sender, EventArgs e)
        {
            // Tries the manual for the current language first and falls back to the default file.
            // The file is opened through the shell, and any failure is shown as an error box.
            String pdfFile = System.IO.Path.Combine(Globals.AppPath,
                String.Format(Globals.UsersManualFileName_Format, Globals.CurrentLanguage));

            if (!System.IO.File.Exists(pdfFile))
                pdfFile = System.IO.Path.Combine(Globals.AppPath, Globals.UsersManualFileNameDefault);

            try
            {
                // Use ProcessStartInfo class
                ProcessStartInfo startInfo = new ProcessStartInfo(pdfFile);
                startInfo.UseShellExecute = true;
                startInfo.WorkingDirectory = Globals.AppPath;
                Process.Start(startInfo);
            }
            catch (Exception exc)
            {
                MessageBox.Show(this, exc.Message, Globals.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Saves the form settings, pushes scan and serial values into AppParameters, locks the
        /// settings controls and disables the read actions before Connect is called. If Connect
        /// returns false, the controls are unlocked and the error text from Connection is shown.
        /// </summary>
        private void Connect_button_Click(object sender, EventArgs e)
        {
            
            SetConfigFileParameter(AppParameters);
            ConfigFileObj.SaveConfigFile();
            LoadFormDataInStart(AppParameters);
            StartButtonBlocker(false);
            ActivateReadData(false);
            if (ConnectionObj.Connect() == false)
            {
                StartButtonBlocker(true);
                ActivateReadData(true);
                MessageBox.Show(this, "Can not open selected port:\n " + ConnectionObj.LastErrorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shared by both Disconnect buttons on the config and read tabs.
        /// </summary>
        private void Disconnect_button_Click(object sender, EventArgs e)
        {
            StartButtonBlocker(true);
            ActivateReadData(false);
            ConnectionObj.Close();
        }


        /// <summary>
        /// Copies the values Connection needs for a session into obj. The burst pattern goes to
        /// Connection directly, with the repeat count as SelectedIndex + 1: the default index 2
        /// sends 3. SetConfigFileParameter stores the raw index instead.
        /// </summary>
        private void LoadFormDataInStart(AppConfig obj)       /* Take Values From Form for Scan and Communication */
        {
            /* Read Data From Scan Constructor */

            ConnectionObj.SetBurstArray(BurstCharakter_textBox.Text, (BurstCharRepeat_comboBox.SelectedIndex+1));
            obj.BurstDelay = BurstDelay_comboBox.Text;
            obj.CommTimeOut = (int)(Framework.DoubleStringToDoubleTrans(CommTimeOut_combo.Text) * 1000);
            obj.SimpleRepeat = SimpleRepeat_comboBox.SelectedIndex + 1;
            obj.BurstRepeat = BurstRepeat_comboBox.SelectedIndex + 1;

            /* Communication Structure */

            int zaciatok = CommPort_combo.Text.LastIndexOf("(");
            if (zaciatok != -1)
            {
                int koniec = CommPort_combo.Text.IndexOf(")", zaciatok);
                obj.CommPort = CommPort_combo.Text.Substring(zaciatok + 1, koniec - zaciatok - 1);
            }
            else
            {
                obj.CommPort = CommPort_combo.Text;
            }
            obj.Parity = Parity_combo.SelectedIndex;
            obj.DataBits = DataBits_combo.SelectedIndex;
            obj.StopBits = StopBits_combo.SelectedIndex;
            obj.RTSTimeout = RTSTimeout_comboBox.SelectedIndex - 1;
            if (RTSInvert_radioButton.Checked)
                obj.RTSType = 2;
            else if (RTSNormal_radioButton.Checked)
                obj.RTSType = 1;
            else
                obj.RTSType = 0;
        }

        /// <summary>
        /// With state true, the settings, Connect and Scan controls are enabled and Disconnect is
        /// disabled; with false, the reverse. Both branches stop automatic reading and clear the
        /// data table. Only the false branch resets the sent and error counters to "0".
        /// </summary>
        private void StartButtonBlocker(bool state)
        {
            CommPort_combo.Enabled = state;
            Speed_combo.Enabled = state;
            SensorType_comboBox.Enabled = state;
            DataBits_combo.Enabled = state;
            StopBits_combo.Enabled = state;
            Parity_combo.Enabled = state;
            Connect_button.Enabled = state;
            Connect2_button.Enabled = state;
            Scan_button.Enabled = state;
            Disconnect_button.Enabled = !state;
            Disconnect2_button.Enabled = !state;
            BurstScanSettings_groupBox.Enabled = state;
            RTSGroupBox.Enabled = state;

            if (state == false)
            {
                SendCommandCountText.Text = "0";
                ReciveErrorTextCount.Text = "0";
            }
                

            // The timer and automaticReadState are reset together, so the next click on the
            // auto-read button starts reading again.
            AutoreadtTimer.Enabled = false;
            automaticReadState = false;
            ReadData_dataGridView.Rows.Clear();
        }

        /// <summary>
        /// Uses the same save and load steps as Connect. ScanConnect opens the port, and when the
        /// scan ends Connection reports through EndScan_InvokeTest, which unlocks the controls.
        /// </summary>
        private void Scan_button_Click(object sender, EventArgs e)
        {
            SetConfigFileParameter(AppParameters);
            ConfigFileObj.SaveConfigFile();
            // ako na prepojeni
            LoadFormDataInStart(AppParameters);
            if (ConnectionObj.ScanConnect())
            {
                StartButtonBlocker(false);
                ConnectionObj.StartScan();
            }
            else
                MessageBox.Show(this, "Can not open selected port.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void DisconnectDelegateFunction()
        {
            // Called through the Disconnect callback, possibly from another thread. It re-posts
            // itself, then performs the same steps as the Disconnect button.
            if (this.InvokeRequired)
                this.BeginInvoke(new MethodInvoker(DisconnectDelegateFunction));
            else
            {
                StartButtonBlocker(true);   // prelockuj vsetky prvky prostredia
                ActivateReadData(false);
                ConnectionObj.Close();      // ukonc spojenie
            }
        }

        private void ChnageDelegateFunc(int index)
        {
            // Lets Connection change the displayed speed, for example while scanning.
            if (this.InvokeRequired)
                this.BeginInvoke(new ChangeSpeedDelegate(ChangeDelegate), index);
            else
            {
                Speed_combo.SelectedIndex = index;
            }
        }

        private void EndScan_InvokeTest()
        {
            if (this.InvokeRequired)
                this.BeginInvoke(new MethodInvoker(EndScan));
            else
                EndScan();
        }

        /// <summary>
        /// Unlocks the settings and closes the port. Unlike a disconnect, it leaves the read
        /// actions as they are.
        /// </summary>
        private void EndScan()
        {
            StartButtonBlocker(true);
            ConnectionObj.Close();
        }

        private void NewAddress_button_Click(object sender, EventArgs e)
        {
            // Locks the config and address controls before sending. SelectedIndex + 1 is the
            // address, so index 0 sends 1. Within this form, ConfigBlock(true) is reached only
            // through the callback given to Connection.
            ConfigBlock_InvokeTest(false);
            ConnectionObj.NewAddress((byte)(NewAddress_comboBox.SelectedIndex + 1));
            ActualAddressChangeState_label.Text = "I: Start Change...";
        }

        private void ConfigBlock_InvokeTest(bool state)
        {
            if (this.InvokeRequired)
                this.BeginInvoke(new ActivateReadDataDelegte(ConfigBlock), state);
            else
                ConfigBlock(state);
        }

        /// <summary>
        /// Sensor groups follow state only while AppParameters marks that sensor type as active;
        /// otherwise they stay disabled.
        /// </summary>
        private void ConfigBlock(bool state)
        {
            NewAddress_button.Enabled = state;
            NewAddress_comboBox.Enabled = state;

            ReadConfig_button.Enabled = state;
            ZapisParametrov_button.Enabled = state;

            ConfigCPU_groupBox.Enabled = state;
            ConfigSensors_groupBox.Enabled = state;

            if (AppParameters.ActiveTemp)
                TempSensors_groupBox.Enabled = state;
            else
                TempSensors_groupBox.Enabled = false;

            if (AppParameters.ActiveRH)
                RHSensors_groupBox.Enabled = state;
            else
                RHSensors_groupBox.Enabled = false;

            if (AppParameters.ActivePress)
                Press_groupBox.Enabled = state;
            else
                Press_groupBox.Enabled = false;

        }

        /// <summary>
        /// The results arrive one byte at a time through ConfigReadForm, followed by a
        /// ConfigMessageBox call with Type 0.
        /// </summary>
        private void ReadConfig_button_Click(object sender, EventArgs e)
        {
            // Precitaj konfigurciu
            ConnectionObj.ReadConfig();
        }
        #region WriteConfigFormInComunication
        private void ZapisParametrov_button_Click(object sender, EventArgs e)
        {
            // Controls stay locked until the ConfigBlock callback runs with true.
            ConfigBlock_InvokeTest(false);

            #region CPU_Config
            // CPU
            byte Cpu_config = 0;
            // Builds the CPU byte by shifting left after each flag. The final layout is: box 3 at
            // bit 7, box 2 at bit 6, the three bits of the combo index at bits 5, 4 and 3, bits 2
            // and 1 clear, and box 1 at bit 0. For example, index 5 with boxes 1 and 3 checked
            // gives 0x80 + 0x20 + 0x08 + 0x01 = 0xA9.
            if (CPUcheckBox3.Checked) Cpu_config++;
            Cpu_config *= 2;
            if (CPUcheckBox2.Checked) Cpu_config++;
            Cpu_config *= 2;
            // Index greater than 3 is bit 2 of the index.
            if (ConfigCPU_comboBox.SelectedIndex > 3) Cpu_config++;
            Cpu_config *= 2;
            // Indexes 2, 3, 6 and 7 are exactly those with bit 1 set.
            if (ConfigCPU_comboBox.SelectedIndex == 4 + 2 || ConfigCPU_comboBox.SelectedIndex == (4 + 3) ||
                ConfigCPU_comboBox.SelectedIndex == 2 || ConfigCPU_comboBox.SelectedIndex == 3) Cpu_config++;
            Cpu_config *= 2;
            if ((ConfigCPU_comboBox.SelectedIndex % 2) == 1) Cpu_config++;
            Cpu_config *= 2;
            Cpu_config *= 2;
            Cpu_config *= 2;
            if (CPUcheckBox1.Checked) Cpu_config++;
            #endregion

            #region ConfigSensor
            // Config Sensor Enabled
            byte SensorConfig = 0;
            // Enabled flags shift in so that Temp ends at bit 0, RH at bit 1, RHTemp at bit 2,
            // Press at bit 3 and PressTemp at bit 4. ConfigReadForm case 2 reads the same masks.
            if (PressTempEnabled_checkBox.Checked) SensorConfig++;
            SensorConfig *= 2;
            if (PressEnabled_checkBox.Checked) SensorConfig++;
            SensorConfig *= 2;
            if (RHTempEnabled_checkBox.Checked) SensorConfig++;
            SensorConfig *= 2;
            if (RHEnabled_checkBox.Checked) SensorConfig++;
            SensorConfig *= 2;
            if (TempEenabled_checkBox.Checked) SensorConfig++;
            #endregion

            #region TempConfig
            // Temp Config
            byte TempConfig = 0;
            // The resolution index is split into bits: bit 1 sets 0x20 and bit 0 sets 0x10, so
            // index 3 gives 0x30. Shutdown sets 0x01.
            if ((TempSensorResolution_comboBox.SelectedIndex / 2) > 0)
                TempConfig += 32;
            if ((TempSensorResolution_comboBox.SelectedIndex % 2) > 0)
                TempConfig += 16;
            if (TempUseShutDown_checkBox.Checked)
                TempConfig += 1;
            #endregion

            #region TempTimeConfig
            // TempTime 
            byte TempTimeConfig = 0;

            try
            {
                uint value = uint.Parse(TempTimeToRead_textBox.Text);
                if (value != 0)
                {
                    // Sends the number of TimeStep units: 120 with TimeStep 10 sends 12. The
                    // validator's cap at 255 units keeps the quotient within a byte.
                    TempTimeConfig = (byte)(value / AppParameters.TimeStep);

                }
            }
            catch (Exception) { }
            #endregion

            #region RHConfig
            // RH Config
            byte RHConfig = 0;
            // Heater sets 0x04, and the resolution index, 0 or 1, fills bit 0. This matches
            // ConfigReadForm case 5.
            if (Heater_checkBox.Checked)
                RHConfig += 4;
            RHConfig += (byte)RHResolution_comboBox.SelectedIndex;
            #endregion

            #region RHTimeConfig
            // RH Time To Read
            byte RHTimeConfig = 0;
            try
            {
                uint value = uint.Parse(RHTimeToRead_textBox.Text);
                if (value != 0)
                {
                    RHTimeConfig = (byte)(value / AppParameters.TimeStep);

                }
            }
            catch (Exception) { }
            #endregion

            #region PressConfig
            // Press time to read 
            byte PressConfig = 0;
            try
            {
                uint value = uint.Parse(PressTimeToRead_textBox.Text);
                if (value != 0)
                {
                    // Pressure read time is sent in TimeStep units, like the other two time
                    // fields. Unparsable text sends 0.
                    PressConfig = (byte)(value / AppParameters.TimeStep);
                }
            }
            catch (Exception) { }
            #endregion

            // Vykonaj zapis konfiguracie cez comunikacne zariadenie
            ConnectionObj.WriteConfig(Cpu_config, SensorConfig, TempConfig, TempTimeConfig, RHConfig, RHTimeConfig, PressConfig);
        }

        /* Vyvolanie dialogu na potvrdenie stlcenia */

        private void ConfigMessageBox(int Type,bool state)
        {
            // Posts itself to the UI thread when needed, so the message box is always shown from
            // the UI thread, owned by the form.
            if (this.InvokeRequired)
                this.BeginInvoke(new ConfigMessageBoxDelegate(ConfigMessageBox), Type, state);
            else
            {
                if (Type == 0)
                {
                    if (state)
                    {
                        MessageBox.Show(this, "Nastala chyba pri čítani konfigurácie.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        MessageBox.Show(this, "Konfigurácia vyčítaná.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                else if (Type == 1)
                {
                    if (state)
                    {
                        MessageBox.Show(this, "Nastala chyba pri zápise konfigurácie.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        MessageBox.Show(this, "Konfigurácia zapísaná.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
        }
        #endregion

        #region ReadConfigInComunication
        private void ConfigReadForm_InvokeTest(int Type, byte Data)
        {
            if (this.InvokeRequired)
                this.BeginInvoke(new ConfigFormDelegate(ConfigReadForm), Type, Data);
            else
                ConfigReadForm(Type, Data);
        }

        // Type = 1 CPU, 2 = sensors enabled, 3 = TempConfig, 4 = TempTime, 5 = RHConfig, 6 = RHTime, 7 = PressTime
        private void ConfigReadForm(int Type, byte Data)
        {
            // Each case reverses the matching part of ZapisParametrov_button_Click. Type values
            // outside 1 to 7 are ignored.
            int value;
            switch (Type)
            {
                case 1: // CPU
                    // Bits 3, 4 and 5 rebuild the combo index as 1, 2 and 4. The byte 0xA9 checks
                    // boxes 1 and 3 and selects index 5.
                    CPUcheckBox1.Checked = (Data & 0x01) == 0x01;
                    CPUcheckBox2.Checked = (Data & 0x40) == 0x40;
                    CPUcheckBox3.Checked = (Data & 0x80) == 0x80;
                    value = 0;
                    value += ((Data & 0x08) == 0x08) ? 1 : 0;
                    value += ((Data & 0x10) == 0x10) ? 2 : 0;
                    value += ((Data & 0x20) == 0x20) ? 4 : 0;
                    ConfigCPU_comboBox.SelectedIndex = value;
                    break;

                case 2:// sensors enabled
                    TempEenabled_checkBox.Checked = (Data & 0x01) == 0x01;
                    RHEnabled_checkBox.Checked = (Data & 0x02) == 0x02;
                    RHTempEnabled_checkBox.Checked = (Data & 0x04) == 0x04;
                    PressEnabled_checkBox.Checked = (Data & 0x08) == 0x08;
                    PressTempEnabled_checkBox.Checked = (Data & 0x10) == 0x10;
                    break;

                case 3: // TempConfig
                    // Bit 4 adds 1 and bit 5 adds 2 to the resolution index, so 0x30 selects index
                    // 3.
                    TempUseShutDown_checkBox.Checked = (Data & 0x01) == 0x01;
                    value = 0;
                    value += ((Data & 0x10) == 0x10) ? 1 : 0;
                    value += ((Data & 0x20) == 0x20) ? 2 : 0;
                    TempSensorResolution_comboBox.SelectedIndex = value;
                    break;

                case 4: // TempTime
                    // Converts TimeStep units back to the displayed value: 12 with TimeStep 10
                    // shows 120.
                    TempTimeToRead_textBox.Text = (Data * AppParameters.TimeStep).ToString();
                    break;

                case 5: // RHConfig
                    // Only bit 0 is read for resolution, because the combo has two entries.
                    RHResolution_comboBox.SelectedIndex = ((Data & 0x01) == 0x01) ? 1 : 0;
                    Heater_checkBox.Checked = (Data & 0x04) == 0x04;
                    break;

                case 6: // RHTime
                    RHTimeToRead_textBox.Text = (Data * AppParameters.TimeStep).ToString();
                    break;

                case 7: // PressTime
                    PressTimeToRead_textBox.Text = (Data * AppParameters.TimeStep).ToString();
                    break;

                default:
                    break;
            }
        }
        #endregion

        #region Data WriteProcedure
        /// <summary>
        /// Disables the read actions and runs Connection.RunRead on a new thread, so the UI stays
        /// responsive. The sent counter is increased before the thread starts.
        /// </summary>
        private void ReadData_button_Click(object sender, EventArgs e)
        {
            ActivateReadData_InvokeTest(false);
            komunikacneVlakno = new Thread(new ThreadStart(ConnectionObj.RunRead));
			
            // The counter is kept only as label text. StartButtonBlocker(false) resets it to "0",
            // and it is parsed back each time it is increased.
            Int32 cnt = Int32.Parse(SendCommandCountText.Text);
            cnt++;
            SendCommandCountText.Text = cnt.ToString();
			
            komunikacneVlakno.Start();
        }

        /// <summary>
        /// Called by Connection after a reading. Posting happens inside the oKey lock, but the row
        /// is added later on the UI thread.
        /// </summary>
        private void AddRow(float T1, float T2, float Humi, float DewPoint, int eT1, int eT2, int m2, int cnt1, int cnt2)
        {
            lock (oKey)
            {
                if (this.InvokeRequired)
                    this.BeginInvoke(new SetRowDelegate(AddRowData), T1, T2, Humi, DewPoint, eT1, eT2, m2, cnt1, cnt2);
                else
                    AddRowData(T1, T2, Humi, DewPoint, eT1, eT2, m2, cnt1, cnt2);
            }
        }

        private void AddRowData(float T1, float T2, float Humi, float DewPoint, int eT1, int eT2, int m2, int cnt1, int cnt2)
        {
            // Adds one row per reading, stamped with the local time in the same format as the log.
            int i = ReadData_dataGridView.Rows.Add();
            ReadData_dataGridView.Rows[i].Cells["datum"].Value = DateTime.Now.Year.ToString() +
                    "." + DateTime.Now.Month.ToString().PadLeft(2, '0') +
                    "." + DateTime.Now.Day.ToString().PadLeft(2, '0') + " " +
                    DateTime.Now.Hour.ToString().PadLeft(2, '0') + ":" +
                    DateTime.Now.Minute.ToString().PadLeft(2, '0') + ":" +
                    DateTime.Now.Second.ToString().PadLeft(2, '0') + "." +
                    DateTime.Now.Millisecond.ToString().PadLeft(3, '0');

            ReadData_dataGridView.Rows[i].Cells["teplota1"].Value = T1;
            // State 1, 2 and 3 colour the cell silver, yellow and red (red with white text), the
            // same colours as the legend panels. Any other value leaves the default style.
            switch (eT1)
            {
                case 1:
                    ReadData_dataGridView.Rows[i].Cells["teplota1"].Style.BackColor = Color.Silver;
                    break;
                case 2:
                    ReadData_dataGridView.Rows[i].Cells["teplota1"].Style.BackColor = Color.Yellow;
                    break;
                case 3:
                    ReadData_dataGridView.Rows[i].Cells["teplota1"].Style.BackColor = Color.Red;
                    ReadData_dataGridView.Rows[i].Cells["teplota1"].Style.ForeColor = Color.White;
                    break;
            }

            ReadData_dataGridView.Rows[i].Cells["teplota2"].Value = T2;
            switch (eT2)
            {
                case 1:
                    ReadData_dataGridView.Rows[i].Cells["teplota2"].Style.BackColor = Color.Silver;
                    break;
                case 2:
                    ReadData_dataGridView.Rows[i].Cells["teplota2"].Style.BackColor = Color.Yellow;
                    break;
                case 3:
                    ReadData_dataGridView.Rows[i].Cells["teplota2"].Style.BackColor = Color.Red;
                    ReadData_dataGridView.Rows[i].Cells["teplota2"].Style.ForeColor = Color.White;
                    break;
            }

            ReadData_dataGridView.Rows[i].Cells["vlhkost"].Value = Humi;

            switch (m2)
            {
                case 1:
                    ReadData_dataGridView.Rows[i].Cells["vlhkost"].Style.BackColor = Color.Silver;
                    break;
                case 2:
                    ReadData_dataGridView.Rows[i].Cells["vlhkost"].Style.BackColor = Color.Yellow;
                    break;
                case 3:
                    ReadData_dataGridView.Rows[i].Cells["vlhkost"].Style.BackColor = Color.Red;
                    ReadData_dataGridView.Rows[i].Cells["vlhkost"].Style.ForeColor = Color.White;
                    break;
            }

            ReadData_dataGridView.Rows[i].Cells["rosnybod"].Value = DewPoint;

            // Shows both counters as two-digit uppercase hex: 10 and 255 give "x0A, xFF".
            ReadData_dataGridView.Rows[i].Cells["stav"].Value = "x"+String.Format("{0:X2}", cnt1) +
                ", x" + String.Format("{0:X2}", cnt2);

            // Scrolls so the newest row is visible, and enables saving once the table has data.
            ReadData_dataGridView.FirstDisplayedScrollingRowIndex = ReadData_dataGridView.RowCount - 1;
            SaveTableData_button.Enabled = true;
        }

        private void ChangeErrorCount_InvokeTest()
        {
            if (this.InvokeRequired)
                this.BeginInvoke(new MethodInvoker(ChangeErrorCount));
            else
                ChangeErrorCount();
        }

        /// <summary>
        /// Increments the error count held in the label text, which StartButtonBlocker(false)
        /// resets to "0".
        /// </summary>
        private void ChangeErrorCount()
        {
            int ErrorCount = Int32.Parse(ReciveErrorTextCount.Text);
            ErrorCount++;
            ReciveErrorTextCount.Text = ErrorCount.ToString();
        }

        /// <summary>
        /// Called once per second. When the count reaches 0 or less it starts a read, as the Read
        /// button does, and reloads the count from AutoreadTime.
        /// </summary>
        private void ChangeTime()
        {
            PrebiehajuciCas--;

            if(PrebiehajuciCas<=0)
            {
                ActivateReadData_InvokeTest(false);
                komunikacneVlakno= new Thread(new ThreadStart(ConnectionObj.RunRead));
				
                Int32 cnt = Int32.Parse(SendCommandCountText.Text);
                cnt++;
                SendCommandCountText.Text = cnt.ToString();
				
                komunikacneVlakno.Start();
                PrebiehajuciCas = AutoreadTime;
            }

            // Shows the remaining time as mm:ss: 90 seconds shows "01:30".
            int kolkoMinut = PrebiehajuciCas / 60;
            int kolkoSekund = PrebiehajuciCas % 60;

            TimeCountDownText.Text = kolkoMinut.ToString().PadLeft(2,'0') + ":" + kolkoSekund.ToString().PadLeft(2,'0');

        }

        private void ChangeAddressText_TestInvoke(string text)
        {
            if (this.InvokeRequired)
                this.BeginInvoke(new ChangeAddessTextDelegate(ChangeAddressText), text);
            else
                ChangeAddressText(text);
        }

        private void ChangeAddressText(string text)
        {
            // Shows the address-change progress text sent by Connection, which replaces the "I:
            // Start Change..." text set when the change starts.
            ActualAddressChangeState_label.Text = text;
        }

        private void AddTimeoutRow()
        {
            if (this.InvokeRequired)
                this.BeginInvoke(new MethodInvoker(AddTimeoutRowWrite));
            else
                AddTimeoutRowWrite();
        }

        /// <summary>
        /// A timeout row leaves all value cells empty and red and writes "TimeOut" in the state
        /// column, so it stands out among the readings.
        /// </summary>
        private void AddTimeoutRowWrite()
        {
            int i = ReadData_dataGridView.Rows.Add();
            ReadData_dataGridView.Rows[i].Cells["datum"].Value = DateTime.Now.Year.ToString() +
                    "." + DateTime.Now.Month.ToString().PadLeft(2, '0') +
                    "." + DateTime.Now.Day.ToString().PadLeft(2, '0') + " " +
                    DateTime.Now.Hour.ToString().PadLeft(2, '0') + ":" +
                    DateTime.Now.Minute.ToString().PadLeft(2, '0') + ":" +
                    DateTime.Now.Second.ToString().PadLeft(2, '0') + "." +
                    DateTime.Now.Millisecond.ToString().PadLeft(3, '0');

            ReadData_dataGridView.Rows[i].Cells["teplota1"].Value = "";
            ReadData_dataGridView.Rows[i].Cells["teplota1"].Style.BackColor = Color.Red;
            ReadData_dataGridView.Rows[i].Cells["teplota1"].Style.ForeColor = Color.White;

            ReadData_dataGridView.Rows[i].Cells["teplota2"].Value = "";
            ReadData_dataGridView.Rows[i].Cells["teplota2"].Style.BackColor = Color.Red;
            ReadData_dataGridView.Rows[i].Cells["teplota2"].Style.ForeColor = Color.White;

            ReadData_dataGridView.Rows[i].Cells["vlhkost"].Value = "";
            ReadData_dataGridView.Rows[i].Cells["vlhkost"].Style.BackColor = Color.Red;
            ReadData_dataGridView.Rows[i].Cells["vlhkost"].Style.ForeColor = Color.White;

            ReadData_dataGridView.Rows[i].Cells["rosnybod"].Value = "";
            ReadData_dataGridView.Rows[i].Cells["rosnybod"].Style.BackColor = Color.Red;

            ReadData_dataGridView.Rows[i].Cells["stav"].Value = "TimeOut";
            ReadData_dataGridView.Rows[i].Cells["stav"].Style.BackColor = Color.Red;
            ReadData_dataGridView.Rows[i].Cells["stav"].Style.ForeColor = Color.White;


            ReadData_dataGridView.FirstDisplayedScrollingRowIndex = ReadData_dataGridView.RowCount - 1;
            SaveTableData_button.Enabled = true;
        }


        /// <summary>
        /// Toggled by the auto-read button and reset by StartButtonBlocker, so connecting or
        /// disconnecting turns automatic reading off.
        /// </summary>
        private bool automaticReadState = false;
        private void ActivateAutomaticRead_button_Click(object sender, EventArgs e)
        {                       
            
            // The timer follows the toggle. The interval combo is locked while reading runs, so
            // AutoreadTime cannot change mid-run.
            automaticReadState = !automaticReadState;
            AutoreadtTimer.Enabled = automaticReadState;

            if(automaticReadState)
           {
                // Strips "s" from the combo text: "30s" becomes 30 seconds.
                AutoreadTime = Int32.Parse(ReadTimerSet_comboBox.Text.Replace("s",""));
                ReadTimerSet_comboBox.Enabled = false;
                // Starting from 0 makes the first tick read at once instead of waiting a full
                // interval.
                PrebiehajuciCas = 0;
           }
            else
                ReadTimerSet_comboBox.Enabled = true;
        }

        /// <summary>
        /// Callback form of ActivateReadData. Connection uses it to turn the read actions on or off
        /// from any thread.
        /// </summary>
        private void ActivateReadData_InvokeTest(bool state)
        {
            lock (oKey3)
            {
                if (this.InvokeRequired)
                    this.BeginInvoke(new ActivateReadDataDelegte(ActivateReadData), state);
                else
                    ActivateReadData(state);
            }
        }

        /// <summary>
        /// Enables or disables every action that needs an open connection. Sensor groups also
        /// require their AppParameters active flag, as in ConfigBlock.
        /// </summary>
        private void ActivateReadData(bool state)
        {
            lock (ActKey)
            {
                ReadData_button.Enabled = state;
                ReadConfig_button.Enabled = state;
                ZapisParametrov_button.Enabled = state;
                ChangeAddress_groupBox.Enabled = state;
           
                if (AppParameters.ActiveTemp)
                    TempSensors_groupBox.Enabled = state;
                else
                    TempSensors_groupBox.Enabled = false;

                if(AppParameters.ActiveRH)
                    RHSensors_groupBox.Enabled = state;
                else
                    RHSensors_groupBox.Enabled =false;

               if(AppParameters.ActivePress)
                   Press_groupBox.Enabled = state;
               else
                   Press_groupBox.Enabled = false;
                
                  

                Automaticread_groupBox.Enabled = state;
                ConfigCPU_groupBox.Enabled = state;
                ConfigSensors_groupBox.Enabled = state;
                 
                
            }
        }



        /// <summary>
        /// Writes the table as semicolon-separated text: a header line, then one line per row with
        /// the cells in column order. Float values use the current culture's ToString, and timeout
        /// rows write empty fields.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {

            if (saveTableDataDialog.ShowDialog() == DialogResult.OK)
            {
                System.IO.StreamWriter sw = new StreamWriter(saveTableDataDialog.FileName);
                sw.WriteLine("Data;temperature;R Huminity; RH / Temp;DewPoint;State");
                for (int i = 0; i < ReadData_dataGridView.Rows.Count; i++)
                {
                    string line="";
                    for (int j = 0; j < ReadData_dataGridView.Rows[i].Cells.Count; j++)
                    {
                        if (line == "")
                            line = ReadData_dataGridView.Rows[i].Cells[j].Value.ToString();
                        else
                            line = line + ";" + ReadData_dataGridView.Rows[i].Cells[j].Value.ToString();
                    }
                    sw.WriteLine(line);
                }
                sw.Close();



            }
        }

        #endregion

        #endregion

        private void AutoreadtTimer_Tick(object sender, EventArgs e)
        {
            // Runs every 1000 ms while automatic reading is on.
            ChangeTime();
        }

        private void tabControl1_Selected(object sender, TabControlEventArgs e)
        {
           
        }



        private void tabControl1_Click(object sender, EventArgs e)
        {
          
        }

        private void System_tabControl_TabIndexChanged(object sender, EventArgs e)
        {
           

           
        }

        /// <summary>
        /// Refreshes the TimeStep hints whenever a tab is selected, so they show the current value:
        /// with TimeStep 10 they read "(Value = n x 10)".
        /// </summary>
        private void System_tabControl_Selected(object sender, TabControlEventArgs e)
        {
            TempSensorTimeStep_label.Text = "(Value = n x " + AppParameters.TimeStep + ")";
            RHSensorTimeStep_label.Text = "(Value = n x " + AppParameters.TimeStep + ")";
            PressSensorTimeStep_label.Text = "(Value = n x " + AppParameters.TimeStep + ")";
        }

        private void System_tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            
        }
     }
}
