namespace SensorConfig
{
    using System;

    partial class SensorConfigForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SensorConfig.SensorConfigForm));
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.AutoreadtTimer = new System.Windows.Forms.Timer(this.components);
            this.saveTableDataDialog = new System.Windows.Forms.SaveFileDialog();
            this.System_tabControl = new System.Windows.Forms.TabControl();
            this.Config_tabPage = new System.Windows.Forms.TabPage();
            this.ChangeAddress_groupBox = new System.Windows.Forms.GroupBox();
            this.ActualAddressChangeState_label = new System.Windows.Forms.Label();
            this.label37 = new System.Windows.Forms.Label();
            this.NewAddress_button = new System.Windows.Forms.Button();
            this.NewAddress_comboBox = new System.Windows.Forms.ComboBox();
            this.label38 = new System.Windows.Forms.Label();
            this.BurstScanSettings_groupBox = new System.Windows.Forms.GroupBox();
            this.AdresaZariadenia_ComboBox = new System.Windows.Forms.ComboBox();
            this.label33 = new System.Windows.Forms.Label();
            this.CommTimeOut_combo = new System.Windows.Forms.ComboBox();
            this.label10 = new System.Windows.Forms.Label();
            this.BurstCharakter_textBox = new System.Windows.Forms.TextBox();
            this.BurstDelay_comboBox = new System.Windows.Forms.ComboBox();
            this.label9 = new System.Windows.Forms.Label();
            this.groupBox7 = new System.Windows.Forms.GroupBox();
            this.BurstRepeat_comboBox = new System.Windows.Forms.ComboBox();
            this.SimpleRepeat_comboBox = new System.Windows.Forms.ComboBox();
            this.label8 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.BurstCharRepeat_comboBox = new System.Windows.Forms.ComboBox();
            this.label6 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.SerialParameters_groupBox = new System.Windows.Forms.GroupBox();
            this.RTSGroupBox = new System.Windows.Forms.GroupBox();
            this.RTSTimeout_comboBox = new System.Windows.Forms.ComboBox();
            this.label34 = new System.Windows.Forms.Label();
            this.RTSInvert_radioButton = new System.Windows.Forms.RadioButton();
            this.RTSNormal_radioButton = new System.Windows.Forms.RadioButton();
            this.RTSAutomatic_radioButton = new System.Windows.Forms.RadioButton();
            this.SensorType_comboBox = new System.Windows.Forms.ComboBox();
            this.label23 = new System.Windows.Forms.Label();
            this.DataBits_combo = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.CommPort_combo = new System.Windows.Forms.ComboBox();
            this.label11 = new System.Windows.Forms.Label();
            this.Scan_button = new System.Windows.Forms.Button();
            this.Disconnect_button = new System.Windows.Forms.Button();
            this.Connect_button = new System.Windows.Forms.Button();
            this.StopBits_combo = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.Parity_combo = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.Speed_combo = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.Read_tabPage = new System.Windows.Forms.TabPage();
            this.Disconnect2_button = new System.Windows.Forms.Button();
            this.Connect2_button = new System.Windows.Forms.Button();
            this.SaveTableData_button = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.ReciveErrorTextCount = new System.Windows.Forms.Label();
            this.SendCommandCountText = new System.Windows.Forms.Label();
            this.label29 = new System.Windows.Forms.Label();
            this.label28 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label27 = new System.Windows.Forms.Label();
            this.label26 = new System.Windows.Forms.Label();
            this.label25 = new System.Windows.Forms.Label();
            this.label24 = new System.Windows.Forms.Label();
            this.panel4 = new System.Windows.Forms.Panel();
            this.label32 = new System.Windows.Forms.Label();
            this.panel3 = new System.Windows.Forms.Panel();
            this.label31 = new System.Windows.Forms.Label();
            this.panel2 = new System.Windows.Forms.Panel();
            this.label30 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label13 = new System.Windows.Forms.Label();
            this.Automaticread_groupBox = new System.Windows.Forms.GroupBox();
            this.ActivateAutomaticRead_button = new System.Windows.Forms.Button();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.TimeCountDownText = new System.Windows.Forms.Label();
            this.ReadTimerSet_comboBox = new System.Windows.Forms.ComboBox();
            this.label12 = new System.Windows.Forms.Label();
            this.ReadData_button = new System.Windows.Forms.Button();
            this.ReadData_dataGridView = new System.Windows.Forms.DataGridView();
            this.datum = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.teplota1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.vlhkost = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.teplota2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.rosnybod = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.stav = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.ReadConfig_button = new System.Windows.Forms.Button();
            this.Press_groupBox = new System.Windows.Forms.GroupBox();
            this.PressTimeToRead_textBox = new System.Windows.Forms.TextBox();
            this.label35 = new System.Windows.Forms.Label();
            this.PressSensorTimeStep_label = new System.Windows.Forms.Label();
            this.label21 = new System.Windows.Forms.Label();
            this.RHSensors_groupBox = new System.Windows.Forms.GroupBox();
            this.label15 = new System.Windows.Forms.Label();
            this.RHTimeToRead_textBox = new System.Windows.Forms.TextBox();
            this.RHSensorTimeStep_label = new System.Windows.Forms.Label();
            this.label20 = new System.Windows.Forms.Label();
            this.Heater_checkBox = new System.Windows.Forms.CheckBox();
            this.label19 = new System.Windows.Forms.Label();
            this.RHResolution_comboBox = new System.Windows.Forms.ComboBox();
            this.TempSensors_groupBox = new System.Windows.Forms.GroupBox();
            this.label14 = new System.Windows.Forms.Label();
            this.TempTimeToRead_textBox = new System.Windows.Forms.TextBox();
            this.TempSensorTimeStep_label = new System.Windows.Forms.Label();
            this.label18 = new System.Windows.Forms.Label();
            this.TempUseShutDown_checkBox = new System.Windows.Forms.CheckBox();
            this.label17 = new System.Windows.Forms.Label();
            this.TempSensorResolution_comboBox = new System.Windows.Forms.ComboBox();
            this.ZapisParametrov_button = new System.Windows.Forms.Button();
            this.ConfigSensors_groupBox = new System.Windows.Forms.GroupBox();
            this.PressTempEnabled_checkBox = new System.Windows.Forms.CheckBox();
            this.PressEnabled_checkBox = new System.Windows.Forms.CheckBox();
            this.RHTempEnabled_checkBox = new System.Windows.Forms.CheckBox();
            this.RHEnabled_checkBox = new System.Windows.Forms.CheckBox();
            this.TempEenabled_checkBox = new System.Windows.Forms.CheckBox();
            this.ConfigCPU_groupBox = new System.Windows.Forms.GroupBox();
            this.CPUcheckBox3 = new System.Windows.Forms.CheckBox();
            this.CPUcheckBox2 = new System.Windows.Forms.CheckBox();
            this.label16 = new System.Windows.Forms.Label();
            this.ConfigCPU_comboBox = new System.Windows.Forms.ComboBox();
            this.CPUcheckBox1 = new System.Windows.Forms.CheckBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.LogTextBox = new System.Windows.Forms.RichTextBox();
            this.ClearLog_button = new System.Windows.Forms.Button();
            this.SaveLog_button = new System.Windows.Forms.Button();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.menuitemHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.menuitemHelp_UserManual = new System.Windows.Forms.ToolStripMenuItem();
            this.separatorHelp_ChangeLog = new System.Windows.Forms.ToolStripSeparator();
            this.menuitemHelp_ChangeLog = new System.Windows.Forms.ToolStripMenuItem();
            this.menuitemHelp_About = new System.Windows.Forms.ToolStripMenuItem();
            this.System_tabControl.SuspendLayout();
            this.Config_tabPage.SuspendLayout();
            this.ChangeAddress_groupBox.SuspendLayout();
            this.BurstScanSettings_groupBox.SuspendLayout();
            this.groupBox7.SuspendLayout();
            this.SerialParameters_groupBox.SuspendLayout();
            this.RTSGroupBox.SuspendLayout();
            this.Read_tabPage.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.panel4.SuspendLayout();
            this.panel3.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel1.SuspendLayout();
            this.Automaticread_groupBox.SuspendLayout();
            this.groupBox4.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ReadData_dataGridView)).BeginInit();
            this.tabPage1.SuspendLayout();
            this.Press_groupBox.SuspendLayout();
            this.RHSensors_groupBox.SuspendLayout();
            this.TempSensors_groupBox.SuspendLayout();
            this.ConfigSensors_groupBox.SuspendLayout();
            this.ConfigCPU_groupBox.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // saveFileDialog1
            // 
            this.saveFileDialog1.FileName = "SensorConfgi.log";
            resources.ApplyResources(this.saveFileDialog1, "saveFileDialog1");
            // 
            // AutoreadtTimer
            // 
            this.AutoreadtTimer.Interval = 1000;
            this.AutoreadtTimer.Tick += new System.EventHandler(this.AutoreadtTimer_Tick);
            // 
            // saveTableDataDialog
            // 
            this.saveTableDataDialog.FileName = "SensorConfgiData";
            resources.ApplyResources(this.saveTableDataDialog, "saveTableDataDialog");
            // 
            // System_tabControl
            // 
            resources.ApplyResources(this.System_tabControl, "System_tabControl");
            this.System_tabControl.Controls.Add(this.Config_tabPage);
            this.System_tabControl.Controls.Add(this.Read_tabPage);
            this.System_tabControl.Controls.Add(this.tabPage1);
            this.System_tabControl.Name = "System_tabControl";
            this.System_tabControl.SelectedIndex = 0;
            this.System_tabControl.SelectedIndexChanged += new System.EventHandler(this.System_tabControl_SelectedIndexChanged);
            this.System_tabControl.Selected += new System.Windows.Forms.TabControlEventHandler(this.System_tabControl_Selected);
            this.System_tabControl.TabIndexChanged += new System.EventHandler(this.System_tabControl_TabIndexChanged);
            // 
            // Config_tabPage
            // 
            resources.ApplyResources(this.Config_tabPage, "Config_tabPage");
            this.Config_tabPage.Controls.Add(this.ChangeAddress_groupBox);
            this.Config_tabPage.Controls.Add(this.BurstScanSettings_groupBox);
            this.Config_tabPage.Controls.Add(this.SerialParameters_groupBox);
            this.Config_tabPage.Name = "Config_tabPage";
            this.Config_tabPage.UseVisualStyleBackColor = true;
            // 
            // ChangeAddress_groupBox
            // 
            resources.ApplyResources(this.ChangeAddress_groupBox, "ChangeAddress_groupBox");
            this.ChangeAddress_groupBox.BackColor = System.Drawing.Color.Transparent;
            this.ChangeAddress_groupBox.Controls.Add(this.ActualAddressChangeState_label);
            this.ChangeAddress_groupBox.Controls.Add(this.label37);
            this.ChangeAddress_groupBox.Controls.Add(this.NewAddress_button);
            this.ChangeAddress_groupBox.Controls.Add(this.NewAddress_comboBox);
            this.ChangeAddress_groupBox.Controls.Add(this.label38);
            this.ChangeAddress_groupBox.Name = "ChangeAddress_groupBox";
            this.ChangeAddress_groupBox.TabStop = false;
            // 
            // ActualAddressChangeState_label
            // 
            resources.ApplyResources(this.ActualAddressChangeState_label, "ActualAddressChangeState_label");
            this.ActualAddressChangeState_label.Name = "ActualAddressChangeState_label";
            // 
            // label37
            // 
            resources.ApplyResources(this.label37, "label37");
            this.label37.Name = "label37";
            // 
            // NewAddress_button
            // 
            resources.ApplyResources(this.NewAddress_button, "NewAddress_button");
            this.NewAddress_button.Name = "NewAddress_button";
            this.NewAddress_button.UseVisualStyleBackColor = true;
            this.NewAddress_button.Click += new System.EventHandler(this.NewAddress_button_Click);
            // 
            // NewAddress_comboBox
            // 
            resources.ApplyResources(this.NewAddress_comboBox, "NewAddress_comboBox");
            this.NewAddress_comboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.NewAddress_comboBox.FormattingEnabled = true;
            this.NewAddress_comboBox.Name = "NewAddress_comboBox";
            // 
            // label38
            // 
            resources.ApplyResources(this.label38, "label38");
            this.label38.Name = "label38";
            // 
            // BurstScanSettings_groupBox
            // 
            resources.ApplyResources(this.BurstScanSettings_groupBox, "BurstScanSettings_groupBox");
            this.BurstScanSettings_groupBox.BackColor = System.Drawing.Color.Transparent;
            this.BurstScanSettings_groupBox.Controls.Add(this.AdresaZariadenia_ComboBox);
            this.BurstScanSettings_groupBox.Controls.Add(this.label33);
            this.BurstScanSettings_groupBox.Controls.Add(this.CommTimeOut_combo);
            this.BurstScanSettings_groupBox.Controls.Add(this.label10);
            this.BurstScanSettings_groupBox.Controls.Add(this.BurstCharakter_textBox);
            this.BurstScanSettings_groupBox.Controls.Add(this.BurstDelay_comboBox);
            this.BurstScanSettings_groupBox.Controls.Add(this.label9);
            this.BurstScanSettings_groupBox.Controls.Add(this.groupBox7);
            this.BurstScanSettings_groupBox.Controls.Add(this.BurstCharRepeat_comboBox);
            this.BurstScanSettings_groupBox.Controls.Add(this.label6);
            this.BurstScanSettings_groupBox.Controls.Add(this.label5);
            this.BurstScanSettings_groupBox.Name = "BurstScanSettings_groupBox";
            this.BurstScanSettings_groupBox.TabStop = false;
            this.BurstScanSettings_groupBox.UseCompatibleTextRendering = true;
            // 
            // AdresaZariadenia_ComboBox
            // 
            resources.ApplyResources(this.AdresaZariadenia_ComboBox, "AdresaZariadenia_ComboBox");
            this.AdresaZariadenia_ComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.AdresaZariadenia_ComboBox.FormattingEnabled = true;
            this.AdresaZariadenia_ComboBox.Name = "AdresaZariadenia_ComboBox";
            // 
            // label33
            // 
            resources.ApplyResources(this.label33, "label33");
            this.label33.Name = "label33";
            // 
            // CommTimeOut_combo
            // 
            resources.ApplyResources(this.CommTimeOut_combo, "CommTimeOut_combo");
            this.CommTimeOut_combo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.CommTimeOut_combo.FormattingEnabled = true;
            this.CommTimeOut_combo.Items.AddRange(new object[] {
            resources.GetString("CommTimeOut_combo.Items"),
            resources.GetString("CommTimeOut_combo.Items1"),
            resources.GetString("CommTimeOut_combo.Items2"),
            resources.GetString("CommTimeOut_combo.Items3"),
            resources.GetString("CommTimeOut_combo.Items4"),
            resources.GetString("CommTimeOut_combo.Items5"),
            resources.GetString("CommTimeOut_combo.Items6"),
            resources.GetString("CommTimeOut_combo.Items7"),
            resources.GetString("CommTimeOut_combo.Items8"),
            resources.GetString("CommTimeOut_combo.Items9"),
            resources.GetString("CommTimeOut_combo.Items10"),
            resources.GetString("CommTimeOut_combo.Items11"),
            resources.GetString("CommTimeOut_combo.Items12"),
            resources.GetString("CommTimeOut_combo.Items13"),
            resources.GetString("CommTimeOut_combo.Items14"),
            resources.GetString("CommTimeOut_combo.Items15")});
            this.CommTimeOut_combo.Name = "CommTimeOut_combo";
            // 
            // label10
            // 
            resources.ApplyResources(this.label10, "label10");
            this.label10.Name = "label10";
            // 
            // BurstCharakter_textBox
            // 
            resources.ApplyResources(this.BurstCharakter_textBox, "BurstCharakter_textBox");
            this.BurstCharakter_textBox.Name = "BurstCharakter_textBox";
            this.BurstCharakter_textBox.TextChanged += new System.EventHandler(this.BurstCharakter_textBox_TextChanged);
            // 
            // BurstDelay_comboBox
            // 
            resources.ApplyResources(this.BurstDelay_comboBox, "BurstDelay_comboBox");
            this.BurstDelay_comboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.BurstDelay_comboBox.FormattingEnabled = true;
            this.BurstDelay_comboBox.Items.AddRange(new object[] {
            resources.GetString("BurstDelay_comboBox.Items"),
            resources.GetString("BurstDelay_comboBox.Items1"),
            resources.GetString("BurstDelay_comboBox.Items2"),
            resources.GetString("BurstDelay_comboBox.Items3"),
            resources.GetString("BurstDelay_comboBox.Items4"),
            resources.GetString("BurstDelay_comboBox.Items5"),
            resources.GetString("BurstDelay_comboBox.Items6"),
            resources.GetString("BurstDelay_comboBox.Items7"),
            resources.GetString("BurstDelay_comboBox.Items8"),
            resources.GetString("BurstDelay_comboBox.Items9"),
            resources.GetString("BurstDelay_comboBox.Items10"),
            resources.GetString("BurstDelay_comboBox.Items11"),
            resources.GetString("BurstDelay_comboBox.Items12"),
            resources.GetString("BurstDelay_comboBox.Items13"),
            resources.GetString("BurstDelay_comboBox.Items14"),
            resources.GetString("BurstDelay_comboBox.Items15")});
            this.BurstDelay_comboBox.Name = "BurstDelay_comboBox";
            // 
            // label9
            // 
            resources.ApplyResources(this.label9, "label9");
            this.label9.Name = "label9";
            // 
            // groupBox7
            // 
            resources.ApplyResources(this.groupBox7, "groupBox7");
            this.groupBox7.Controls.Add(this.BurstRepeat_comboBox);
            this.groupBox7.Controls.Add(this.SimpleRepeat_comboBox);
            this.groupBox7.Controls.Add(this.label8);
            this.groupBox7.Controls.Add(this.label7);
            this.groupBox7.Name = "groupBox7";
            this.groupBox7.TabStop = false;
            // 
            // BurstRepeat_comboBox
            // 
            resources.ApplyResources(this.BurstRepeat_comboBox, "BurstRepeat_comboBox");
            this.BurstRepeat_comboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.BurstRepeat_comboBox.FormattingEnabled = true;
            this.BurstRepeat_comboBox.Items.AddRange(new object[] {
            resources.GetString("BurstRepeat_comboBox.Items"),
            resources.GetString("BurstRepeat_comboBox.Items1"),
            resources.GetString("BurstRepeat_comboBox.Items2"),
            resources.GetString("BurstRepeat_comboBox.Items3"),
            resources.GetString("BurstRepeat_comboBox.Items4"),
            resources.GetString("BurstRepeat_comboBox.Items5"),
            resources.GetString("BurstRepeat_comboBox.Items6"),
            resources.GetString("BurstRepeat_comboBox.Items7"),
            resources.GetString("BurstRepeat_comboBox.Items8"),
            resources.GetString("BurstRepeat_comboBox.Items9")});
            this.BurstRepeat_comboBox.Name = "BurstRepeat_comboBox";
            // 
            // SimpleRepeat_comboBox
            // 
            resources.ApplyResources(this.SimpleRepeat_comboBox, "SimpleRepeat_comboBox");
            this.SimpleRepeat_comboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.SimpleRepeat_comboBox.FormattingEnabled = true;
            this.SimpleRepeat_comboBox.Items.AddRange(new object[] {
            resources.GetString("SimpleRepeat_comboBox.Items"),
            resources.GetString("SimpleRepeat_comboBox.Items1"),
            resources.GetString("SimpleRepeat_comboBox.Items2"),
            resources.GetString("SimpleRepeat_comboBox.Items3"),
            resources.GetString("SimpleRepeat_comboBox.Items4"),
            resources.GetString("SimpleRepeat_comboBox.Items5"),
            resources.GetString("SimpleRepeat_comboBox.Items6"),
            resources.GetString("SimpleRepeat_comboBox.Items7"),
            resources.GetString("SimpleRepeat_comboBox.Items8"),
            resources.GetString("SimpleRepeat_comboBox.Items9")});
            this.SimpleRepeat_comboBox.Name = "SimpleRepeat_comboBox";
            // 
            // label8
            // 
            resources.ApplyResources(this.label8, "label8");
            this.label8.Name = "label8";
            // 
            // label7
            // 
            resources.ApplyResources(this.label7, "label7");
            this.label7.Name = "label7";
            // 
            // BurstCharRepeat_comboBox
            // 
            resources.ApplyResources(this.BurstCharRepeat_comboBox, "BurstCharRepeat_comboBox");
            this.BurstCharRepeat_comboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.BurstCharRepeat_comboBox.FormattingEnabled = true;
            this.BurstCharRepeat_comboBox.Items.AddRange(new object[] {
            resources.GetString("BurstCharRepeat_comboBox.Items"),
            resources.GetString("BurstCharRepeat_comboBox.Items1"),
            resources.GetString("BurstCharRepeat_comboBox.Items2"),
            resources.GetString("BurstCharRepeat_comboBox.Items3"),
            resources.GetString("BurstCharRepeat_comboBox.Items4"),
            resources.GetString("BurstCharRepeat_comboBox.Items5"),
            resources.GetString("BurstCharRepeat_comboBox.Items6"),
            resources.GetString("BurstCharRepeat_comboBox.Items7"),
            resources.GetString("BurstCharRepeat_comboBox.Items8"),
            resources.GetString("BurstCharRepeat_comboBox.Items9"),
            resources.GetString("BurstCharRepeat_comboBox.Items10"),
            resources.GetString("BurstCharRepeat_comboBox.Items11"),
            resources.GetString("BurstCharRepeat_comboBox.Items12"),
            resources.GetString("BurstCharRepeat_comboBox.Items13"),
            resources.GetString("BurstCharRepeat_comboBox.Items14")});
            this.BurstCharRepeat_comboBox.Name = "BurstCharRepeat_comboBox";
            // 
            // label6
            // 
            resources.ApplyResources(this.label6, "label6");
            this.label6.Name = "label6";
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // SerialParameters_groupBox
            // 
            resources.ApplyResources(this.SerialParameters_groupBox, "SerialParameters_groupBox");
            this.SerialParameters_groupBox.BackColor = System.Drawing.Color.Transparent;
            this.SerialParameters_groupBox.Controls.Add(this.RTSGroupBox);
            this.SerialParameters_groupBox.Controls.Add(this.SensorType_comboBox);
            this.SerialParameters_groupBox.Controls.Add(this.label23);
            this.SerialParameters_groupBox.Controls.Add(this.DataBits_combo);
            this.SerialParameters_groupBox.Controls.Add(this.label4);
            this.SerialParameters_groupBox.Controls.Add(this.CommPort_combo);
            this.SerialParameters_groupBox.Controls.Add(this.label11);
            this.SerialParameters_groupBox.Controls.Add(this.Scan_button);
            this.SerialParameters_groupBox.Controls.Add(this.Disconnect_button);
            this.SerialParameters_groupBox.Controls.Add(this.Connect_button);
            this.SerialParameters_groupBox.Controls.Add(this.StopBits_combo);
            this.SerialParameters_groupBox.Controls.Add(this.label3);
            this.SerialParameters_groupBox.Controls.Add(this.Parity_combo);
            this.SerialParameters_groupBox.Controls.Add(this.label2);
            this.SerialParameters_groupBox.Controls.Add(this.Speed_combo);
            this.SerialParameters_groupBox.Controls.Add(this.label1);
            this.SerialParameters_groupBox.Name = "SerialParameters_groupBox";
            this.SerialParameters_groupBox.TabStop = false;
            // 
            // RTSGroupBox
            // 
            resources.ApplyResources(this.RTSGroupBox, "RTSGroupBox");
            this.RTSGroupBox.Controls.Add(this.RTSTimeout_comboBox);
            this.RTSGroupBox.Controls.Add(this.label34);
            this.RTSGroupBox.Controls.Add(this.RTSInvert_radioButton);
            this.RTSGroupBox.Controls.Add(this.RTSNormal_radioButton);
            this.RTSGroupBox.Controls.Add(this.RTSAutomatic_radioButton);
            this.RTSGroupBox.Name = "RTSGroupBox";
            this.RTSGroupBox.TabStop = false;
            // 
            // RTSTimeout_comboBox
            // 
            resources.ApplyResources(this.RTSTimeout_comboBox, "RTSTimeout_comboBox");
            this.RTSTimeout_comboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.RTSTimeout_comboBox.FormattingEnabled = true;
            this.RTSTimeout_comboBox.Name = "RTSTimeout_comboBox";
            // 
            // label34
            // 
            resources.ApplyResources(this.label34, "label34");
            this.label34.Name = "label34";
            // 
            // RTSInvert_radioButton
            // 
            resources.ApplyResources(this.RTSInvert_radioButton, "RTSInvert_radioButton");
            this.RTSInvert_radioButton.Name = "RTSInvert_radioButton";
            this.RTSInvert_radioButton.UseVisualStyleBackColor = true;
            // 
            // RTSNormal_radioButton
            // 
            resources.ApplyResources(this.RTSNormal_radioButton, "RTSNormal_radioButton");
            this.RTSNormal_radioButton.Name = "RTSNormal_radioButton";
            this.RTSNormal_radioButton.UseVisualStyleBackColor = true;
            // 
            // RTSAutomatic_radioButton
            // 
            resources.ApplyResources(this.RTSAutomatic_radioButton, "RTSAutomatic_radioButton");
            this.RTSAutomatic_radioButton.Checked = true;
            this.RTSAutomatic_radioButton.Name = "RTSAutomatic_radioButton";
            this.RTSAutomatic_radioButton.TabStop = true;
            this.RTSAutomatic_radioButton.UseVisualStyleBackColor = true;
            // 
            // SensorType_comboBox
            // 
            resources.ApplyResources(this.SensorType_comboBox, "SensorType_comboBox");
            this.SensorType_comboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.SensorType_comboBox.FormattingEnabled = true;
            this.SensorType_comboBox.Items.AddRange(new object[] {
            resources.GetString("SensorType_comboBox.Items")});
            this.SensorType_comboBox.Name = "SensorType_comboBox";
            // 
            // label23
            // 
            resources.ApplyResources(this.label23, "label23");
            this.label23.Name = "label23";
            // 
            // DataBits_combo
            // 
            resources.ApplyResources(this.DataBits_combo, "DataBits_combo");
            this.DataBits_combo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.DataBits_combo.FormattingEnabled = true;
            this.DataBits_combo.Items.AddRange(new object[] {
            resources.GetString("DataBits_combo.Items"),
            resources.GetString("DataBits_combo.Items1"),
            resources.GetString("DataBits_combo.Items2")});
            this.DataBits_combo.Name = "DataBits_combo";
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // CommPort_combo
            // 
            resources.ApplyResources(this.CommPort_combo, "CommPort_combo");
            this.CommPort_combo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.CommPort_combo.FormattingEnabled = true;
            this.CommPort_combo.Name = "CommPort_combo";
            this.CommPort_combo.Click += new System.EventHandler(this.CommPort_combo_Click);
            this.CommPort_combo.MouseDown += new System.Windows.Forms.MouseEventHandler(this.CommPort_combo_MouseDown);
            // 
            // label11
            // 
            resources.ApplyResources(this.label11, "label11");
            this.label11.Name = "label11";
            // 
            // Scan_button
            // 
            resources.ApplyResources(this.Scan_button, "Scan_button");
            this.Scan_button.Name = "Scan_button";
            this.Scan_button.UseVisualStyleBackColor = true;
            this.Scan_button.Click += new System.EventHandler(this.Scan_button_Click);
            // 
            // Disconnect_button
            // 
            resources.ApplyResources(this.Disconnect_button, "Disconnect_button");
            this.Disconnect_button.Name = "Disconnect_button";
            this.Disconnect_button.UseVisualStyleBackColor = true;
            this.Disconnect_button.Click += new System.EventHandler(this.Disconnect_button_Click);
            // 
            // Connect_button
            // 
            resources.ApplyResources(this.Connect_button, "Connect_button");
            this.Connect_button.Name = "Connect_button";
            this.Connect_button.UseVisualStyleBackColor = true;
            this.Connect_button.Click += new System.EventHandler(this.Connect_button_Click);
            // 
            // StopBits_combo
            // 
            resources.ApplyResources(this.StopBits_combo, "StopBits_combo");
            this.StopBits_combo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.StopBits_combo.FormattingEnabled = true;
            this.StopBits_combo.Items.AddRange(new object[] {
            resources.GetString("StopBits_combo.Items"),
            resources.GetString("StopBits_combo.Items1"),
            resources.GetString("StopBits_combo.Items2")});
            this.StopBits_combo.Name = "StopBits_combo";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // Parity_combo
            // 
            resources.ApplyResources(this.Parity_combo, "Parity_combo");
            this.Parity_combo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.Parity_combo.FormattingEnabled = true;
            this.Parity_combo.Items.AddRange(new object[] {
            resources.GetString("Parity_combo.Items"),
            resources.GetString("Parity_combo.Items1"),
            resources.GetString("Parity_combo.Items2"),
            resources.GetString("Parity_combo.Items3"),
            resources.GetString("Parity_combo.Items4")});
            this.Parity_combo.Name = "Parity_combo";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // Speed_combo
            // 
            resources.ApplyResources(this.Speed_combo, "Speed_combo");
            this.Speed_combo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.Speed_combo.FormattingEnabled = true;
            this.Speed_combo.Items.AddRange(new object[] {
            resources.GetString("Speed_combo.Items"),
            resources.GetString("Speed_combo.Items1"),
            resources.GetString("Speed_combo.Items2"),
            resources.GetString("Speed_combo.Items3"),
            resources.GetString("Speed_combo.Items4"),
            resources.GetString("Speed_combo.Items5"),
            resources.GetString("Speed_combo.Items6"),
            resources.GetString("Speed_combo.Items7"),
            resources.GetString("Speed_combo.Items8")});
            this.Speed_combo.Name = "Speed_combo";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // Read_tabPage
            // 
            resources.ApplyResources(this.Read_tabPage, "Read_tabPage");
            this.Read_tabPage.Controls.Add(this.Disconnect2_button);
            this.Read_tabPage.Controls.Add(this.Connect2_button);
            this.Read_tabPage.Controls.Add(this.SaveTableData_button);
            this.Read_tabPage.Controls.Add(this.groupBox2);
            this.Read_tabPage.Controls.Add(this.groupBox1);
            this.Read_tabPage.Controls.Add(this.Automaticread_groupBox);
            this.Read_tabPage.Controls.Add(this.ReadData_button);
            this.Read_tabPage.Controls.Add(this.ReadData_dataGridView);
            this.Read_tabPage.Name = "Read_tabPage";
            this.Read_tabPage.UseVisualStyleBackColor = true;
            // 
            // Disconnect2_button
            // 
            resources.ApplyResources(this.Disconnect2_button, "Disconnect2_button");
            this.Disconnect2_button.Name = "Disconnect2_button";
            this.Disconnect2_button.UseVisualStyleBackColor = true;
            this.Disconnect2_button.Click += new System.EventHandler(this.Disconnect_button_Click);
            // 
            // Connect2_button
            // 
            resources.ApplyResources(this.Connect2_button, "Connect2_button");
            this.Connect2_button.Name = "Connect2_button";
            this.Connect2_button.UseVisualStyleBackColor = true;
            this.Connect2_button.Click += new System.EventHandler(this.Connect_button_Click);
            // 
            // SaveTableData_button
            // 
            resources.ApplyResources(this.SaveTableData_button, "SaveTableData_button");
            this.SaveTableData_button.Name = "SaveTableData_button";
            this.SaveTableData_button.UseVisualStyleBackColor = true;
            this.SaveTableData_button.Click += new System.EventHandler(this.button1_Click);
            // 
            // groupBox2
            // 
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Controls.Add(this.ReciveErrorTextCount);
            this.groupBox2.Controls.Add(this.SendCommandCountText);
            this.groupBox2.Controls.Add(this.label29);
            this.groupBox2.Controls.Add(this.label28);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // ReciveErrorTextCount
            // 
            resources.ApplyResources(this.ReciveErrorTextCount, "ReciveErrorTextCount");
            this.ReciveErrorTextCount.Name = "ReciveErrorTextCount";
            // 
            // SendCommandCountText
            // 
            resources.ApplyResources(this.SendCommandCountText, "SendCommandCountText");
            this.SendCommandCountText.Name = "SendCommandCountText";
            // 
            // label29
            // 
            resources.ApplyResources(this.label29, "label29");
            this.label29.Name = "label29";
            // 
            // label28
            // 
            resources.ApplyResources(this.label28, "label28");
            this.label28.Name = "label28";
            // 
            // groupBox1
            // 
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Controls.Add(this.label27);
            this.groupBox1.Controls.Add(this.label26);
            this.groupBox1.Controls.Add(this.label25);
            this.groupBox1.Controls.Add(this.label24);
            this.groupBox1.Controls.Add(this.panel4);
            this.groupBox1.Controls.Add(this.panel3);
            this.groupBox1.Controls.Add(this.panel2);
            this.groupBox1.Controls.Add(this.panel1);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // label27
            // 
            resources.ApplyResources(this.label27, "label27");
            this.label27.Name = "label27";
            // 
            // label26
            // 
            resources.ApplyResources(this.label26, "label26");
            this.label26.Name = "label26";
            // 
            // label25
            // 
            resources.ApplyResources(this.label25, "label25");
            this.label25.Name = "label25";
            // 
            // label24
            // 
            resources.ApplyResources(this.label24, "label24");
            this.label24.Name = "label24";
            // 
            // panel4
            // 
            resources.ApplyResources(this.panel4, "panel4");
            this.panel4.BackColor = System.Drawing.Color.Red;
            this.panel4.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel4.Controls.Add(this.label32);
            this.panel4.Name = "panel4";
            // 
            // label32
            // 
            resources.ApplyResources(this.label32, "label32");
            this.label32.ForeColor = System.Drawing.Color.White;
            this.label32.Name = "label32";
            // 
            // panel3
            // 
            resources.ApplyResources(this.panel3, "panel3");
            this.panel3.BackColor = System.Drawing.Color.Yellow;
            this.panel3.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel3.Controls.Add(this.label31);
            this.panel3.Name = "panel3";
            // 
            // label31
            // 
            resources.ApplyResources(this.label31, "label31");
            this.label31.Name = "label31";
            // 
            // panel2
            // 
            resources.ApplyResources(this.panel2, "panel2");
            this.panel2.BackColor = System.Drawing.Color.Silver;
            this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel2.Controls.Add(this.label30);
            this.panel2.Name = "panel2";
            // 
            // label30
            // 
            resources.ApplyResources(this.label30, "label30");
            this.label30.Name = "label30";
            // 
            // panel1
            // 
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.BackColor = System.Drawing.Color.White;
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.label13);
            this.panel1.Name = "panel1";
            // 
            // label13
            // 
            resources.ApplyResources(this.label13, "label13");
            this.label13.Name = "label13";
            // 
            // Automaticread_groupBox
            // 
            resources.ApplyResources(this.Automaticread_groupBox, "Automaticread_groupBox");
            this.Automaticread_groupBox.Controls.Add(this.ActivateAutomaticRead_button);
            this.Automaticread_groupBox.Controls.Add(this.groupBox4);
            this.Automaticread_groupBox.Controls.Add(this.ReadTimerSet_comboBox);
            this.Automaticread_groupBox.Controls.Add(this.label12);
            this.Automaticread_groupBox.Name = "Automaticread_groupBox";
            this.Automaticread_groupBox.TabStop = false;
            // 
            // ActivateAutomaticRead_button
            // 
            resources.ApplyResources(this.ActivateAutomaticRead_button, "ActivateAutomaticRead_button");
            this.ActivateAutomaticRead_button.Name = "ActivateAutomaticRead_button";
            this.ActivateAutomaticRead_button.UseVisualStyleBackColor = true;
            this.ActivateAutomaticRead_button.Click += new System.EventHandler(this.ActivateAutomaticRead_button_Click);
            // 
            // groupBox4
            // 
            resources.ApplyResources(this.groupBox4, "groupBox4");
            this.groupBox4.Controls.Add(this.TimeCountDownText);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.TabStop = false;
            // 
            // TimeCountDownText
            // 
            resources.ApplyResources(this.TimeCountDownText, "TimeCountDownText");
            this.TimeCountDownText.Name = "TimeCountDownText";
            // 
            // ReadTimerSet_comboBox
            // 
            resources.ApplyResources(this.ReadTimerSet_comboBox, "ReadTimerSet_comboBox");
            this.ReadTimerSet_comboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ReadTimerSet_comboBox.FormattingEnabled = true;
            this.ReadTimerSet_comboBox.Items.AddRange(new object[] {
            resources.GetString("ReadTimerSet_comboBox.Items"),
            resources.GetString("ReadTimerSet_comboBox.Items1"),
            resources.GetString("ReadTimerSet_comboBox.Items2"),
            resources.GetString("ReadTimerSet_comboBox.Items3"),
            resources.GetString("ReadTimerSet_comboBox.Items4"),
            resources.GetString("ReadTimerSet_comboBox.Items5"),
            resources.GetString("ReadTimerSet_comboBox.Items6"),
            resources.GetString("ReadTimerSet_comboBox.Items7"),
            resources.GetString("ReadTimerSet_comboBox.Items8"),
            resources.GetString("ReadTimerSet_comboBox.Items9"),
            resources.GetString("ReadTimerSet_comboBox.Items10"),
            resources.GetString("ReadTimerSet_comboBox.Items11"),
            resources.GetString("ReadTimerSet_comboBox.Items12"),
            resources.GetString("ReadTimerSet_comboBox.Items13"),
            resources.GetString("ReadTimerSet_comboBox.Items14"),
            resources.GetString("ReadTimerSet_comboBox.Items15")});
            this.ReadTimerSet_comboBox.Name = "ReadTimerSet_comboBox";
            // 
            // label12
            // 
            resources.ApplyResources(this.label12, "label12");
            this.label12.Name = "label12";
            // 
            // ReadData_button
            // 
            resources.ApplyResources(this.ReadData_button, "ReadData_button");
            this.ReadData_button.Name = "ReadData_button";
            this.ReadData_button.UseVisualStyleBackColor = true;
            this.ReadData_button.Click += new System.EventHandler(this.ReadData_button_Click);
            // 
            // ReadData_dataGridView
            // 
            resources.ApplyResources(this.ReadData_dataGridView, "ReadData_dataGridView");
            this.ReadData_dataGridView.AllowUserToAddRows = false;
            this.ReadData_dataGridView.AllowUserToDeleteRows = false;
            this.ReadData_dataGridView.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single;
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.ReadData_dataGridView.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.ReadData_dataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.ReadData_dataGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.datum,
            this.teplota1,
            this.vlhkost,
            this.teplota2,
            this.rosnybod,
            this.stav});
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.ReadData_dataGridView.DefaultCellStyle = dataGridViewCellStyle2;
            this.ReadData_dataGridView.Name = "ReadData_dataGridView";
            this.ReadData_dataGridView.ReadOnly = true;
            // 
            // datum
            // 
            this.datum.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells;
            resources.ApplyResources(this.datum, "datum");
            this.datum.Name = "datum";
            this.datum.ReadOnly = true;
            // 
            // teplota1
            // 
            this.teplota1.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this.teplota1.FillWeight = 50F;
            resources.ApplyResources(this.teplota1, "teplota1");
            this.teplota1.Name = "teplota1";
            this.teplota1.ReadOnly = true;
            // 
            // vlhkost
            // 
            this.vlhkost.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells;
            this.vlhkost.FillWeight = 75F;
            resources.ApplyResources(this.vlhkost, "vlhkost");
            this.vlhkost.Name = "vlhkost";
            this.vlhkost.ReadOnly = true;
            // 
            // teplota2
            // 
            this.teplota2.FillWeight = 75F;
            resources.ApplyResources(this.teplota2, "teplota2");
            this.teplota2.Name = "teplota2";
            this.teplota2.ReadOnly = true;
            // 
            // rosnybod
            // 
            this.rosnybod.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells;
            this.rosnybod.FillWeight = 75F;
            resources.ApplyResources(this.rosnybod, "rosnybod");
            this.rosnybod.Name = "rosnybod";
            this.rosnybod.ReadOnly = true;
            // 
            // stav
            // 
            this.stav.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells;
            this.stav.FillWeight = 50F;
            resources.ApplyResources(this.stav, "stav");
            this.stav.Name = "stav";
            this.stav.ReadOnly = true;
            // 
            // tabPage1
            // 
            resources.ApplyResources(this.tabPage1, "tabPage1");
            this.tabPage1.Controls.Add(this.ReadConfig_button);
            this.tabPage1.Controls.Add(this.Press_groupBox);
            this.tabPage1.Controls.Add(this.RHSensors_groupBox);
            this.tabPage1.Controls.Add(this.TempSensors_groupBox);
            this.tabPage1.Controls.Add(this.ZapisParametrov_button);
            this.tabPage1.Controls.Add(this.ConfigSensors_groupBox);
            this.tabPage1.Controls.Add(this.ConfigCPU_groupBox);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // ReadConfig_button
            // 
            resources.ApplyResources(this.ReadConfig_button, "ReadConfig_button");
            this.ReadConfig_button.Name = "ReadConfig_button";
            this.ReadConfig_button.UseVisualStyleBackColor = true;
            this.ReadConfig_button.Click += new System.EventHandler(this.ReadConfig_button_Click);
            // 
            // Press_groupBox
            // 
            resources.ApplyResources(this.Press_groupBox, "Press_groupBox");
            this.Press_groupBox.Controls.Add(this.PressTimeToRead_textBox);
            this.Press_groupBox.Controls.Add(this.label35);
            this.Press_groupBox.Controls.Add(this.PressSensorTimeStep_label);
            this.Press_groupBox.Controls.Add(this.label21);
            this.Press_groupBox.Name = "Press_groupBox";
            this.Press_groupBox.TabStop = false;
            // 
            // PressTimeToRead_textBox
            // 
            resources.ApplyResources(this.PressTimeToRead_textBox, "PressTimeToRead_textBox");
            this.PressTimeToRead_textBox.Name = "PressTimeToRead_textBox";
            this.PressTimeToRead_textBox.Validating += new System.ComponentModel.CancelEventHandler(this.PressTmeToRead_textBox_Validating);
            // 
            // label35
            // 
            resources.ApplyResources(this.label35, "label35");
            this.label35.Name = "label35";
            // 
            // PressSensorTimeStep_label
            // 
            resources.ApplyResources(this.PressSensorTimeStep_label, "PressSensorTimeStep_label");
            this.PressSensorTimeStep_label.Name = "PressSensorTimeStep_label";
            // 
            // label21
            // 
            resources.ApplyResources(this.label21, "label21");
            this.label21.Name = "label21";
            // 
            // RHSensors_groupBox
            // 
            resources.ApplyResources(this.RHSensors_groupBox, "RHSensors_groupBox");
            this.RHSensors_groupBox.Controls.Add(this.label15);
            this.RHSensors_groupBox.Controls.Add(this.RHTimeToRead_textBox);
            this.RHSensors_groupBox.Controls.Add(this.RHSensorTimeStep_label);
            this.RHSensors_groupBox.Controls.Add(this.label20);
            this.RHSensors_groupBox.Controls.Add(this.Heater_checkBox);
            this.RHSensors_groupBox.Controls.Add(this.label19);
            this.RHSensors_groupBox.Controls.Add(this.RHResolution_comboBox);
            this.RHSensors_groupBox.Name = "RHSensors_groupBox";
            this.RHSensors_groupBox.TabStop = false;
            // 
            // label15
            // 
            resources.ApplyResources(this.label15, "label15");
            this.label15.Name = "label15";
            // 
            // RHTimeToRead_textBox
            // 
            resources.ApplyResources(this.RHTimeToRead_textBox, "RHTimeToRead_textBox");
            this.RHTimeToRead_textBox.Name = "RHTimeToRead_textBox";
            this.RHTimeToRead_textBox.Validating += new System.ComponentModel.CancelEventHandler(this.RHTimeToRead_textBox_Validating);
            // 
            // RHSensorTimeStep_label
            // 
            resources.ApplyResources(this.RHSensorTimeStep_label, "RHSensorTimeStep_label");
            this.RHSensorTimeStep_label.Name = "RHSensorTimeStep_label";
            // 
            // label20
            // 
            resources.ApplyResources(this.label20, "label20");
            this.label20.Name = "label20";
            // 
            // Heater_checkBox
            // 
            resources.ApplyResources(this.Heater_checkBox, "Heater_checkBox");
            this.Heater_checkBox.Name = "Heater_checkBox";
            this.Heater_checkBox.UseVisualStyleBackColor = true;
            // 
            // label19
            // 
            resources.ApplyResources(this.label19, "label19");
            this.label19.Name = "label19";
            // 
            // RHResolution_comboBox
            // 
            resources.ApplyResources(this.RHResolution_comboBox, "RHResolution_comboBox");
            this.RHResolution_comboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.RHResolution_comboBox.FormattingEnabled = true;
            this.RHResolution_comboBox.Items.AddRange(new object[] {
            resources.GetString("RHResolution_comboBox.Items"),
            resources.GetString("RHResolution_comboBox.Items1")});
            this.RHResolution_comboBox.Name = "RHResolution_comboBox";
            // 
            // TempSensors_groupBox
            // 
            resources.ApplyResources(this.TempSensors_groupBox, "TempSensors_groupBox");
            this.TempSensors_groupBox.Controls.Add(this.label14);
            this.TempSensors_groupBox.Controls.Add(this.TempTimeToRead_textBox);
            this.TempSensors_groupBox.Controls.Add(this.TempSensorTimeStep_label);
            this.TempSensors_groupBox.Controls.Add(this.label18);
            this.TempSensors_groupBox.Controls.Add(this.TempUseShutDown_checkBox);
            this.TempSensors_groupBox.Controls.Add(this.label17);
            this.TempSensors_groupBox.Controls.Add(this.TempSensorResolution_comboBox);
            this.TempSensors_groupBox.Name = "TempSensors_groupBox";
            this.TempSensors_groupBox.TabStop = false;
            // 
            // label14
            // 
            resources.ApplyResources(this.label14, "label14");
            this.label14.Name = "label14";
            // 
            // TempTimeToRead_textBox
            // 
            resources.ApplyResources(this.TempTimeToRead_textBox, "TempTimeToRead_textBox");
            this.TempTimeToRead_textBox.Name = "TempTimeToRead_textBox";
            this.TempTimeToRead_textBox.Validating += new System.ComponentModel.CancelEventHandler(this.TempTimeToRead_textBox_Validating);
            // 
            // TempSensorTimeStep_label
            // 
            resources.ApplyResources(this.TempSensorTimeStep_label, "TempSensorTimeStep_label");
            this.TempSensorTimeStep_label.Name = "TempSensorTimeStep_label";
            // 
            // label18
            // 
            resources.ApplyResources(this.label18, "label18");
            this.label18.Name = "label18";
            // 
            // TempUseShutDown_checkBox
            // 
            resources.ApplyResources(this.TempUseShutDown_checkBox, "TempUseShutDown_checkBox");
            this.TempUseShutDown_checkBox.Name = "TempUseShutDown_checkBox";
            this.TempUseShutDown_checkBox.UseVisualStyleBackColor = true;
            // 
            // label17
            // 
            resources.ApplyResources(this.label17, "label17");
            this.label17.Name = "label17";
            // 
            // TempSensorResolution_comboBox
            // 
            resources.ApplyResources(this.TempSensorResolution_comboBox, "TempSensorResolution_comboBox");
            this.TempSensorResolution_comboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.TempSensorResolution_comboBox.FormattingEnabled = true;
            this.TempSensorResolution_comboBox.Items.AddRange(new object[] {
            resources.GetString("TempSensorResolution_comboBox.Items"),
            resources.GetString("TempSensorResolution_comboBox.Items1"),
            resources.GetString("TempSensorResolution_comboBox.Items2"),
            resources.GetString("TempSensorResolution_comboBox.Items3")});
            this.TempSensorResolution_comboBox.Name = "TempSensorResolution_comboBox";
            // 
            // ZapisParametrov_button
            // 
            resources.ApplyResources(this.ZapisParametrov_button, "ZapisParametrov_button");
            this.ZapisParametrov_button.Name = "ZapisParametrov_button";
            this.ZapisParametrov_button.UseVisualStyleBackColor = true;
            this.ZapisParametrov_button.Click += new System.EventHandler(this.ZapisParametrov_button_Click);
            // 
            // ConfigSensors_groupBox
            // 
            resources.ApplyResources(this.ConfigSensors_groupBox, "ConfigSensors_groupBox");
            this.ConfigSensors_groupBox.Controls.Add(this.PressTempEnabled_checkBox);
            this.ConfigSensors_groupBox.Controls.Add(this.PressEnabled_checkBox);
            this.ConfigSensors_groupBox.Controls.Add(this.RHTempEnabled_checkBox);
            this.ConfigSensors_groupBox.Controls.Add(this.RHEnabled_checkBox);
            this.ConfigSensors_groupBox.Controls.Add(this.TempEenabled_checkBox);
            this.ConfigSensors_groupBox.Name = "ConfigSensors_groupBox";
            this.ConfigSensors_groupBox.TabStop = false;
            // 
            // PressTempEnabled_checkBox
            // 
            resources.ApplyResources(this.PressTempEnabled_checkBox, "PressTempEnabled_checkBox");
            this.PressTempEnabled_checkBox.Name = "PressTempEnabled_checkBox";
            this.PressTempEnabled_checkBox.UseVisualStyleBackColor = true;
            // 
            // PressEnabled_checkBox
            // 
            resources.ApplyResources(this.PressEnabled_checkBox, "PressEnabled_checkBox");
            this.PressEnabled_checkBox.Name = "PressEnabled_checkBox";
            this.PressEnabled_checkBox.UseVisualStyleBackColor = true;
            // 
            // RHTempEnabled_checkBox
            // 
            resources.ApplyResources(this.RHTempEnabled_checkBox, "RHTempEnabled_checkBox");
            this.RHTempEnabled_checkBox.Name = "RHTempEnabled_checkBox";
            this.RHTempEnabled_checkBox.UseVisualStyleBackColor = true;
            // 
            // RHEnabled_checkBox
            // 
            resources.ApplyResources(this.RHEnabled_checkBox, "RHEnabled_checkBox");
            this.RHEnabled_checkBox.Name = "RHEnabled_checkBox";
            this.RHEnabled_checkBox.UseVisualStyleBackColor = true;
            // 
            // TempEenabled_checkBox
            // 
            resources.ApplyResources(this.TempEenabled_checkBox, "TempEenabled_checkBox");
            this.TempEenabled_checkBox.Name = "TempEenabled_checkBox";
            this.TempEenabled_checkBox.UseVisualStyleBackColor = true;
            // 
            // ConfigCPU_groupBox
            // 
            resources.ApplyResources(this.ConfigCPU_groupBox, "ConfigCPU_groupBox");
            this.ConfigCPU_groupBox.Controls.Add(this.CPUcheckBox3);
            this.ConfigCPU_groupBox.Controls.Add(this.CPUcheckBox2);
            this.ConfigCPU_groupBox.Controls.Add(this.label16);
            this.ConfigCPU_groupBox.Controls.Add(this.ConfigCPU_comboBox);
            this.ConfigCPU_groupBox.Controls.Add(this.CPUcheckBox1);
            this.ConfigCPU_groupBox.Name = "ConfigCPU_groupBox";
            this.ConfigCPU_groupBox.TabStop = false;
            // 
            // CPUcheckBox3
            // 
            resources.ApplyResources(this.CPUcheckBox3, "CPUcheckBox3");
            this.CPUcheckBox3.Name = "CPUcheckBox3";
            this.CPUcheckBox3.UseVisualStyleBackColor = true;
            // 
            // CPUcheckBox2
            // 
            resources.ApplyResources(this.CPUcheckBox2, "CPUcheckBox2");
            this.CPUcheckBox2.Name = "CPUcheckBox2";
            this.CPUcheckBox2.UseVisualStyleBackColor = true;
            // 
            // label16
            // 
            resources.ApplyResources(this.label16, "label16");
            this.label16.Name = "label16";
            // 
            // ConfigCPU_comboBox
            // 
            resources.ApplyResources(this.ConfigCPU_comboBox, "ConfigCPU_comboBox");
            this.ConfigCPU_comboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ConfigCPU_comboBox.FormattingEnabled = true;
            this.ConfigCPU_comboBox.Items.AddRange(new object[] {
            resources.GetString("ConfigCPU_comboBox.Items"),
            resources.GetString("ConfigCPU_comboBox.Items1"),
            resources.GetString("ConfigCPU_comboBox.Items2"),
            resources.GetString("ConfigCPU_comboBox.Items3"),
            resources.GetString("ConfigCPU_comboBox.Items4"),
            resources.GetString("ConfigCPU_comboBox.Items5"),
            resources.GetString("ConfigCPU_comboBox.Items6"),
            resources.GetString("ConfigCPU_comboBox.Items7")});
            this.ConfigCPU_comboBox.Name = "ConfigCPU_comboBox";
            // 
            // CPUcheckBox1
            // 
            resources.ApplyResources(this.CPUcheckBox1, "CPUcheckBox1");
            this.CPUcheckBox1.Name = "CPUcheckBox1";
            this.CPUcheckBox1.UseVisualStyleBackColor = true;
            // 
            // groupBox3
            // 
            resources.ApplyResources(this.groupBox3, "groupBox3");
            this.groupBox3.Controls.Add(this.LogTextBox);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.TabStop = false;
            // 
            // LogTextBox
            // 
            resources.ApplyResources(this.LogTextBox, "LogTextBox");
            this.LogTextBox.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.LogTextBox.Name = "LogTextBox";
            this.LogTextBox.ReadOnly = true;
            // 
            // ClearLog_button
            // 
            resources.ApplyResources(this.ClearLog_button, "ClearLog_button");
            this.ClearLog_button.Name = "ClearLog_button";
            this.ClearLog_button.UseVisualStyleBackColor = true;
            this.ClearLog_button.Click += new System.EventHandler(this.ClearLog_button_Click);
            // 
            // SaveLog_button
            // 
            resources.ApplyResources(this.SaveLog_button, "SaveLog_button");
            this.SaveLog_button.Name = "SaveLog_button";
            this.SaveLog_button.UseVisualStyleBackColor = true;
            this.SaveLog_button.Click += new System.EventHandler(this.SaveLog_button_Click);
            // 
            // menuStrip1
            // 
            resources.ApplyResources(this.menuStrip1, "menuStrip1");
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuitemHelp});
            this.menuStrip1.Name = "menuStrip1";
            // 
            // menuitemHelp
            // 
            resources.ApplyResources(this.menuitemHelp, "menuitemHelp");
            this.menuitemHelp.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.menuitemHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuitemHelp_UserManual,
            this.separatorHelp_ChangeLog,
            this.menuitemHelp_ChangeLog,
            this.menuitemHelp_About});
            this.menuitemHelp.Name = "menuitemHelp";
            // 
            // menuitemHelp_UserManual
            // 
            resources.ApplyResources(this.menuitemHelp_UserManual, "menuitemHelp_UserManual");
            this.menuitemHelp_UserManual.Image = global::SensorConfig.Properties.Resources.ImageHelp;
            this.menuitemHelp_UserManual.Name = "menuitemHelp_UserManual";
            this.menuitemHelp_UserManual.Click += new System.EventHandler(this.menuitemHelp_UserManual_Click);
            // 
            // separatorHelp_ChangeLog
            // 
            resources.ApplyResources(this.separatorHelp_ChangeLog, "separatorHelp_ChangeLog");
            this.separatorHelp_ChangeLog.Name = "separatorHelp_ChangeLog";
            // 
            // menuitemHelp_ChangeLog
            // 
            resources.ApplyResources(this.menuitemHelp_ChangeLog, "menuitemHelp_ChangeLog");
            this.menuitemHelp_ChangeLog.Name = "menuitemHelp_ChangeLog";
            this.menuitemHelp_ChangeLog.Click += new System.EventHandler(this.menuitemHelp_ChangeLog_Click);
            // 
            // menuitemHelp_About
            // 
            resources.ApplyResources(this.menuitemHelp_About, "menuitemHelp_About");
            this.menuitemHelp_About.Image = global::SensorConfig.Properties.Resources.ImageSensorConfig;
            this.menuitemHelp_About.Name = "menuitemHelp_About";
            this.menuitemHelp_About.Click += new System.EventHandler(this.menuitemHelp_About_Click);
            // 
            // $this
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.System_tabControl);
            this.Controls.Add(this.SaveLog_button);
            this.Controls.Add(this.ClearLog_button);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "SensorConfigForm";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form1_FormClosed);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Move += new System.EventHandler(this.Form1_Move);
            this.System_tabControl.ResumeLayout(false);
            this.Config_tabPage.ResumeLayout(false);
            this.ChangeAddress_groupBox.ResumeLayout(false);
            this.ChangeAddress_groupBox.PerformLayout();
            this.BurstScanSettings_groupBox.ResumeLayout(false);
            this.BurstScanSettings_groupBox.PerformLayout();
            this.groupBox7.ResumeLayout(false);
            this.groupBox7.PerformLayout();
            this.SerialParameters_groupBox.ResumeLayout(false);
            this.SerialParameters_groupBox.PerformLayout();
            this.RTSGroupBox.ResumeLayout(false);
            this.RTSGroupBox.PerformLayout();
            this.Read_tabPage.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.panel4.ResumeLayout(false);
            this.panel4.PerformLayout();
            this.panel3.ResumeLayout(false);
            this.panel3.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.Automaticread_groupBox.ResumeLayout(false);
            this.Automaticread_groupBox.PerformLayout();
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ReadData_dataGridView)).EndInit();
            this.tabPage1.ResumeLayout(false);
            this.Press_groupBox.ResumeLayout(false);
            this.Press_groupBox.PerformLayout();
            this.RHSensors_groupBox.ResumeLayout(false);
            this.RHSensors_groupBox.PerformLayout();
            this.TempSensors_groupBox.ResumeLayout(false);
            this.TempSensors_groupBox.PerformLayout();
            this.ConfigSensors_groupBox.ResumeLayout(false);
            this.ConfigSensors_groupBox.PerformLayout();
            this.ConfigCPU_groupBox.ResumeLayout(false);
            this.ConfigCPU_groupBox.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.RichTextBox LogTextBox;
        private System.Windows.Forms.Button ClearLog_button;
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;
        private System.Windows.Forms.Button SaveLog_button;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.TabControl System_tabControl;
        private System.Windows.Forms.TabPage Config_tabPage;
        private System.Windows.Forms.GroupBox BurstScanSettings_groupBox;
        private System.Windows.Forms.TextBox BurstCharakter_textBox;
        private System.Windows.Forms.ComboBox BurstDelay_comboBox;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.GroupBox groupBox7;
        private System.Windows.Forms.ComboBox BurstRepeat_comboBox;
        private System.Windows.Forms.ComboBox SimpleRepeat_comboBox;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.ComboBox BurstCharRepeat_comboBox;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.GroupBox SerialParameters_groupBox;
        private System.Windows.Forms.ComboBox DataBits_combo;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox CommPort_combo;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Button Scan_button;
        private System.Windows.Forms.Button Disconnect_button;
        private System.Windows.Forms.Button Connect_button;
        private System.Windows.Forms.ComboBox StopBits_combo;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox Parity_combo;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox Speed_combo;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TabPage Read_tabPage;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.DataGridView ReadData_dataGridView;
        private System.Windows.Forms.GroupBox Automaticread_groupBox;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Button ReadData_button;
        private System.Windows.Forms.ComboBox ReadTimerSet_comboBox;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.Label TimeCountDownText;
        private System.Windows.Forms.ToolStripMenuItem menuitemHelp;
        private System.Windows.Forms.ToolStripMenuItem menuitemHelp_UserManual;
        private System.Windows.Forms.ToolStripMenuItem menuitemHelp_About;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Panel panel4;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label27;
        private System.Windows.Forms.Label label26;
        private System.Windows.Forms.Label label25;
        private System.Windows.Forms.Label label24;
        private System.Windows.Forms.Timer AutoreadtTimer;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label ReciveErrorTextCount;
        private System.Windows.Forms.Label SendCommandCountText;
        private System.Windows.Forms.Label label29;
        private System.Windows.Forms.Label label28;
        private System.Windows.Forms.Label label32;
        private System.Windows.Forms.Label label31;
        private System.Windows.Forms.Label label30;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.Button ActivateAutomaticRead_button;
        private System.Windows.Forms.DataGridViewTextBoxColumn datum;
        private System.Windows.Forms.DataGridViewTextBoxColumn teplota1;
        private System.Windows.Forms.DataGridViewTextBoxColumn vlhkost;
        private System.Windows.Forms.DataGridViewTextBoxColumn teplota2;
        private System.Windows.Forms.DataGridViewTextBoxColumn rosnybod;
        private System.Windows.Forms.DataGridViewTextBoxColumn stav;
        private System.Windows.Forms.Button SaveTableData_button;
        private System.Windows.Forms.SaveFileDialog saveTableDataDialog;
        private System.Windows.Forms.ComboBox SensorType_comboBox;
        private System.Windows.Forms.Label label23;
        private System.Windows.Forms.ComboBox AdresaZariadenia_ComboBox;
        private System.Windows.Forms.Label label33;
        private System.Windows.Forms.ComboBox CommTimeOut_combo;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.ToolStripMenuItem menuitemHelp_ChangeLog;
        private System.Windows.Forms.GroupBox RTSGroupBox;
        private System.Windows.Forms.RadioButton RTSInvert_radioButton;
        private System.Windows.Forms.RadioButton RTSNormal_radioButton;
        private System.Windows.Forms.RadioButton RTSAutomatic_radioButton;
        private System.Windows.Forms.ComboBox RTSTimeout_comboBox;
        private System.Windows.Forms.Label label34;
        private System.Windows.Forms.GroupBox ChangeAddress_groupBox;
        private System.Windows.Forms.Label ActualAddressChangeState_label;
        private System.Windows.Forms.Label label37;
        private System.Windows.Forms.Button NewAddress_button;
        private System.Windows.Forms.ComboBox NewAddress_comboBox;
        private System.Windows.Forms.Label label38;
        private System.Windows.Forms.Button ReadConfig_button;
        private System.Windows.Forms.GroupBox Press_groupBox;
        private System.Windows.Forms.TextBox PressTimeToRead_textBox;
        private System.Windows.Forms.Label label35;
        private System.Windows.Forms.Label PressSensorTimeStep_label;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.GroupBox RHSensors_groupBox;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.TextBox RHTimeToRead_textBox;
        private System.Windows.Forms.Label RHSensorTimeStep_label;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.CheckBox Heater_checkBox;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.ComboBox RHResolution_comboBox;
        private System.Windows.Forms.GroupBox TempSensors_groupBox;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.TextBox TempTimeToRead_textBox;
        private System.Windows.Forms.Label TempSensorTimeStep_label;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.CheckBox TempUseShutDown_checkBox;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.ComboBox TempSensorResolution_comboBox;
        private System.Windows.Forms.Button ZapisParametrov_button;
        private System.Windows.Forms.GroupBox ConfigSensors_groupBox;
        private System.Windows.Forms.CheckBox PressTempEnabled_checkBox;
        private System.Windows.Forms.CheckBox PressEnabled_checkBox;
        private System.Windows.Forms.CheckBox RHTempEnabled_checkBox;
        private System.Windows.Forms.CheckBox RHEnabled_checkBox;
        private System.Windows.Forms.CheckBox TempEenabled_checkBox;
        private System.Windows.Forms.GroupBox ConfigCPU_groupBox;
        private System.Windows.Forms.CheckBox CPUcheckBox3;
        private System.Windows.Forms.CheckBox CPUcheckBox2;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.ComboBox ConfigCPU_comboBox;
        private System.Windows.Forms.CheckBox CPUcheckBox1;
        private System.Windows.Forms.Button Disconnect2_button;
        private System.Windows.Forms.Button Connect2_button;
        private System.Windows.Forms.ToolStripSeparator separatorHelp_ChangeLog;
    }
}
